// Small stand-in for the commercial Aspose.Words library (it needs a paid licence), written from the
// calls in Pelvitix/Reporting and RacReport.cs. This file: the document and its sections, loading
// and saving DOCX (through Docx.cs), node import, and the licence call, which never licenses anything.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Aspose.Words.MailMerging;

namespace Aspose.Words
{
    /// <summary>Only DOCX is written.</summary>
    public enum SaveFormat { Docx }

    /// <summary>Both modes import alike: styles are shared by name with the target document.</summary>
    public enum ImportFormatMode { UseDestinationStyles, KeepSourceFormatting }

    /// <summary>
    /// Keeps the licence call of BaseReport.InitReport. This stand-in can not check a vendor licence:
    /// SetLicense reads nothing, makes nothing licensed and unlocks nothing.
    /// </summary>
    public class License
    {
        public void SetLicense(string licenseName) { }
    }

    public class Document : CompositeNode
    {
        internal Docx.Package Package;
        internal bool UpdateFieldsOnOpen;

        public Document() : base(null)
        {
            doc = this;
            Package = Docx.Package.CreateBlank();
            EnsureMinimum();
        }

        /// <summary>Reads a DOCX file; the format is told by the content, not by the file name.</summary>
        public Document(string fileName) : base(null)
        {
            doc = this;
            Docx.Reader.Load(this, File.ReadAllBytes(fileName));
        }

        public override NodeType NodeType => NodeType.Document;
        public NodeCollection<Section> Sections => new NodeCollection<Section>(this, NodeType.Section, false);
        public Section FirstSection => (Section)FirstChild;
        public Section LastSection => (Section)LastChild;
        public StyleCollection Styles => Package.Styles;
        public MailMerge MailMerge => new MailMerge(this);

        /// <summary>
        /// Field results (TOC, PAGE, ...) are not computed here: the saved file asks Word to update
        /// the fields when it opens the document.
        /// </summary>
        public void UpdateFields() => UpdateFieldsOnOpen = true;

        public void Save(string fileName, SaveFormat saveFormat) => File.WriteAllBytes(fileName, Docx.Writer.Save(this));

        /// <summary>
        /// Returns a copy of the node that belongs to this document. The package (styles, images) is
        /// shared by the clones of a document, so no styles need to be carried over.
        /// </summary>
        public Node ImportNode(Node srcNode, bool isImportChildren, ImportFormatMode importFormatMode)
        {
            Node copy = srcNode.Clone(isImportChildren);
            copy.SetDocumentDeep(this);
            return copy;
        }

        /// <summary>A clone shares the package of the original document.</summary>
        protected override Node CloneShallow()
        {
            Document copy = (Document)base.CloneShallow();
            copy.doc = copy;
            return copy;
        }

        internal void EnsureMinimum()
        {
            if (FirstChild == null)
                AppendChild(new Section(this));
            Section section = FirstSection;
            if (section.Body == null)
                section.AppendChild(new Body(this));
            if (section.Body.FirstChild == null)
                section.Body.AppendChild(new Paragraph(this));
        }
    }

    public class NodeImporter
    {
        private readonly Document destination;
        private readonly ImportFormatMode importFormatMode;

        public NodeImporter(Document srcDoc, Document dstDoc, ImportFormatMode importFormatMode)
        {
            destination = dstDoc;
            this.importFormatMode = importFormatMode;
        }

        public Node ImportNode(Node srcNode, bool isImportChildren) => destination.ImportNode(srcNode, isImportChildren, importFormatMode);
    }

    public class Section : CompositeNode
    {
        /// <summary>The w:sectPr of the section (page size, margins, header and footer references).</summary>
        internal XElement SectPr;

        public Section(Document doc) : base(doc) { }

        public override NodeType NodeType => NodeType.Section;
        public Body Body => this.OfType<Body>().FirstOrDefault();

        /// <summary>Headers and footers stay untouched parts of the package: the collection is empty.</summary>
        public NodeCollection<HeaderFooter> HeadersFooters => new NodeCollection<HeaderFooter>(this, NodeType.HeaderFooter, false);

        /// <summary>Only BaseReport.InsertDocument uses the page setup, and nothing calls that method.</summary>
        public PageSetup PageSetup => throw new NotSupportedException("PageSetup is not supported by the Aspose.Words stand-in.");

        protected override Node CloneShallow()
        {
            Section copy = (Section)base.CloneShallow();
            copy.SectPr = Docx.X.Copy(SectPr);
            return copy;
        }
    }

    public enum SectionStart { NewPage }

    public enum PaperSize { A4 }

    public class PageSetup
    {
        public SectionStart SectionStart { get; set; }
        public PaperSize PaperSize { get; set; }
        public double PageHeight { get; set; }
        public double PageWidth { get; set; }
        public double TopMargin { get; set; }
        public double BottomMargin { get; set; }
        public double LeftMargin { get; set; }
        public double RightMargin { get; set; }
    }

    /// <summary>A node holding paragraphs and tables: body, header/footer, table cell.</summary>
    public abstract class Story : CompositeNode
    {
        protected Story(Document doc) : base(doc) { }

        public Paragraph FirstParagraph => this.OfType<Paragraph>().FirstOrDefault();
        public Paragraph LastParagraph => this.OfType<Paragraph>().LastOrDefault();
        public NodeCollection<Paragraph> Paragraphs => new NodeCollection<Paragraph>(this, NodeType.Paragraph, false);
    }

    public class Body : Story
    {
        public Body(Document doc) : base(doc) { }

        public override NodeType NodeType => NodeType.Body;
    }

    public class HeaderFooter : Story
    {
        public HeaderFooter(Document doc) : base(doc) { }

        public override NodeType NodeType => NodeType.HeaderFooter;
    }
}

namespace Aspose.Words.MailMerging
{
    public class MailMerge
    {
        private readonly Document document;

        internal MailMerge(Document document)
        {
            this.document = document;
        }

        /// <summary>Removes every MERGEFIELD that is left, code and result, from its start to its matching end.</summary>
        public void DeleteFields()
        {
            foreach (Fields.FieldStart start in document.GetChildNodes(NodeType.FieldStart, true).ToArray())
            {
                if (start.ParentNode == null || start.FieldType != Fields.FieldType.FieldMergeField)
                    continue;
                int depth = 0;
                Node node = start;
                while (node != null)
                {
                    Node next = node.NextSibling;
                    if (node is Fields.FieldStart)
                        depth++;
                    else if (node is Fields.FieldEnd)
                        depth--;
                    node.Remove();
                    if (depth == 0)
                        break;
                    node = next;
                }
            }
        }
    }
}

namespace Aspose.Words.Saving
{
    // Named by a using directive in ReportController__.cs; none of its types are used.
}
