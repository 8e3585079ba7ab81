// Small stand-in for the commercial Aspose.Words library (it needs a paid licence), written from the
// calls in Pelvitix/Reporting and RacReport.cs. This file: reading and writing DOCX (a zip of
// WordprocessingML parts) with ZipArchive and LINQ to XML. The main document part becomes the node
// tree; every other part is written back unchanged.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Aspose.Words.Drawing;
using Aspose.Words.Fields;
using Aspose.Words.Tables;

namespace Aspose.Words.Docx
{
    internal static class X
    {
        public static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        public static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        public static readonly XNamespace WP = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
        public static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
        public static readonly XNamespace Pic = "http://schemas.openxmlformats.org/drawingml/2006/picture";
        public static readonly XNamespace Rel = "http://schemas.openxmlformats.org/package/2006/relationships";
        public static readonly XNamespace CT = "http://schemas.openxmlformats.org/package/2006/content-types";
        public const string RelTypes = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";

        public static XElement Copy(XElement element) => element == null ? null : new XElement(element);

        /// <summary>An on/off property such as w:b: on when present without w:val, or with a true value.</summary>
        public static bool Flag(XElement properties, string name)
        {
            XElement element = properties?.Element(W + name);
            if (element == null)
                return false;
            string value = (string)element.Attribute(W + "val");
            return value == null || value == "1" || value == "true" || value == "on";
        }

        public static void SetFlag(XElement properties, string name, bool on)
        {
            properties.Element(W + name)?.Remove();
            if (on)
                properties.Add(new XElement(W + name));
        }
    }

    /// <summary>The parts of the zip. Word keeps the main part at word/document.xml.</summary>
    internal class Package
    {
        private const string MainPath = "word/document.xml";
        private const string RelsPath = "word/_rels/document.xml.rels";
        private const string StylesPath = "word/styles.xml";
        private const string SettingsPath = "word/settings.xml";
        private const string TypesPath = "[Content_Types].xml";

        private readonly Dictionary<string, byte[]> parts = new Dictionary<string, byte[]>();
        private XDocument rels;
        private XDocument types;
        private XDocument styles;
        private int imageCount;

        public XDocument Main;
        public StyleCollection Styles;
        public int NextDrawingId = 1000;

        public static Package Open(byte[] zip)
        {
            Package package = new Package();
            using (ZipArchive archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    using (Stream stream = entry.Open())
                    {
                        MemoryStream data = new MemoryStream();
                        stream.CopyTo(data);
                        package.parts[entry.FullName] = data.ToArray();
                    }
                }
            }
            package.Main = package.Load(MainPath);
            if (package.Main == null)
                throw new InvalidDataException("The DOCX has no " + MainPath + ".");
            package.Init();
            return package;
        }

