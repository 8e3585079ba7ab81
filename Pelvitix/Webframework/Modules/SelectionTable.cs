using System;
using System.Collections.Generic;

using Pelvitix.GARRITRO.Rac.DB;


namespace Pelvitix.Webframework.Modules
{
    /// <summary>
    /// Provides a table with several bollean columns and a caption representing the column header in it's left 
    /// most column. It's use if a table with selectable values.
    /// </summary>
    public class SelectionTable : TableDescription
    {
        public const String COL_PROP_NAME = "name";
        public const String COL_PROP_VALUE_PREFIX = "val_";
        public const String COL_PROP_FILL = "fill";

        private Translation _Transl;
        /// <summary>
        /// The current project
        /// </summary>
        public RacProject CurrentProject
        {
            // Requires the session's application module to be a RacModule; otherwise the cast
            // throws.
            get { return ((RacModule)_Session.AppMod).CurrentProject; }
        }

        public Translation Transl
        {
            get { return _Transl; }
        }

        protected Session _Session;
        public Session Session
        {
            get { return _Session; }
        }

        /// <summary>
        /// Keeps the up to now aggregated variant of values we are viewing
        /// </summary>
        public RacProject.AttValues LocalValues = new RacProject.AttValues();

        /// <summary>
        /// Create a SelectionTable.
        /// </summary>
        /// <param name="page">Owning ObdelinPage.</param>
        /// <param name="tabId">The ID for this instance, used to relate it with page instance and to request data.</param>
        /// <param name="format">Format of the table.</param>
        public SelectionTable(ObdelinPage page, string tabId, string format)
            : base(page, tabId, TabFlags.None)
        {
            _Transl = page.Module.Translation;
            _Session = page.Session;

            // One boolean switch column is created per norm record of the given format; the format
            // string is the database record set name.
            System.Collections.Generic.List<DbStdNorm> typeList = ((RacModule)_Session.AppMod).DataBase.GetRecords<DbStdNorm>(format);

            // create a table with a caption-like first column, the name of the selection
            // and a business for each column of the table sets the properties and sets the
            // resulting property value to the according decision record
            AddColDef(SelectionTable.COL_PROP_NAME, null, 200, DisplayType.String, AlignType.Left,
                      1, 1, -1);

            for (int k = 0; k < typeList.Count; k++)
            {
                // Column names carry the record Id after the "val_" prefix, e.g. Id 3 gives
                // "val_3"; STTabRowItem reads the selected value back from this suffix.
                AddColDef(SelectionTable.COL_PROP_VALUE_PREFIX + typeList[k].Id, typeList[k].Name, 100,
                         DisplayType.Boolean, AlignType.Center, 0, k + 2, -1);
            }
            // The narrow fill column is added last, after all the switch columns.
            AddColDef(SelectionTable.COL_PROP_FILL, null, 1, DisplayType.String, AlignType.Left,
                      100, 100, -1);

            FinalizeColPrio(); 
        }

        public WebDataStructure CreateTable(List<WebDataStructure> resultList, string parentId)
        {
            WebDataStructure result = base.CreateTableHeader(_Session, resultList, parentId, CthFlags.NoASearch);
            result.AppendCSS("scrollable");

            // Without row items only the header is produced.
            if (_RowItems != null)
                foreach (STTabRowItem item in _RowItems)
                {
                    if (item.IsCaption == true)
                    {
                        // A caption row shows only its name, spanning all columns in bold, and
                        // gets no switch cells.
                        WebDataStructure rs = WebDataStructure.AddTabRow(resultList, base.SectionKey, item.RowKey);
                        DomainValue val = rs.AddDomVal(SelectionTable.COL_PROP_NAME, item.GetFormatedValue(SelectionTable.COL_PROP_NAME, _Session.Format));
                        val.Auxiliaries["colspan"] = "all";
                        rs.AppendCSS("bold");
                    }
                    else                    // Payload columns
                    {
                        CreateTableRow(resultList, item, _Session);
                    }
                }
            return result;
        }
        /// <summary>
        /// Sets a value for a field.
        /// </summary>
        /// <remarks>
        /// rowKey equals colName except the prefix on Boolean columns
        /// </remarks>
        /// <param name="resultList">The client data list.</param>
        /// <param name="rowKey">The key of the row, row ID.</param>
        /// <param name="colName">The name of the column in the row.</param>
        /// <param name="value">The new value.</param>
        /// <param name="fmt">The format.</param>
        public void SetValue(List<WebDataStructure> resultList, string rowKey, string colName, string value, Format fmt)
        {
            STTabRowItem row = (STTabRowItem)GetRowItem(rowKey);
            if (row != null)
            {
                row.SetValue(colName, fmt, value);
                // Update client data
                for (int k = 1; k < this.Cols.Count; k++)
                {
                    UpdateTabCell(resultList, rowKey, this.Cols[k].Name, _Session.Format);
                }
            }
        }
    }
}
