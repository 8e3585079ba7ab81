using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using Aspose.Words;
using Pelvitix.Reporting;
using Pelvitix.GARRITRO.Rac.DB;
using Pelvitix.Util;


namespace Pelvitix.Webframework.Modules
{
    /// <summary>
    /// Handles the reporting for a GARRITRO-Rac project.
    /// </summary>
    /// <seealso cref="eecMergeEngine"/>
    public class RacReport : BaseReport, IDocProvider
    {
        /// <summary>
        /// Different parts of the report. Can be combined to define the parts that should be created.
        /// </summary>
        [Flags]
        public enum RangeNames { titlepage = 1 << 0, definitions = 1 << 1, simulationvalues = 1 << 2, };

        private RangeNames _SelectedRanges;
        private Session _Session;
        private RacModule _RacModule;
        private List<String> _Warnings = new List<string>();

        /// <summary>
        /// Create a report for a GARRITRO-Rac project
        /// </summary>
        /// <remarks>
        /// Source to target file is created in cTor, but not the target file itself.
        /// </remarks>
        /// <param name="racModule"></param>
        /// <param name="targetFormat"></param>
        public RacReport(Session session, RacModule racModule, string targetFormat, RangeNames sections, bool hasProjectInconsistencies)
        {
            _Session = session;
            _RacModule = racModule;
            ReportTemplate = WebApplication.GetPhysicalPath("modules/RAC/ReportTemplates/RacTemplate.doc");
            SaveFormat target = SaveFormat.Docx;
            // A format name that doesn't parse as a SaveFormat leaves TargetFormat at its
            // inherited value; the local Docx default is only the out slot.
            if (Enum.TryParse<SaveFormat>(targetFormat, true, out target))
            {
                this.TargetFormat = target;
            }

            _SelectedRanges = sections;
            // Ranges are flags, so OR-ing the title page in is idempotent whether or not the
            // caller already selected it.
            this._SelectedRanges |= RangeNames.titlepage;       // Layout requires the title page, always include it

            Translator = racModule.Translation;

            // Create the output files in the users temp directory
            TargetFileName = Path.Combine(_Session.GetTempPath(), "RAC-Tool-Report");

        }

        /// <summary>
        /// Creates a report an returns a path to the document file and a description what should be displayed
        /// on the client to represent the process.
        /// </summary>
        /// <param name="displayText">Text to represent the process on the client.</param>
        /// <returns>Path to the generated file if generation was successfull, otherwise null.</returns>
        public string CreateDocument(ref string displayText)
        {
            // Warnings from a previous run are dropped so the count below only reflects this
            // generation.
            ResetWarnings();
            bool reportOk = CreateReport();
            int warningCount = _Warnings.Count;
            // Discrepancies are only logged when the report still succeeded; a failed run already
            // reported its own error.
            if (reportOk && warningCount > 0)
            {
                ReportMessage(String.Format("...while generating {0} discrepancies appeared.", warningCount), false);
            }

            string resultFilename = null;
            if (reportOk)
            {
                // The returned path is the TargetFileName set in the constructor, so repeated
                // reports in one session reuse the same name in the user's temp directory.
                resultFilename = TargetFileName;
                displayText = Translator.Text("doc_Ready"); // ready
            }
            else
            {
                displayText = Translator.Text("doc_Error"); // error
            }
            return resultFilename;
        }

        /// <summary>
        /// Creates a single row datatable with customer information data.
        /// </summary>
        private DataTable CreateCustInfoTableData()
        {
            string creationDt = null;
            creationDt = _Session.Format.GetValue(DateTime.Now);
            DataTable t = new DataTable("cInf");

            // Add columns first, so that the browsing side effect has
            // no influence on the resulting data.
            t.Columns.Add("pInfPrjName");
            t.Columns.Add("cInfCompany");
            t.Columns.Add("creationDate");
            t.Columns.Add("cInfZipCode");
            t.Columns.Add("cInfCity");
            t.Columns.Add("cInfCountry");

            // Cells are filled in column order, so the row array lines up with the columns without
            // naming them; a new column only needs a case here if it isn't a project content
            // value.
            List<Object> cells = new List<Object>(t.Columns.Count);
            foreach (DataColumn c in t.Columns)
            {
                switch (c.ColumnName)
                {
                    case "creationDate":
                        cells.Add(creationDt);
                        break;
                    default:
                        // information is taken from the current project content
                        Object val = _RacModule.CurrentProject.Content.GetValue(c.ColumnName);
                        if (val == null)
                            cells.Add(null);
                        else
                            cells.Add(val.ToString());
                        break;
                }
            }
            t.Rows.Add(cells.ToArray());

            return t;
        }