        /// <summary>An empty document: main part, relationships and content types; Init adds the styles.</summary>
        public static Package CreateBlank()
        {
            Package package = new Package();
            package.Main = new XDocument(new XElement(X.W + "document", new XAttribute(XNamespace.Xmlns + "w", X.W),
                new XAttribute(XNamespace.Xmlns + "r", X.R), new XElement(X.W + "body")));
            package.parts["_rels/.rels"] = Bytes(new XDocument(new XElement(X.Rel + "Relationships",
                Relationship("rId1", "officeDocument", MainPath))));
            package.parts[TypesPath] = Bytes(new XDocument(new XElement(X.CT + "Types",
                new XElement(X.CT + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                new XElement(X.CT + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                Override(MainPath, "document.main+xml"))));
            package.Init();
            return package;
        }

        private void Init()
        {
            types = Load(TypesPath);
            rels = Load(RelsPath) ?? new XDocument(new XElement(X.Rel + "Relationships"));
            styles = Load(StylesPath);
            if (styles == null)
            {
                styles = new XDocument(new XElement(X.W + "styles", new XAttribute(XNamespace.Xmlns + "w", X.W)));
                rels.Root.Add(Relationship("rIdStyles", "styles", "styles.xml"));
                types.Root.Add(Override(StylesPath, "styles+xml"));
            }
            Styles = new StyleCollection(styles.Root);
        }

        /// <summary>Adds a PNG part and returns the id of its relationship from the main part.</summary>
        public string AddImage(byte[] png)
        {
            imageCount++;
            string name = "media/report_image" + imageCount + ".png";
            string id = "rIdReportImage" + imageCount;
            parts["word/" + name] = png;
            rels.Root.Add(Relationship(id, "image", name));
            if (!types.Root.Elements(X.CT + "Default").Any(d => string.Equals((string)d.Attribute("Extension"), "png", StringComparison.OrdinalIgnoreCase)))
                types.Root.AddFirst(new XElement(X.CT + "Default", new XAttribute("Extension", "png"), new XAttribute("ContentType", "image/png")));
            return id;
        }

        /// <summary>Asks Word to update the fields when it opens the file (only if the template has settings).</summary>
        public void SetUpdateFields()
        {
            XDocument settings = Load(SettingsPath);
            if (settings == null || settings.Root.Element(X.W + "updateFields") != null)
                return;
            settings.Root.Add(new XElement(X.W + "updateFields", new XAttribute(X.W + "val", "true")));
            parts[SettingsPath] = Bytes(settings);
        }

        public byte[] ToZip(XDocument main)
        {
            parts[MainPath] = Bytes(main);
            parts[RelsPath] = Bytes(rels);
            parts[StylesPath] = Bytes(styles);
            parts[TypesPath] = Bytes(types);
            MemoryStream zip = new MemoryStream();
            using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                // The content types part comes first, as Word writes it.
                foreach (KeyValuePair<string, byte[]> part in parts.OrderBy(p => p.Key != TypesPath))
                {
                    using (Stream stream = archive.CreateEntry(part.Key).Open())
                        stream.Write(part.Value, 0, part.Value.Length);
                }
            }
            return zip.ToArray();
        }

        private XDocument Load(string path) => parts.TryGetValue(path, out byte[] data) ? XDocument.Load(new MemoryStream(data)) : null;

        /// <summary>UTF-8 without a byte order mark, as Word writes its parts.</summary>
        private static byte[] Bytes(XDocument xml)
        {
            MemoryStream stream = new MemoryStream();
            using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                xml.Save(writer);
            return stream.ToArray();
        }

        private static XElement Relationship(string id, string type, string target)
        {
            return new XElement(X.Rel + "Relationship", new XAttribute("Id", id), new XAttribute("Type", X.RelTypes + type), new XAttribute("Target", target));
        }

        private static XElement Override(string path, string type)
        {
            return new XElement(X.CT + "Override", new XAttribute("PartName", "/" + path),
                new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.wordprocessingml." + type));
        }
    }

    internal static class Reader
    {
        private static readonly XNamespace W = X.W;

        public static void Load(Document doc, byte[] data)
        {
            // Only a zip package is read here, checked by its first two bytes; Aspose.Words itself
            // also opens DOC, RTF and other formats, which it detects from the content.
            if (data.Length < 2 || data[0] != 'P' || data[1] != 'K')
                throw new InvalidDataException("The template is not a DOCX file (zip); binary Word 97-2003 files can not be read.");
            doc.Package = Package.Open(data);
            Section section = NewSection(doc);
            foreach (XElement element in doc.Package.Main.Root.Element(W + "body").Elements())
            {
                if (element.Name == W + "sectPr")
                {
                    section.SectPr = new XElement(element);
                    continue;
                }
                section.Body.AppendChild(Block(doc, element, out XElement sectPr));
                // A w:sectPr in a paragraph ends its section.
                if (sectPr != null)
                {
                    section.SectPr = sectPr;
                    section = NewSection(doc);
                }
            }
            if (!section.Body.HasChildNodes && section.SectPr == null && section.PreviousSibling != null)
                section.Remove();
        }

        private static Section NewSection(Document doc)
        {
            Section section = new Section(doc);
            section.AppendChild(new Body(doc));
            doc.AppendChild(section);
            return section;
        }

        private static Node Block(Document doc, XElement element, out XElement sectPr)
        {
            sectPr = null;
            if (element.Name == W + "p")
                return Paragraph(doc, element, out sectPr);
            if (element.Name != W + "tbl")
                return new RawXml(doc, new XElement(element));

            Table table = new Table(doc);
            table.TblPr = X.Copy(element.Element(W + "tblPr"));
            table.TblGrid = X.Copy(element.Element(W + "tblGrid"));
            foreach (XElement tr in element.Elements(W + "tr"))
            {
                Row row = new Row(doc);
                row.TblPrEx = X.Copy(tr.Element(W + "tblPrEx"));
                row.TrPr = X.Copy(tr.Element(W + "trPr"));
                foreach (XElement tc in tr.Elements(W + "tc"))
                {
                    Cell cell = new Cell(doc);
                    cell.TcPr = X.Copy(tc.Element(W + "tcPr"));
                    foreach (XElement block in tc.Elements().Where(e => e.Name != W + "tcPr"))
                        cell.AppendChild(Block(doc, block, out _));
                    row.AppendChild(cell);
                }
                table.AppendChild(row);
            }
            return table;
        }

        private static Paragraph Paragraph(Document doc, XElement element, out XElement sectPr)
        {
            Paragraph paragraph = new Paragraph(doc);
            paragraph.PPr = X.Copy(element.Element(W + "pPr"));
            sectPr = paragraph.PPr?.Element(W + "sectPr");
            sectPr?.Remove();
            foreach (XElement child in element.Elements().Where(e => e.Name != W + "pPr"))
                Inline(doc, paragraph, child);
            NormalizeFields(paragraph);
            return paragraph;
        }

        private static void Inline(Document doc, Paragraph paragraph, XElement element)
        {
            if (element.Name == W + "fldSimple")
            {
                // A field stored without w:fldChar runs becomes start, code, separator, result, end.
                XElement fieldRPr = element.Descendants(W + "rPr").FirstOrDefault();
                paragraph.AppendChild(new FieldStart(doc, FieldType.FieldOther) { RPr = X.Copy(fieldRPr) });
                paragraph.AppendChild(new Run(doc, (string)element.Attribute(W + "instr") ?? "") { RPr = X.Copy(fieldRPr) });
                paragraph.AppendChild(new FieldSeparator(doc, FieldType.FieldOther) { RPr = X.Copy(fieldRPr) });
                foreach (XElement child in element.Elements())
                    Inline(doc, paragraph, child);
                paragraph.AppendChild(new FieldEnd(doc, FieldType.FieldOther) { RPr = X.Copy(fieldRPr) });
                return;
            }
            if (element.Name != W + "r")
            {
                paragraph.AppendChild(new RawXml(doc, new XElement(element)));
                return;
            }

            // The text of a w:r becomes one Run; field characters, field code and other content
            // (pictures, ...) become nodes of their own.
            XElement rPr = element.Element(W + "rPr");
            Run text = null;
            foreach (XElement child in element.Elements().Where(e => e.Name != W + "rPr"))
            {
                string name = child.Name.Namespace == W ? child.Name.LocalName : "";
                string chars = name == "t" ? child.Value
                    : name == "tab" ? "\t"
                    : name == "cr" ? ControlChar.LineBreak
                    : name == "br" ? ((string)child.Attribute(W + "type") == "page" ? ControlChar.PageBreak : ControlChar.LineBreak)
                    : null;
                if (chars != null)
                {
                    if (text == null)
                        text = new Run(doc) { RPr = X.Copy(rPr) };
                    text.Text += chars;
                    continue;
                }
                if (name == "lastRenderedPageBreak")
                    continue;
                if (text != null)
                    paragraph.AppendChild(text);
                text = null;
                Inline node = name == "instrText" ? new Run(doc, child.Value) : FieldChar(doc, (string)child.Attribute(W + "fldCharType"));
                if (node == null)
                {
                    // A run that holds a picture or other non-text content is kept as raw XML, so
                    // a loaded template has no Shape nodes. Aspose.Words turns such drawings into
                    // Shape nodes.
                    paragraph.AppendChild(new RawXml(doc, new XElement(W + "r", X.Copy(rPr), new XElement(child))));
                    continue;
                }
                node.RPr = X.Copy(rPr);
                paragraph.AppendChild(node);
            }
            if (text != null)
                paragraph.AppendChild(text);
        }

        /// <summary>
        /// Every field character read from the file is typed FieldOther here, and NormalizeFields
        /// later marks only MERGEFIELDs. Aspose.Words gives each field its own type, such as
        /// FieldPage or FieldTOC.
        /// </summary>
        private static FieldChar FieldChar(Document doc, string fldCharType)
        {
            switch (fldCharType)
            {
                case "begin":
                    return new FieldStart(doc, FieldType.FieldOther);
                case "separate":
                    return new FieldSeparator(doc, FieldType.FieldOther);
                case "end":
                    return new FieldEnd(doc, FieldType.FieldOther);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Joins the code runs of each field into one run right after the start (ReportField.ReplaceFieldCode
        /// rewrites only that run) and marks the field characters of MERGEFIELDs.
        /// </summary>
        private static void NormalizeFields(Paragraph paragraph)
        {
            Stack<FieldStart> open = new Stack<FieldStart>();
            for (Node node = paragraph.FirstChild; node != null; node = node.NextSibling)
            {
                if (node is FieldStart start)
                {
                    open.Push(start);
                    Run code = null;
                    for (Node next = start.NextSibling; next != null && !(next is FieldChar); )
                    {
                        Node after = next.NextSibling;
                        if (code == null)
                            code = next as Run;
                        else if (next is Run more)
                        {
                            code.Text += more.Text;
                            more.Remove();
                        }
                        next = after;
                    }
                    if (code == null)
                        continue;
                    paragraph.InsertAfter(code, start);
                    if (code.Text.TrimStart().StartsWith("MERGEFIELD", StringComparison.OrdinalIgnoreCase))
                        start.FieldType = FieldType.FieldMergeField;
                }
                else if (node is FieldChar fieldChar && open.Count > 0)
                {
                    fieldChar.FieldType = node is FieldEnd ? open.Pop().FieldType : open.Peek().FieldType;
                }
            }
        }
    }

    internal static class Writer
    {
        private static readonly XNamespace W = X.W;

        public static byte[] Save(Document doc)
        {
            Package package = doc.Package;
            XDocument main = new XDocument(package.Main);
            XElement body = main.Root.Element(W + "body");
            body.RemoveNodes();
            foreach (Section section in doc.Sections)
            {
                List<XElement> blocks = section.Body.Select(n => Block(package, n)).ToList();
                // Word ends every section with a paragraph; all but the last keep their w:sectPr there.
                if (blocks.Count == 0 || blocks[blocks.Count - 1].Name != W + "p")
                    blocks.Add(new XElement(W + "p"));
                XElement last = blocks[blocks.Count - 1];
                if (section.NextSibling != null && section.SectPr != null)
                {
                    if (last.Element(W + "pPr") == null)
                        last.AddFirst(new XElement(W + "pPr"));
                    last.Element(W + "pPr").Add(new XElement(section.SectPr));
                }
                body.Add(blocks);
                if (section.NextSibling == null && section.SectPr != null)
                    body.Add(new XElement(section.SectPr));
            }
            // Aspose.Words computes field results in UpdateFields. This stub only sets Word's
            // update-on-open flag, and only when a field other than a MERGEFIELD is left.
            if (doc.UpdateFieldsOnOpen && doc.GetChildNodes(NodeType.FieldStart, true).Any(f => ((FieldStart)f).FieldType == FieldType.FieldOther))
                package.SetUpdateFields();
            return package.ToZip(main);
        }

        private static XElement Block(Package package, Node node)
        {
            if (node is Paragraph paragraph)
                return Paragraph(package, paragraph);
            if (node is RawXml raw)
                return new XElement(raw.Xml);
            // In this stub, saving throws for any block node that is not a paragraph, table or raw
            // XML, and Paragraph below does the same for unknown inline nodes. Aspose.Words saves
            // every node type it defines.
            if (!(node is Table table))
                throw new NotSupportedException("Block node " + node.NodeType);

            XElement tbl = new XElement(W + "tbl", X.Copy(table.TblPr), X.Copy(table.TblGrid));
            foreach (Row row in table.OfType<Row>())
            {
                XElement tr = new XElement(W + "tr", X.Copy(row.TblPrEx), X.Copy(row.TrPr));
                foreach (Cell cell in row.OfType<Cell>())
                {
                    List<XElement> blocks = cell.Select(n => Block(package, n)).ToList();
                    // Word requires a cell to end with a paragraph.
                    if (blocks.Count == 0 || blocks[blocks.Count - 1].Name != W + "p")
                        blocks.Add(new XElement(W + "p"));
                    tr.Add(new XElement(W + "tc", X.Copy(cell.TcPr), blocks));
                }
                tbl.Add(tr);
            }
            return tbl;
        }

        private static XElement Paragraph(Package package, Paragraph paragraph)
        {
            XElement p = new XElement(W + "p", X.Copy(paragraph.PPr));
            // One entry per open field: true while its code (w:instrText) is being written.
            Stack<bool> inCode = new Stack<bool>();
            foreach (Node node in paragraph)
            {
                if (node is FieldChar fieldChar)
                {
                    if (node is FieldStart)
                        inCode.Push(true);
                    else if (inCode.Count > 0)
                        inCode.Pop();
                    if (node is FieldSeparator)
                        inCode.Push(false);
                    string type = node is FieldStart ? "begin" : node is FieldSeparator ? "separate" : "end";
                    p.Add(new XElement(W + "r", X.Copy(fieldChar.RPr), new XElement(W + "fldChar", new XAttribute(W + "fldCharType", type))));
                }
                else if (node is Run run)
                    p.Add(Run(run, inCode.Count > 0 && inCode.Peek()));
                else if (node is Shape shape)
                    p.Add(new XElement(W + "r", X.Copy(shape.RPr), Drawing(package, shape)));
                else if (node is RawXml raw)
                    p.Add(new XElement(raw.Xml));
                else
                    throw new NotSupportedException("Inline node " + node.NodeType);
            }
            return p;
        }

        /// <summary>Tabs and breaks become w:tab and w:br; other control characters are not allowed in XML.</summary>
        private static XElement Run(Run run, bool isCode)
        {
            XElement r = new XElement(W + "r", X.Copy(run.RPr));
            foreach (string part in Regex.Split(run.Text ?? "", @"(\r\n|[\t\v\f\r\n])"))
            {
                if (part == "\t")
                    r.Add(new XElement(W + "tab"));
                else if (part == "\f")
                    r.Add(new XElement(W + "br", new XAttribute(W + "type", "page")));
                else if (part == "\v" || part == "\n" || part.StartsWith("\r"))
                    r.Add(new XElement(W + "br"));
                else if (part.Length > 0)
                    r.Add(new XElement(W + (isCode ? "instrText" : "t"), new XAttribute(XNamespace.Xml + "space", "preserve"), Regex.Replace(part, @"[\x00-\x1F]", "")));
            }
            return r;
        }

        /// <summary>An inline DrawingML picture of the shape's size, its PNG stored as a part of its own.</summary>
        private static XElement Drawing(Package package, Shape shape)
        {
            long cx = (long)Math.Round(shape.Width * 12700);
            long cy = (long)Math.Round(shape.Height * 12700);
            string relId = package.AddImage(shape.ImageData.Png ?? new byte[0]);
            int id = package.NextDrawingId++;
            return new XElement(W + "drawing",
                new XAttribute(XNamespace.Xmlns + "wp", X.WP), new XAttribute(XNamespace.Xmlns + "a", X.A), new XAttribute(XNamespace.Xmlns + "pic", X.Pic),
                new XElement(X.WP + "inline",
                    new XElement(X.WP + "extent", new XAttribute("cx", cx), new XAttribute("cy", cy)),
                    new XElement(X.WP + "docPr", new XAttribute("id", id), new XAttribute("name", "Picture " + id), new XAttribute("descr", shape.AlternativeText ?? "")),
                    new XElement(X.A + "graphic",
                        new XElement(X.A + "graphicData", new XAttribute("uri", X.Pic.NamespaceName),
                            new XElement(X.Pic + "pic",
                                new XElement(X.Pic + "nvPicPr",
                                    new XElement(X.Pic + "cNvPr", new XAttribute("id", id), new XAttribute("name", "image" + id + ".png")),
                                    new XElement(X.Pic + "cNvPicPr")),
                                new XElement(X.Pic + "blipFill",
                                    new XElement(X.A + "blip", new XAttribute(X.R + "embed", relId)),
                                    new XElement(X.A + "stretch", new XElement(X.A + "fillRect"))),
                                new XElement(X.Pic + "spPr",
                                    new XElement(X.A + "xfrm",
                                        new XElement(X.A + "off", new XAttribute("x", 0), new XAttribute("y", 0)),
                                        new XElement(X.A + "ext", new XAttribute("cx", cx), new XAttribute("cy", cy))),
                                    new XElement(X.A + "prstGeom", new XAttribute("prst", "rect"), new XElement(X.A + "avLst"))))))));
        }
    }
}
