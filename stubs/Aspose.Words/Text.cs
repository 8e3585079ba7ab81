// Small stand-in for the commercial Aspose.Words library (it needs a paid licence), written from the
// calls in Pelvitix/Reporting and RacReport.cs. This file: paragraphs, runs, fonts and styles;
// their formatting is kept as the WordprocessingML property elements (w:pPr, w:rPr) of the DOCX.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Aspose.Words
{
    public static class ControlChar
    {
        public const string PageBreak = "\f";
        public const string LineBreak = "\v";
    }

    public static class ConvertUtil
    {
        /// <summary>A resolution of 0 (Mono reports it for bitmaps made in memory) counts as 96 dpi.</summary>
        public static double PixelToPoint(double pixels, double resolution) => pixels * 72.0 / (resolution > 0 ? resolution : 96.0);

        public static double MillimeterToPoint(double millimeters) => millimeters * 72.0 / 25.4;
    }

    public class Paragraph : CompositeNode
    {
        /// <summary>The w:pPr of the paragraph, without a w:sectPr (that belongs to the section).</summary>
        internal XElement PPr;

        public Paragraph(Document doc) : base(doc) { }

        public override NodeType NodeType => NodeType.Paragraph;
        public ParagraphFormat ParagraphFormat => new ParagraphFormat(this);
        public NodeCollection<Run> Runs => new NodeCollection<Run>(this, NodeType.Run, false);
        public bool IsEndOfSection => parent is Body && next == null;

        internal XElement GetPPr()
        {
            if (PPr == null)
                PPr = new XElement(Docx.X.W + "pPr");
            return PPr;
        }

        protected override Node CloneShallow()
        {
            Paragraph copy = (Paragraph)base.CloneShallow();
            copy.PPr = Docx.X.Copy(PPr);
            return copy;
        }
    }

    /// <summary>The setters write into the w:pPr of the paragraph.</summary>
    public class ParagraphFormat
    {
        private readonly Paragraph paragraph;

        internal ParagraphFormat(Paragraph paragraph)
        {
            this.paragraph = paragraph;
        }

        public Style Style
        {
            set
            {
                XElement pPr = paragraph.GetPPr();
                pPr.Element(Docx.X.W + "pStyle")?.Remove();
                pPr.AddFirst(new XElement(Docx.X.W + "pStyle", new XAttribute(Docx.X.W + "val", value.StyleId)));
            }
        }

        public bool KeepWithNext { set { Docx.X.SetFlag(paragraph.GetPPr(), "keepNext", value); } }
        public bool KeepTogether { set { Docx.X.SetFlag(paragraph.GetPPr(), "keepLines", value); } }
    }

    /// <summary>Content of a paragraph: runs, field characters and pictures; each keeps the w:rPr of its w:r.</summary>
    public abstract class Inline : Node
    {
        internal XElement RPr;

        protected Inline(Document doc) : base(doc) { }

        public Paragraph ParentParagraph => parent as Paragraph;
        public Font Font => new Font(() => RPr, rPr => RPr = rPr);

        protected override Node CloneShallow()
        {
            Inline copy = (Inline)base.CloneShallow();
            copy.RPr = Docx.X.Copy(RPr);
            return copy;
        }
    }

    public class Run : Inline
    {
        public Run(Document doc) : base(doc) { }

        public Run(Document doc, string text) : base(doc)
        {
            Text = text;
        }

        public override NodeType NodeType => NodeType.Run;

        /// <summary>
        /// Tabs, line breaks (\v) and page breaks (\f) are characters of the text; Docx.Writer writes
        /// them as w:tab and w:br.
        /// </summary>
        public string Text { get; set; } = string.Empty;

        public override string GetText() => Text;
    }

    /// <summary>
    /// Content the callers never look into (bookmarks, hyperlinks, pictures of the template, content
    /// controls, ...), in a paragraph or between blocks: its XML is written back unchanged.
    /// </summary>
    internal class RawXml : Node
    {
        internal XElement Xml;

        internal RawXml(Document doc, XElement xml) : base(doc)
        {
            Xml = xml;
        }

        public override NodeType NodeType => NodeType.Unknown;

        protected override Node CloneShallow()
        {
            RawXml copy = (RawXml)base.CloneShallow();
            copy.Xml = new XElement(Xml);
            return copy;
        }
    }

    /// <summary>
    /// Bold is the only font property the callers set. MergeEngine.CopyFormat copies every public
    /// property by reflection, so the properties never return null.
    /// </summary>
    public class Font
    {
        private readonly Func<XElement> getRPr;
        private readonly Action<XElement> setRPr;

        internal Font(Func<XElement> getRPr, Action<XElement> setRPr)
        {
            this.getRPr = getRPr;
            this.setRPr = setRPr;
        }

        public bool Bold
        {
            get { return Docx.X.Flag(getRPr(), "b"); }
            set
            {
                XElement rPr = getRPr();
                if (rPr == null)
                {
                    rPr = new XElement(Docx.X.W + "rPr");
                    setRPr(rPr);
                }
                Docx.X.SetFlag(rPr, "b", value);
            }
        }
    }

    public class Style
    {
        internal readonly string StyleId;
        private readonly XElement xml;

        internal Style(XElement xml)
        {
            this.xml = xml;
            StyleId = (string)xml.Attribute(Docx.X.W + "styleId");
        }

        public Font Font => new Font(() => xml.Element(Docx.X.W + "rPr"), rPr => xml.Add(rPr));
    }

    /// <summary>
    /// The w:styles part. Styles are found by name ("Heading 2" finds Word's "heading 2") or by id;
    /// Normal and the headings are built into Word, so they are added when the template lacks them.
    /// </summary>
    public class StyleCollection
    {
        private readonly XElement styles;

        internal StyleCollection(XElement styles)
        {
            this.styles = styles;
        }

        public Style this[string name]
        {
            get
            {
                XNamespace w = Docx.X.W;
                string id = name.Replace(" ", "");
                XElement style = styles.Elements(w + "style").FirstOrDefault(s =>
                    string.Equals((string)s.Element(w + "name")?.Attribute(w + "val"), name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals((string)s.Attribute(w + "styleId"), id, StringComparison.OrdinalIgnoreCase));
                if (style != null)
                    return new Style(style);

                Match heading = Regex.Match(name, @"^(?i:heading) ([1-9])$");
                if (!heading.Success && !name.Equals("Normal", StringComparison.OrdinalIgnoreCase))
                    return null;
                style = new XElement(w + "style", new XAttribute(w + "type", "paragraph"), new XAttribute(w + "styleId", id),
                    new XElement(w + "name", new XAttribute(w + "val", heading.Success ? name.ToLowerInvariant() : "Normal")));
                if (heading.Success)
                {
                    int level = int.Parse(heading.Groups[1].Value);
                    style.Add(new XElement(w + "basedOn", new XAttribute(w + "val", "Normal")),
                        new XElement(w + "pPr", new XElement(w + "keepNext"), new XElement(w + "outlineLvl", new XAttribute(w + "val", level - 1))),
                        new XElement(w + "rPr", new XElement(w + "b"), new XElement(w + "sz", new XAttribute(w + "val", 36 - 4 * level))));
                }
                styles.Add(style);
                return new Style(style);
            }
        }
    }
}
