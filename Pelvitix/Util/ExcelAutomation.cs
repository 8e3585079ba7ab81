/*
 * Edits an Excel XML Spreadsheet (SpreadsheetML) workbook held in memory as an XmlDocument, then
 * writes it back to disk. NewDocument or Load must run first. They load the file and pick a Table
 * element, and NextWorkSheet and UseTable can switch to another table later. Template rows are
 * cloned to add rows, and the ss:Index attributes of rows are renumbered as rows come and go.
 * Cells get values, formulas and conditional-format ranges, and GetNextData reads cells one at a
 * time in a cursor style. All of this shares the loaded document, the nested ExcelWorksheet (which
 * holds the current table, a cached template row and a cached cell list), _RowCounter and
 * _StartRowIndex; FreeObj drops the document and the worksheet.
 */
using System;
using System.Xml;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;

namespace Pelvitix.Util
{
    #region ExcelAutomation Class

    /// <summary>
    /// Most members build a namespace manager from the loaded document, so they need a prior
    /// NewDocument or Load. The static helpers GetIndexBounds, GetIndexBoundsTest and the two
    /// AddToSummation overloads work on strings alone, and GetTableName uses no state.
    /// </summary>
    public class ExcelAutomation
    {

        /// <summary>
        /// Written to the ss:Type attribute of Data elements, and compared against that attribute
        /// when GetNextData reads a value back.
        /// </summary>
        private const string DATATYPE_STRING = "String";
        private const string DATATYPE_NUMBER = "Number";

        /// <summary>
        /// Null until NewDocument runs and again after FreeObj.
        /// </summary>
        private XmlDocument _ExcelTemplate;
        /// <summary>
        /// Zero-based position among all Table elements of the document in document order.
        /// NextWorkSheet advances it and NewDocument does not reset it, so a second load opens the
        /// table at the position already reached.
        /// </summary>
        private int _WorkSheetIndex;
        /// <summary>
        /// Absolute row index that row 1 of SetTableSchemaCell maps to; CopyTableSchema sets it.
        /// </summary>
        private int _StartRowIndex = 1;
        /// <summary>
        /// Replaced by a new instance in NewDocument, NextWorkSheet and UseTable, which also drops
        /// its cached template row and cell list.
        /// </summary>
        private ExcelWorksheet _CurrentWorkSheet;

        /// <summary>
        /// Highest row index in use; SetRowCounter, RemoveTemplate and CopyTableSchema set it,
        /// while NextTableSum and FinishCurrentTable read it.
        /// </summary>
        private int _RowCounter;

        public void SetRowCounter(int value) { _RowCounter = value;}
        public void IncRowCounter() { _RowCounter++; }

        /// <summary>
        /// Only ever raises ss:ExpandedRowCount, to _RowCounter, and leaves it unchanged when the
        /// value is not numeric. Example: a count of 10 with a counter of 14 becomes 14, while a
        /// count of 20 stays 20.
        /// </summary>
        public void FinishCurrentTable()
        {
            // ss:ExpandedRowCount
            XmlNode table = _CurrentWorkSheet.CurrentTable;
            // GetNamedItem matches the qualified name, so the attribute has to be written with the
            // ss prefix.
            XmlAttribute erc = (XmlAttribute)table.Attributes.GetNamedItem("ss:ExpandedRowCount");
            int count;
            if (int.TryParse(erc.Value, out count))
                if (count < _RowCounter)
                    erc.Value = _RowCounter.ToString();
        }

        /// <summary>
        /// Deletes the template row from its table, then renumbers the rows that followed it so no
        /// one-row gap remains. It keeps _RowCounter at the last index counted and finally clears
        /// the worksheet's cached template, using that counter as the new offset. The next
        /// GetTableRowTemplate call therefore looks below the rows already filled.
        /// </summary>
        public void RemoveTemplate(XmlElement tableRowTemplate)
        {
            XmlNode table = tableRowTemplate.ParentNode;

            XmlAttribute index;
            // If the template is not found or its Index does not parse, templatePos stays -1 and
            // rowCount stays 0.
            int templatePos = -1;
            int rowCount = 0;
            for (int i = 0; i < table.ChildNodes.Count; i++)
            {
                if (table.ChildNodes[i] is XmlElement)
                {
                    XmlElement tableRow = (XmlElement)table.ChildNodes[i];
                    // XmlNode does not override Equals, so this matches only the very node passed
                    // in.
                    if (tableRow.Equals(tableRowTemplate))
                    {
                        index = (XmlAttribute)tableRowTemplate.Attributes.GetNamedItem("ss:Index");
                        if (!int.TryParse(index.Value, out rowCount))
                            break;
                        templatePos = i;
                        break;
                    }
                }
            }

            // Remove template line from XML
            table.RemoveChild(tableRowTemplate);

            // Fix indices of all following lines
            rowCount--;
            // Scanning restarts at the template's old position, which now holds the row that
            // followed it; if the template was not found, templatePos stays -1 and ChildNodes[-1]
            // fails.
            for (int i = templatePos; i < table.ChildNodes.Count; i++)
            {
                if (table.ChildNodes[i] is XmlElement)
                {
                    XmlElement tableRow = (XmlElement)table.ChildNodes[i];
                    if (tableRow.LocalName.Equals("Row"))
                    {
                        int newIndex = -1;
                        rowCount++;
                        index = (XmlAttribute)tableRow.Attributes.GetNamedItem("ss:Index");
                        // Rows whose Index is at most one past the running count are renumbered to
                        // close the gap; a larger Index is a deliberate jump and resets the count to it.
                        // Example: template at 5 removed, next row Index 6 becomes 5, a row at 9
                        // stays 9.
                        if (int.TryParse(index.Value, out newIndex) && newIndex <= rowCount + 1)
                            index.Value = rowCount.ToString();
                        else if (newIndex > rowCount)
                            rowCount = newIndex;
                        // _RowCounter is raised to the highest renumbered or jumped-to index seen
                        // so far.
                        if (_RowCounter < rowCount)
                            _RowCounter = rowCount;
                    }
                }
            }
            // Then it is clipped down to the last index counted. When no rows follow the template,
            // that is the template's old index minus one.
            if (_RowCounter > rowCount)
                _RowCounter = rowCount;

            // Clears the cached template so the next lookup finds a fresh row, shifted by this
            // count.
            _CurrentWorkSheet.ResetTableRowTemplate(_RowCounter);
        }

        /// <summary>
        /// Does nothing when the current table has no row at the computed template index.
        /// </summary>
        public void RemoveTemplate(int templateIndex = 2, bool globalRowManagement = true)
        {
            XmlElement tableRowTemplate = _CurrentWorkSheet.GetTableRowTemplate(XmlNameSpaceMgr("ss"), templateIndex, globalRowManagement);
            if (tableRowTemplate != null)
                RemoveTemplate(tableRowTemplate);
        }

