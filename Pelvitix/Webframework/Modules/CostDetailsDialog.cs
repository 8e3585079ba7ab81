/*
 * Shows a read-only table of cost figures taken from the application module's calculation
 * controller, each in caption, value and unit columns. The constructor defines the three table
 * columns once. GetInitialData adds a view panel with a single OK button, then the table header,
 * then eight fixed rows whose values are formatted through the session's Format and labelled with
 * the database's local currency. GetDataChanges closes the dialog when that button is pressed and
 * the base handling reported no event. The COL_ constants index each row's Domain in the order the
 * constructor adds columns.
 */
using System.Collections;
using System.Collections.Generic;

namespace Pelvitix.Webframework.Modules
{
    public class CostDetailsDialog : ObdelinDialog
    {
        //------------------------------------------------------------------------------
        //  Control identifier constants
        //------------------------------------------------------------------------------

        public class ControlIdents
        {
            /// <summary>
            /// Used as the client id of the panel, and also as the parent id that the table header
            /// attaches to.
            /// </summary>
            public const string VsMain = "vsMain";
            /// <summary>
            /// The button is labelled "btnOk" in GetInitialData but carries this id, and
            /// GetDataChanges matches this id to close the dialog.
            /// </summary>
            public const string BtnCancel = "btnCancel";
            public const string TabResults = "tabResults";
        }

        /// <summary>
        /// Indexes into each row's Domain, so they must follow the order of the Cols.Add calls in
        /// the constructor: caption 0, value 1, unit 2.
        /// </summary>
        private const int COL_CAPTION = 0;
        private const int COL_VALUE = 1;
        private const int COL_UNIT = 2;

        /// <summary>
        /// Built once in the constructor and reused by every GetInitialData call to create the
        /// header and rows.
        /// </summary>
        private TableDescription _ContentTable;

        /// <summary>
        /// Creates an instance that displays the cost details of the current calculation
        /// using the translation domain of the given module and using the session given.
        /// </summary>
        /// <param name="session">The user session.</param>
        /// <param name="module">The main application module.</param>
        public CostDetailsDialog(Session session, Module module) :
            base(session, module, true)
        {
            _MaxWidth = 400;
            Translation transl = module.Translation;

            _ContentTable = new TableDescription(this, ControlIdents.TabResults, TabFlags.None);
            // Widths are 100, 100 and 40; the value column is right-aligned so that the numbers
            // line up.
            _ContentTable.Cols.Add (new TableDescription.Column("caption", 100, null, AlignType.Left, -1));
            _ContentTable.Cols.Add (new TableDescription.Column("value",   100, null, AlignType.Right, -1));
            _ContentTable.Cols.Add (new TableDescription.Column("unit",     40, null, AlignType.Left, -1));
        }

        //------------------------------------------------------------------------------
        //  GetInitialData
        //------------------------------------------------------------------------------