        /// <summary>
        /// If any tables (ranges) could not be merged.
        /// </summary>
        private bool HasWarning { get { return _Warnings.Count > 0; } }

        private void ResetWarnings()
        {
            // A fresh list is only created when something was collected; an empty list is kept as
            // is.
            if (HasWarning)
                _Warnings = new List<String>();
        }

        /// <summary>
        /// Creates the report for a project. 
        /// </summary>
        /// <remarks>
        /// The general task is to perform the following steps:
        /// <list type="numbered">
        /// <item>Initialize the report and open the file.</item>
        /// <item>Merge the selected ranges:
        /// <list type="bullet">
        /// <item>Title page</item>
        /// <item>Definitions</item>
        /// <item>Simulation values</item>
        /// </list>
        /// </item>
        /// <item>Delete unmerged ranges and perform the full field merge.</item>
        /// <item>Update fields, save file and close everything.</item>
        /// </list>
        /// </remarks>
        /// <returns>Status of the document generation.</returns>
        public override bool CreateReport()
        {
            try
            {
                // An IOException here is taken to mean the template file is locked by another
                // program.
                InitReport();
                ReportMessage("Generating a report", false);
            }
            catch (IOException)
            {
                ReportMessage("The template is open. Please close it and try reporting again.", false);
                return false;
            }

            try
            {
                // Handlers are attached per run and detached in the finally block, so repeated
                // reports on the same engine don't fire them more than once.
                MergeEngine.EventFieldCallback += MergeEngine_EventFieldCallback;
                MergeEngine.MergeError += MergeEngine_MergeError;

                // Titlepage information
                if ((_SelectedRanges & RangeNames.titlepage) != 0)
                    MergeEngine.AddDataSource(CreateCustInfoTableData());

                // The stopwatch is started and stopped but its elapsed time is never read.
                Stopwatch sw = new Stopwatch();
                sw.Start();

                // Titlepage
                if ((_SelectedRanges & RangeNames.titlepage) != 0)
                    MergeEngine.Execute_RangeMerge(RangeNames.titlepage.ToString());

                // Definitions
                if ((_SelectedRanges & RangeNames.definitions) != 0)
                    MergeEngine.Execute_RangeMerge(RangeNames.definitions.ToString());

                // Section with simulation values
                if ((_SelectedRanges & RangeNames.simulationvalues) != 0)
                    MergeEngine.Execute_RangeMerge(RangeNames.simulationvalues.ToString());

                // Remove unmergen range (template ranges wich where not merged),
                // might have been a missing datasource declaration
                MergeEngine.DeleteUnmergedRanges();

                // Finally perform all field merges
                MergeEngine.Execute_FullMerge(true, true);
                // Performs layout update of page numbers and alike an insures that everything is already in the document
                // model. This is required for page numbers assigned to TOC entries.
                Document.UpdateFields();

                // Reached only after fields are updated, so the saved file includes the final page
                // numbers.
                FinishReport();
                sw.Stop();

                return true;
            }
            catch (System.Threading.ThreadAbortException)
            {
                // Rethrown before the general handler so a thread abort (e.g. from Response.End)
                // isn't logged as a report error.
                throw; // leave unmodified
            }
            catch (ExecutionStoppedException)
            {
                // Raised only from MergeEngine_MergeError after it has already logged the cause.
                return false;           // already reported in MergeEngine_MergeError
            }
            catch (Exception exp)
            {
                ReportMessage(exp.ToString(), true);
                return false;
            }
            finally
            {
                // Detaching runs on every exit path, including success, failure and thread abort.
                MergeEngine.MergeError -= MergeEngine_MergeError;
                MergeEngine.EventFieldCallback -= MergeEngine_EventFieldCallback;
            }
        }