        /// <summary>
        /// Moves the template one row down so the next clone can take its old slot; for example
        /// Index 5 becomes 6. A non-numeric Index is left as it is.
        /// </summary>
        private void IncRowIndex(XmlElement tableRowTemplate)
        {
            // Fix index on template for next run
            XmlAttribute index = (XmlAttribute)tableRowTemplate.Attributes.GetNamedItem("ss:Index");
            int rowCount;
            if (int.TryParse(index.Value, out rowCount))
                index.Value = (++rowCount).ToString();
        }

        /// <summary>
        /// Clones templateNode, gives the clone the ss:Index of refNode and inserts it above
        /// refNode. Then refNode moves one row down and the clone's index is output. Example: with
        /// refNode at 7, the clone gets 7, refNode becomes 8 and index is 7.
        /// </summary>
        public XmlElement NextTableRow(XmlElement templateNode, XmlElement refNode, out int index)
        {
            // By default, the template row is deep-cloned...
                XmlElement elem = (XmlElement)templateNode.CloneNode(true);
                // ... but not their named cell elements
            XmlNodeList namedCells = elem.GetElementsByTagName("ss:NamedCell");
            // Runs backwards because the list from GetElementsByTagName is live, and removing
            // items while counting up would skip every other one.
            for (int n = namedCells.Count - 1; n >= 0; n--)
                namedCells[n].ParentNode.RemoveChild(namedCells[n]);

            // To keep everything nice and neat, all Row elements should have a rank index
            string refIndex = refNode.GetAttribute("ss:Index");
            // Overwrites any Index copied from the template, so the clone takes the reference
            // row's position.
            SetAttribute(elem.OwnerDocument, elem, "Index", refIndex);

                refNode.ParentNode.InsertBefore(elem, refNode);
            IncRowIndex(refNode);

            // Throws FormatException when refNode has no numeric ss:Index, after the clone has
            // already been inserted.
            index = int.Parse(refIndex);
                return elem;
        }

        /// <summary>
        /// The clone keeps the template's own ss:Index and goes in just above the template, which
        /// then moves one row down. Example: with the template at 4, the new row is 4 and the
        /// template becomes 5. A template row has to exist.
        /// </summary>
        public XmlElement NextTableRow(int templateIndex = 2, bool globalRowManagement = true)
        {
            XmlElement tableRowTemplate = _CurrentWorkSheet.GetTableRowTemplate(XmlNameSpaceMgr("ss"), templateIndex, globalRowManagement);
            XmlElement elem = (XmlElement)tableRowTemplate.CloneNode(true);
            tableRowTemplate.ParentNode.InsertBefore(elem, tableRowTemplate);
            IncRowIndex(tableRowTemplate);
            return elem;
        }

        /// <summary>
        /// Returns null when no row carries exactly the index _RowCounter + rowOffset.
        /// </summary>
        public XmlElement NextTableSum(int rowOffset = 0)
        {
            XmlElement r = _CurrentWorkSheet.GetTableRow(XmlNameSpaceMgr("ss"), _RowCounter + rowOffset);
            return r;
        }

        // Without a clipboard, deep clones of the rows of the current table are collected into a list.
        // With a clipboard, clones of its rows are appended to the current table with consecutive indices.
        public List<XmlNode> CopyTableSchema(ref int count, List<XmlNode> clipboard)
        {
            return CopyTableSchema(ref count, clipboard, 0, false);
        }

        /// <summary>
        /// Tracks j as the index of the last row, taking an explicit Index where one parses and the
        /// previous index plus one otherwise. Rows at or below skipOver are kept out of the copy.
        /// Paste example: if the last row is 10, j becomes 11 (a blank row), _StartRowIndex becomes
        /// 12, and the pasted rows are numbered 12, 13 and so on.
        /// </summary>
        public List<XmlNode> CopyTableSchema(ref int count, List<XmlNode> clipboard, int skipOver, bool setRowCounter)
        {
            // A count that is already zero or negative returns null and changes nothing.
            if (count <= 0) return null;
            XmlNodeList childNodes = (_CurrentWorkSheet.CurrentTable.GetElementsByTagName("Row"));
            List <XmlNode> skipped = new List<XmlNode>(skipOver);
            int j = 0;
            // The cast in foreach requires every matched node to be an element;
            // GetElementsByTagName returns only elements.
            foreach (XmlElement node in childNodes)
            {
                XmlAttribute indexAttr = (XmlAttribute)node.Attributes.GetNamedItem("ss:Index");
                int i;
                if (int.TryParse(indexAttr.Value, out i))
                    j = i;
                else
                    j++;
                if (skipOver > 0 && j <= skipOver)
                    skipped.Add(node);
            }

            // First call: this copies, and _StartRowIndex points at the first row after the
            // skipped header rows.
            if (clipboard == null)
            {
                _StartRowIndex = skipOver + 1;
                clipboard = new List<XmlNode>();
                foreach (XmlElement tableRow in childNodes)
                {
                    if (!skipped.Contains(tableRow))
                    {
                        // Deep clone for traversing array
                        XmlElement t = (XmlElement)tableRow.CloneNode(true);
                        clipboard.Add(t);
                    }
                }
            }
            else
            {
                // Leaves one empty row between the existing rows and the pasted block.
                j++;
                _StartRowIndex = j + 1;
                foreach (XmlElement tableRow in clipboard)
                {
                    // Deep clone second time to paste list
                    XmlElement t = (XmlElement)tableRow.CloneNode(true);

                    XmlAttribute indexAttr = (XmlAttribute)t.Attributes.GetNamedItem("ss:Index");
                    // Index property is sometimes nonconsecutive in source excel worksheet
                    j++;
                    indexAttr.Value = j.ToString();

                    _CurrentWorkSheet.CurrentTable.AppendChild(t);
                }
            }
            // After a paste, j is the index of the last pasted row.
            if (setRowCounter)
                _RowCounter = j;

            // count counts down the remaining pastes. A caller passes null first to copy, then
            // passes the returned list back until count reaches zero and null is returned.
            count--;
            if (count == 0)
            {
                if (clipboard != null)
                    clipboard.Clear();
                clipboard.Clear();
                clipboard = null;
            }

            return clipboard;
    }

        /// <summary>
        /// Afterwards, members that need the document fail until NewDocument runs again.
        /// </summary>
        public void FreeObj()
        {
            if (_CurrentWorkSheet != null)
            {
                _CurrentWorkSheet.CurrentTable = null;
                _CurrentWorkSheet = null;
            }
            _ExcelTemplate = null;
        }

