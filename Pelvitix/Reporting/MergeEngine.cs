using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Drawing;
using System.Text.RegularExpressions;

using Pelvitix.Reporting.DataSources;
using Aspose;

using stringV2 = Pelvitix.Reporting.stringV2;

using Aspose.Words;
using Aspose.Words.Drawing;
using Aspose.Words.Tables;
using Aspose.Words.Fields;


namespace Pelvitix.Reporting
{
    /// <summary>
    /// Keeps per-report state (sources, ranges, resource cache, analysis flag) between calls, so
    /// one instance works on one report at a time.
    /// </summary>
    public class MergeEngine
    {
        /// <summary>
        /// Will be raised by MergEngine in the case of an Error
        /// </summary>
        public static event MergeErrorHandler MergeError;
        /// <summary>
        /// Raised for fields of type "event" through Merge_EventField; the handler receives the
        /// field wrapped in EventFieldArgs, and any change to the document is left to the handler
        /// because the engine inserts nothing for such fields.
        /// </summary>
        public event EventFieldHandler EventFieldCallback;

        /// <summary>
        /// Asked first for every image shape passed to Merge_TemplateImage; a handler returning
        /// true tells the engine the shape is dealt with, so no image lookup or filling follows.
        /// </summary>
        public event ImageFieldHandler TemplateImageCallback; 

        /// <summary>
        /// Source of the Document and Translator used by every scan and merge; set only in Init.
        /// </summary>
        private BaseReport _Report;
        /// <summary>
        /// Images keyed by name: "img" fields look them up by FieldName, template image shapes by
        /// their AlternativeText.
        /// </summary>
        private Dictionary<string, Image> dataSource_Images;
        /// <summary>
        /// Record sources keyed by DataSourceName; Merge_Table falls back to this lookup with the
        /// table field's FieldName when no source is passed.
        /// </summary>
        private Dictionary<string, IDataSource> dataSource_Records;
        /// <summary>
        /// Set only by Execute_DocumentAnalysis. While false, GetRanges re-scans the document on
        /// each call; once true, GetRanges and Execute_FullMerge reuse the stored _Ranges and
        /// _AllReportFields.
        /// </summary>
        private bool _IsAnalysed;
        /// <summary>
        /// MERGEFIELDs of all section bodies from the last scan in GetRanges, without range fields
        /// that were rejected as duplicates; Execute_FullMerge merges this list.
        /// </summary>
        private List<ReportField> _AllReportFields;
        /// <summary>
        /// Verified ranges by name, without the RESOURCES range; entries leave the dictionary once
        /// merged or deleted.
        /// </summary>
        private Dictionary<string, Range> _Ranges;
        /// <summary>
        /// The verified range named RESOURCES whose tables serve GetResource; null while no such
        /// range was found.
        /// </summary>
        private Range _ResourceRange;
        /// <summary>
        /// Created on first use by GetResource, filled only when Options.CacheResources is set, and
        /// cleared at the end of Execute_FullMerge.
        /// </summary>
        private Dictionary<string, Table> _ResourceCache;

        /// <summary>
        /// Static, so the sender is a fresh object rather than an engine instance and handlers
        /// receive errors of every engine. Without a handler the error is dropped and the calling
        /// merge step continues after it either way.
        /// </summary>
        public static void OnMergeError(MergeErrorEventArgs e)
        {            
            if (MergeError != null)
            {
                MergeError(new object(), e);
            }
        }

        private void OnFieldEvent(EventFieldArgs e)
        {
            if (EventFieldCallback != null)
            {
                EventFieldCallback(e);
            }
        }

        /// <summary>
        /// Returns false when no handler is attached, so Merge_TemplateImage runs its default
        /// filling.
        /// </summary>
        private bool OnTemplateImage(TemplateImageEventArgs e)
        {
            if (TemplateImageCallback != null)
            {
                return TemplateImageCallback(e);
            }
            return false;
        }



        /// <summary>
        /// ExplicitCapture makes only named groups such as ConstName capture;
        /// IgnorePatternWhitespace would drop literal spaces from a pattern, and none of the three
        /// patterns below contains any; Compiled suits regexes held in static fields and reused for
        /// every field.
        /// </summary>
        static RegexOptions _RegExOptions = RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace ;

        /// <summary>
        /// Lazy match of anything between angle brackets on one line, so "&lt;b&gt;" in
        /// "&lt;b&gt;x&lt;/b&gt;" matches on its own; since the dot does not cross line breaks, a
        /// "&lt;" and "&gt;" on different lines do not count. Plain text such as "a &lt; b &gt; c"
        /// also matches, so ContainsHtml treats it as HTML.
        /// </summary>
        static Regex _HtmlTagsRegEx = new Regex(@"<.*?>", _RegExOptions );
        /// <summary>
        /// Matches entity-like text such as "&amp;amp;" or "&amp;nbsp;": an ampersand, word
        /// characters and a semicolon; the "&amp;T;" inside "AT&amp;T;" matches as well.
        /// </summary>
        static Regex _HtmlEncodecSignsRegEx = new Regex(@"[&]\w+[;]", _RegExOptions );
        /// <summary>
        /// Finds $Name$ placeholders; in "$Unit$/h" the ConstName group captures "Unit".
        /// </summary>
        static Regex _ConstantsRegEx = new Regex(@"[$](?<ConstName>\w+)[$]", _RegExOptions);

        /// <summary>
        /// Values of the allow_html field option as parsed by AllowHtml from the option's first
        /// letter; Merge_TableField uses them to choose between plain text, HTML runs and HTML
        /// blocks.
        /// </summary>
        enum OptionValues_AllowHtml { f, t, complex }

        private MergeOptions _MergeOptions = new MergeOptions();

        /// <summary>
        /// Name-to-text values used by ReplaceConstants for a field's pre and post text and by
        /// Merge_SimpleTranslation for translation parameters; names not present here are left as
        /// written.
        /// </summary>
        public Dictionary<string, string> Constants = new Dictionary<string, string>();

        /// <summary>
        /// Empty Contructor
        /// </summary>
        public MergeEngine()
        {
        }

        public MergeEngine(BaseReport report)
        {
            Init(report);
        }


        /// <summary>
        /// Options for the "update"-behaviour if the Document will be merged
        /// </summary>
        public MergeOptions Options
        {
            get { return this._MergeOptions; }
            set { this._MergeOptions = value; }
        }

        /// <summary>
        /// Sets the report and replaces both source dictionaries with empty ones, so calling it
        /// again drops earlier AddDataSource registrations; range, resource and analysis state are
        /// left as they are.
        /// </summary>
        public void Init(BaseReport report)
        {
            this._Report = report;
            this.dataSource_Images = new Dictionary<string, Image>();
            this.dataSource_Records = new Dictionary<string, IDataSource>();
        }

        /// <summary>
        /// Creates and returns an DataSource-Object from a System.Data.DataTable
        /// </summary>
        /// <param name="dataTable">System.Data.DataTable with column-data</param>
        /// <returns>Data-Source with rows from the DataTable</returns>
        public static IDataSource CreateDataSource(DataTable dataTable)
        {
            // A null table gives a null source instead of an exception.
            IDataSource ret = null;
            if (dataTable != null)
            {
                ret = new DsrcTable(dataTable);
            }
            return ret;
        }

        /// <summary>
        /// Adds an predefined Datasource, using the DataSource.DataSourceName as Key for the Dictionary
        /// If there is an entry with the same Key in the dictionary you will get an Exception!
        /// </summary>
        /// <param name="dataSource">Pelvitix.Reporting.DataSources.IDataSource</param>
        public void AddDataSource(IDataSource dataSource)
        {
            // Dictionary.Add throws ArgumentException when the name is already registered; image
            // and record sources use separate dictionaries, so the same name may appear in both.
            dataSource_Records.Add(dataSource.DataSourceName, dataSource);
        }

        /// <summary>
        /// Adds an DataTable-Datasource by generating an Pelvitix.Reporting.DataSources.DsrcTable-Instance
        /// and using the DataTable.TableName it as Key for the Dictionary 
        /// If there is an entry with the same Key in the dictionary you will get an Exception!
        /// </summary>
        /// <param name="dataTable">System.Data.DataTable with column-data</param>
        public void AddDataSource(DataTable dataTable)
        {
            // A null table is ignored without error.
            if (dataTable != null)
            {
                DsrcTable dSrc = new DsrcTable(dataTable);
                if (stringV2.IsNullOrWhiteSpace(dSrc.DataSourceName))
                {
                    // Unnamed tables get a key from the current count, e.g. the third record
                    // source registered gets "RecDataSource_2"; if that key is already taken, Add
                    // throws as for any duplicate.
                    dSrc.DataSourceName = "RecDataSource_" + dataSource_Records.Count;
                }
                dataSource_Records.Add(dSrc.DataSourceName, dSrc);
            }
        }

        /// <summary>
        /// Adds an image Datasource by the Dictionary
        /// If there is an entry with the same Key in the dictionary you will get an Exception!
        /// </summary>
        /// <param name="imageName">Unique identifier of the image</param>
        /// <param name="image">System.Drawing.Image</param>
        public void AddDataSource(string imageName, Image image)
        {
            dataSource_Images.Add(imageName, image);
        }

