/*
 * Lays out checkboxes as a table with no cell padding or spacing, one row per item holding a
 * checkbox cell and a label cell. The enabled, label-first and qualified-id settings are read when
 * an item is added, so changing them affects only later items.
 */
using System.Web.UI.WebControls;

namespace Pelvitix.Webframework.WebControls {
    public class ObdelinCheckboxList : Table {
        private bool labelsFirst;

        private bool enabled = true;
        public bool isEnabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        private bool useQualifiedIds = true;

        public bool LabelsFirst {
            set { labelsFirst = value; }
        } // prop


        public bool UseQualifiedIds {
            set { useQualifiedIds = value; }
        } // prop


        public ObdelinCheckboxList(string name) {
            CellPadding = 0;
            CellSpacing = 0;
            this.CssClass = "cbList";
        } // func


        public TableRow addItem(string id, string value, bool selected) {
            return addItem(id, value, selected, (short) -1);
        } // func 


        public TableRow addItem(string id, string value, bool selected, short tabIdx) {

            TableRow row = new TableRow();
            TableCell tc = new TableCell();

            ObdelinCheckbox cb = new ObdelinCheckbox(id, selected, useQualifiedIds);
            cb.Enabled = enabled;
            
            // -1, passed by the three-argument overload, leaves tabIndex unset; 0 or more is
            // written to the checkbox.
            if (tabIdx > -1) {
                cb.TabIndex = tabIdx;
            }

            tc.Controls.Add(cb);
            row.Cells.Add(tc);

            tc = new TableCell();
            tc.Text = value;
            if (labelsFirst) {
                // AddAt(0) puts the label cell before the checkbox cell already in the row.
                row.Cells.AddAt(0, tc);
            }
            else {
                row.Cells.Add(tc);
            }

            Controls.Add(row);

            return row;
        } // func


        /// <summary>
        /// Always uses qualified ids and places the label cell second, whatever UseQualifiedIds and
        /// LabelsFirst say; the label shows text.
        /// </summary>
        public TableRow addItem(string id, string value, string text, bool selected) {
            TableRow row = new TableRow();
            TableCell tc = new TableCell();

            ObdelinCheckbox cb = new ObdelinCheckbox(id, selected);
            cb.Enabled = enabled;
            tc.Controls.Add(cb);
            row.Cells.Add(tc);

            tc = new TableCell();
            tc.Text = text;
            row.Cells.Add(tc);

            Controls.Add(row);

            return row;
        } // func
    } // class
} // ns
