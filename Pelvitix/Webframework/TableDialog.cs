/*
 * Dialog that shows the rows of a TableDescription in a panel with OK and Cancel buttons, or one
 * close button, and returns the selected row from Show. Show loads the rows into TabDesc and
 * clears the earlier selection before running the dialog. GetInitialData builds the panel, the
 * optional info text and the table. GetDataChanges records row selections and closes the dialog on
 * a button click. TabDesc has a protected setter and is used without a null check, so it must be
 * assigned before Show or GetInitialData runs.
 */
using System.Collections;
using System.Collections.Generic;

namespace Pelvitix.Webframework
{
    /// <summary>
    /// Ein Dialog für Auswahllisten, Suche etc.
    /// </summary>
    public class TableDialog : ObdelinDialog
    {
        #region "Formular-spezifische Konstanten"

        public class ControlIdents
        {
            public const string VsMain = "vsMain";
            public const string TxtInfo = "txtInfo";
            public const string TabValues = "tabItemList";
            public const string BtnOk = "btnOk";
            public const string BtnCancel = "btnCancel";
        }
        #endregion

        public string Title;
        public string InfoText;
        public bool ShowAbort = true;

        /// <summary>
        /// Returns the same identifier as ControlIdents.TabValues.
        /// </summary>
        public string TabId
        {
            get { return "tabItemList"; }
        }

        public override string PageName
        {
            get { return null; }
        }

        public TableDescription TabDesc
        {
            get;
            protected set;
        }

        public TableDialog(Session session, Module module) : base(session, module, "Kernel", true)
        {
            _Session = session;
        }

        public override bool GetInitialData(Hashtable query, List<WebDataStructure> resultList)
        {
            base.GetInitialData(query, resultList);
            // SetButtonsEnabled adds the VsMain panel first, and the info text and the table are
            // both placed in VsMain as their container.
            SetButtonsEnabled(resultList, true);
            if (InfoText != null)
                WebDataStructure.AddText(resultList, ControlIdents.TxtInfo, InfoText, ControlIdents.VsMain);
            CreateTable(resultList);
            return true;
        }

        protected virtual void CreateTable(List<WebDataStructure> resultList)
        {
            // The header is created with AddContainerPanel inside VsMain, and row selection is
            // switched on for it. Each row item then gets its own row structure.
            WebDataStructure reg = TabDesc.CreateTableHeader(_Session, resultList, ControlIdents.VsMain, TableDescription.CthFlags.AddContainerPanel);
            reg.EnableRowSelect();
            foreach (var row in TabDesc.RowItems)
            {
                reg = TabDesc.CreateTableRow(resultList, row, _Session);
            }
        }

        /// <summary>
        /// Builds the VsMain view panel with Title as its caption. When ShowAbort is false only one
        /// button is added. It keeps the BtnCancel ident but shows the close text, so
        /// GetDataChanges handles it as Cancel.
        /// </summary>
        protected virtual WebDataStructure SetButtonsEnabled(List<WebDataStructure> resultList, bool initial)
        {
            var trans = _Module.Translation;
            WebDataStructure wds = WebDataStructure.AddViewPanel(resultList, ControlIdents.VsMain, Title);
            if (ShowAbort)
            {
                wds.AddButton(ControlIdents.BtnOk, _Session.KernelTranslation.Text("btnOk"));
                wds.AddButton(ControlIdents.BtnCancel, _Session.KernelTranslation.Text("btnCancel"));
            }
            else
                wds.AddButton(ControlIdents.BtnCancel, _Session.KernelTranslation.Text("btnClose"));
            return wds;
        }

        public ITabRowItem Show(ITabRowItem[] rows)
        {
            // Clearing the rows and SelectedKey first means no selection from an earlier call can
            // be returned. The selection is read from TabDesc after Show() returns.
            TabDesc.RowItems.Clear();
            TabDesc.SelectedKey = null;
            foreach (var row in rows)
                TabDesc.AddRowItem(row);
            Show();
            return TabDesc.SelectedItem;
        }

        /// <summary>
        /// Eingaben prüfen.
        /// </summary>
        /// <param name="resultList">Liste der zurückzuliefernden WebDataStructure-Objekte</param>
        /// <returns></returns>
        public override ServerEvents GetDataChanges(Queue queryQueue, List<WebDataStructure> resultList)
        {
            ServerEvents result = base.GetDataChanges(queryQueue, resultList);
            Hashtable query = (Hashtable)queryQueue.Peek();
            // The base result is replaced here. A row select or button click is answered with
            // updateView, and any other action returns inProgress.
            result = ServerEvents.updateView;
            switch ((Actions)_requestAction)
            {
                case Actions.RowSelect:
                    TabDesc.SelectRow(_Session, resultList, _requestKey);
                    break;
                case Actions.ButtonClick:
                    switch (_requestKey)
                    {
                        case ControlIdents.BtnOk:
                            Close();
                            break;
                        case ControlIdents.BtnCancel:
                            // With ShowAbort, Cancel discards the selection. With only the close
                            // button, the selected row is kept and Show returns it.
                            if (ShowAbort)
                                TabDesc.ClearSelectedRow();
                            Close();
                            break;
                    }
                    break;
                default:
                    result = ServerEvents.inProgress;
                    break;
            }
            return result;
        }

        protected void SelectRowImmediately(string rowKey)
        {
            // Uses its own result list and hands it to _Session.TransferResults, so the selection
            // is sent without a resultList from the caller.
            var resultList = new List<WebDataStructure>();
            TabDesc.SelectRow(_Session, resultList, rowKey);
            _Session.TransferResults(resultList);
        }
    }
}