        /// <summary>
        /// Example: "='My Sheet'!R2C1" splits on '=', '!' and ',' into "", "'My Sheet'" and "R2C1",
        /// so the result is My Sheet and referredCells is R2C1. Any other number of parts, such as
        /// a union with a comma, gives null for both.
        /// </summary>
        public string GetTableName(string refersTo, out string referredCells)
        {
            string[] ss = refersTo.Split(new char[] { '=', '!', ',' });
            // The first part is always the empty text before the leading '='.
            if (ss.Length == 3)
            {
                referredCells = ss[2];
                return ss[1].Replace("'", "");
            }
            referredCells = null;
            return null;
        }

        /// <summary>
        /// Runs GetIndexBounds on four sample references, starting each with open ends of 26, and
        /// returns the bounds as formatted lines.
        /// </summary>
        public static string GetIndexBoundsTest()
        {
            string results = null;
            int y1;
            int y2 = 26;
            int x1;
            int x2 = 26;
            ExcelAutomation.GetIndexBounds("R4C3:R15C7", out y1, ref y2, out x1, ref x2);
            results += String.Format("{4}{0}_{2}{4}{4}      ..{1}_{3}", y1, y2, x1, x2, Environment.NewLine);
            y2 = 26;
            x2 = 26;
            ExcelAutomation.GetIndexBounds("R4:R8", out y1, ref y2, out x1, ref x2);
            results += String.Format("{4}{0}_{2}{4}{4}      ..{1}_{3}", y1, y2, x1, x2, Environment.NewLine);
            y2 = 26;
            x2 = 26;
            ExcelAutomation.GetIndexBounds("C3", out y1, ref y2, out x1, ref x2);
            results += String.Format("{4}{0}_{2}{4}{4}      ..{1}_{3}", y1, y2, x1, x2, Environment.NewLine);
            y2 = 26;
            x2 = 26;
            ExcelAutomation.GetIndexBounds("R2", out y1, ref y2, out x1, ref x2);
            results += String.Format("{4}{0}_{2}{4}{4}      ..{1}_{3}", y1, y2, x1, x2, Environment.NewLine);

            return results;
        }

        /// <summary>
        /// Parses an R1C1 reference or range into 1-based bounds. On entry y2 and x2 are the values
        /// used for ends the reference leaves open, and 0 means unbounded. Traces: "R4C3:R15C7"
        /// gives rows 4..15 and columns 3..7. "R4:R8" gives rows 4..8 with x1 0 and x2 unchanged.
        /// "C3" gives column 3 with y1 0 and y2 unchanged. Only plain numbers parse; a relative
        /// part such as R[1] throws FormatException.
        /// </summary>
        public static void GetIndexBounds(string referredCells, out int y1, ref int y2, out int x1, ref int x2)
        {
            y1 = 0;
            x1 = 0;
            // Zero becomes int.MaxValue so a zero default does not cap the range.
            if (y2 == 0) y2 = int.MaxValue;
            if (x2 == 0) x2 = int.MaxValue;

            string[] cellRefs = referredCells.Split(new char[] { ':' });
            string s = cellRefs[0];
            string[] startParts = s.Split(new char[] { 'R', 'C' });
            // A lone R or C part splits into "" and the number, which gives two parts; "R4C3"
            // gives three.
            if (startParts.Length == 2)
            {
                if (s[0] == 'R')
                    y1 = int.Parse(startParts[1]);
                else
                    x1 = int.Parse(startParts[1]);
            }
            else
            {
                y1 = int.Parse(startParts[1]);
                x1 = int.Parse(startParts[2]);
            }
            // An end reference overrides only the sides it names.
            if (cellRefs.Length >= 2)
            {
                s = cellRefs[1];
                string[] endParts = s.Split(new char[] { 'R', 'C' });
                if (endParts.Length == 2)
                {
                    if (s[0] == 'R')
                        y2 = int.Parse(endParts[1]);
                    else
                        x2 = int.Parse(endParts[1]);
                }
                else
                {
                    y2 = int.Parse(endParts[1]);
                    x2 = int.Parse(endParts[2]);
                }
            }
            else
            {
                // With a single cell, the end equals the start on each side that was given; a side
                // that was not given keeps its default.
                if (y1 > 0) y2 = y1;
                if (x1 > 0) x2 = x1;
            }
        }

        /// <summary>
        /// GetFirstRow uses this to name the file in its message.
        /// </summary>
        public string BaseURI { get { return _ExcelTemplate.BaseURI; } }

        /// <summary>
        /// Returns the ss:RefersTo text of the workbook-level named range, for example
        /// "=Sheet1!R2C1:R9C4", or null when no range has that name.
        /// </summary>
        public string GetNamedRange(string rangeName)
        {
            string xpath = "/ss:Workbook/ss:Names/ss:NamedRange[./@ss:Name='{0}']";
            XmlNode named = _ExcelTemplate.SelectSingleNode(String.Format(xpath, rangeName), XmlNameSpaceMgr("ss"));
            if (named != null)
                return ((XmlElement)named).GetAttribute("ss:RefersTo");
            return null;
        }

        /// <summary>
        /// Lists workbook-level names with their RefersTo text, keyed by ss:Name. A null tableName
        /// keeps every name; otherwise a name is kept only if GetTableName yields that sheet.
        /// SortedList.Add throws on a duplicate key.
        /// </summary>
        public SortedList<string, string> GetNamedRanges(string tableName)
        {
            SortedList<string, string> names = new SortedList<string, string>();
            string xpath = "/ss:Workbook/ss:Names/ss:NamedRange";
            XmlNodeList nodes = _ExcelTemplate.SelectNodes(xpath, XmlNameSpaceMgr("ss"));
            if (nodes != null)
            {
                string cellName;
                string referredCells;
                foreach (XmlElement n in nodes)
                {
                    cellName = n.GetAttribute("ss:RefersTo");
                    if (tableName == null || tableName == GetTableName(cellName, out referredCells))
                        names.Add(n.GetAttribute("ss:Name"), cellName);
                }
            }
            return names;
        }

        /// <summary>
        /// The success flag from NewDocument is dropped here.
        /// </summary>
        public void Load(string fileName)
        {
            NewDocument(fileName, true);
        }

        public bool NewDocument(string template)
        {
            return NewDocument(template, true);
        }

