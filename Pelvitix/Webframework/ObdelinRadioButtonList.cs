/*
 * Builds a radio-button group as an HTML table. Each added item becomes a row holding a radio
 * button and a text cell, and all the buttons share one group name, so the browser lets only one
 * of them be checked. Each add call reads the settings at that moment, so property changes affect
 * only items added afterwards. In single-row mode, items and a caption are appended to the
 * existing first row instead of to new rows.
 */
using System;
using System.Web.UI.WebControls;

namespace Pelvitix.Webframework
{
    public class ObdelinRadioButtonList: Table
    {
        #region Fields (5)

        /// <summary>
        /// GroupName given to every radio button the list creates.
        /// </summary>
        private String groupName = "";
        private bool enabled = true;
        private bool singleRow;
        private bool labelsFirst;
        /// <summary>
        /// When true, addItem(id, value, selected, tabIdx) prefixes the button ID with "r" and
        /// KEY_DELIM; the overload with separate value and text never applies it.
        /// </summary>
        private bool useQualifiedIds = true;

        #endregion

        #region Constructors (1)

        public ObdelinRadioButtonList(String name)
        {
            CellPadding = 0;
            CellSpacing = 0;
            CssClass = "rbList";
            groupName = name;
        }

        #endregion

        #region Properties (4)

        public bool isEnabled
        {
            set { enabled=value; }
            get { return enabled; }
        }
        


        public bool isSingleRow
        {
            set { singleRow = value; }
            get { return singleRow; }
        }

        /// <summary>
        /// Write-only; when true, the text cell is inserted before the button cell.
        /// </summary>
        public bool LabelsFirst
        {
            set { labelsFirst = value; }
        }

        public bool UseQualifiedIds
        {
            set { useQualifiedIds = value; }
        }

        #endregion

        #region Methods (4)

        // Public Methods (4) 

        public TableCell addCaption(String txt)
        {
            // In single-row mode the caption joins the first row; otherwise, or while the table
            // has no rows yet, a fresh row is created.
            TableRow tr = this.isSingleRow && Rows.Count > 0 ? Rows[0] : new TableRow();
            Controls.Add(tr);
            TableCell tc = new TableCell();
            tr.Controls.Add(tc);
            if (!this.isSingleRow)
            {
                // Spans the two cells, button and text, that each item row has.
                tc.ColumnSpan = 2;
            }
            tc.CssClass = "caption";
            tc.Text = txt;
            return tc;
        }

        public TableRow addItem(String id, String value, bool selected)
        {
            // -1 means no tab index is set.
            return addItem(id, value, selected, -1); 
        }

        public TableRow addItem(String id, String value, bool selected, short tabIdx)
        {
            TableRow tr = this.isSingleRow && Rows.Count > 0 ? Rows[0] : new TableRow();
            TableCell tc = new TableCell();
            RadioButton rb = new RadioButton();
            rb.GroupName = groupName;
            // With qualified IDs, item "a" gets the ID "r" + KEY_DELIM + "a", while the value
            // attribute keeps the bare "a".
            rb.ID = (useQualifiedIds ? "r" + DefaultWebPage.KEY_DELIM : "") + id;
            rb.Attributes["value"] = id;
            rb.Checked = selected;
            rb.Enabled = enabled;
            if (tabIdx > -1)
            {
                rb.TabIndex = tabIdx;
            }
            tc.Controls.Add(rb);
            tr.Cells.Add(tc);
            tc = new TableCell();
            tc.Text = value;
            // Index 0 puts the text cell ahead of the button cell that was added just before.
            if (labelsFirst)
            {
                tr.Cells.AddAt(0, tc);
            }
            else
            {
                tr.Cells.Add(tc);
            }
            Controls.Add(tr);
            return tr;
        }

        /// <summary>
        /// Unlike the other overload, the ID is used exactly as given, the value attribute may
        /// differ from it, and no tab index is set.
        /// </summary>
        public TableRow addItem(String id, String value, String text, bool selected)
        {
            TableRow tr = this.isSingleRow && Rows.Count > 0 ? Rows[0] : new TableRow();
            TableCell tc = new TableCell();
            RadioButton rb = new RadioButton();
            rb.GroupName = groupName;
            rb.ID = id;
            rb.Attributes["value"] = value;
            rb.Checked = selected;
            rb.Enabled = enabled;
            tc.Controls.Add(rb);
            tr.Cells.Add(tc);
            tc = new TableCell();
            tc.Text = text;
            if (labelsFirst)
            {
                tr.Cells.AddAt(0, tc);
            }
            else
            {
                tr.Cells.Add(tc);
            }
            Controls.Add(tr);
            return tr;
        }
        #endregion
    }
}