        /// <summary>
        /// Rewinds the source and reads records until GetNextRecord returns an empty dictionary,
        /// disposing each IDisposable value such as a System.Drawing.Image; afterwards the source
        /// has been read to its end. Static, so it needs no engine instance.
        /// </summary>
        public static void ClearDataSource(IDataSource src)
        {
            src.Reset();
            Dictionary<string, object> record;
            // A record with no entries ends the loop, so records after one empty record are
            // neither read nor disposed.
            while ((record = src.GetNextRecord()).Count > 0)
            {
                foreach (var item in record.Values)
                {
                    if (item != null && item is IDisposable)
                    {
                        ( (IDisposable) item ).Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Parse all document-sections for MERGEFIELD instructions
        /// Every section will be parsed (header, footer, body)
        /// </summary>
        /// <returns>a list with all contained mergefields </returns>
        public List<ReportField> GetReportFields()
        {
            // Only section bodies are scanned; header and footer fields are collected separately
            // by GetHeaderFooterReportFields and so never enter _AllReportFields.
            List<ReportField> list = new List<ReportField>();

            foreach (Aspose.Words.Section section in _Report.Document.Sections)
            {
                foreach (FieldStart fs in section.Body.GetChildNodes(NodeType.FieldStart, true))
                {
                    // Fields nested in tables or other containers count too, because GetChildNodes
                    // searches deep; AddReportFieldToList keeps only MERGEFIELDs for which
                    // ReportField.Create returns an object.
                    this.AddReportFieldToList(fs, list);
                }
            }
            return list;
        }



        /// <summary>
        /// Gets the MERGEFIELDs from the body of the given document section
        /// </summary>
        /// <param name="node">Aspose.Words.Section</param>
        /// <returns>a list of the MERGEFIELDs</returns>
        public List<ReportField> GetReportFields(CompositeNode node)
        {
            // Works on any composite node, e.g. a single table; Merge_Table(Table, ...) and
            // GetResource use it to find marker fields inside one table.
            List<ReportField> retList = new List<ReportField>();

            foreach (FieldStart fs in node.GetChildNodes(NodeType.FieldStart, true))
            {
                AddReportFieldToList(fs, retList);
            }

            return retList;
        }

        /// <summary>
        /// Gets all Header-And-Footer-ReportFields of the document
        /// </summary>
        /// <returns></returns>
        public List<ReportField> GetHeaderFooterReportFields()
        {
            List<ReportField> fieldList = new List<ReportField>();

            foreach (Section section in _Report.Document.Sections)
            {
                // Each HeaderFooter node a section holds is searched deep, so fields in tables
                // inside headers and footers are found as well.
                foreach (HeaderFooter header in section.HeadersFooters)
                {
                    foreach (FieldStart fs in header.GetChildNodes(NodeType.FieldStart, true))
                    {
                        AddReportFieldToList(fs, fieldList);
                    }
                } // foreach (HeaderFooter header in section.HeadersFooters)
            } // foreach (Section section in report.Document.Sections)
            return fieldList;
        }

        /// <summary>
        /// Gets the Report-Field from the given Aspose.Word-Range
        /// </summary>
        /// <param name="range"></param>
        /// <returns></returns>
        public List<ReportField> GetRangeReportFields(Range range)
        {
            List<ReportField> retList = new List<ReportField>();
            // A range that is not verified yields an empty list.
            if (range.IsVerified)
            {
                bool isEnd = false;

                Aspose.Words.Node node = range.StartNode; 
                Aspose.Words.Node endNode = range.EndNode;


                // zur Node der Top-Ebene aufsteigen
                while (node.ParentNode.NodeType != NodeType.Body)
                {
                    // Range markers may sit deep inside paragraphs or table cells; walking up to
                    // the node whose parent is the Body gives block-level nodes whose siblings can
                    // be stepped through in document order.
                    node = node.ParentNode;
                }

                // The end marker is lifted the same way, so the loop below can stop on reference
                // equality with a block-level node. Example: if the end field sits in a table
                // cell, endNode becomes that whole table.
                while (endNode.ParentNode.NodeType != NodeType.Body)
                {
                    endNode = endNode.ParentNode;
                }


                Aspose.Words.Node currentNode = node;

                while (!isEnd)
                {
                    // The walk stops after the top-level node holding the range end field, so its
                    // fields are still included.
                    if (currentNode == endNode)
                    {
                        isEnd = true; // letzter Durchlauf
                    }

                    // Non-composite top-level nodes hold no fields and are only stepped over.
                    if (currentNode.IsComposite)
                    {
                        foreach (FieldStart fs in ((CompositeNode)currentNode).GetChildNodes(NodeType.FieldStart, true))
                        {
                            AddReportFieldToList(fs, retList);
                        }
                    }

                    // At the end of a section's body the walk continues at the first child of the
                    // next section's body, so a range starting in one section and ending in a
                    // later one is covered; the isEnd check keeps the walk from moving on after
                    // the final node.
                    if (currentNode.NextSibling == null && !isEnd)
                    {
                        // zur nächsten Seite weiterklettern
                        Section section = (Section)currentNode.GetAncestor(NodeType.Section).NextSibling;
                        currentNode = section.Body.FirstChild;
                    }
                    else
                    {
                        currentNode = currentNode.NextSibling;
                    }

                }
                // The begin and end markers lie inside the walked nodes and were collected too;
                // taking them out keeps callers from merging the markers as content.
                retList.Remove(range.RangeBegin);
                retList.Remove(range.RangeEnd);
            }
            return retList;
        }

        /// <summary>
        /// Gets a Dictionary of all found Ranges by the Rangename as key
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, Range> GetRanges()
        {
            // Each call without a prior Execute_DocumentAnalysis rebuilds _AllReportFields and
            // _Ranges from the current document, dropping whatever was stored before.
            if (!_IsAnalysed)
            {

                _AllReportFields = GetReportFields();
                _Ranges = new Dictionary<string, Range>();
                Dictionary<string, Range> helpDict = new Dictionary<string, Range>();
                // Both marker kinds count; a begin and an end field sharing a FieldName form one
                // range.
                List<ReportField> _RangeList = _AllReportFields.FindAll(delegate(ReportField rec) { return rec.FieldTyp == "rBegin" || rec.FieldTyp == "rEnd"; });
                // A single marker cannot form a range, so it is reported and removed; two or more
                // are paired by name in the default branch; none leaves _Ranges empty.
                switch (_RangeList.Count)
                {
                    case 1:
                        OnMergeError(new MergeErrorEventArgs( "Die Anzahl der Rangefelder ist zu gering, um einen Range aufzubauen"));
                        foreach (ReportField reportField in _RangeList)
                        {
                            reportField.Remove(Options.RemoveEmptyParagraphs);
                        }
                        break;
                    default:
                        foreach (ReportField reportField in _RangeList)
                        {
                            Range pendingRange;
                            string rangeName = reportField.FieldName;
                            var _MergeError = new MergeErrorEventArgs("Ungültiges Range-Element (Duplette) entfernt: " + reportField.MergeFieldName);
                            // The first marker of a name opens a pending Range in helpDict and the
                            // second completes it through TrySetBeginEndField; a verified range
                            // moves to _Ranges or, if named RESOURCES, to _ResourceRange. Example:
                            // rBegin A, rEnd A, rBegin A gives range A and rejects the third field
                            // as a duplicate.
                            if (!_Ranges.ContainsKey(rangeName))
                            {
                                if (helpDict.TryGetValue(rangeName, out pendingRange))
                                {
                                    // A marker the pending range refuses is reported, dropped from
                                    // _AllReportFields and removed from the document; the range
                                    // stays pending for a later partner.
                                    if (!pendingRange.TrySetBeginEndField(reportField))
                                    {
                                        OnMergeError(_MergeError);
                                        _AllReportFields.Remove(reportField);
                                        reportField.Remove(Options.RemoveEmptyParagraphs);
                                    }
                                    if (pendingRange.IsVerified)
                                    {
                                        // The RESOURCES range is kept out of _Ranges, so
                                        // Execute_FullMerge and DeleteUnmergedRanges handle it
                                        // apart from the ordinary ranges.
                                        if (pendingRange.RangeName == "RESOURCES")
                                        {
                                            _ResourceRange = pendingRange;
                                            helpDict.Remove(reportField.FieldName); 
                                        }
                                        else
                                        {
                                            _Ranges.Add(pendingRange.RangeName, pendingRange);
                                            helpDict.Remove(reportField.FieldName); 
                                            
                                        }
                                    }
                                }
                                else
                                {
                                    helpDict.Add(reportField.FieldName, new Range(reportField));
                                }
                            }
                            else
                            {
                                OnMergeError(_MergeError);
                                _AllReportFields.Remove(reportField);
                                reportField.Remove(Options.RemoveEmptyParagraphs);
                            }
                        }
                        break;
                    case 0:
                        break;
                }

                // Ranges still pending here never got a matching partner; they are dismantled
                // through RemoveRange(false), the same call Execute_FullMerge uses for verified
                // ranges.
                foreach (Range rangeUnvalid in helpDict.Values)
                {
                    rangeUnvalid.RemoveRange(false);
                }
            }

            // With _IsAnalysed set this is the dictionary stored by Execute_DocumentAnalysis,
            // which later merges and deletions keep shrinking.
            return _Ranges;

        }

        /// <summary>
        /// Gets a Resource, specified by the parameter resourceName
        /// </summary>
        /// <param name="resourceName"></param>
        /// <returns></returns>
        public Table GetResource(string resourceName)
        {
            // Returns a fresh copy of the template table holding the "resource" field of the given
            // name, or null after raising MergeError; callers may change or insert the copy
            // without touching the template.
            Table retTable = null;
            if (_ResourceCache == null)
            {
                _ResourceCache = new Dictionary<string, Table>();
            }

            // With caching off the cache dictionary stays empty, so every call walks the RESOURCES
            // range again.
            if (Options.CacheResources && _ResourceCache.TryGetValue(resourceName, out retTable))
            {
                // A deep clone is handed out so the cached original stays unchanged for the next
                // request.
                return (Table)retTable.Clone(true);
            }


            if (_ResourceRange != null)
            {
                List<ReportField> _ResourceRangeFields = GetRangeReportFields(_ResourceRange);
                // Names are compared with ==, so "Logo" and "logo" are different resources.
                ReportField _ResourceField = _ResourceRangeFields.Find(delegate(ReportField rec) { return rec.FieldName == resourceName && rec.FieldTyp == "resource"; });
                if (_ResourceField != null)
                {
                    // GetAncestor returns null when the field is not inside a table, which leads
                    // to the error branch below.
                    retTable = _ResourceField.ParentParagraph.GetAncestor(NodeType.Table) as Table;
                    if (retTable != null)
                    {
                        if (Options.CacheResources)
                        {
                            // The marker field is removed from the cached original itself, so
                            // every later clone comes without it; the table stays inside the
                            // RESOURCES range until that range is removed.
                            _ResourceField.Remove(false);
                            _ResourceCache.Add(resourceName, retTable);
                            return (Table)retTable.Clone(true);
                        }
                        else
                        {
                            Table clonedTable = (Table)retTable.Clone(true);
                            // Without caching the template keeps its marker, so the marker is
                            // looked up again in the clone and removed only there.
                            ReportField _rField = GetReportFields(clonedTable).Find(delegate(ReportField rec) { return rec.FieldTyp == "resource"; });
                            _rField.Remove(false);
                            return clonedTable;

                        }
                    }
                    else
                    {
                        OnMergeError(new MergeErrorEventArgs("Das Resource-Feld " + _ResourceField.MergeFieldName + " wurde nicht innerhalb einer Tabelle plaziert."));
                    }
                }
                else
                {
                    OnMergeError(new MergeErrorEventArgs("Es konnte keine Resource mit dem Namen: " + resourceName + " gefunden werden"));
                }
            }
            else
            {
                OnMergeError(new MergeErrorEventArgs("Die angefragte Resource (" + resourceName + ") kann nicht geladen werden, weil kein Resource-Range existiert"));
            }
            return null;
        }



        /// <summary>
        /// Analyses the Table
        /// PreConditions: The Table-Report-Field has been removed
        /// </summary>
        /// <param name="table"></param>
        /// <param name="transposed"></param>
        /// <param name="deepFields"></param>
        /// <returns></returns>
        public ReportTable BuildReportTable(Table table, bool transposed, bool deepFields)
        {

            // Maps the template table onto a ReportTable: cells are assigned to record slots,
            // "col" fields and template images become per-record entries, and all other fields are
            // merged at once, one time per table. The table field itself has to be gone already,
            // because a "table" field reaching the default branch goes through
            // Merge_AnyField_ByType into Merge_Table on the same table again.
            ReportTable reportTable = new ReportTable();
            bool _recordField_exists = false;
            if (transposed)
            {
                // Transposed tables define one record slot per "row" field in the first row, and
                // that cell's index becomes the slot's offset; only direct children of each cell's
                // first paragraph are searched.
                for (int i = 0; i < table.FirstRow.Cells.Count; i++)
                {
                    Aspose.Words.Tables.Cell cell = table.FirstRow.Cells[i];
                    foreach (Aspose.Words.Fields.FieldStart fs in cell.FirstParagraph.GetChildNodes(NodeType.FieldStart, false))
                    {
                        ReportField reportField = ReportField.Create(fs);
                        if (reportField != null && reportField.FieldTyp == "row")
                        {
                            reportTable.AddRecord(reportField);
                            reportTable.SetOffset(i);
                            _recordField_exists = true;                            
                        }
                    }
                }
            }
            // Without "row" fields, and always for non-transposed tables, the whole table is one
            // record slot starting at offset 0.
            if (!_recordField_exists)
            {
                reportTable.AddRecord();
                reportTable.SetOffset(0);
            }



            for (int RowNr = 0; RowNr < table.Rows.Count; RowNr++)
            {
                Row _Row = table.Rows[RowNr];
                for (int CellNr = 0; CellNr < _Row.Cells.Count; CellNr++)
                {
                    Cell _cell = _Row.Cells[CellNr];
                    foreach (Paragraph _par in _cell.Paragraphs)
                    {
                        // ToArray takes a snapshot, because merging a field changes the
                        // paragraph's children while the loop runs. "row" fields are met here
                        // again and reach the default branch, where Merge_AnyField_ByType has no
                        // case for them and leaves them alone.
                        foreach (Node _child in _par.GetChildNodes(NodeType.FieldStart, false).ToArray())
                        {
                            var _field = ReportField.Create((_child as FieldStart));
                            if (_field != null)
                            {
                                switch (_field.FieldTyp)
                                {
                                    case "col":
                                        // CalcRecordIndex turns the cell number into the record
                                        // slot that owns the column.
                                        reportTable.AddFieldToRecord(_field, reportTable.CalcRecordIndex(CellNr));
                                        continue;
                                    default:
                                        Merge_AnyField_ByType(_field);
                                        continue;
                                }
                            }
                        } // foreach
                        foreach (Node _shapeChild in _par.GetChildNodes(NodeType.Shape, false).ToArray())
                        {
                            var _shape = (_shapeChild as Aspose.Words.Drawing.Shape);
                            // Only image shapes with a non-empty AlternativeText count as template
                            // images.
                            if (_shape != null && _shape.HasImage && _shape.AlternativeText.Length > 0)
                            {
                                // A negative index is treated as a cell outside every record slot,
                                // so such an image is filled immediately from dataSource_Images
                                // instead of per record.
                                if (reportTable.CalcRecordIndex(CellNr) >= 0)
                                {
                                    reportTable.AddImageToRecord(_shape, reportTable.CalcRecordIndex(CellNr));
                                }
                                else
                                {
                                    Merge_TemplateImage(_shape, null); 
                                }
                            }
                        }
                    } // foreach
                    // Nested tables directly inside the cell are searched deep, but their "col"
                    // fields and images join the record only with deepFields set; otherwise those
                    // "col" fields are skipped.
                    foreach (Table _innerTable in _cell.Tables)
                    {
                        foreach (Node _child in _innerTable.GetChildNodes(NodeType.FieldStart, true).ToArray())
                        {


                            var _field = ReportField.Create((_child as FieldStart));
                            if (_field != null)
                            {
                                switch (_field.FieldTyp)
                                {
                                    case "col":
                                        if (!deepFields) { continue; }
                                        reportTable.AddFieldToRecord(_field, reportTable.CalcRecordIndex(CellNr));
                                        continue;
                                    // A nested table field inside a record slot is kept for
                                    // Merge_RecordOfReportTable, so each record can supply its own
                                    // source for the inner table; outside a slot it is merged now,
                                    // looking up its source by name.
                                    case "table":
                                    case "tableT":
                                        if (reportTable.CalcRecordIndex(CellNr) >= 0)
                                        {
                                            reportTable.AddTableFieldToRecord(_field, reportTable.CalcRecordIndex(CellNr));
                                        }
                                        else
                                        {
                                            Merge_AnyField_ByType(_field);
                                        }
                                        continue;
                                    default:
                                        Merge_AnyField_ByType(_field);
                                        continue;
                                }
                            }
                        }
                        if (deepFields)
                        {
                            foreach (Node _shapeChild in _innerTable.GetChildNodes(NodeType.Shape, true).ToArray())
                            {
                                var _shape = (_shapeChild as Aspose.Words.Drawing.Shape);
                                if (_shape != null && _shape.HasImage && _shape.AlternativeText.Length > 0)
                                {
                                    if (reportTable.CalcRecordIndex(CellNr) >= 0)
                                    {
                                        reportTable.AddImageToRecord(_shape, reportTable.CalcRecordIndex(CellNr));
                                    }
                                    else
                                    {
                                        Merge_TemplateImage(_shape, null); 
                                    }
                                }
                            }
                        }
                    }
                } // for over cells
            }//for over rows
            return reportTable;
        }

        /// <summary>
        /// Dispatches one field on its FieldTyp; fields already removed and types without a case,
        /// such as "col", "row", "resource" or the range markers, are left unchanged. Any exception
        /// becomes a MergeError, and only with Options.StopExecutionOnError does an
        /// ExecutionStoppedException leave this method.
        /// </summary>
        public void Merge_AnyField_ByType(ReportField field)
        {
            try
            {
                if (!field.IsRemoved)
                {
                    switch (field.FieldTyp)
                    {
                        case "tr":      Merge_SimpleTranslation(field); break;
                        case "extr":    Merge_ExtendedTranslation(field); break;
                        case "event":   Merge_EventField(field); break;
                        case "img":     Merge_Image(field, null); break;
                        case "table":
                        // Table fields get null as source, so Merge_Table looks up a record source
                        // named like the field.
                        case "tableT":  Merge_Table(field, null); break;
                        default: break;
                    }
                }
            }
            catch (Exception error)
            {
                OnMergeError(new MergeErrorEventArgs("Feld konnte nicht gemerged werden: " + field.MergeFieldName, error));
                if (Options.StopExecutionOnError)
                {
                    throw new ExecutionStoppedException();
                }
            }
        }

        /// <summary>
        /// Merges an Event-Field...
        /// The EventCallBack-OnEvent- (An-event) will be triggered...
        /// </summary>
        /// <param name="field">The Reporting-Field</param>
        public void Merge_EventField(ReportField field)
        {
            // Only raises EventFieldCallback; without a handler the field stays in the document
            // untouched.
            OnFieldEvent(new EventFieldArgs(field));
        }

        /// <summary>
        /// Merges a List of Report-Fields
        /// </summary>
        /// <param name="list">The List of Report-Fields</param>
        /// <returns>de: Übergebene Liste mit den entsprechend gemergten
        /// Report-Feldern</returns>
        public List<ReportField> Merge_FieldList(List<ReportField> list)
        {
            // Merges in list order and returns the same list object, so callers can check
            // afterwards which entries are IsRemoved.
            for (int index = 0; index < list.Count; index++)
            {
                ReportField field = list[index];

                Merge_AnyField_ByType(field);
            }
            return list;
        }

        /// <summary>
        /// Merges an Image by a Image or by the DataSource-Key
        /// </summary>
        /// <param name="field">The Report-Field with the content. The DataSource-Key 
        /// will be set by Field.FieldName and all Image-Options for this field will be used</param>
        /// <param name="img"></param>
        public void Merge_Image(ReportField field, Image img)
        {
            try
            {
                // Without a passed image the field's FieldName selects an entry of
                // dataSource_Images; a missing entry is reported and the field stays as it is.
                if (img == null)
                {
                    if (!dataSource_Images.TryGetValue(field.FieldName, out img))
                    {
                        OnMergeError(new MergeErrorEventArgs("Grafik-Datenquelle nicht gefunden: " + field.FieldName));
                        return;
                    }
                }
                Shape shape = new Shape(field.Document, ShapeType.Image);
                shape.ImageData.SetImage(img);
                // The shape takes the image's own size in points, with no scaling to the page or
                // cell.
                shape.Width = shape.ImageData.ImageSize.WidthPoints;
                shape.Height = shape.ImageData.ImageSize.HeightPoints;
                shape.WrapType = WrapType.Inline;


                // The picture goes right after the field's end node in the same paragraph, so it
                // appears where the field result would be.
                field.ParentParagraph.InsertAfter(shape, field.EndNode);

                // Otherwise the field stays in front of the inserted picture.
                if (Options.RemoveMergedFields)
                {
                    field.Remove(Options.RemoveEmptyParagraphs);
                }
            }
            catch (Exception error)
            {
                OnMergeError(new MergeErrorEventArgs("Fehler beim Einmischen einer Grafik: " + field.FieldName, error));
                if (Options.StopExecutionOnError)
                {
                    throw new ExecutionStoppedException();
                }
            }
        }

        /// <summary>
        /// Merges an Template-Image. The AlternativeText-Property of the
        /// Aspose.Words.Drawing.Shape specifies the DataSource-Key.
        /// If the text property "AlternativeText" is NULL no merge will be done
        /// The ImgTemplateEvent (if wanted/registered) will be fired only if
        /// the "AlternativeText" of the shape is NOT null or an empty string.
        /// </summary>
        /// <param name="shape">The Shape to merge</param>
        /// <param name="targetImage">Provide a Image-Instance if you want to set it without a
        /// DataSource. The AlternativeText-Key will be used for the ImgTemplateEvent</param>
        public void Merge_TemplateImage(Shape shape, Image targetImage = null)
        {
            // Non-image shapes are ignored entirely, and the TemplateImageCallback is not raised
            // for them.
            if (shape.IsImage)
            {
                bool fillSpaceByImage = false;
                bool eventDidHandle = OnTemplateImage(new TemplateImageEventArgs(shape, targetImage));

                if (!eventDidHandle) // if event returns true do no more
                {
                    // An explicitly passed image wins over the AlternativeText lookup; a shape
                    // with neither a passed image nor AlternativeText is left as it is.
                    if (targetImage != null)
                    {
                        FillShape(shape, targetImage);
                    }
                    else if (shape.AlternativeText != null && shape.AlternativeText.Length > 0)
                    {
                        if (dataSource_Images.TryGetValue(shape.AlternativeText, out targetImage))
                        {
                            FillShape(shape, targetImage);
                        }
                        else
                        {
                            // A missing source keeps the shape and its current picture.
                            OnMergeError(new MergeErrorEventArgs("Grafik-Datenquelle nicht gefunden - Bild bleibt erhalten: " + shape.AlternativeText));
                        }
                    }
                }

                if (fillSpaceByImage)
                {
                    RemoveShape(shape);
                }
            }

        }

        /// <summary>
        /// Removes a shape and, with Options.RemoveEmptyParagraphs, also its paragraph once nothing
        /// else is left in it.
        /// </summary>
        private void RemoveShape(Aspose.Words.Drawing.Shape shape)
        {
            // The parent is read before Remove, since a removed shape no longer sits in a
            // paragraph.
            var parentParagraph = shape.ParentParagraph;

            shape.Remove();
            if (Options.RemoveEmptyParagraphs && !parentParagraph.HasChildNodes)
            {
                parentParagraph.Remove();
            }
        }


        /// <summary>
        /// Fills template images in all section bodies, not in headers or footers; ToArray takes a
        /// snapshot because filling may remove shapes while the loop runs.
        /// </summary>
        public void Merge_ImageTemplates()
        {

            foreach (Aspose.Words.Section section in _Report.Document.Sections)
            {
                foreach (Node n in section.Body.GetChildNodes(NodeType.Shape, true).ToArray())
                {
                    var shape = (n as Aspose.Words.Drawing.Shape);
                    var isTemplateImage = shape.IsImage && !string.IsNullOrEmpty(shape.AlternativeText);

                    // With Options.TemplateImageEventsForAllImageShapes every shape reaches
                    // Merge_TemplateImage, so the TemplateImageCallback also sees images without
                    // AlternativeText; non-images are still skipped there, and unhandled images
                    // without a key stay unchanged.
                    if (Options.TemplateImageEventsForAllImageShapes || isTemplateImage)
                    {
                        Merge_TemplateImage(shape);
                    }
                }
            }
        }

        /// <summary>
        /// Inserts the translation of the field's FieldName; without a Translator the FieldName
        /// itself is inserted. One to three parameters from the translation-params option are each
        /// replaced by a Constants value of the same name or passed literally, and any other count
        /// translates without parameters. Example: option "Count,Total" with Constants
        /// {"Count":"5"} calls Text(name, "5", "Total").
        /// </summary>
        public void Merge_SimpleTranslation(ReportField field)
        {
            if (_Report.Translator != null)
            {
                if (field.HasOptions)
                {
                    // The option is split on commas without trimming, so "Count, Total" passes "
                    // Total" with its leading space, which matches no Constants key "Total".
                    List<string> tParams = TranslationParams(field);
                    switch (tParams.Count)
                    {
                        case 0: Merge_Content(field, _Report.Translator.Text(field.FieldName), Options.RemoveMergedFields); return;
                        case 1:
                            string p1;
                            if (!Constants.TryGetValue(tParams[0], out p1))
                            {
                                p1 = tParams[0];
                            }

                            Merge_Content(field, _Report.Translator.Text(field.FieldName, p1), Options.RemoveMergedFields);
                            return;
                        case 2:
                            string p2, p3;
                            if (!Constants.TryGetValue(tParams[0], out p2))
                            {
                                p2 = tParams[0];
                            }
                            if (!Constants.TryGetValue(tParams[1], out p3))
                            {
                                p3 = tParams[1];
                            }

                            Merge_Content(field, _Report.Translator.Text(field.FieldName, p2, p3), Options.RemoveMergedFields);
                            return;
                        case 3:
                            

                            string p21, p22;
                            string p23 = null;
                            if (!Constants.TryGetValue(tParams[0], out p21))
                            {
                                p21 = tParams[0];
                            }
                            if (!Constants.TryGetValue(tParams[1], out p22))
                            {
                                p22 = tParams[1];
                            }
                            if (!Constants.TryGetValue(tParams[2], out p23))
                            {
                                p23 = tParams[2];
                            }

                            Merge_Content(field, _Report.Translator.Text(field.FieldName, p21, p22, p23), Options.RemoveMergedFields);
                            return;
                        default:
                            Merge_Content(field, _Report.Translator.Text(field.FieldName), Options.RemoveMergedFields);
                            return;
                    }
                }
                // Reached when the field carries no options at all.
                Merge_Content(field, _Report.Translator.Text(field.FieldName), Options.RemoveMergedFields); return;
            }
            Merge_Content(field, field.FieldName, Options.RemoveMergedFields);
            return;
        }

        public void Merge_ExtendedTranslation(ReportField field)
        {
            Merge_ExtendedTranslation(field, field.FieldName);
        }

        /// <summary>
        /// Translates ident and inserts the result as HTML; Merge_TableField passes a record value
        /// as ident, so data can pick the translation key. Options.InsertExTrWithFieldFormat is
        /// only the default, which Merge_HtmlContent replaces when the field carries options.
        /// </summary>
        public void Merge_ExtendedTranslation(ReportField field, string ident)
        {
            string translatedText = _Report.Translator.Text(ident);
            bool _useFieldFormatInsertion = Options.InsertExTrWithFieldFormat;
            Merge_HtmlContent(field, translatedText, _useFieldFormatInsertion);
        }

        /// <summary>
        /// Fills the table which surrounds the Table-Report-Field with the given Datasource.
        /// If no Datasource is given, the FieldName of the Report-Field will be searched in the
        /// Datasources. If none is found there, the table will be removed.
        /// </summary>
        /// <param name="tableField">Report-Field of type Table or TableTransposed</param>
        /// <param name="dSrc">the Datasource</param>
        /// <returns>the last filled table, or the neighbour node of a removed table</returns>
        public Node Merge_Table(ReportField tableField, IDataSource dSrc)
        {
            // When no source is passed and none is registered under the FieldName, the enclosing
            // table is removed and its next sibling, or else its previous one, is returned so
            // callers keep a position in the document; a field outside any table then gives null.
            if (dSrc == null && !dataSource_Records.TryGetValue(tableField.FieldName, out dSrc))
            {
                Table emptyTable = tableField.ParentParagraph.GetAncestor(NodeType.Table) as Table;
                Node neighbourNode = null;
                if (emptyTable != null)
                {
                    neighbourNode = emptyTable.NextSibling;
                    if (neighbourNode == null)
                    {
                        neighbourNode = emptyTable.PreviousSibling;
                    }
                    emptyTable.Remove();
                }
                return neighbourNode;
            }

            // Reset makes every merge start at the first record, even for a source already read by
            // an earlier table.
            dSrc.Reset();
            bool transposed = tableField.FieldTyp == "tableT";
            // -1 means no limit on records per table copy.
            int maxRecords = -1;
            bool deepFields = false;
            // Default separator between repeated transposed tables; a field's break option may
            // replace it or turn it into null.
            Paragraph tableSeperator = new Paragraph(_Report.Document);
            if (tableField.HasOptions)
            {
                maxRecords = MaxRecords(tableField);
                deepFields = DeepFields(tableField);
                tableSeperator = Break(tableField);
            }

            Table table = tableField.ParentParagraph.GetAncestor(NodeType.Table) as Table;
            if (table != null)
            {
                // The field is removed before BuildReportTable, which would otherwise merge it as
                // an ordinary field and recurse into this method.
                tableField.Remove(false);
                ReportTable reportTable = BuildReportTable(table, transposed, deepFields);
                if (transposed)
                {
                    return FillTransposedTable(dSrc, table, reportTable, maxRecords, deepFields, tableSeperator);
                }
                return FillTable(dSrc, table, reportTable, maxRecords, deepFields, tableSeperator);
            }

            // Outside a table there is nothing to repeat; the field is reported, removed, and null
            // is returned since table is null here.
            OnMergeError(new MergeErrorEventArgs("Das Tabellenfeld " + tableField.MergeFieldName + " wurde nicht innerhalb einer Tabelle plaziert."));
            tableField.Remove(true);
            return table;
        }

        /// <summary>
        /// Fills the Table-Report-Field with the given Datasource.
        /// Instead of a ReportField-Object you can also pass a Aspose.Words.Tables.Table-Object 
        /// which surrounded a ReportField.Table or a ReportField.TableTransposed Element.
        /// Limit to one ReportFieldType... if both will be found the one which is on the top 
        /// will be used...
        /// </summary>
        /// <param name="table">a Aspose.Words.Tables.Table-Object</param>
        /// <param name="dSrc">the Datasource. If none is given the Key which would be the 
        /// ReportField (if you had assign one) will be seearched in the Datasources</param>
        /// <returns></returns>
        public Node Merge_Table(Table table, IDataSource dSrc)
        {
            // The first "table" or "tableT" field in document order wins, including fields of
            // nested tables since the search is deep.
            ReportField tf = this.GetReportFields(table).Find(delegate(ReportField rec) { return rec.FieldTyp == "tableT" || rec.FieldTyp == "table"; });
            if (tf != null)
            {
                return Merge_Table(tf, dSrc);
            }
            else
            {
                OnMergeError(new MergeErrorEventArgs("Die übergebene Tabelle enthält kein Reportfeld vom Typ Table bzw. TableTransposed"));
                return table;
            }
        }

        /// <summary>
        /// Merges one record value into one field, chosen by the field's FieldName. A name missing
        /// from the record leaves the field untouched; a null value only removes it when
        /// Options.RemoveMergedFields is set.
        /// </summary>
        private void Merge_TableField(Dictionary<string, object> values, ReportField field)
        {
            object value = null;

            if (values.TryGetValue(field.FieldName, out value))
            {
                if (value == null)
                {
                    if (Options.RemoveMergedFields)
                    {
                        field.Remove(false);
                    }
                    return;
                }

                // Only string values take the option path; other types go to the else branch.
                if (value.GetType() == typeof(string))
                {
                    if (field.HasOptions)
                    {
                        // With the extended-translation option the string is not shown itself but
                        // used as the translation key.
                        if (DoExTr(field))
                        {
                            Merge_ExtendedTranslation(field, value.ToString());
                            return;
                        }

                        // Evaluate the option "allow_html"
                        var opVal_ahtml = AllowHtml(field);
                        // The "t" and "complex" modes only take effect if the value looks like
                        // HTML; otherwise _mergeSuccessfull stays false and the value is inserted
                        // as plain text below. Example: "<b>Hi</b>" with "complex" is substituted
                        // as blocks, while "Hi" with "complex" goes in as text.
                        var stringHasHtml = ContainsHtml(value.ToString());
                        var _mergeSuccessfull = false;
                        switch (opVal_ahtml)
                        {
                            // only insert Html-Text in flat mode -> all the html tags will be removed
                            case OptionValues_AllowHtml.t:                                
                                if (stringHasHtml){ Merge_HtmlContent(field, value.ToString(), false); _mergeSuccessfull = true;}
                            break;
                            
                            // insert html normaly (best way to handle html-embedding - no restrictions with it)
                            case OptionValues_AllowHtml.complex:                                
                                // Block insertion: paragraphs and tables built from the HTML are
                                // placed after the field's paragraph rather than inside it.
                                if (stringHasHtml) { Substitute_HtmlContent(field, value.ToString()); _mergeSuccessfull = true; }
                            break;

                            // where searching for html, the optionvalue is remarkale to "false", therefore no substitution takes place
                            case OptionValues_AllowHtml.f:
                            default:                                
                                Merge_Content(field, value.ToString(), Options.RemoveMergedFields);
                                _mergeSuccessfull = true;
                                break;
                        }
                        if (!_mergeSuccessfull)
                        {
                            Merge_Content(field, value.ToString(), Options.RemoveMergedFields);
                            return;
                        }
                    } 
                    else 
                    {
                        Merge_Content(field, value.ToString(), Options.RemoveMergedFields); return;
                    }
                }
                else
                {

                    // Bitmap and Metafile derive straight from Image, so both pass; other values
                    // are written through ToString, e.g. the integer 42 becomes "42".
                    if (value.GetType().BaseType == typeof(Image))
                    {
                        // Inserting Image
                        Merge_Image(field, (Image)value);
                        return;
                    }

                    Merge_Content(field, value.ToString(), Options.RemoveMergedFields);
                }
			}
		}

        /// <summary>
        /// Fills record slot recordIndex of reportTable with one record: plain fields first, then
        /// template images, then nested tables.
        /// </summary>
        private void Merge_RecordOfReportTable(ReportTable reportTable, Dictionary<string, object> values, int recordIndex)
        {
            var recordFields = reportTable.GetRecordFields(recordIndex);
            foreach (ReportField reportField in recordFields)
            {
                Merge_TableField(values, reportField);
            }
            var recordTemplateImages = reportTable.GetRecordImages(recordIndex);
            foreach (Shape shape in recordTemplateImages)
            {
                object val;
                // A record entry named like the shape's AlternativeText supplies the image; if
                // that entry is not an Image, img is null and Merge_TemplateImage falls back to
                // dataSource_Images. Shapes without a record entry also fall back there when they
                // have AlternativeText.
                if (values.TryGetValue(shape.AlternativeText, out val))
                {
                    var img = val as Image;
                    Merge_TemplateImage(shape, img);
                }
                else if (shape.AlternativeText != null  && shape.AlternativeText.Length > 0)
                {
                    Merge_TemplateImage(shape, null); 
                }
            }
            var nestedTables = reportTable.GetNestedTables(recordIndex);
            foreach (ReportField nestedTable in nestedTables)
            {
                object val;
                // A missing entry, or one that is not an IDataSource, gives null, so Merge_Table
                // looks up the nested field's name in the registered sources and removes the inner
                // table if none exists.
                values.TryGetValue(nestedTable.FieldName, out val);
                Merge_Table(nestedTable, val as IDataSource);
            }
        }

        /// <summary>
        /// Inserts Text with option Removal-Field
        /// </summary>
        /// <param name="field">Merge-Field</param>
        /// <param name="content">Inserting-Text</param>
        /// <param name="removeAfterMerge"></param>
        public void Merge_Content(ReportField field, string content, bool removeAfterMerge)
        {

            // Builds the final text from PreText, content and PostText, applies a format option
            // and hands the result to the field. MERGEFORMAT is dropped first because only the
            // first remaining option is applied, and a leading MERGEFORMAT would hide the real
            // one.
            List<string> formatOptions = field.FormatOptions;
            if (formatOptions.Contains(@"MERGEFORMAT"))
            {
                formatOptions.Remove(@"MERGEFORMAT");
            }
            string preText = field.PreText;
            string postText = field.PostText;
            // Pre and post text are added only to non-empty content, with $Name$ constants
            // replaced. Example: PostText " $Unit$" with Unit = "kg" turns "12" into "12 kg",
            // while empty content stays empty instead of showing " kg".
            if (!string.IsNullOrEmpty(preText) && !string.IsNullOrEmpty(content))
            {
                content = ReplaceConstants(preText) + content;
            }

            if (!string.IsNullOrEmpty(postText) && !string.IsNullOrEmpty(content))
            {
                content = content + ReplaceConstants(postText);
            }

            
            // Only the first remaining option counts; "Caps" and any option without a case leave
            // the text unchanged.
            if (formatOptions.Count > 0)
            {
                switch (formatOptions[0])
                {
                    case "Caps":
                        break;
                    // ToUpper and ToLower follow the current culture's casing rules.
                    case "Upper":
                        content = content.ToUpper();
                        break;
                    case "Lower":
                        content = content.ToLower();
                        break;
                    case "FirstCap":
                        // Empty content has no first character and stays as it is.
                        if (string.IsNullOrEmpty(content))
                            break;
                        // Only the first character changes: "hello world" becomes "Hello world".
                        string firstChar = content.Substring(0, 1).ToUpper();
                        content = content.Remove(0, 1);
                        content = content.Insert(0, firstChar);
                        break;

                }

            }



            // The field applies TargetContent itself in Merge, with removeAfterMerge passed
            // through.
            field.TargetContent = content;
            field.Merge( removeAfterMerge ); // stay with the effectiv Remove-Algorithym

        }

        /// <summary>
        /// Inserts HTML-Content to the Document
        /// </summary>
        /// <param name="field">Merge-Field</param>
        /// <param name="htmlString">HTML-Content</param>
        /// <param name="useFieldFormat"></param>
        public void Merge_HtmlContent(ReportField field, string htmlString, bool useFieldFormat)
        {
            // Any option on the field overrides the caller's flag with UseFieldFormat, which is
            // false unless that option starts with "t"; a field with other options but no such
            // option therefore loses a true passed in.
            if (field.HasOptions)
            {
                useFieldFormat = UseFieldFormat(field);
            }
            if (useFieldFormat)
            {
                // Runs take over the field's font wherever the HTML left the Normal style's value.
                InsertHtmlText_FieldFormatting(field, htmlString);
            }
            else 
            {
                InsertHtmlText(field, htmlString);
            }
            // The field is removed after insertion, with Options.RemoveMergedFields passed as
            // Remove's flag.
            field.Remove(Options.RemoveMergedFields);
        }

        /// <summary>
        /// Inserts HTML-Content after the node which contains the Merge-Field
        /// and removes the Merge-Field afterwards
        /// </summary>
        /// <param name="field">Merge-Field</param>
        /// <param name="htmlString">HTML-Content</param>
        private void Substitute_HtmlContent(ReportField field, string htmlString)
        {
            // The field's paragraph serves as anchor: InsertHtmlText(Node, ...) places the HTML
            // blocks after it in its container, so the paragraph stays in front of the inserted
            // content.
            Aspose.Words.Node n = field.StartNode;
            var parentComposite = n.ParentNode;

            // true selects UseDestinationStyles, so the imported nodes use the document's own
            // styles.
            InsertHtmlText(parentComposite, htmlString, true);
            field.Remove(true);            
        }

        /// <summary>
        /// Removes all Merge-Fields in the Word document
        /// </summary>
        public void DeleteMergeFields()
        {
            // Aspose's MailMerge.DeleteFields removes every merge field still left in the
            // document, including those no branch handled.
            _Report.Document.MailMerge.DeleteFields();
        }

        /// <summary>
        /// Removes every range not merged yet, and the RESOURCES range, through RemoveRange(true),
        /// then forgets them. Ranges merged through Execute_RangeMerge are already gone from
        /// _Ranges and are not touched.
        /// </summary>
        public void DeleteUnmergedRanges()
        {
            // _Ranges is null only when no scan has run yet.
            if (_Ranges == null)
            {
                _Ranges = GetRanges();
            }

            foreach (Range _range in _Ranges.Values)
            {
                _range.RemoveRange(true);
            }
            _Ranges.Clear();
            if (_ResourceRange != null && _ResourceRange.IsVerified)
            {
                _ResourceRange.RemoveRange(true);
            }
            _ResourceRange = null;
        }

        /// <summary>
        /// Creates a page break with Aspose.Words.ControlChar.PageBreak
        /// </summary>
        /// <returns>Document.Paragraph with PageBreak character</returns>
        public Aspose.Words.Paragraph PageBreak() 
        {
            // A paragraph holding one run with the page-break control character; Break returns it
            // for the break option "page".
            Paragraph para = new Paragraph(_Report.Document);
            Aspose.Words.Run run = new Aspose.Words.Run(_Report.Document);
            run.Text = Aspose.Words.ControlChar.PageBreak;
            para.AppendChild(run);
            return para;
        }

        /// <summary>
        /// Creates a Paragraph Of LineBreak-Type
        /// </summary>
        /// <returns>Document.Paragraph with LineBreak character</returns>
        public Aspose.Words.Paragraph LineBreak()
        {
            // A paragraph holding one run with the line-break control character.
            Aspose.Words.Paragraph para = new Paragraph(_Report.Document);
            Aspose.Words.Run run = new Aspose.Words.Run(_Report.Document);
            run.Text = Aspose.Words.ControlChar.LineBreak;
            para.AppendChild(run);
            return para;
        }

        /// <summary>
        /// Fills a shape with an image an scales the image and the shape to fit the template size.
        /// Alternative Text is TemplateKey to fill the shape. 
        /// Once the shape is filled alternative text is cleared.
        /// If no image is given, the Shape will be removed...
        /// </summary>
        /// <param name="shape">Shape containing the Image Placeholder</param>
        /// <param name="image">The Image which should be merged</param>
        private void FillShape(Aspose.Words.Drawing.Shape shape, Image image)
        {
            // Fits the image into the template shape: an image whose converted size fits is shown
            // at its own size, a larger one is scaled down inside the shape's box keeping its
            // aspect ratio.
            if (image != null)
            {
                double imageWidthPt = ConvertUtil.PixelToPoint(image.Width, image.HorizontalResolution);
                double imageHeightPt = ConvertUtil.PixelToPoint(image.Height, image.VerticalResolution);

                // Example: an image converting to 50 x 40 pt in a 100 x 80 pt shape shrinks the
                // shape to 50 x 40.
                if (imageWidthPt <= shape.Width && imageHeightPt <= shape.Height)
                {
                    shape.Width = imageWidthPt;
                    shape.Height = imageHeightPt;
                }
                else
                {
                    // A zero shape height or zero image dimension would break the ratios, so the
                    // shape size is left as is and only the image is set.
                    if (shape.Height != 0.0d && image.Width != 0 && image.Height != 0)
                    {
                        double shapeAspectRatio = shape.Width / shape.Height;
                        double imageAspectRatio = (double)image.Width / (double)image.Height;

                        // Example: shape 200 x 100 pt (ratio 2) and an image of 800 x 200 px
                        // (ratio 4) whose converted size exceeds the shape; the image is
                        // relatively wider, so the width stays and the height becomes 200 / 4 = 50
                        // pt. A relatively narrower image keeps the height and shrinks the width
                        // instead.
                        switch (imageAspectRatio.CompareTo(shapeAspectRatio))
                        {
                            case -1:
                                shape.Width = shape.Height * imageAspectRatio;
                                break;
                            case 0:
                                break; //do nothing
                            case 1:
                                shape.Height = shape.Width / imageAspectRatio;
                                break;
                        }
                    }
                }

                shape.ImageData.SetImage(image);
                // Clearing AlternativeText means a later Merge_ImageTemplates no longer treats the
                // shape as a template image.
                shape.AlternativeText = string.Empty;
            }
            else 
            {
                // Without an image the placeholder shape is removed.
                RemoveShape(shape);
            }

        }

        /// <summary>
        /// Builds an inner Drawing.Shape instance and scales the image in pixels
        /// </summary>
        /// <param name="image"></param>
        /// <param name="maxWidth">Maximum width of the Image in Pixel</param>
        /// <param name="maxHeight">Maximum Height of the Image in Pixel</param>
        /// <returns>Drawing.Shape</returns>
        public Shape BuildShape_px(Image image, int maxWidth, int maxHeight, bool autoRotate)
        {
            // Pixel limits are converted with the image's own horizontal and vertical resolution
            // before the point-based fitting.
            double maxWidthPt = ConvertUtil.PixelToPoint(maxWidth, image.HorizontalResolution);
            double maxHeightPt = ConvertUtil.PixelToPoint(maxHeight, image.VerticalResolution);

            return BuildShape(image, maxWidthPt, maxHeightPt, autoRotate);
        }

        /// <summary>
        /// Builds an inner Drawing.Shape instance and scales the image in Centimeter
        /// </summary>
        /// <param name="image"></param>
        /// <param name="maxWidth">Maximum width of the Image in Centimeter</param>
        /// <param name="maxHeight">Maximum Height of the Image in Centimeter</param>
        /// <returns>Drawing.Shape</returns>
        public Shape BuildShape_cm(Image image, double maxWidth, double maxHeight, bool autoRotate)
        {
            // Centimetres become millimetres first: 5 cm gives MillimeterToPoint(50).
            double maxWidthPt = ConvertUtil.MillimeterToPoint(maxWidth * 10);
            double maxHeightPt = ConvertUtil.MillimeterToPoint(maxHeight * 10);

            return BuildShape(image, maxWidthPt, maxHeightPt, autoRotate);
        }




        /// <summary>
        /// Builds an inner Drawing.Shape instance and scales the image in Points
        /// </summary>
        /// <param name="image"></param>
        /// <param name="maxWidth">Maximum width of the Image in Point</param>
        /// <param name="maxHeight">Maximum Height of the Image in Point</param>
        /// <returns>Drawing.Shape</returns>
        public Shape BuildShape(Image image, double maxWidth, double maxHeight, bool autoRotate)
        {


            // Builds a new inline image shape limited to maxWidth x maxHeight points; without an
            // image it returns an empty image shape of exactly that size.
            Shape tmpShape = new Shape(_Report.Document, ShapeType.Image);
            tmpShape.WrapType = WrapType.Inline;
            //display in maximum width/height
            tmpShape.Width = maxWidth;
            tmpShape.Height = maxHeight;

            if (image != null)
            {
                // image with original size
                double imageWidthPt = ConvertUtil.PixelToPoint(image.Width, image.HorizontalResolution);
                double imageHeightPt = ConvertUtil.PixelToPoint(image.Height, image.VerticalResolution);


                // An image whose converted size fits the box keeps its own size, and autoRotate
                // then has no effect.
                if (imageWidthPt <= tmpShape.Width && imageHeightPt <= tmpShape.Height)
                {
                    tmpShape.Width = imageWidthPt;
                    tmpShape.Height = imageHeightPt;
                }
                else
                {
                    if (tmpShape.Height != 0.0d && image.Width != 0 && image.Height != 0)
                    {
                        double shapeAspectRatio = tmpShape.Width / tmpShape.Height;
                        double imageAspectRatio = imageWidthPt / imageHeightPt;

                        // With autoRotate, an image whose orientation differs from the box is
                        // rotated 270 degrees clockwise before fitting; a box with ratio exactly 1
                        // never rotates. Image.RotateFlip changes the passed image object itself,
                        // so the caller's image is rotated too.
                        if (autoRotate)
                        {
                            switch (shapeAspectRatio.CompareTo(1))
                            {
                                case -1: //portrait
                                    if (imageAspectRatio > 1) //image is landscape
                                    {
                                        image.RotateFlip(System.Drawing.RotateFlipType.Rotate270FlipNone);
                                    }
                                    break;
                                case 1: //landscape
                                    if (imageAspectRatio < 1) //image is portrait
                                    {
                                        image.RotateFlip(System.Drawing.RotateFlipType.Rotate270FlipNone);
                                    }
                                    break;
                            }

                            // Width and height swap after a rotation, so size and ratio are
                            // measured again.
                            imageWidthPt = ConvertUtil.PixelToPoint(image.Width, image.HorizontalResolution);
                            imageHeightPt = ConvertUtil.PixelToPoint(image.Height, image.VerticalResolution);
                            imageAspectRatio = imageWidthPt / imageHeightPt;
                        }

                        if (imageWidthPt <= tmpShape.Width && imageHeightPt <= tmpShape.Height)
                        {
                            tmpShape.Width = imageWidthPt;
                            tmpShape.Height = imageHeightPt;
                        }
                        else
                        {
                            // Example: a 100 x 200 pt box (ratio 0.5) and an image of 300 x 150 pt
                            // at equal resolutions rotate to 150 x 300 pt, ratio 0.5; that still
                            // does not fit, the ratios are equal, so the box keeps 100 x 200. The
                            // ratio here comes from points, while FillShape uses pixels.
                            switch (imageAspectRatio.CompareTo(shapeAspectRatio))
                            {
                                case -1:
                                    tmpShape.Width = tmpShape.Height * imageAspectRatio;
                                    break;
                                case 0:
                                    break; //do nothing
                                case 1:
                                    tmpShape.Height = tmpShape.Width / imageAspectRatio;
                                    break;
                            }
                        }
                    }
                }

                // The image is set after all size decisions, including any rotation.
                tmpShape.ImageData.SetImage(image);
            }
            return tmpShape;
        }

        /// <summary>
        /// Repeats a transposed template table: each copy offers RecordCount slots, one per "row"
        /// field column, filled left to right with consecutive records; while records remain,
        /// another copy follows after a separator. Example: three slots and seven records give
        /// tables holding 3, 3 and 1 records, provided IsEof turns true once the last record has
        /// been read. Returns the last table.
        /// </summary>
        private Node FillTransposedTable(IDataSource dSrc, Table table, ReportTable reportTable, int maxRecords, bool deepFields, Paragraph tableSeperator)
        {

            // The copy is taken before any record is merged, so each new table starts with
            // unmerged "col" fields; fields merged once by BuildReportTable already appear merged
            // in every copy.
            Table _clonedTable = (Table)table.Clone(true);

            // A source already at its end never enters the loop, leaving the template's record
            // fields unmerged.
            while (!dSrc.IsEof)
            {
                for (int dSrcRecordIndex = 0; dSrcRecordIndex < reportTable.RecordCount; dSrcRecordIndex++)
                {
                    // maxRecords ends the current copy early: with maxRecords 2 and three slots
                    // each table takes two records and its third slot stays unfilled; -1 never
                    // equals an index.
                    if (dSrcRecordIndex == maxRecords){break;}
                    Merge_RecordOfReportTable(reportTable, dSrc.GetNextRecord(), dSrcRecordIndex);
                    // Stopping at the source's end leaves the remaining slots of the last copy
                    // unfilled.
                    if (dSrc.IsEof) { break; }
                }
                // if there are more... add a new table just after the old one...

                if (Options.RemoveMergedFields)
                {
                    reportTable.Clear();

                }

                if (!dSrc.IsEof)
                {
                    var newTable = (Table)_clonedTable.Clone(true);
                    // New copies are analysed as transposed, like the template.
                    reportTable = BuildReportTable(newTable, true, deepFields);

                    if (tableSeperator != null)
                    {
                        // The separator goes right after the current table and the new copy after
                        // the separator; the separator is then cloned, because a node can sit in
                        // only one place and the next gap needs its own paragraph.
                        table.ParentNode.InsertAfter(tableSeperator, table);
                        tableSeperator.ParentNode.InsertAfter(newTable, tableSeperator);
                        table = newTable;
                        tableSeperator = (Paragraph) tableSeperator.Clone(true);
                    }
                    else
                    {
                        // With break "none" the tables follow each other directly.
                        table.ParentNode.InsertAfter(newTable, table);
                        table = newTable;
                    }
                }
            }
            return table;
        }

        /// <summary>
        /// Repeats the table's last row once per record: the first record fills the existing table,
        /// and each further record gets a fresh copy of that row appended at the end. Example: a
        /// header row without "col" fields plus one template row and three records give the header
        /// and three filled rows.
        /// </summary>
        private Node FillTable(IDataSource dSrc, Table table, ReportTable reportTable, int maxRecords, bool deepFields, Paragraph tableSeperator)
        {

            //if when recloning the last Row to the top of our rowspace... 
            //then insert at last position
            if (table.Rows.Count >= 1)
            {
                // The row is copied before any record is merged, so each appended row starts with
                // unmerged fields.
                Row rowWithoutReportField = (Row)table.Rows[table.Rows.Count - 1].Clone(true);
                while (!dSrc.IsEof)
                {

                    // Non-transposed analysis yields a single record slot, index 0.
                    Merge_RecordOfReportTable(reportTable, dSrc.GetNextRecord(), 0);

                    reportTable.RemoveAllRecordFields();
                    if (!dSrc.IsEof)
                    {
                        Row fRow = (Row)rowWithoutReportField.Clone(true);
                        // BuildReportTable needs a Table, so the new row is analysed inside a
                        // temporary table and then appended to the real one; transposed is passed
                        // as true, and without a "row" field in the row the analysis falls back to
                        // one slot at offset 0.
                        Table localTable = new Table(_Report.Document);
                        localTable.Rows.Add(fRow);
                        reportTable = BuildReportTable(localTable, true, deepFields);
                        table.Rows.Add(localTable.FirstRow);
                    }
                    if (dSrc.IsEof)
                    {
                        break;
                    }
                }
            }
            return table;
        }

        /// <summary>
        /// Adds a new MergeField-Instance to a given List
        /// </summary>
        /// <param name="fieldStart">Word.Field (MERGEFIELD)</param>
        /// <param name="list">List of Report.Fields</param>
        /// <returns>Report-Field</returns>
        private ReportField AddReportFieldToList(FieldStart fieldStart, List<ReportField> list)
        {
            // Returns the created field, or null for non-MERGEFIELD fields and fields
            // ReportField.Create rejects; only non-null fields are added.
            ReportField reportField = null;

            if (fieldStart.FieldType.Equals(FieldType.FieldMergeField))
            {
                reportField = ReportField.Create(fieldStart);
                if (reportField != null)
                {
                    list.Add(reportField);
                }
            }
            return reportField;
        }

        /// <summary>
        /// Merges the whole document in a fixed order: range markers are dismantled, then header
        /// and footer fields, then all body fields, then template images; the RESOURCES range lasts
        /// until after the field merge, so GetResource still finds its tables while fields are
        /// merged.
        /// </summary>
        public void Execute_FullMerge(bool mergeGlobalTemplateImages = true, bool mergeHeaderFooter=true)
        {
            if (!_IsAnalysed)
            {
                _Ranges = GetRanges();

            }

            // Every remaining named range is passed to RemoveRange(false) and forgotten before any
            // field is merged; the fields inside are part of _AllReportFields like all other body
            // fields.
            foreach (Range _range in _Ranges.Values)
            {
                _range.RemoveRange(false);
            }
            _Ranges.Clear();

            // Repeat most important: Headers/Footer
            if (mergeHeaderFooter)
            {
                this.Execute_HeaderFooterMerge();
            }

            // Body fields come from the stored analysis, or from the scan just above when no
            // analysis ran.
            this.Merge_FieldList(_AllReportFields);

            if (_ResourceRange != null)
            {
                // The resource templates are removed only now, after the field merge that may have
                // called GetResource.
                _ResourceRange.RemoveRange(true);
            }
            if (_ResourceCache != null)
            {
                _ResourceCache.Clear();
            }

            if (mergeGlobalTemplateImages)
            {
                // Template images come last; images already filled during table merging had their
                // AlternativeText cleared and are skipped, unless
                // Options.TemplateImageEventsForAllImageShapes routes every shape again.
                Merge_ImageTemplates();
            }

            // Any merge field still left is deleted at the end, whatever its type.
            if (Options.RemoveAllFieldsAfterMerge)
            {
                this.DeleteMergeFields();
            }
        }

        /// <summary>
        /// Merges only the fields between the markers of one named range; GetRanges re-scans first
        /// unless an analysis is stored. Returns true even for an unknown name, which is reported
        /// through MergeError.
        /// </summary>
        public bool Execute_RangeMerge(string rangeName)
        {            
            _Ranges = GetRanges();

            Range _range;
            if (_Ranges.TryGetValue(rangeName, out _range))
            {
                // The marker fields are not in this list, so they survive the field merge.
                List<ReportField> _rangeFields = Merge_FieldList(GetRangeReportFields(_range));

                _range.HasMerged = true;
                // Remove Fields not touched by "GetReportFields()
                if (Options.RemoveAllFieldsAfterMerge)
                {
                    // Leftover fields that no branch removed, e.g. "col" fields outside tables or
                    // fields whose source was missing, are removed from the back of the list
                    // forward.
                    for (int idx = _rangeFields.Count - 1; idx >= 0; idx--)
                    {
                        ReportField _mfield = _rangeFields[idx];
                        if (!_mfield.IsRemoved)
                        {
                            _mfield.Remove(Options.RemoveEmptyParagraphs);
                        }
                    }
                }
                    if (Options.RemoveMergedFields)
                    {
                        _range.RemoveRange(false);
                    }

                    // Dropping the range from _Ranges keeps it from removal by
                    // DeleteUnmergedRanges and from merging again while an analysis is stored;
                    // without one, the next GetRanges scan rebuilds the dictionary and finds the
                    // range again if its markers are still present.
                    _Ranges.Remove(_range.RangeName);                
            }
            else
            {
                OnMergeError(new MergeErrorEventArgs("Es existiert kein Range mit dem Namen: " + rangeName));
            }

            return true;
        }

        public void Execute_HeaderFooterMerge()
        {
            // Header and footer fields come from a fresh scan on each call, since they are not
            // part of _AllReportFields.
            this.Merge_FieldList(GetHeaderFooterReportFields());
        }
        public void Execute_DocumentAnalysis()
        {
            // Later calls to GetRanges and Execute_FullMerge then reuse this result instead of
            // re-scanning, so they see the ranges and fields as they were at this point.
            _Ranges = GetRanges();
            _IsAnalysed = true;
        }

        /// <summary>
        /// Gets the maximum record count form the fieldoptions
        /// </summary>
        /// <param name="field">reportfield</param>
        /// <returns></returns>
        private int MaxRecords(ReportField field)
        {
            // Missing or unparsable values leave 0 after TryParse, which like an explicit "0"
            // becomes -1, no limit. "5" gives 5; a negative value such as "-3" is kept and never
            // equals a slot index, so it limits nothing either.
            int ret = -1;
            string sOption;
            if (field.Options.TryGetValue(ReportField.OptionKeys.MaxRecords, out sOption))
            {
                int.TryParse(sOption, out ret);
            }
            if (ret == 0) { ret = -1; }
            return ret;
        }


        /// <summary>
        /// Get if subtable shall be parsed or not
        /// </summary>
        /// <param name="field">reportfield</param>
        /// <returns></returns>
        private bool DeepFields(ReportField field)
        {
            string sOption;
            if (field.Options.TryGetValue(ReportField.OptionKeys.DeepFields, out sOption))
            {
                // Any value starting with "t" in any case counts as true, e.g. "true" or "T";
                // everything else, including "yes", is false.
                if (sOption.ToLower().StartsWith("t"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same rule as DeepFields, for the extended-translation option.
        /// </summary>
        private bool DoExTr(ReportField field)
        {
            string sOption;
            if (field.Options.TryGetValue(ReportField.OptionKeys.DoExtendedTranslation, out sOption))
            {
                if (sOption.ToLower().StartsWith("t"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same rule as DeepFields, for the use-field-format option.
        /// </summary>
        private bool UseFieldFormat(ReportField field)
        {
            string sOption;
            if (field.Options.TryGetValue(ReportField.OptionKeys.UseFieldFormat, out sOption))
            {
                if (sOption.ToLower().StartsWith("t"))
                {
                    return true;
                }
            }
            return false;
        }

        private Paragraph Break(ReportField field)
        {
            string sOption;
            if (field.Options.TryGetValue(ReportField.OptionKeys.Break, out sOption))
            {
                // Case-insensitive: "none" gives null and so no separator, "page" a page-break
                // paragraph, "line" an empty paragraph; any other value or a missing option also
                // gives an empty paragraph.
                switch (sOption.ToLower())
                {
                    case "none": return null; case "line": return new Paragraph(_Report.Document); case "page": return PageBreak();                        
                }
            }
            return new Paragraph(_Report.Document);
        }

        private List<string> TranslationParams(ReportField field)
        {
            List<string> tRet = new List<string>(3);
            string sOption;
            if (field.Options.TryGetValue(ReportField.OptionKeys.TranslationParams, out sOption))
            {
                // Splits on commas only: "a,,b" yields three tokens with an empty middle one, and
                // an empty option value yields one empty token.
                string[] _tok = sOption.Split(new char[]{','});
                foreach (string s in _tok)
                {
                    tRet.Add(s);
                }
            }
            return tRet;
        }

        private OptionValues_AllowHtml AllowHtml(ReportField field)
        {
            string sOption;
            if (field.Options.TryGetValue(ReportField.OptionKeys.AllowHtml, out sOption))
            {
                if (!string.IsNullOrEmpty(sOption))
                {
                    // Only the first letter counts: "complex" and "c" give complex, "True" gives
                    // t; an empty value stays empty and falls through to f, as do unknown letters.
                    sOption = sOption.ToLower().Substring(0, 1);
                }
                switch (sOption)
                {
                    case "f": return OptionValues_AllowHtml.f; 
                    case "c": return OptionValues_AllowHtml.complex; 
                    case "t": return OptionValues_AllowHtml.t;                        
                }
                return OptionValues_AllowHtml.f;
            }
            return OptionValues_AllowHtml.f;
        }

        /// <summary>
        /// Checks if there are htmltags in passed string...
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private bool ContainsHtml(string text)
        {
            // True when a tag-like or an entity-like sequence occurs anywhere, so plain text such
            // as "a < b > c" also counts.
            return _HtmlTagsRegEx.IsMatch(text) || _HtmlEncodecSignsRegEx.IsMatch(text);            
        }

        /// <summary>
        /// Replaces all $ConstName$ placeholders by the values of the Constants
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private string ReplaceConstants(string text)
        {
            // Unknown names stay as "$Name$" in the text. Example: "$Unit$/h" with Unit = "km"
            // gives "km/h". Matches come from the original text, and Replace swaps every
            // occurrence at once, so a repeated placeholder is already handled by its first match.
            string replacer = null;
            foreach (Match m in _ConstantsRegEx.Matches(text))
            {
                if (Constants.TryGetValue(m.Groups["ConstName"].Value, out replacer))
                {
                    text = text.Replace('$'+ m.Groups["ConstName"].Value + '$',replacer);
                }
            }
            return text;        
        }


        /// <summary>
        /// Prüft, ob der Body der übergebenen Sektion leer ist;
        /// 
        /// Gibt TRUE zurück, wenn entweder <para></para>
        /// 
        /// 1) Der Body der übergebenen <para></para>
        /// Sektion keine Child-Nodes hat <para></para>
        /// -- ODER -- <para></para>
        /// 
        /// 2) der Body der Sektion nur EINEN leeren Paragaraph enthält, 
        ///     welcher auch keine Childs hat
        /// </summary>
        /// <remarks>
        /// Hintergrund ist, dass nach folgender Syntax schon eine
        /// Node (kein Childrn, aber ENtween's One Paragraph in Body <para></para>
        /// vorhanden ist... <para></para>
        /// <para>doc.Sections[4].Body.FirstParagraph.AppendChild(newSec);</para>
        /// </remarks>
        /// <param name="section">Prüfkandidat der Typs Aspose.Words.Section</param>
        /// <returns>TRUE, wenn der Body der übergebenen <para></para>
        /// Sektion keine Child-Nodes hat <para></para>
        /// -- ODER -- <para></para>
        /// der Body der Sektion nur EINEN leeren Paragaraph enthält, 
        /// welcher auch keine Childs hat</returns>
        public bool IsSectionEmpty(Section section)
        {
            // A null section counts as not empty.
            if (section != null)
            {
                Body body = section.Body;
                if (!body.HasChildNodes)
                {
                    return true;
                }
                // Only paragraphs are compared, so a body holding a table plus one empty paragraph
                // also counts as empty.
                if (body.FirstParagraph == body.LastParagraph)
                {
                    if (!body.FirstParagraph.HasChildNodes)
                    {
                        return true;
                    }
                }
            }
            return false;
        }



        /// <summary>
        /// Omnious Method to copy formattings of objects to each others...
        /// </summary>
        /// <param name="source"></param>
        /// <param name="dest"></param>
        /// <param name="compare"></param>
        private void CopyFormat(Object source, Object dest, Object compare)
        {
            // Copies property values from source to dest by reflection, but only where dest still
            // holds the same value as compare. Properties named Item, Style and Name are skipped;
            // Item is the name C# gives indexers, which cannot be read without an index.
            bool sourceIsDestinationType = source.GetType() == dest.GetType();
            bool compareIsDestinationType = source.GetType() == compare.GetType();

            if (!sourceIsDestinationType && !compareIsDestinationType)
            {
                throw new ArgumentException("All objects must be of the same type");
            }

            foreach (System.Reflection.PropertyInfo pInfo in source.GetType().GetProperties())
            {
                if (pInfo.Name != "Item" && pInfo.Name != "Style" && pInfo.Name != "Name")
                {
                    Object _sourceValue;
                    try
                    {
                        // Properties whose getters throw are skipped instead of aborting the copy.
                        _sourceValue = pInfo.GetValue(source, null);
                    }
                    catch (Exception)
                    {
                        continue;
                    }

                    if (_sourceValue != null)
                    {
                        // Values of classes declared in Aspose.Words.dll are copied recursively,
                        // property by property; strings and other system types fall through to the
                        // value copy below.
                        if (_sourceValue.GetType().IsClass && pInfo.GetGetMethod().ReturnType.Assembly.ManifestModule.Name == @"Aspose.Words.dll")
                        {
                            CopyFormat(pInfo.GetValue(source, null), pInfo.GetValue(dest, null), pInfo.GetValue(compare, null));
                        }
                        else if (pInfo.CanWrite && pInfo.GetValue(dest, null).Equals(pInfo.GetValue(compare, null)))
                        {
                            // Example with source = field font, dest = HTML run font, compare =
                            // Normal font: a run size equal to Normal's 11 pt takes the field's 14
                            // pt, while a run made bold by the HTML keeps bold because it differs
                            // from Normal.
                            pInfo.SetValue(dest, pInfo.GetValue(source, null), null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works like InsertHtmlText(ReportField, ...), but each run first takes the field's font
        /// wherever the HTML left the Normal style's value, and the import uses destination styles.
        /// </summary>
        private void InsertHtmlText_FieldFormatting(ReportField field, String html)
        {
            Aspose.Words.Node fieldEnd = field.EndNode;
            Aspose.Words.Font styleFont = field.GetFieldFont();
            Aspose.Words.Font defStyle = _Report.Document.Styles[@"Normal"].Font;
            // The HTML is rendered into a clone of the report document made without child nodes,
            // and its runs are copied over through NodeImporter.
            Document tmpDoc = (Document)_Report.Document.Clone(false);
            NodeImporter nImp = new NodeImporter(tmpDoc, _Report.Document, ImportFormatMode.UseDestinationStyles);
            DocumentBuilder xBuilder = new DocumentBuilder(tmpDoc);
            xBuilder.InsertHtml(html);

            Aspose.Words.CompositeNode fieldParentNod = fieldEnd.ParentNode;

            bool isFirstParagraph = false;

            // The first HTML paragraph continues the field's own paragraph after the field end;
            // each later paragraph gets a new paragraph inserted after the previous one. An empty
            // paragraph that ends the section is skipped, so no blank line is added at the end.
            foreach (Paragraph para in tmpDoc.FirstSection.Body.Paragraphs)
            {
                if (!isFirstParagraph)
                {
                    isFirstParagraph = true;
                }
                else if (para.IsEndOfSection && !para.HasChildNodes)
                {
                    continue;
                }
                else
                {
                    if (fieldParentNod.ParentNode != null)
                    {
                        Paragraph newPara = new Paragraph(_Report.Document);
                        fieldParentNod   = (Aspose.Words.CompositeNode)fieldParentNod.ParentNode.InsertAfter(newPara, fieldParentNod);
                        // With a null reference node InsertAfter puts the first run at the start
                        // of the new paragraph, and each following run goes after the one before.
                        fieldEnd = null;
                    }
                }


                // Only runs are copied; other inline nodes such as shapes are dropped, and so are
                // tables, which are not paragraphs.
                foreach (Node node in para)
                {
                    if (node.NodeType == NodeType.Run)
                    {
                        Aspose.Words.Run run = (Aspose.Words.Run)node;
                        CopyFormat(styleFont, run.Font, defStyle);
                        Aspose.Words.Node importNode = nImp.ImportNode(node, true);
                        // fieldEnd follows the last inserted run, so the runs keep the HTML order.
                        fieldEnd = fieldParentNod.InsertAfter(importNode, fieldEnd);
                    }
                }
            }
        }

        /// <summary>
        /// Inserts HTML-Content in a FIELD, which will be DELETED after Merge...
        /// if you want to insert it in a normal node, you have to use "Substitute_HtmlContent"
        /// </summary>
        /// <param name="field"></param>
        /// <param name="html"></param>
        public void InsertHtmlText(ReportField field, String html)
        {
            // Inserts the HTML as runs right after the field end, keeping the HTML's own
            // formatting; paragraph splits follow the same scheme as
            // InsertHtmlText_FieldFormatting, and only runs are carried over.
            Aspose.Words.Node fieldEnd = field.EndNode;
            Document tmpDoc            = (Document)_Report.Document.Clone(false); 
            DocumentBuilder xBuilder   = new DocumentBuilder(tmpDoc);
            // KeepSourceFormatting keeps the formatting the HTML produced, unlike the
            // field-formatting variant.
            NodeImporter nImp          = new NodeImporter(tmpDoc, _Report.Document, ImportFormatMode.KeepSourceFormatting);
            xBuilder.InsertHtml(html);

            CompositeNode parentField = fieldEnd.ParentNode;
            bool isFirstParagraph = false;

            foreach (Paragraph tmpDocParagraph in tmpDoc.FirstSection.Body.Paragraphs)
            {
                if (!isFirstParagraph)
                {
                    isFirstParagraph = true;
                }
                else if (tmpDocParagraph.IsEndOfSection && !tmpDocParagraph.HasChildNodes)
                {
                    continue;
                }
                else
                {
                    if (parentField.ParentNode != null)
                    {
                        Paragraph newPara = new Paragraph(_Report.Document);
                        parentField       = (Aspose.Words.CompositeNode)parentField.ParentNode.InsertAfter(newPara, parentField);
                        fieldEnd          = null;
                    }
                }


                foreach (Node node in tmpDocParagraph)
                {
                    if (node.NodeType == NodeType.Run)
                    {
                        Aspose.Words.Node importNode = nImp.ImportNode(node, true);
                        parentField.InsertAfter(importNode, fieldEnd);
                        fieldEnd = importNode;
                    }
                }
            }
        }

        /// <summary>
        /// Inserts all block nodes of the rendered HTML, paragraphs and tables alike, after
        /// insertAfterNode in its parent and in HTML order, and returns the last node inserted, or
        /// insertAfterNode itself when the HTML produced nothing. disableStyleCreation selects
        /// UseDestinationStyles instead of KeepSourceFormatting.
        /// </summary>
        public Node InsertHtmlText(Node insertAfterNode, String html, bool disableStyleCreation=false)
        {
            Document tmpDoc = (Document)_Report.Document.Clone(false);
            DocumentBuilder xBuilder = new DocumentBuilder(tmpDoc);
            var _importFormat = disableStyleCreation ? ImportFormatMode.UseDestinationStyles : ImportFormatMode.KeepSourceFormatting;
            NodeImporter nImp = new NodeImporter(tmpDoc, _Report.Document, _importFormat);
            xBuilder.InsertHtml(html);
            Aspose.Words.CompositeNode parentInsertAfterNode = insertAfterNode.ParentNode;

            foreach (Node node in tmpDoc.FirstSection.Body)
            {
                if (node.NodeType.Equals(NodeType.Paragraph))
                {
                    Paragraph tmpDocParagraph = (Paragraph)node;
                    // The empty closing paragraph of the rendered section is skipped, so no blank
                    // paragraph trails the content.
                    if (tmpDocParagraph.IsEndOfSection && !tmpDocParagraph.HasChildNodes)
                    {
                        continue;
                    }
                }
                Node importNode = nImp.ImportNode(node, true);
                parentInsertAfterNode.InsertAfter(importNode, insertAfterNode);
                // Each imported node becomes the anchor for the next, which keeps the order.
                insertAfterNode = importNode;
            }
            return insertAfterNode;
        }
    }
}
