// Small stand-in for the commercial Aspose.Words library (it needs a paid licence), written from the
// calls in Pelvitix/Reporting and RacReport.cs. This file: the field characters (start, separator,
// end) that enclose a field code and its result inside a paragraph.
namespace Aspose.Words.Fields
{
    /// <summary>The callers tell MERGEFIELDs from all other fields.</summary>
    public enum FieldType { FieldMergeField, FieldOther }

    public abstract class FieldChar : Inline
    {
        internal FieldChar(Document doc, FieldType fieldType) : base(doc)
        {
            FieldType = fieldType;
        }

        public FieldType FieldType { get; internal set; }
    }

    public class FieldStart : FieldChar
    {
        internal FieldStart(Document doc, FieldType fieldType) : base(doc, fieldType) { }

        public override NodeType NodeType => NodeType.FieldStart;
    }

    public class FieldSeparator : FieldChar
    {
        internal FieldSeparator(Document doc, FieldType fieldType) : base(doc, fieldType) { }

        public override NodeType NodeType => NodeType.FieldSeparator;
    }

    public class FieldEnd : FieldChar
    {
        internal FieldEnd(Document doc, FieldType fieldType) : base(doc, fieldType) { }

        public override NodeType NodeType => NodeType.FieldEnd;
    }
}