        /// <summary>
        /// Builds the initial content of the dialog.
        /// </summary>
        /// <param name="query">The input data.</param>
        /// <param name="resultList">The output data.</param>
        public override bool GetInitialData(Hashtable query, List<WebDataStructure> resultList)
        {
            Translation transl = _Module.Translation;
            // The cast requires the dialog's module to be a RacModule, or an InvalidCastException
            // is thrown when the data is built.
            ConfigController ctrl = ((RacModule)_Module).CalcCtrl;
            // Incremented by each CreateTableRow call, so the eight rows get indexes 0 to 7 in the
            // order written below.
            int rowno = 0;
            // The same currency string fills the unit column of every row, and the last row passes
            // it into a translated per-area pattern.
            string unit = ((RacModule)_Module).DataBase.LocalCurrency;

            // Called before the panel is added, so whatever the base appends comes first in
            // resultList.
            base.GetInitialData(query, resultList);

            WebDataStructure wds = WebDataStructure.AddViewPanel(resultList, ControlIdents.VsMain, transl.Text("costDlg_Title")); 
            wds.AddButton(ControlIdents.BtnCancel, _Session.KernelTranslation.Text("btnOk"), AlignType.Left, true);

            // Table
            _ContentTable.CreateTableHeader(_Session, resultList, ControlIdents.VsMain, TableDescription.CthFlags.NoDataStructure);

            // Each row gets its caption from the module translation and its value from
            // Format.GetValue with a second argument of 0.
            wds = _ContentTable.CreateTableRow(resultList, rowno++, false);
            wds.Domain[COL_CAPTION].Value = transl.Text("cost_Total");
            wds.Domain[COL_VALUE].Value = _Session.Format.GetValue(ctrl.MainResult, 0);
            wds.Domain[COL_UNIT].Value = unit;

            wds = _ContentTable.CreateTableRow(resultList, rowno++, false);
            wds.Domain[COL_CAPTION].Value = transl.Text("cost_Room");
            wds.Domain[COL_VALUE].Value = _Session.Format.GetValue(ctrl.RoomAutomation, 0);
            wds.Domain[COL_UNIT].Value = unit;

            wds = _ContentTable.CreateTableRow(resultList, rowno++, false);
            wds.Domain[COL_CAPTION].Value = transl.Text("cost_Services");
            wds.Domain[COL_VALUE].Value = _Session.Format.GetValue(ctrl.Services, 0);
            wds.Domain[COL_UNIT].Value = unit;

            wds = _ContentTable.CreateTableRow(resultList, rowno++, false);
            wds.Domain[COL_CAPTION].Value = transl.Text("cost_Wiring");
            // Two controller figures are summed before formatting, so for example 1200 and 300
            // show as a single 1500.
            wds.Domain[COL_VALUE].Value = _Session.Format.GetValue(ctrl.WiringDevices + ctrl.WiringNetwork, 0);
            wds.Domain[COL_UNIT].Value = unit;

            wds = _ContentTable.CreateTableRow(resultList, rowno++, false);
            wds.Domain[COL_CAPTION].Value = transl.Text("cost_License");
            // Likewise LicenseOp and LicenseSunPosTrck are shown as one summed value.
            wds.Domain[COL_VALUE].Value = _Session.Format.GetValue(ctrl.LicenseOp + ctrl.LicenseSunPosTrck, 0);
            wds.Domain[COL_UNIT].Value = unit;

            wds = _ContentTable.CreateTableRow(resultList, rowno++, false);
            wds.Domain[COL_CAPTION].Value = transl.Text("cost_PerRoom");
            wds.Domain[COL_VALUE].Value = _Session.Format.GetValue(ctrl.PerRoom, 0);
            wds.Domain[COL_UNIT].Value = unit;

            wds = _ContentTable.CreateTableRow(resultList, rowno++, false);
            wds.Domain[COL_CAPTION].Value = transl.Text("cost_PerSeg");
            wds.Domain[COL_VALUE].Value = _Session.Format.GetValue(ctrl.PerSeg, 0);
            wds.Domain[COL_UNIT].Value = unit;

            wds = _ContentTable.CreateTableRow(resultList, rowno++, false);
            wds.Domain[COL_CAPTION].Value = transl.Text("cost_PerM2");
            wds.Domain[COL_VALUE].Value = _Session.Format.GetValue(ctrl.PerM2, 0);
            // The currency is passed as an argument to the translated "cost_PerM2Unit" text rather
            // than being shown directly.
            wds.Domain[COL_UNIT].Value = transl.Text("cost_PerM2Unit", unit);

            // Returns true whatever values were formatted.
            return true;
        }

        public override ServerEvents GetDataChanges(Queue queryQueue, List<WebDataStructure> resultList)
        {
            ServerEvents se = base.GetDataChanges(queryQueue, resultList);
            Actions act;

            // Only acts when the base handling produced no event of its own.
            if (se == ServerEvents.None)
            {
                act = (Actions)_requestAction;
                // Closes the dialog on the button press but still returns None; any other request
                // is ignored.
                if (act == Actions.KeyPress && _requestKey == ControlIdents.BtnCancel)
                    Close();
            }

            return se;
        }
    }
}