        /// <summary>
        /// Executed for special event fields.
        /// </summary>
        private void MergeEngine_EventFieldCallback(EventFieldArgs e)
        {
            // Heading2-Style for main chapters
            Aspose.Words.Style heading2Style = Document.Styles["Heading 2"];
            // Heading3-Style for sub chapters
            Aspose.Words.Style heading3Style = Document.Styles["Heading 3"];

            // The heading styles above are looked up by name, so the template must define "Heading
            // 2" and "Heading 3".
            Aspose.Words.Node insertAfterNode = null;
            ISubPage page = null;
            // Passed as the subpage data selector: null for the plain pages, and a cost section
            // key in the results case.
            string pageKey = null;


            List<WebDataStructure> resultList = new List<WebDataStructure>();
            // Decision record names become the display texts for boolean values, in database
            // order.
            List<String> substList = new List<String>(2);  // to translate boolean values when exporting to WORD

            foreach (DbStdNorm item in _RacModule.DataBase.GetRecords<DbStdNorm>("Decisions"))
            {
                substList.Add(item.Name);
            }

            // The GUI's current variant and room are saved here because the loops below change
            // them for printing.
            int srcVariantIdx = _RacModule.CurrentProject.CurrentVariantIndex;
            int roomIdx = _RacModule.CurrentProject.CurrentVariant.CurrentRoomIndex;

            switch (e.EventName)
            {
                case "createPagePrj":
                    // Each event field name maps to one page subpage; unknown names fall through
                    // and the field is just removed.
                    page = _RacModule.CreatePageObject((int)RacDefinition.Pages.PageContainer).FindSubPage("tabProject");
                    page.GetPageData(resultList, pageKey, false);
                    insertAfterNode = e.EventField.ParentParagraph;
                    InsertTableText(ref insertAfterNode, resultList,
                                    Enum.GetName(typeof(EnReport), EnReport.pInf),
                                    null, -1, false, substList);
                    break;

                case "createPageRequirements":
                    page = _RacModule.CreatePageObject((int)RacDefinition.Pages.PageContainer).FindSubPage("tabRequirements");
                    page.GetPageData(resultList, pageKey, false);
                    insertAfterNode = e.EventField.ParentParagraph;
                    InsertTableText(ref insertAfterNode, resultList,
                                    Enum.GetName(typeof(EnReport), EnReport.requiHeader),
                                    Enum.GetName(typeof(EnReport), EnReport.requirements),
                                    null, -1, false, new List<string>(new String[] { " ", "X" }));
                    break;

                case "createPageBuilding":
                    page = _RacModule.CreatePageObject((int)RacDefinition.Pages.PageContainer).FindSubPage("tabBuilding");
                    page.GetPageData(resultList, pageKey, false);
                    insertAfterNode = e.EventField.ParentParagraph;
                    InsertTableText(ref insertAfterNode, resultList,
                                    Enum.GetName(typeof(EnReport), EnReport.building),
                                    null, -1, false, substList);
                    break;

                case "createPageRooms":                 // for these cases, iterate over all variants to print
                case "createPageInstallation":
                case "createPageResults":
                    List<RapVariant> usedVariants = _RacModule.CurrentProject.GetVariantsToPrint();

                    bool isSingle = (usedVariants.Count == 1 ? true : false);
                    // With several variants, each gets its own Heading 2 caption, so the content
                    // below moves one heading level deeper.
                    int offSetForHeading = isSingle ? 2 : 3;

                    try
                    {
                        insertAfterNode = e.EventField.ParentParagraph;

                        foreach (RapVariant theVar in usedVariants)
                        {
                            // select the variant to print; the original index is restored afterwards
                            _RacModule.CurrentProject.CurrentVariantIndex = _RacModule.CurrentProject.Variants.IndexOf(theVar);

                            // in print more than one variant the variant name should appear
                            if (!isSingle)
                                InsertCaption(ref insertAfterNode, theVar.Name, false, heading2Style);

                            switch (e.EventName)
                            {
                                case "createPageRooms":
                                    // Caption each room with its name, ideally it should already appear within the table, but we can't use the first column
                                    for (int k = 0; k < theVar.Rooms.Count; k++)
                                    {
                                        // Setting the room index makes the tabRooms page return
                                        // data for that room; k > 0 passes true so rooms after the
                                        // first get a page break or separation.
                                        theVar.CurrentRoomIndex = k;
                                        RapRoom currentRoom = theVar.CurrentRoom;
                                        // The heading level follows offSetForHeading: rooms are
                                        // Heading 2 for a single variant, Heading 3 under a
                                        // variant caption.
                                        InsertCaption(ref insertAfterNode, currentRoom.Name, (k > 0), (isSingle ? heading2Style : heading3Style));
                                        resultList.Clear();
                                        page = _RacModule.CreatePageObject((int)RacDefinition.Pages.PageContainer).FindSubPage("tabRooms");
                                        page.GetPageData(resultList, pageKey, false);
                                        InsertTableText(ref insertAfterNode, resultList, Enum.GetName(typeof(EnReport), EnReport.rooms),
                                                        null,
                                                        offSetForHeading + 1, false, substList);
                                    }
                                    break;

                                case "createPageInstallation":
                                    resultList.Clear();
                                    page = _RacModule.CreatePageObject((int)RacDefinition.Pages.PageContainer).FindSubPage("tabInstallation");
                                    page.GetPageData(resultList, pageKey, false);
                                    InsertTableText(ref insertAfterNode, resultList,
                                                    Enum.GetName(typeof(EnReport), EnReport.installation_senHeader),
                                                    Enum.GetName(typeof(EnReport), EnReport.installation),
                                                    null,
                                                    offSetForHeading, false, substList);
                                    break;

                                case "createPageResults":
                                    page = _RacModule.CreatePageObject((int)RacDefinition.Pages.PageContainer).FindSubPage("tabCost");
                                    resultList.Clear();
                                    pageKey = EnReport.tcpBuilding.ToString();
                                    String captionBldg = Translator.Text(pageKey);
                                    InsertCaption(ref insertAfterNode, captionBldg, false, isSingle ? heading2Style : heading3Style);
                                    // pageKey now selects which cost section the page returns:
                                    // building, cost or components.
                                    page.GetPageData(resultList, pageKey, false);
                                    InsertTableText(ref insertAfterNode, resultList, Enum.GetName(typeof(EnReport), EnReport.building),
                                                    null,
                                                    -1, false, substList);
                                    // Create the costing overview tables in three passes: building, cost and components.
                                    resultList.Clear();        // forget result of previous pass
                                    pageKey = EnReport.tcpCost.ToString();
                                    String captionCost = Translator.Text(pageKey);
                                    InsertCaption(ref insertAfterNode, captionCost, true, isSingle ? heading2Style : heading3Style);
                                    page.GetPageData(resultList, pageKey, false);
                                    InsertTableText(ref insertAfterNode, resultList,
                                                    Enum.GetName(typeof(EnReport), EnReport.results_cost),
                                                    null,
                                                    offSetForHeading + 1, false, substList);

                                    pageKey = EnReport.tcpComp.ToString();
                                    resultList.Clear();        // forget result of previous pass

                                    String captionComp = Translator.Text(pageKey);
                                    InsertCaption(ref insertAfterNode, captionComp, true, isSingle ? heading2Style : heading3Style);
                                    page.GetPageData(resultList, pageKey, false);
                                    string debugColName = null;
                                    // Four or more domain values in the last component record
                                    // switch on the extra debug columns from the template.
                                    if (resultList[resultList.Count - 1].Domain.Count > 3)
                                        debugColName = "DebugCols";     // defined in the report template
                                                                        // (contains number of material base layer(0), and number of used materials in cost detail (1))
                                    InsertTableText(ref insertAfterNode, resultList, Enum.GetName(typeof(EnReport), EnReport.results_comHeader),
                                                    Enum.GetName(typeof(EnReport), EnReport.results_comp), debugColName,
                                                    -1, false, substList);
                                    break;
                            }
                        }
                    }
                    catch (Exception exp)
                    {
                        ReportMessage("Exception in EventFieldCallback (field:" + e.EventName + "): " + exp.ToString(), true);
                        // Rethrown after logging so CreateReport's handler stops the report.
                        throw;
                    }
                    // Anyway, reset the GUI index
                    finally
                    {
                        // The variant loop sets the printed variant current, and the rooms loop the
                        // room index, so both are restored in every case.
                        _RacModule.CurrentProject.CurrentVariantIndex = srcVariantIdx;        // Revert original GUI index
                        _RacModule.CurrentProject.CurrentVariant.CurrentRoomIndex = roomIdx;
                    }
                    break;
            }


            // Removes the node with all its textual content 
            e.EventField.Remove(true);
        }



