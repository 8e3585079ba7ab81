/*
 * Builds a Panel standing in for a button: the id becomes the control ID, and optional text goes
 * into a child Label with an optional CSS class.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;


namespace Pelvitix.Webframework.WebControls {
    public class ObdelinButton : Panel {
       
        public ObdelinButton(string id) {
            this.ID = id;
        }

        /// <summary>
        /// A null cssClass is passed on, leaving CssClass null.
        /// </summary>
        public ObdelinButton(string id, string text) : this(id, text, null ) {
        }

        public ObdelinButton(string id, string text, string cssClass) : this(id){
            Label l = new Label();
            l.Text = text;
            Controls.Add(l);
            this.CssClass = cssClass;
        }

    }

}