        // Initial load method of excel file
        public bool NewDocument(string template, bool preserveWhitespace)
        {
            // A new worksheet wrapper goes in before the load, so caches from an earlier document
            // never survive. Exceptions from XmlDocument.Load reach the caller, while failures
            // after the load return false.
            _CurrentWorkSheet = new ExcelWorksheet();
            _ExcelTemplate = new XmlDocument();
            _ExcelTemplate.PreserveWhitespace = preserveWhitespace;
            _ExcelTemplate.Load(template);

            // Matches elements named plain Table, across all worksheets, in document order.
            XmlNodeList workSheet = _ExcelTemplate.GetElementsByTagName("Table");

            try
            {
                // An index past the end yields null, and the next call then throws inside the try,
                // which returns false.
                _CurrentWorkSheet.CurrentTable = workSheet[_WorkSheetIndex] as XmlElement;
                _CurrentWorkSheet.RemoveAttributeHeight(_CurrentWorkSheet.CurrentTable);
                // Fills in missing row indices before collecting cells. Later row lookups search
                // by ss:Index, so they rely on this order.
                _CurrentWorkSheet.GetCurrentTableCells(XmlNameSpaceMgr("ss"));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false when no document is loaded or no further Table exists. The index stays
        /// advanced even then.
        /// </summary>
        public bool NextWorkSheet()
        {
            if (_ExcelTemplate == null)
                return false;

            // Each call moves one table on; there is no way back except reloading.
            _WorkSheetIndex++;
            _CurrentWorkSheet = new ExcelWorksheet();
            XmlNodeList workSheet = _ExcelTemplate.GetElementsByTagName("Table");
            try
            {
                _CurrentWorkSheet.CurrentTable = workSheet[_WorkSheetIndex] as XmlElement;
                if (_CurrentWorkSheet.CurrentTable == null)
                    return false;

                _CurrentWorkSheet.RemoveAttributeHeight(_CurrentWorkSheet.CurrentTable);
                _CurrentWorkSheet.GetCurrentTableCells(XmlNameSpaceMgr("ss"));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Starts a process for tempFileName whose working directory is the folder of fileName. A
        /// fileName with no directory part is first passed through OFile.BuildAbsPath, and the
        /// fileName in use is returned.
        /// </summary>
        internal static String OpenSavedFile(String tempFileName, String fileName)
        {
            // Open the file
            Process excelProcess = new Process();
            excelProcess.StartInfo.FileName = tempFileName;
            if (Path.GetDirectoryName(fileName) == "")
                fileName = OFile.BuildAbsPath(null, fileName);
            excelProcess.StartInfo.WorkingDirectory = Path.GetDirectoryName(fileName);
            excelProcess.Start();

            return fileName;
        }

        /// <summary>
        /// Returns false without writing when fileName is null or the dialog flag is set.
        /// </summary>
        public bool SaveAs(string fileName, bool notWork_showDialog = false) 
        {
            if (fileName == null) return false;

            if (notWork_showDialog)
            { return false; }

            return SaveXmlFile(fileName, _ExcelTemplate);
        }

        /// <summary>
        /// Overwrites fileName with UTF-8 XML indented by one space. Any exception while opening or
        /// writing returns false, and a partly written file can remain.
        /// </summary>
        private bool SaveXmlFile(string fileName, XmlDocument xmlDoc)
        {
            bool succeeded = true;

            StreamWriter sw = null;
            XmlWriter writer = null;
            Stream outputStream = null;

            try
            {
                Encoding utf8 = Encoding.UTF8;
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.IndentChars = " ";
                settings.Encoding = utf8;
                // FileMode.Create replaces an existing file.
                outputStream = new FileStream(fileName, FileMode.Create, FileAccess.Write);
                sw = new StreamWriter(outputStream, utf8);
                // The XmlWriter wraps the StreamWriter, so closing in the finally block goes
                // writer, then StreamWriter, then stream, which flushes the outer layers first.
                writer = XmlWriter.Create(sw, settings);

                // Write the document
                xmlDoc.WriteTo(writer);
            }
            catch
            {
                succeeded = false;
            }
            finally
            {
                if (writer != null)
                    writer.Close();
                if (sw != null)
                    sw.Close();
                if (outputStream != null)
                    outputStream.Close();
            }
            return succeeded;
        }

        /// <summary>
        /// Builds a new manager on each call and binds the prefix to whatever URI the root element
        /// declares for it. Two prefixes are used here: ss for the spreadsheet data and x for
        /// conditional formatting.
        /// </summary>
        private XmlNamespaceManager XmlNameSpaceMgr(string prefix)
        {
            // Data in Excel file is specified in the XML namespace. Use XmlNamespaceManager to allow us to extract the data.
            XmlNamespaceManager nsMgr = new XmlNamespaceManager(_ExcelTemplate.NameTable);

            // Taken from the document itself, so the XPath queries follow the namespaces the file
            // declares.
            string uri = _ExcelTemplate.DocumentElement.GetNamespaceOfPrefix(prefix);
            nsMgr.AddNamespace(prefix, uri);

            return nsMgr;
        }

        /// <summary>
        /// row is relative: row 1 is _StartRowIndex. col is absolute, counted the way Excel counts
        /// cells, where a cell with ss:Index jumps to that column and a cell without one takes the
        /// next column. Example: cells Index=3 then no index are columns 3 and 4. If no cell has
        /// column col, nothing changes.
        /// </summary>
        public void SetTableSchemaCell(int row, int col, string cellValue, bool setTypeProperty = false)
        {
            XmlElement r = _CurrentWorkSheet.GetTableRow(XmlNameSpaceMgr("ss"), _StartRowIndex + row - 1);

            int c = 0;
            foreach (XmlNode cell in r.ChildNodes)
            {
                if (cell.LocalName.Equals("Cell", StringComparison.OrdinalIgnoreCase))
                {
                    XmlElement xe = cell as XmlElement;
                    int i;
                    // In the fallback branch, i gets the running count, so both branches compare
                    // the same column number.
                    if (int.TryParse(xe.GetAttribute("ss:Index"), out i))
                        c = i;
                    else
                        i = ++c;
                    if (i == col)
                    {
                        SetCellValue(r.OwnerDocument, xe, cellValue, setTypeProperty);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The same column search as the string overload, but the value is stored as a Number.
        /// </summary>
        public void SetTableSchemaCell(int row, int col, double cellValueDbl)
        {
            XmlElement r = _CurrentWorkSheet.GetTableRow(XmlNameSpaceMgr("ss"), _StartRowIndex + row - 1);

            int c = 0;
            foreach (XmlNode cell in r.ChildNodes)
            {
                if (cell.LocalName.Equals("Cell", StringComparison.OrdinalIgnoreCase))
                {
            XmlElement xe = cell as XmlElement;
                    int i;
                    if (int.TryParse(xe.GetAttribute("ss:Index"), out i))
                        c = i;
                    else
                        i = ++c;
                    if (i == col)
                    {
                        SetCellValue(r.OwnerDocument, xe, cellValueDbl);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// With setTypeProperty true the type is forced to String. With false the type is touched
        /// only when a new Data element has to be created, and is then inferred from the text.
        /// </summary>
        public void SetCellValue(XmlDocument xml, XmlElement cell, string cellValue, bool setTypeProperty = false)
        {
            if (setTypeProperty)
                SetCellValue(xml, cell, cellValue, setTypeProperty, DATATYPE_STRING);
            else
                SetCellValue(xml, cell, cellValue, setTypeProperty, null);
        }

        /// <summary>
        /// Passing Number as the type means a newly created Data element is marked Number.
        /// </summary>
        public void SetCellValue(XmlDocument xml, XmlElement cell, double cellValueDbl, bool setTypeProperty = false)
        {
            // No need to set type property here, since this one is definetly a number (double)
            SetCellValue(xml, cell, System.Xml.XmlConvert.ToString(cellValueDbl), setTypeProperty, DATATYPE_NUMBER);
        }

        /// <summary>
        /// Uses the first Data descendant of the cell, creating one when it is missing and a value
        /// is given. A new Data element always gets a type, inferred when none was passed. A null
        /// value removes the existing Data. Example: an empty cell set to "3.5" with no type flag
        /// gets a Data element of type Number.
        /// </summary>
        private void SetCellValue(XmlDocument xml, XmlElement cell, string cellValue, bool setTypeProperty, string dataTypeStr)
        {
            XmlElement data = null;

            // GetElementsByTagName searches all descendants, not only direct children.
            XmlNodeList nodes = cell.GetElementsByTagName("Data");
            if (nodes.Count > 0)
                data = (XmlElement)nodes[0];

            // Creating the element forces setTypeProperty, so a new Data element is never left
            // without ss:Type.
            if (data == null && cellValue != null)
            {
                data = xml.CreateElement("Data");
                cell.AppendChild(data);
                setTypeProperty = true;
            }
            else if (cellValue == null && data != null)
            {
                cell.RemoveChild(data);
            }

            if (data != null)
            {
                if (setTypeProperty)
                {
                    if (dataTypeStr == null)
                        dataTypeStr = GetTypeOfCellValue(cellValue);
                    SetAttribute(xml, data, "Type", dataTypeStr);
                }
                data.InnerText = cellValue;
            }
        }

        private static string GetTypeOfCellValue(string cellValue)
        {
            string dataTypeStr = null;
            double d;
            // Uses the invariant culture, so only text in the invariant number format counts as a
            // number, independent of the machine settings.
            if (double.TryParse(cellValue, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            {
                // Example: "1e3" and "-2.5" count as Number, while "1,5" and empty text count as
                // String.
                dataTypeStr = DATATYPE_NUMBER;
            }
            else
            {
                dataTypeStr = DATATYPE_STRING;
            }
            return dataTypeStr;
        }

        /// <summary>
        /// Sets an attribute in the ss namespace, creating it with the ss prefix if absent and
        /// overwriting it otherwise; this is how Index and Type are written.
        /// </summary>
        public void SetAttribute(XmlDocument xml, XmlElement node, string attributeName, string value)
        {
            XmlNamespaceManager nsMgr = XmlNameSpaceMgr("ss");

            string uri = nsMgr.LookupNamespace("ss");

            XmlAttribute a = node.GetAttributeNode(attributeName, uri);
            if (a == null)
            {
                a = xml.CreateAttribute("ss", attributeName, uri);
                node.SetAttributeNode(a);
            }
            a.Value = value;
        }

        /// <summary>
        /// Returns null when the cell has no ss:Formula.
        /// </summary>
        public string GetCellFormula(XmlDocument xml, XmlElement cell)
        {
            string formula = null;

            XmlNamespaceManager nsMgr = XmlNameSpaceMgr("ss");
            string uri = nsMgr.LookupNamespace("ss");
            XmlAttribute a = cell.GetAttributeNode("Formula", uri);
            if (a != null)
                formula = a.Value;
            return formula;
        }

        /// <summary>
        /// Creates the attribute with the ss prefix if it is missing, and otherwise overwrites its
        /// value.
        /// </summary>
        public void SetCellFormula(XmlDocument xml, XmlElement cell, string formulaStr)
        {
            XmlNamespaceManager nsMgr = XmlNameSpaceMgr("ss");

            string uri = nsMgr.LookupNamespace("ss");

            XmlAttribute a = cell.GetAttributeNode("Formula", uri);
            if (a == null)
            {
                a = xml.CreateAttribute("ss", "Formula", uri);
                cell.SetAttributeNode(a);
            }
            a.Value = formulaStr;
        }

        /// <summary>
        /// Unlike SetTableSchemaCell, row here is the absolute ss:Index and is not shifted by
        /// _StartRowIndex. Columns follow the same Index-or-next rule, and nothing is written when
        /// the row or column has no cell.
        /// </summary>
        public void SetCellFormula(int row, int col, string formulaStr)
        {
            XmlNamespaceManager nsMgr = XmlNameSpaceMgr("ss");
            string uri = nsMgr.LookupNamespace("ss");

            // Get the xml node of the table based upon the specified row
            XmlElement r = _CurrentWorkSheet.GetTableRow(nsMgr, row);

            // parse all the xml nodes within the row to find the specified column
            int c = 0;
            // Assumes the row exists; GetTableRow returns null for an index no row carries.
            foreach (XmlNode cell in r.ChildNodes)
            {
                if (cell.LocalName.Equals("Cell", StringComparison.OrdinalIgnoreCase))
                {
                    XmlElement xe = cell as XmlElement;
                    int i;
                    if (int.TryParse(xe.GetAttribute("ss:Index"), out i))
                        c = i;
                    else
                        i = ++c;
                    if (col == i)
                    { // create formula attribute node and assign value
                        // SetAttributeNode replaces an existing attribute with the same name, so
                        // an older formula is overwritten.
                        XmlAttribute f = r.OwnerDocument.CreateAttribute("ss", "Formula", uri);
                        f.Value = formulaStr;
                        xe.SetAttributeNode(f);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// index is the zero-based position among the ConditionalFormatting children of the current
        /// worksheet.
        /// </summary>
        public void RemoveRangeCondFormat(int index)
        {
            XmlNamespaceManager nsMgr = XmlNameSpaceMgr("x");

            XmlElement e = _CurrentWorkSheet.GetCondFormat(nsMgr, index);
            XmlNode p = e.ParentNode;
            p.RemoveChild(e);
        }

        /// <summary>
        /// Builds a single-cell R1C1 range; for example row 5, column 2 gives R5C2.
        /// </summary>
        public void SetRangeCondFormat(int index, int row, int col)
        {
            string range = String.Format("R{0}C{1}", row, col);
            SetRangeCondFormat(index, range);
        }

        /// <summary>
        /// Replaces the text of the first Range inside the chosen conditional format. Nothing
        /// changes when either the format or the Range element is missing.
        /// </summary>
        public void SetRangeCondFormat(int index, string range)
        {
            XmlNamespaceManager nsMgr = XmlNameSpaceMgr("x");

            XmlElement e = _CurrentWorkSheet.GetCondFormat(nsMgr, index);
            XmlElement r = null;
            if (e != null)
            {
                XmlNodeList ranges = e.GetElementsByTagName("Range");
                if (ranges != null)
                    r = (XmlElement)ranges[0];
            }
            if (r != null)
                r.InnerText = range;
        }

        /// <summary>
        /// Advances a cursor over the cached cells of the current table until it finds a cell with
        /// a Data value. When rangeName is given, that cell must also carry a NamedCell of that
        /// name. number is the position in the cell list, y and x are the row and column of the
        /// cell last read, and lastRow is that cell's Row element. It returns true with data set
        /// when a match is found, and false with lastRow null once the list runs out.
        /// </summary>
        public bool GetNextData(string rangeName, ref int number, ref int y, ref int x, ref XmlNode lastRow, out object data)
        {
            data = null;
            bool bounded;
            XmlElement cell = null;
            bool hadAnyNamed = false;

            XmlNodeList nodes = null;
            if (_CurrentWorkSheet != null)
                nodes = _CurrentWorkSheet.GetCurrentTableCells(XmlNameSpaceMgr("ss"));

            do
            {
                cell = null;
                hadAnyNamed = false;
                data = null;
                // A missing table or a number outside the list ends the scan.
                bounded = (0 <= number) && (nodes != null && number < nodes.Count);
                if (bounded)
                    cell = nodes[number] as XmlElement;
                else
                    lastRow = null;
            if (cell != null)
            {
                int atRow;
                int atCol;
                // Takes the row from the parent Row's ss:Index, which SetMissedRowIndex has
                // normally written. Counting up by one is the fallback for a row that lacks it.
                bool hasRow = int.TryParse((cell.ParentNode as XmlElement).GetAttribute("ss:Index"), out atRow);
                bool hasCol = int.TryParse(cell.GetAttribute("ss:Index"), out atCol);
                if (hasRow)
                    y = atRow;
                else
                if (lastRow == null || !cell.ParentNode.Equals(lastRow))
                    y++;

                // A new Row element resets x, so its first unindexed cell becomes column 1.
                if (lastRow == null || !cell.ParentNode.Equals(lastRow))
                {
                    lastRow = cell.ParentNode;
                    x = 0;
                }

                // Example: cells Index=2, none, Index=5 give x values 2, 3 and 5.
                if (hasCol)
                    x = atCol;
                else
                    x++;

                    hadAnyNamed = rangeName == null;

                foreach (XmlNode node in cell.ChildNodes)
                {
                    if (node.LocalName.Equals("Data"))
                    {
                        string dataType = ((XmlElement)node).GetAttribute("ss:Type");
                        // Number data is parsed with XmlConvert, which uses the invariant format
                        // and throws on non-numeric text. An unprefixed Data element yields its
                        // InnerText, and a prefixed one yields the text gathered by RecursiveText.
                        if (dataType.Equals(DATATYPE_NUMBER))
                            data = System.Xml.XmlConvert.ToDouble(node.InnerText);
                            else if (node.Prefix == "")
                            {
                                data = node.InnerText;
                            }
                        else
                            data = RecursiveText(node);

                            // If the name has not been seen yet, scanning goes on, because
                            // NamedCell elements can come after Data.
                            if (!hadAnyNamed)
                                continue;
                            break; 
                    }
                    else if (!hadAnyNamed)
                        if (node.LocalName.Equals("NamedCell"))
                        {
                            if (rangeName == null || (((XmlElement)node).GetAttribute("ss:Name") == rangeName))
                            {
                                hadAnyNamed = true;
                                if (data != null)
                                    break;
                            }
                        }
                }

                    // Moves past every examined cell, so the next call starts after the one just
                    // returned.
                    number++;
            }
            }
            while (cell != null && (data == null || !hadAnyNamed));
            return bounded;
        }

        /// <summary>
        /// Joins the values of text and whitespace nodes depth-first. Other node kinds, such as
        /// comments, CDATA and significant whitespace, add nothing.
        /// </summary>
        private object RecursiveText(XmlNode node)
        {
            string text = "";
            foreach (XmlNode child in node.ChildNodes)
                if (child != null)
                {
                    if (child is XmlText)
                        text += child.Value;
                    else
                        if (child is XmlWhitespace)
                            text += child.Value;
                        else
                            if (child is XmlElement)
                                text += RecursiveText(child);
                }     
            return text;
        }

        /// <summary>
        /// Selects the Table whose Worksheet has ss:Name equal to tableName and outputs its
        /// expanded row and column counts. A missing or non-numeric count stays 0, and a failed row
        /// count also leaves the column count at 0. Returns false for a null name or an unknown
        /// sheet, and the table's caches are rebuilt on first use.
        /// </summary>
        public bool UseTable(string tableName, out int rowCount, out int colCount)
        {
            _CurrentWorkSheet = new ExcelWorksheet();
            rowCount = 0;
            colCount = 0;
            if (tableName != null)
            {
                // The name goes straight into a quoted XPath literal.
                string xpath = "/ss:Workbook/ss:Worksheet/ss:Table[./../@ss:Name='{0}']";
                XmlNode table = _ExcelTemplate.SelectSingleNode(String.Format(xpath, tableName), XmlNameSpaceMgr("ss"));
                if (table != null)
                {
                    _CurrentWorkSheet.CurrentTable = (XmlElement)table;
                    try
                    {
                        // Both counts are read in one try, so the second is read only if the first
                        // parses.
                        rowCount = int.Parse(_CurrentWorkSheet.CurrentTable.GetAttribute("ss:ExpandedRowCount"));
                        colCount = int.Parse(_CurrentWorkSheet.CurrentTable.GetAttribute("ss:ExpandedColumnCount"));
                    }
                    catch { }
                }
            }
            return _CurrentWorkSheet.CurrentTable != null;
        }

        /// <summary>
        /// The name of the Worksheet element that holds the current table, or null when no table is
        /// selected.
        /// </summary>
        public string CurrentWorkSheetName {
            get {
                if (_CurrentWorkSheet.CurrentTable != null)
                    return ((XmlElement)_CurrentWorkSheet.CurrentTable.ParentNode).GetAttribute("ss:Name");
                return null;
            }
        }

        /// <summary>
        /// The checked name is written as ss:Name on the current table's Worksheet; nothing is
        /// written when no table is selected.
        /// </summary>
        public void SetCurrentWorkSheetName(string value)
        {
            value = OFile.CheckFileName(OFile.CheckMode.oneWay, value, new char[0]);
            if (_CurrentWorkSheet.CurrentTable != null)
                ((XmlElement)_CurrentWorkSheet.CurrentTable.ParentNode).SetAttribute("ss:Name", value);
        }

        /// <summary>
        /// Resolves a named range to its sheet and first row. The sheet's expanded counts serve as
        /// bounds for open ends, and the row at the range's first index is returned and cached as
        /// the template. Example: "=Data!R3C1:R3C5" selects sheet Data and returns its row with
        /// Index 3. Returns null when the name is missing, refers to #REF!, names an unknown sheet,
        /// or has no such row.
        /// </summary>
        public XmlElement GetFirstRow(string rangeName)
        {
            string rangeRef = GetNamedRange(rangeName);
            if (rangeRef == null || rangeRef.EndsWith("#REF!"))
                String.Format("Range named \"{0}\" not found in file \"{1}\".", rangeName, System.IO.Path.GetFileName(BaseURI));
            else
            {
                string refs;
                string tab = GetTableName(rangeRef, out refs);
                int y1, y2, x1, x2;
                // UseTable replaces the worksheet wrapper, so the template fetched below starts
                // from an empty cache.
                if (UseTable(tab, out y2, out x2))
                {
                    GetIndexBounds(refs, out y1, ref y2, out x1, ref x2);
                    // globalRowManagement false ignores any row offset, so y1 is used exactly.
                    return _CurrentWorkSheet.GetTableRowTemplate(XmlNameSpaceMgr("ss"), y1, false);
                }
            }
            return null;
        }

        /// <summary>
        /// Appends a row reference in R1C1 form, where a bare C means the formula's own column and
        /// C[n] means n columns over. Traces: null with row 5 gives "=R5C"; adding row 7 gives
        /// "=R5C+R7C". With isSumRange, "=R5C" and row 9 give "=SUM(R5C:R9C)". Once a colon is
        /// present, further terms are added with +.
        /// </summary>
        public static string AddToSummation(string formula, int row, int colOffset=0, bool isSumRange=false)
        {
            string rowRefs;
            bool decorate = false;
            if (formula == null)
                rowRefs = "=";
            else if (isSumRange && !formula.Contains(":"))
                {
                    decorate = true;
                    rowRefs = formula + ":";
                }
                else
                rowRefs = formula + "+";

            // Example: colOffset -2 turns R5C into R5C[-2].
            rowRefs += "R" + row.ToString() + "C";
            if (colOffset != 0)
                rowRefs += "[" + colOffset.ToString() + "]";
            // Wraps the whole range in SUM right after the equals sign.
            if (decorate)
                rowRefs = rowRefs.Replace("=", "=SUM(") + ")";
            return rowRefs;
        }

        /// <summary>
        /// Adds a cell reference, such as one from GetCellReference, to a formula. Without
        /// isFactor, terms join with + and the reference's leading = or + is dropped: null then
        /// "='S'!R2C3" gives "='S'!R2C3". With isFactor, the reference becomes a multiplier. Null
        /// gives "=(1)*X", "=A+B" gives "=(A+B)*X", and "=A" gives "=A*X".
        /// </summary>
        public static string AddToSummation(string formula, string cellReference, bool isFactor=false)
        {
            string o;
            if (isFactor)
            {
                // Starting from 1 lets the product form work when there is no earlier formula.
                if (formula == null)
                {
                    o = "=(1";
                    cellReference = cellReference.Replace("=", ")*");
                }
                else
                    if (formula.Contains("+"))
                    {
                        // Parentheses keep the existing sum together before it is multiplied.
                        o = formula.Replace("=", "=(");
                        cellReference = cellReference.Replace("=", ")*");
                    }
                    else
                    {
                        // A formula with no + needs no parentheses.
                        o = formula;
                        cellReference = cellReference.Replace("=", "*");
                    }
            }
            else if (formula == null)
                o = "=";
            else
                o = formula + "+";
            // The reference prefixes built above start with ) or *, so only an = or + left at the
            // front is stripped.
            if (cellReference.StartsWith("=") || cellReference.StartsWith("+"))
                o += cellReference.Substring(1);
            else
                o += cellReference;
            return o;
        }

        /// <summary>
        /// Example: row 4, column 2 on sheet S gives "='S'!R4C2", which is the form GetTableName
        /// splits.
        /// </summary>
        public string GetCellReference(int row, int col)
        {
            return String.Format("='{0}'!R{1}C{2}", CurrentWorkSheetName, row, col);
        }

        #region class ExcelWorksheet

        /// <summary>
        /// Per-table state: the Table element, a cached template row with its row offset, and a
        /// cached cell list. A new instance is made whenever the table changes, which is how these
        /// caches are reset.
        /// </summary>
        class ExcelWorksheet
        {
            /// <summary>
            /// Set by RemoveTemplate to the last row in use, so later template lookups start below
            /// it.
            /// </summary>
            private int _TableSchemaOffset;
            internal XmlElement CurrentTable = null;
            /// <summary>
            /// Cached until ResetTableRowTemplate runs, so the templateIndex and
            /// globalRowManagement arguments count only on the first lookup after a reset.
            /// </summary>
            private XmlElement _TableRowTemplate = null;
            /// <summary>
            /// Built once per instance by GetCurrentTableCells.
            /// </summary>
            private XmlNodeList _CurrentTableCells = null;

            internal void ResetTableRowTemplate(int value)
            {
                _TableRowTemplate = null;
                _TableSchemaOffset = value;
            }

            /// <summary>
            /// Example: with an offset of 10 and templateIndex 2, the template is the row with
            /// Index 13. A found row loses its height attributes before it is cached.
            /// </summary>
            internal XmlElement GetTableRowTemplate(XmlNamespaceManager nameSpaceMgr, int templateIndex=2, bool globalRowManagement=true)
            {
                if (_TableRowTemplate == null && CurrentTable != null)
                {
                    // After rows have been removed, the template row is found below the rows already in use
                    if (_TableSchemaOffset > 0 && globalRowManagement != false)
                        _TableRowTemplate = GetTableRow(nameSpaceMgr, templateIndex+_TableSchemaOffset+1);
                    else
                        _TableRowTemplate = GetTableRow(nameSpaceMgr, templateIndex);
                    // A null result is not cached, so the next call searches again.
                    if (_TableRowTemplate != null)
                        RemoveAttributeHeight(_TableRowTemplate);
                }
                return _TableRowTemplate;
            }

            /// <summary>
            /// A Table loses ss:DefaultRowHeight, and a Row loses ss:AutoFitHeight and ss:Height;
            /// other elements are left unchanged.
            /// </summary>
            internal void RemoveAttributeHeight(XmlElement xe)
            {
                XmlAttribute a;
                switch (xe.LocalName)
                {
                    case "Table":
                        a = (XmlAttribute)xe.Attributes.GetNamedItem("ss:DefaultRowHeight");
                        if (a != null)
                            xe.RemoveAttributeNode(a);
                        break;
                    case "Row":
                        a = (XmlAttribute)xe.Attributes.GetNamedItem("ss:AutoFitHeight");
                        if (a != null)
                            xe.RemoveAttributeNode(a);
                        a = (XmlAttribute)xe.Attributes.GetNamedItem("ss:Height");
                        if (a != null)
                            xe.RemoveAttributeNode(a);
                        break;
                }
            }

            /// <summary>
            /// Returns null when no row matches.
            /// </summary>
            internal XmlElement GetTableRow(XmlNamespaceManager nameSpaceMgr, int rowIndex)
            {
                // Matches only direct Row children with an explicit, exactly equal ss:Index, so
                // rows still lacking one are found only after SetMissedRowIndex.
                string xpath = String.Format("./ss:Row[./@ss:Index='{0}']", rowIndex);
                XmlElement rowIndexElement = CurrentTable.SelectSingleNode(xpath, nameSpaceMgr) as XmlElement;
                return rowIndexElement;
            }

            /// <summary>
            /// Later calls return the same list object without querying again.
            /// </summary>
            internal XmlNodeList GetCurrentTableCells(XmlNamespaceManager nameSpaceMgr)
            {
                if (_CurrentTableCells == null && CurrentTable != null)
                {
                    // Rows without an explicit Index property get one before the cells are collected
                    SetMissedRowIndex(nameSpaceMgr);

                    string xpath = "./ss:Row/ss:Cell";
                    _CurrentTableCells = CurrentTable.SelectNodes(xpath, nameSpaceMgr);
                }
                return _CurrentTableCells;
            }

            /// <summary>
            /// Example: rows with no index, Index=5 and no index become 1, 5 and 6.
            /// </summary>
            void SetMissedRowIndex(XmlNamespaceManager nameSpaceMgr)
            {
            // Rows without an index continue counting from the previous row
            string xpath = "./ss:Row[./@ss:Index]";
            XmlNodeList indexedRows = CurrentTable.SelectNodes(xpath, nameSpaceMgr);
            string allRowsXpath = "./ss:Row";
            XmlNodeList allRows = CurrentTable.SelectNodes(allRowsXpath, nameSpaceMgr);
            if (allRows != null)
            {
                int rowCount = allRows.Count;
                // Skipped when every row already has an index.
                if (indexedRows == null || indexedRows.Count != rowCount)
                {
                    string uri = nameSpaceMgr.LookupNamespace("ss");
                    XmlElement tableRow;
                    int rowIndex = 0;
                    for (int i = 0; i < rowCount; i++)
                    {
                        tableRow = allRows[i] as XmlElement;
                        int parserIndex;
                        // Looks the attribute up by namespace URI, so whatever prefix the file
                        // uses for that namespace is recognised.
                        bool hasRowIndex = int.TryParse(tableRow.GetAttribute("Index", uri), out parserIndex);
                            if (hasRowIndex)
                                rowIndex = parserIndex;
                            else
                            {
                                rowIndex++;
                                // add a new attribute out of namespace ss:Index
                                XmlAttribute att = CurrentTable.OwnerDocument.CreateAttribute("ss", "Index", uri);
                                att.Value = rowIndex.ToString();
                                tableRow.SetAttributeNode(att);
                            }
                    }
                }
            }
            }

            /// <summary>
            /// Looks in the Worksheet element, the parent of the table, and returns null when index
            /// is beyond the formats found.
            /// </summary>
            internal XmlElement GetCondFormat(XmlNamespaceManager nameSpaceMgr, int index)
            {
                string xpath = String.Format("./x:ConditionalFormatting");
                // String.Format with no arguments returns the text unchanged.
                XmlNodeList nodes = CurrentTable.ParentNode.SelectNodes(xpath, nameSpaceMgr);
                if (nodes != null && index < nodes.Count)
                    return nodes[index] as XmlElement;
                return null;
            }
        }

        #endregion ExcelWorksheet Class

        #region class Table

        /// <summary>
        /// In-memory grid of cell values, filled from a sheet by GetTableFromExcel.
        /// </summary>
        public class Table
        {
            public List<Row> Rows;

            public class Row
            {
                public List<Cell> Cells;
            }
            public class Cell
            {
                public Object Value;
            }

            /// <summary>
            /// Selects the current sheet by name, which rebuilds its caches. It allocates a grid of
            /// ExpandedRowCount by ExpandedColumnCount empty cells, then reads every cell with Data
            /// into it. Because headerRows and headerCols are 1, sheet row 1 and column 1 map to
            /// index 0; for example R3C2 lands in Rows[2].Cells[1]. The grid relies on the expanded
            /// counts covering every cell.
            /// </summary>
            public void GetTableFromExcel(ExcelAutomation excelFile)
            {
                string tabName = excelFile.CurrentWorkSheetName;
                string refName = null;

                int headerRows = 1, rowCount;
                int headerCols = 1, colCount;
                if (excelFile.UseTable(tabName, out rowCount, out colCount))
                {
                    Rows = new List<Row>();
                    // Rows and columns are counted from 1 up to and including each count.
                    for (int r = headerRows; r <= rowCount; r++)
                    {
                        Row row = new Row();
                        Rows.Add(row);
                        row.Cells = new List<Cell>();
                        for (int c = headerCols; c <= colCount; c++)
                        {
                            Cell cell = new Cell();
                            row.Cells.Add(cell);
                        }
                    }
                    int number = 0;
                    int y = 0;
                    int x = 0;
                    XmlNode lastRow = null;
                    object data;
                    // A null rangeName makes GetNextData stop at every cell with Data, and it
                    // returns true only together with a value and its y and x.
                    while (excelFile.GetNextData(refName, ref number, ref y, ref x, ref lastRow, out data))
                        Rows[y - headerRows].Cells[x - headerCols].Value = data;
                }
            }
        }

        #endregion Table Class
    }

    #endregion ExcelAutomation Class
}
