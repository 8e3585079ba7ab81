// Small stand-in for the commercial Aspose.Words library (it needs a paid licence), written from the
// calls in Pelvitix/Reporting and RacReport.cs. This file: the builder that inserts fields,
// paragraphs and the small HTML the report data holds at a cursor position.
using System.Net;
using System.Text.RegularExpressions;
using Aspose.Words.Fields;

namespace Aspose.Words
{
    public class DocumentBuilder
    {
        private static readonly Regex HtmlTokens = new Regex(@"<(?<close>/)?(?<tag>[A-Za-z0-9]+)[^>]*>|(?<text>[^<]+)");

        private readonly Document document;
        private Paragraph paragraph;
        /// <summary>The builder inserts after this node of the current paragraph, at its start when null.</summary>
        private Node cursor;

        public DocumentBuilder(Document doc)
        {
            document = doc;
            document.EnsureMinimum();
            paragraph = document.FirstSection.Body.FirstParagraph;
        }

        public void MoveToSection(int sectionIndex)
        {
            paragraph = document.Sections[sectionIndex].Body.FirstParagraph;
            cursor = null;
        }

        /// <summary>Moves to the end of a paragraph, or behind any other node.</summary>
        public void MoveTo(Node node)
        {
            paragraph = node as Paragraph ?? (Paragraph)node.GetAncestor(NodeType.Paragraph);
            cursor = node is Paragraph ? paragraph.LastChild : node;
        }

        /// <summary>Inserts a MERGEFIELD: start, code, separator, result, end.</summary>
        public void InsertField(string fieldCode, string fieldValue)
        {
            Insert(new FieldStart(document, FieldType.FieldMergeField));
            Insert(new Run(document, fieldCode));
            Insert(new FieldSeparator(document, FieldType.FieldMergeField));
            Insert(new Run(document, fieldValue));
            Insert(new FieldEnd(document, FieldType.FieldMergeField));
        }

        /// <summary>Splits the current paragraph at the cursor; the builder goes on at the start of the new one.</summary>
        public Paragraph InsertParagraph()
        {
            Paragraph newParagraph = new Paragraph(document);
            newParagraph.PPr = Docx.X.Copy(paragraph.PPr);
            paragraph.ParentNode.InsertAfter(newParagraph, paragraph);
            Node node = cursor == null ? paragraph.FirstChild : cursor.NextSibling;
            while (node != null)
            {
                Node next = node.NextSibling;
                newParagraph.AppendChild(node);
                node = next;
            }
            paragraph = newParagraph;
            cursor = null;
            return newParagraph;
        }

        /// <summary>
        /// The HTML of the report data: text and entities, b/strong, br, and p, div, ul, ol, li as
        /// paragraphs (li with a bullet). Other tags are left out, their text is kept.
        /// </summary>
        public void InsertHtml(string html)
        {
            int bold = 0;
            bool newParagraph = false;
            foreach (Match token in HtmlTokens.Matches(html ?? ""))
            {
                if (token.Groups["text"].Success)
                {
                    string text = WebUtility.HtmlDecode(Regex.Replace(token.Value, @"\s+", " "));
                    Run run = new Run(document, text);
                    if (bold > 0)
                        run.Font.Bold = true;
                    InsertHtmlRun(run, ref newParagraph);
                    continue;
                }
                bool isClose = token.Groups["close"].Success;
                switch (token.Groups["tag"].Value.ToLowerInvariant())
                {
                    case "b":
                    case "strong":
                        bold += isClose ? -1 : 1;
                        break;
                    case "br":
                        InsertHtmlRun(new Run(document, ControlChar.LineBreak), ref newParagraph);
                        break;
                    case "li":
                        newParagraph = true;
                        if (!isClose)
                            InsertHtmlRun(new Run(document, "\u2022 "), ref newParagraph);
                        break;
                    case "p":
                    case "div":
                    case "ul":
                    case "ol":
                        newParagraph = true;
                        break;
                }
            }
        }

        /// <summary>Starts a new paragraph first when a block tag came before and the current one has content.</summary>
        private void InsertHtmlRun(Run run, ref bool newParagraph)
        {
            if (newParagraph && paragraph.HasChildNodes)
                InsertParagraph();
            newParagraph = false;
            Insert(run);
        }

        private void Insert(Node node) => cursor = paragraph.InsertAfter(node, cursor);
    }
}
