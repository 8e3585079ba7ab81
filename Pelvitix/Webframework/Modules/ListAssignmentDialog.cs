/*
 * Lets the user move entries between two lists in a dialog and writes the outcome back to the
 * caller's lists. Show copies the filtered entries into working lists and runs the dialog. On OK
 * it moves items between the caller's lists and reorders them to match the working lists. While
 * the dialog is open, GetInitialData renders both lists and the four transfer buttons, and
 * GetDataChanges toggles per-index selection or moves entries through TransferEntries and
 * re-renders. Selection is stored as list indices, so it is cleared after every transfer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Pelvitix.Util;
using Pelvitix.Webframework;
using System.Reflection;

using ControlIdent = Pelvitix.Webframework.WebDataStructure;

namespace Pelvitix.Webframework.Modules
{
    /// <summary>
    /// Dialog that moves entries between a source list and an assigned list.
    /// </summary>
    public class ListAssignmentDialog : ObdelinDialog
    {
        /// <summary>
        /// Set these before Show, because GetInitialData and BuildList read them when rendering.
        /// </summary>
        public string Title;
        public string CaptionAssignedList;
        public string CaptionSourceList;

        public class ControlIdents
        {

            public const string Dialog_ListAssign = "dialogListAssign";
            public const string Text_DialogCaption = "textDialogCaption";
            public const string List_SelectedEntries = "listSelectedEntries";
            public const string List_SourceEntries = "listSourceEntries";
            public const string List_AssignmentButtons = "listAssignmentButtons";
            public const string Btn_SourceToTarget = "btnSourceToTarget";
            public const string Btn_SourceToTargetAll = "btnSourceToTargetAll";
            public const string Btn_TargetToSource = "btnTargetToSource";
            public const string Btn_TargetToSourceAll = "btnTargetToSourceAll";
            public const string Btn_Ok = "btnOk";
            public const string Btn_Cancel = "btnCancel";
        }

        /// <summary>
        /// The selection maps are created here because SetListItemSelectionState uses them without
        /// a null check.
        /// </summary>
        public ListAssignmentDialog(Session session, Module module)
            : base(session, module, "Kernel", true)
        {
            this._SelectionStateSource = new SortedList<int, bool>();
            this._SelectionStateAssignment = new SortedList<int, bool>(); 
            
            this._MaxWidth = 600;
        }

        /// <summary>
        /// Returns true for entries that take part in the dialog; entries it rejects are neither
        /// shown nor moved in the caller's lists.
        /// </summary>
        public delegate bool FilterFunction(object o);

        private IList _SourceList { get; set; }
        private IList _AssignedList { get; set; }
        /// <summary>
        /// Keys are indices into the matching working list and values are the toggled state. A key
        /// toggled back to false stays in the map but counts as unselected.
        /// </summary>
        private SortedList<int, bool> _SelectionStateSource { get; set; }
        private SortedList<int, bool> _SelectionStateAssignment { get; set; }

        public override string PageName
        {
            get { return null; }
        }

        public override string PageRenderer
        {
            get { return "dlgListAssignment"; }
        }

        public bool Show(IList sourceList, IList selectionList, FilterFunction filter = null)
        {
            // Null lists leave the dialog unshown and report no change.
            if (sourceList == null || selectionList == null) return false;

            // The working lists are separate ArrayLists holding only filtered entries, so moves in
            // the dialog do not touch the caller's lists before OK.
            this._SourceList = new ArrayList();
            this._AssignedList = new ArrayList();

            // the lists assigned are copies, in order to be able to detect changes and the need to assign back
            for (int i = 0; i < sourceList.Count; i++)
                if (filter == null || filter(sourceList[i]))
                    this._SourceList.Add(sourceList[i]);
            for (int i = 0; i < selectionList.Count; i++)
                if (filter == null || filter(selectionList[i]))
                    this._AssignedList.Add(selectionList[i]);

            // _rc starts as Cancel, so only the OK button sets a result that applies changes.
            // _DirtyFlag is set to true here, so the return value depends on _rc alone.
            this._rc = ReturnCodes.Cancel;
            this._DirtyFlag = true;
            this.Show();

            if (_rc == ReturnCodes.OK && _DirtyFlag)
            {
                // A filtered source entry missing from the working source list moves to
                // selectionList, and i-- rechecks the slot that RemoveAt shifted. Entries moved
                // this way are in _AssignedList, so the next loop leaves them in place.
                for (int i = 0; i < sourceList.Count; i++)
                    if (filter == null || filter(sourceList[i]))
                        if (!_SourceList.Contains(sourceList[i]))
                        {
                            selectionList.Add(sourceList[i]);
                            sourceList.RemoveAt(i);
                            i--;
                        }
                // This mirrors the loop above: filtered assigned entries missing from the working
                // assigned list go back to sourceList.
                for (int i = 0; i < selectionList.Count; i++)
                    if (filter == null || filter(selectionList[i]))
                        if(!_AssignedList.Contains(selectionList[i])) {
                            sourceList.Add(selectionList[i]);
                            selectionList.RemoveAt(i);
                            i--;
                        }
                // Both caller lists are then reordered so their participating entries follow the
                // order the user left in the dialog.
                SortListItems(sourceList, this._SourceList);
                SortListItems(selectionList, this._AssignedList);
            }
            return (_rc == ReturnCodes.OK && _DirtyFlag);
        }

        /// <summary>
        /// Makes the items of sorter appear in toSort in sorter's relative order, in one pass over
        /// adjacent pairs. After step i, sorter[0..i] are in order. Example: toSort [C,A,B] and
        /// sorter [A,B,C]; at i=2, C (index 0) comes before B (index 2), so C is inserted at 3
        /// giving [C,A,B,C], then index 0 is removed giving [A,B,C].
        /// </summary>
        private void SortListItems(IList toSort, IList sorter)
        {
            for (int i = 1; i < sorter.Count; i++)
            {
                var leftElem = sorter[i - 1];
                var rightElem = sorter[i];
                var rightIndex = toSort.IndexOf(rightElem);

                // right lies before left here, so removing its old slot after the insert shifts
                // the new copy down by one but keeps it directly after left.
                if (toSort.IndexOf(leftElem) > rightIndex) {
                    toSort.Insert(toSort.IndexOf(leftElem) + 1, rightElem);
                    toSort.RemoveAt(rightIndex);
                }
            }
        }

        #region ObdelinDialog overrides

        public override bool GetInitialData(Hashtable query, List<WebDataStructure> resultList)
        {
            // The dialog content is built only when the base class returns false from
            // GetInitialData.
            if (!base.GetInitialData(query, resultList))
            {

                Translation trans = this._Session.KernelTranslation;

                ControlIdent wdsDialgCap = WebDataStructure.AddViewPanel(resultList, ControlIdents.Dialog_ListAssign,
                                                                         Title);

                // Ok and Cancel use the ids that GetDataChanges switches on.
                wdsDialgCap.AddButton(ControlIdents.Btn_Ok, trans.Text("btnOk"), AlignType.Right);
                wdsDialgCap.AddButton(ControlIdents.Btn_Cancel, trans.Text("btnCancel"), AlignType.Right);

                // Module Entries
                BuildList(resultList, true);

                // Each transfer link sends a ButtonClick with its own ident as the key, and
                // GetDataChanges matches that key against the Btn_ constants.
                ControlIdent wdsButtonList = WebDataStructure.AddActionLinkList(resultList, ControlIdents.List_AssignmentButtons, null);
                wdsButtonList.ParentId = ControlIdents.Dialog_ListAssign;
                wdsButtonList.Auxiliaries["css"] = "btnLst";

                DomainValue domVal = wdsButtonList.AddDomVal(ControlIdents.Btn_SourceToTarget, ">");
                domVal.Auxiliaries["action"] = ClientAction.CreateActionString(Convert.ToString(Actions.ButtonClick), domVal.Ident, null, null);

                domVal = wdsButtonList.AddDomVal(ControlIdents.Btn_TargetToSource, "<");
                domVal.Auxiliaries["action"] = ClientAction.CreateActionString(Convert.ToString(Actions.ButtonClick), domVal.Ident, null, null);

                domVal = wdsButtonList.AddDomVal(ControlIdents.Btn_SourceToTargetAll, ">>");
                domVal.Auxiliaries["action"] = ClientAction.CreateActionString(Convert.ToString(Actions.ButtonClick), domVal.Ident, null, null);

                domVal = wdsButtonList.AddDomVal(ControlIdents.Btn_TargetToSourceAll, "<<");
                domVal.Auxiliaries["action"] = ClientAction.CreateActionString(Convert.ToString(Actions.ButtonClick), domVal.Ident, null, null);

                // Selected Entries
                BuildList(resultList, false);
            }
            return true;
        }

        public override ServerEvents GetDataChanges(Queue queryQueue, List<WebDataStructure> resultList)
        {
           ServerEvents retval = base.GetDataChanges(queryQueue, resultList);
           // The dialog handles a request only when the base class reported no change.
           if (retval == ServerEvents.NoChange)
           {

               Actions action = (Actions)this._requestAction;
               switch (action)
               {
                   case Actions.ItemSelect:
                       int index;
                       // The key is the clicked list's id and the value is the entry index, as
                       // BuildList encodes them. A non-numeric value is ignored, and only the
                       // clicked list is re-rendered.
                       if (!int.TryParse(this._requestValue, out index)) break;
                       
                       SetListItemSelectionState(index, this._requestKey == ControlIdents.List_SourceEntries);
                       BuildList(resultList, this._requestKey == ControlIdents.List_SourceEntries);
                       
                       break;
                   case Actions.ButtonClick:
                       switch (this._requestKey)
                       {
                           // Cancel closes with _rc still Cancel, so Show applies nothing.
                           case ControlIdents.Btn_Cancel:
                               this.Close();
                               break;
                           case ControlIdents.Btn_Ok:
                               this._rc = ReturnCodes.OK;
                               this.Close();
                               break;
                           // A transfer changes both lists, so both are rebuilt.
                           case ControlIdents.Btn_SourceToTarget:
                               TransferEntries(true);
                               BuildList(resultList, true);
                               BuildList(resultList, false);
                               break;
                           case ControlIdents.Btn_SourceToTargetAll:
                               TransferEntries(true, true);
                               BuildList(resultList, true);
                               BuildList(resultList, false);
                               break;
                           case ControlIdents.Btn_TargetToSource:
                               TransferEntries(false);
                               BuildList(resultList, true);
                               BuildList(resultList, false);
                               break;
                           case ControlIdents.Btn_TargetToSourceAll:
                               TransferEntries(false, true);
                               BuildList(resultList, true);
                               BuildList(resultList, false);
                               break;
                       }
                       break;
               }
           }

           return retval;
       }

        /// <summary>
        /// Moves entries from assigned to source by default, or from source to assigned when
        /// srcToTarget is true. With all set, every entry moves and selection is ignored.
        /// </summary>
        private void TransferEntries(bool srcToTarget, bool all = false)
        {
            var src = _AssignedList;
            var dest = _SourceList;
            var sel = _SelectionStateAssignment;

            if (srcToTarget)
            {
                src = _SourceList;
                dest = _AssignedList;
                sel = _SelectionStateSource;
            }

            if (all)
            {
                for(int i = 0; i < src.Count; i++)
                    dest.Add(src[i]);
                src.Clear();
            }
            else
            {
                Stack<int> removeStack = new Stack<int>();

                // The SortedList yields ascending indices. For example, with {1:true, 3:true} on
                // [a,b,c,d], dest gets b and then d.
                foreach (KeyValuePair<int, bool> kvp in sel)
                    if (kvp.Value)
                    {
                        dest.Add(src[kvp.Key]);
                        removeStack.Push(kvp.Key);
                    }

                // The stack pops the highest index first (3, then 1), so each removal leaves the
                // lower indices valid and src becomes [a,c].
                foreach (int i in removeStack)
                    src.Remove(src[i]);
            }

            // Both maps are cleared because the moves shift indices in both lists.
            _SelectionStateSource.Clear();
            _SelectionStateAssignment.Clear();
        }

        /// <summary>
        /// Renders one working list as an action link list inside the dialog panel, replacing any
        /// earlier output for the same id in this response.
        /// </summary>
        private void BuildList(List<WebDataStructure> resultList, bool isSourceList)
        {
            Actions action = Actions.ItemSelect; // the default client action on a list entry

            var translation = this._Module.Translation;
            IList entries;
            string src;
            string caption;

            if (isSourceList)
            {
                entries = _SourceList;
                src = ControlIdents.List_SourceEntries;
                caption = CaptionSourceList;
            }
            else
            {
                entries = _AssignedList;
                src = ControlIdents.List_SelectedEntries;
                caption = CaptionAssignedList;
            }

            ControlIdent list = WebDataStructure.AddActionLinkList(resultList, src);
            list.Description = caption;
            list.ParentId = ControlIdents.Dialog_ListAssign;

            for (int i = 0; i < entries.Count; i++)
            {
                DomainValue domVal = new DomainValue();
                // The ident is the entry's position. The ItemSelect action carries the list id as
                // key and this position as value, which is how GetDataChanges identifies the
                // click.
                domVal.Ident = (i).ToString();
                domVal.Value = entries[i].ToString();
                domVal.Auxiliaries["action"] = ClientAction.CreateActionString(action.ToString(), src, domVal.Ident, null);
                if (CheckIfListEntrySelected(i, isSourceList))
                    domVal.Selected = true;

                list.Domain.Add(domVal);
            }
        }

        /// <summary>
        /// Returns the stored state for the index, or false when the map is empty or has no entry
        /// for it.
        /// </summary>
        private bool CheckIfListEntrySelected(int listIndex, bool isSourceList)
        {
            SortedList<int, bool> sel = (isSourceList ? _SelectionStateSource : _SelectionStateAssignment);

            bool retval;

            if (sel != null && sel.Count > 0)
            {
                if (sel.TryGetValue(listIndex, out retval))
                    return retval;
                else
                    return false;
            }
            else
                return false;
        }

        /// <summary>
        /// Toggles the entry at index. The first click adds it as selected, and later clicks flip
        /// the stored value.
        /// </summary>
        private void SetListItemSelectionState(int index, bool isSourceList)
        {
            SortedList<int, bool> sel = (isSourceList ? _SelectionStateSource : _SelectionStateAssignment);

            bool state;
            if (sel.TryGetValue(index, out state))
                sel[index] = !state;          
            else
                sel.Add(index, true);
        }
        #endregion
    }
}