        /// <summary>
        /// Inserts a range of WebDataStructures as tables for reporting. If group names are defined,
        /// then heading and table are created for each group panel. Otherwise one new table is inserted.
        /// </summary>
        /// <param name="insertAfterNode"></param>
        /// <param name="webData"></param>
        /// <param name="tableName"></param>
        /// <remarks>
        /// This is the current style of insertion, way to insert data directly is no longer supported.
        /// </remarks>
        private void InsertTableText(ref Node insertAfterNode, List<WebDataStructure> webData,
                                     string tableName, string suffixResName, int level, bool useDescription,
                                     List<String> substDecisions = null)
        {
            InsertTableText(ref insertAfterNode, webData, null, tableName, suffixResName, level, useDescription, substDecisions);
        }

        private void InsertTableText(ref Node insertAfterNode, List<WebDataStructure> webData, string tableHead,
                                     string tableName, string suffixResName, int level, bool useDescription,
                                     List<String> substDecisions = null)
        {
            // Heading2-Style for main chapters
            Aspose.Words.Style heading2Style = Document.Styles["Heading 2"];
            // Heading3-Style for sub chapters
            Aspose.Words.Style heading3Style = Document.Styles["Heading 3"];
            // Heading4-Style for sub chapters
            Aspose.Words.Style heading4Style = Document.Styles["Heading 4"];
            bool firstCaptionCreated = false;

            // Each toggle panel name yields one caption plus table; a null panel name inserts a
            // table without a caption.
            foreach (string panelName in webData.GetNamensOfTogglePanel())
            {
                if (panelName != null)
                {
                    string panelTitle = webData.Find((WebDataStructure rec) => { return rec.Ident == panelName; }).Description;
                    // Only levels 3 and 4 select their own style; any other level, including -1,
                    // falls back to Heading 2.
                    InsertCaption(ref insertAfterNode, panelTitle, firstCaptionCreated, (level == 4 ? heading4Style : (level == 3 ? heading3Style : heading2Style)));
                    // The first caption passes false and every later one passes true, giving the
                    // same separation rule as for rooms.
                    firstCaptionCreated = true;
                }

                DataTable t;
                if (tableHead != null)
                {
                    // Must query first, because table is inserted before header
                    t = webData.ConvertToDataTable(tableName, panelName, useDescription, null, true);      //substitute decision values (boolean) for yes/no
                    // A head table with no rows would print only its headers, so it is skipped.
                    if (t.Rows.Count > 0)     // Workaround to avoid an empty table with headers only
                        InsertTableText(ref insertAfterNode, t, tableHead, panelName);
                }
                t = webData.ConvertToDataTable(tableName, panelName, useDescription, substDecisions, false);
                // The template table name is tableName plus the suffix, e.g. "requirements" + null
                // gives "requirements".
                InsertTableText(ref insertAfterNode, t, tableName + suffixResName, panelName);
            }
        }

