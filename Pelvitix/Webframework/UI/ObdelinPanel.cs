/*
 * Builds a titled panel: a title panel with a label, followed by content that callers add either
 * directly or into column sub-panels created on demand. The parameterless constructor skips build,
 * so refContent stays null until a subclass sets it, as TogglePanel does; the Add methods depend
 * on it. A null or empty title becomes "." so the title label always has text.
 */
using System;
using System.Collections;
using System.Web.UI;

namespace Pelvitix.Webframework.UI
{
    using System.Web.UI.WebControls;

    public class ObdelinPanel : Panel
    {
        #region attributes and properties
        /// <summary>
        /// Column panels in creation order; the colIndex of DropWebControlIntoColumn selects the
        /// entry at that index.
        /// </summary>
        protected ArrayList columns = new ArrayList();

        public Panel Container
        {
            get { return refContent; }
        }

        public int ColumnsCount
        {
            get { return columns.Count; }
        }

        private WebControl refTitle;
        public WebControl Title
        {
            get
            {
                return refTitle;
            }

            set
            {
                refTitle = value;
            }
        }

        /// <summary>
        /// Target for added content; build points it at the panel itself.
        /// </summary>
        protected Panel refContent;
        #endregion

        public ObdelinPanel()
        {
        }

        public ObdelinPanel(string title)
        {
            if (title == null || title == String.Empty)
            {
                title = ".";
            }

            build(title);
        }

        public ObdelinPanel(string title, bool active)
        {
            if (title == null || title == String.Empty)
            {
                title = ".";
            }

            build(title);
        }
        #region public methods

        public WebControl AddWebControl(WebControl ctrl)
        {
            refContent.Controls.Add(ctrl);
            return ctrl;
        }

        public void AddContainerColumns(int colCount, Unit width)
        {
            // Only adds missing columns: asking for 3 when 2 exist adds one, asking for fewer does
            // nothing, and existing widths stay unchanged.
            while (colCount > columns.Count)
            {
                Panel panel = new Panel();
                panel.CssClass = "panelColumn";
                panel.Width = width;
                columns.Add(panel);
                refContent.Controls.Add(panel);
            }
        }

        public WebControl DropWebControlIntoColumn(int colIndex, WebControl ctrl)
        {
            Panel panel;
            // Index 2 with no columns creates three panels, which get no CSS class or width,
            // unlike those from AddContainerColumns.
            while (colIndex >= columns.Count)
            {
                panel = new Panel();
                columns.Add(panel);
                refContent.Controls.Add(panel);
            }

            panel = (Panel) columns[colIndex];
            panel.Controls.Add(ctrl);
            return ctrl;
        }
        #endregion


        private void build(string title)
        {
            this.CssClass = "panel";
            Panel titlePanel = new Panel();
            titlePanel.CssClass = "panelTitle";
            this.Controls.Add(titlePanel);
            Label titleLabel = new Label();
            titleLabel.Text = title;
            titlePanel.Controls.Add(titleLabel);
            Title = titlePanel;
            // Content shares the outer panel, so columns and controls render after the title
            // panel.
            refContent = this;
        }
    }
}
