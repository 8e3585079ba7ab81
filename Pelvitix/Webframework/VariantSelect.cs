/*
 * Shows the current project's variants in an editable table where each row offers rename, copy,
 * delete and move up or down. Every edit goes straight to CurrentProject.Variants and sets the
 * project's DirtyFlag. Copy, delete and move then rebuild the rows through LoadTable with the
 * affected variant selected and re-send the table with Reload. LoadTable keeps row order equal to
 * list order, which MoveVar and DeleteVar rely on when they use a row index as a variant index.
 * ShowDlg opens the dialog on the current variant and, once Show returns, makes the selected row's
 * variant the current one.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using eecCommon;

namespace Pelvitix.Webframework
{
    public class VariantSelect : Pelvitix.Webframework.TableDialog
    {
        #region control identifier
        /// <summary>
        /// Table and column ids; the column ids are also compared against _requestCol in
        /// GetDataChanges.
        /// </summary>
        private class ControlIdentsVSel
        {
            public const string TabVar = "tabVar";
            public const string ColName = "colName";
            public const string ColCopy = "colCopy";
            public const string ColDelete = "colDelete";
            public const string ColUp = "colUp";
            public const string ColDown = "colDown";
        }
        #endregion control identifier

        #region Inner class VarTabRowItem
        /// <summary>
        /// Wraps one variant as a table row; only the name column carries a value, while the button
        /// columns get their icons in FinalizeDV.
        /// </summary>
        private class VarTabRowItem : TabRowItemBase
        {
            Session _Session;
            Modules.RapVariant _Variant;

            public Modules.RapVariant Variant { get { return _Variant; } }

            internal VarTabRowItem(Session session, Modules.RapVariant variant)
            {
                _Session = session;
                _Variant = variant;
            }
            /// <summary>
            /// Accepts every edit without storing it; name changes reach the variant through Rename
            /// in GetDataChanges.
            /// </summary>
            public override bool SetValue(string colName, Format fmt, string valueFormated)
            {
                return true;
            }
            public override object GetValue(string colName)
            {
                switch (colName)
                {
                    case ControlIdentsVSel.ColName:
                        return Variant.Name;
                }
                return null;
            }
            /// <summary>
            /// Up and down are compared by reference with the first and last variant, so the top
            /// row gets no up arrow and the bottom row no down arrow; copy and delete always get an
            /// icon.
            /// </summary>
            public override void FinalizeDV(DomainValue dv)
            {
                List<Modules.RapVariant> variants;
                switch (dv.Ident)
                {
                    case ControlIdentsVSel.ColCopy:
                        dv.Auxiliaries["image"] = WebApplication.CreateIconUrl(@"button/copy.gif");
                        break;
                    case ControlIdentsVSel.ColDelete:
                        dv.Auxiliaries["image"] = WebApplication.CreateIconUrl(@"button/delete.gif");
                        break;
                    case ControlIdentsVSel.ColUp:
                        variants = ((Modules.RacModule)_Session.AppMod).CurrentProject.Variants;
                        if (variants[0] != Variant)
                            dv.Auxiliaries["image"] = WebApplication.CreateIconUrl(@"button/up.gif");
                        break;
                    case ControlIdentsVSel.ColDown:
                        variants = ((Modules.RacModule)_Session.AppMod).CurrentProject.Variants;
                        if (variants[variants.Count - 1] != Variant)
                            dv.Auxiliaries["image"] = WebApplication.CreateIconUrl(@"button/down.gif");
                        break;
                }
            }
        }
        #endregion Inner class VarTabRowItem

        private Modules.RacProject CurrentProject
        {
            get
            {
                return ((Modules.RacModule)_Session.AppMod).CurrentProject;
            }
        }

        /// <summary>
        /// Sets up a table without an abort button, with a textbox column for the name and four
        /// image columns for copy, delete, up and down.
        /// </summary>
        public VariantSelect(Session session, Module module)
            : base(session, module)
        {
            _Session = session;
            Translation transl = _Module.Translation;
            _MaxWidth = 700; 

            ShowAbort = false;
            Title = transl.Text("dlgvar_Title");
            InfoText = transl.Text("dlgvar_Info");
            TabDesc = new TableDescription(this, ControlIdentsVSel.TabVar, 0);
            TabDesc.AddColDef(ControlIdentsVSel.ColName, transl.Text("dlgvar_ColName"), 200,
                DisplayType.Textbox, AlignType.Left, 1, 0, -1);
            TabDesc.AddColDef(ControlIdentsVSel.ColCopy, transl.Text("dlgvar_ColCopy"), 60,
                DisplayType.Image, AlignType.Center, -1, 1, -1);
            TabDesc.AddColDef(ControlIdentsVSel.ColDelete, transl.Text("dlgvar_ColDelete"), 60,
                DisplayType.Image, AlignType.Center, -1, 2, -1);
            TabDesc.AddColDef(ControlIdentsVSel.ColUp, transl.Text("dlgvar_ColUp"), 60,
                DisplayType.Image, AlignType.Center, -1, 3, -1);
            TabDesc.AddColDef(ControlIdentsVSel.ColDown, transl.Text("dlgvar_ColDown"), 60,
                DisplayType.Image, AlignType.Center, -1, 4, -1);
        }

        /// <summary>
        /// Rebuilds one row per variant in list order, so row i shows Variants[i], and selects the
        /// row at selectedIdx. An index outside the list, such as -1, leaves no row selected
        /// because SelectedKey was cleared first.
        /// </summary>
        private void LoadTable(int selectedIdx)
        {
            TabDesc.ClearRowItems();
            TabDesc.SelectedKey = null;
            Modules.RacProject currentProject = CurrentProject;
            for (int i = 0; i < currentProject.Variants.Count; i++)
            {
                VarTabRowItem rowItem = new VarTabRowItem(_Session, currentProject.Variants[i]);
                TabDesc.AddRowItem(rowItem);
                if (selectedIdx == i)
                    TabDesc.SelectedKey = rowItem.RowKey;
            }
        }

        /// <summary>
        /// Opens with the current variant selected. After Show, a selected variant no longer in the
        /// list gives IndexOf -1 and index 0 is used; with no selected row the current index is
        /// left as it was.
        /// </summary>
        public void ShowDlg()
        {
            LoadTable(CurrentProject.CurrentVariantIndex);
            Show();
            VarTabRowItem rItem = TabDesc.SelectedItem as VarTabRowItem;
            if (rItem != null)
            {
                int selIdx = CurrentProject.Variants.IndexOf(rItem.Variant);
                if (selIdx < 0)
                    selIdx = 0;
                CurrentProject.CurrentVariantIndex = selIdx;
            }
        }

        public override ServerEvents GetDataChanges(Queue queryQueue, List<WebDataStructure> resultList)
        {
            ServerEvents rv = base.GetDataChanges(queryQueue, resultList);
            // Runs after the base has processed the request, dispatching first by action and then
            // by the column of the clicked or edited cell.
            switch (_requestAction)
            {
                case PlugInRequests.Actions.CellClick:
                    switch (_requestCol)
                    {
                        case ControlIdentsVSel.ColCopy:
                            if (CopyVar(TabDesc.GetRowItem(_requestKey) as VarTabRowItem))
                                Reload(resultList);
                            break;
                        case ControlIdentsVSel.ColDelete:
                            //denn Löschknpof kann man auch ganz unten drücken
                            SelectRowImmediately(_requestKey);
                            if (DeleteVar(TabDesc.GetRowItem(_requestKey) as VarTabRowItem))
                                Reload(resultList);
                            break;
                        case ControlIdentsVSel.ColUp:
                            if(MoveVar(TabDesc.GetRowItem(_requestKey) as VarTabRowItem, -1))
                                Reload(resultList);
                            break;
                        case ControlIdentsVSel.ColDown:
                            if (MoveVar(TabDesc.GetRowItem(_requestKey) as VarTabRowItem, 1))
                                Reload(resultList);
                            break;
                    }
                    break;
                case PlugInRequests.Actions.ValueUpdate:
                    switch (_requestCol)
                    {
                        case ControlIdentsVSel.ColName:
                            // The new name is applied exactly as typed, empty text included.
                            Rename(TabDesc.GetRowItem(_requestKey) as VarTabRowItem, _requestValue);
                            break;
                    }
                    break;
            }

            return rv;
        }

        /// <summary>
        /// Swaps the variant with its neighbour: direction -1 moves it up, +1 down. Example: moving
        /// row 0 up gives idx1 -1 and nothing changes; moving row 1 of 3 down swaps Variants[1] and
        /// Variants[2] and selects row 2. Returns true only when a swap happened.
        /// </summary>
        private bool MoveVar(VarTabRowItem rowItem, int direction)
        {
            bool moved = false;
            if (rowItem != null)
            {
                // The row index is used as the variant index, which holds because LoadTable builds
                // rows in list order.
                int idx0 = TabDesc.GetRowIndex(rowItem.RowKey);
                if (idx0 >= 0)
                {
                    List<Modules.RapVariant> variants = CurrentProject.Variants;
                    int idx1 = idx0 + direction;
                    if (idx1 >= 0 && idx1 < variants.Count)
                    {
                        Modules.RapVariant v0 = variants[idx0];
                        variants[idx0] = variants[idx1];
                        variants[idx1] = v0;
                        CurrentProject.DirtyFlag = true;
                        moved = true;
                        LoadTable(idx1);
                    }
                }
            }

            return moved;
        }

        private bool DeleteVar(VarTabRowItem rowItem)
        {
            bool goodRv = false;
            // Deletion is refused while only one row exists, so the project keeps at least one
            // variant, and the user must also confirm it.
            if (rowItem != null && TabDesc.RowItems.Count > 1)
            {
                Modules.RacProject curPrj = CurrentProject;
                string text = _Module.Translation.Text("dlgvar_AskDelete", rowItem.Variant.Name);
                if (_Session.MsgBox(text, MsgButtons.YesNo, MsgIcons.Warning, string.Empty) == MsgButtons.Yes)
                {
                    // The selected index is taken before removal and clamped afterwards. Example:
                    // three variants with the last one selected leave Count 2 after the delete, so
                    // selIdx becomes 1.
                    int selIdx = TabDesc.SelectedIndex;
                    curPrj.Variants.Remove(rowItem.Variant);
                    curPrj.DirtyFlag = true;
                    if (selIdx > curPrj.Variants.Count - 1)
                        selIdx = curPrj.Variants.Count - 1;
                    // Keeps the index non-negative before it is passed to LoadTable.
                    if (selIdx < 0)
                        selIdx = 0;
                    goodRv = true;
                    LoadTable(selIdx);
                }
            }
            return goodRv;
        }

        /// <summary>
        /// Writes the name straight to the variant and marks the project dirty; a null row item is
        /// ignored.
        /// </summary>
        private void Rename(VarTabRowItem rowItem, string newName)
        {
            if (rowItem != null)
            {
                rowItem.Variant.Name = newName;
                CurrentProject.DirtyFlag = true;
            }
        }

        /// <summary>
        /// Appends a clone of the variant at the end of the list, gives it a default name through
        /// SetVarDefaultName and selects the new last row.
        /// </summary>
        private bool CopyVar(VarTabRowItem rowItem)
        {
            bool goodRv = false;
            if (rowItem != null)
            {
                Modules.RacProject curPrj = CurrentProject;
                Modules.RapVariant actVar = rowItem.Variant;
                Modules.RapVariant newVar = (Modules.RapVariant)actVar.Clone();
                curPrj.Variants.Add(newVar);
                curPrj.SetVarDefaultName(_Session, newVar);
                curPrj.DirtyFlag = true;
                goodRv = true;
                LoadTable(curPrj.Variants.Count - 1);
            }
            return goodRv;
        }
    }
}
