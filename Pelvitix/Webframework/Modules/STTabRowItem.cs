/*
 * Represents one row of a selection table: a caption row that only shows a name, or a payload row
 * whose "val_"-prefixed columns act as a one-of-several switch over the current project's stored
 * value for the row's attribute record. GetValue reads that value and SetValue writes it through
 * the project's value list for that record, setting the project's dirty flag. GetDisplayType and
 * FinalizeDV turn payload value cells into editable switches with a client action, so a click
 * comes back with this row's key and the column ident.
 */
using System;

using Pelvitix.GARRITRO.Rac.DB;

namespace Pelvitix.Webframework.Modules
{
    public class STTabRowItem : TabRowItemBase
    {
        public String Name;
        public Boolean IsCaption;
        protected SelectionTable _OwnerTable;

        /// <summary>
        /// This is needed to set the RacDB value
        /// </summary>
        private DbPropertyRecord _AttDef;

        public STTabRowItem(SelectionTable ownerTable, DbPropertyRecord dbRec, bool isCaption)
        {
            _OwnerTable = ownerTable;
            _AttDef = dbRec;
            IsCaption = isCaption;
        }

        // Implementations of ITabRowItem
        public override String GetRangeName(String colName)
        {
            // The column name is ignored; every cell of the row reports the row key.
            return _RowKey;
        }

        public override object GetValue(string colName)
        {
            switch (colName)
            {
                case SelectionTable.COL_PROP_NAME:
                    return Name;
            }

            // extract group name, prefix "val_"
            if (colName.StartsWith(SelectionTable.COL_PROP_VALUE_PREFIX) && IsCaption == false)
            {
                // For column "val_3", localValue becomes "3".
                String localValue = colName.Substring(SelectionTable.COL_PROP_VALUE_PREFIX.Length);    // extract local

                // With no value list, or no stored value for this attribute, the comparison falls
                // back to "0".
                String value = "0";
                var values = _OwnerTable.CurrentProject.GetValueList(_AttDef);
                if (values != null)
                {
                    Object val = values.GetValue(_AttDef.Id);
                    if(val != null)
                        value = val.ToString();
                }
                // Only the column whose suffix equals the stored value reads true, so at most one
                // value column of the row is selected.
                return localValue.Equals(value);
            }

            // Caption rows and any unknown columns yield null here.
            return null;
        }

        public override bool SetValue(string colName, Format fmt, string formattedValue)
        {
            switch (colName)
            {
                case SelectionTable.COL_PROP_NAME:
                    Name = formattedValue;
                    return true;
            }

            if (colName.StartsWith(SelectionTable.COL_PROP_VALUE_PREFIX))
            {
                string curValue = "0";
                // Only "1" selects the column; any other input stores "0". For example, "1" on
                // "val_3" stores "3".
                if (formattedValue == "1")
                {
                    curValue = colName.Substring(SelectionTable.COL_PROP_VALUE_PREFIX.Length);    // extract local value
                }
                var values = _OwnerTable.CurrentProject.GetValueList(_AttDef);
                if(values != null)
                {
                    values.SetValue(_AttDef, curValue);
                    // If there is no value list, nothing is stored and the project is not marked
                    // dirty, yet the call still returns true.
                    _OwnerTable.CurrentProject.DirtyFlag = true;
                }
                return true;
            }

            return false;
        }

        public override DisplayType GetDisplayType(string colName)
        {
            if (colName.StartsWith(SelectionTable.COL_PROP_VALUE_PREFIX))
            {
                // The same value columns are read-only Booleans on caption rows and clickable
                // switches on payload rows.
                if (IsCaption)
                    return DisplayType.Boolean;         // Header inserted into the sTab
                else
                    return DisplayType.EditableSwitch;  // Actualy the value prefix
            }
            return DisplayType.String;                  // Normal name string
        }


        /// <summary>
        /// Specify how to handle flip buttons. Create an action for client.
        /// </summary>
        public override void FinalizeDV(DomainValue dv)
        {
            if (dv.Ident.StartsWith(SelectionTable.COL_PROP_VALUE_PREFIX))
            {
                DisplayType type = GetDisplayType(dv.Ident);
                if (type == DisplayType.EditableSwitch)
                {
                    dv.Auxiliaries["action"] = ClientAction.CreateActionString(
                        null, null, null,    // same panel -> null is ok
                        Convert.ToString(Actions.LoadData),
                        this.RowKey, "value", dv.Ident);
                }
            }
        }
    }
}