        /// <summary>
        /// Collect mergings where an error appeared.
        /// </summary>
        private void MergeEngine_MergeError(object o, MergeErrorEventArgs e)
        {
            String msg = e.ErrorMessage;
            ReportMessage(msg, false);
            // Only errors flagged to throw abort the report; the rest are just collected as
            // warnings.
            if (e.ThrowException)
            {
                if (e.ErrorException is System.Threading.ThreadAbortException)
                    throw e.ErrorException;
                ReportMessage(e.ErrorException.ToString(), true);
                throw new ExecutionStoppedException();     // stops the report generation
            }
            _Warnings.Add(msg);
        }

        /// <summary>
        /// Writes a message to the trace log
        /// </summary>
        private void ReportMessage(string text, bool isException)
        {
            Tracing.Trace(_Session.ID, isException ? Tracing.Keys.Error : Tracing.Keys.Info, "EpcReport.CreateReport", text);
        }


        /// <summary>
        /// Nothing to do here.
        /// </summary>
        public void ClearTempData()
        {

        }

        // Provides the translated caption and intro texts
        public string GetText(DocProviderText txtId)
        {
            switch (txtId)
            {
                case DocProviderText.Caption:
                    return Translator.Text("doc_Caption");
                case DocProviderText.Intro:
                    return Translator.Text("doc_Intro");
            }
            // Any other text id has no translation and gives null.
            return null;
        }

    }

    /// <summary>
    /// The tab pages of the project container, for the report's events.
    /// </summary>
    public static class ReportPages
    {
        public static ISubPage FindSubPage(this ObdelinPage container, string key)
        {
            return ((PageContainer)container).FindSubPage(key) as ISubPage;
        }
    }

    /// <summary>
    /// Names of the template's resource tables, one for each part of the report.
    /// </summary>
    public enum EnReport
    {
        pInf,
        requiHeader,
        requirements,
        building,
        rooms,
        installation_senHeader,
        installation,
        tcpBuilding,
        tcpCost,
        results_cost,
        tcpComp,
        results_comHeader,
        results_comp
    }
}
