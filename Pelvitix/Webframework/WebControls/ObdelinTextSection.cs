/*
 * Wraps a string in a Panel as a Literal child, so it is written out as given without HTML
 * encoding; a null id or css leaves the Panel's defaults, and the parameterless constructor adds
 * no content.
 */
using System.Web.UI.WebControls;


namespace Pelvitix.Webframework.WebControls {
    public class ObdelinTextSection : Panel {
        public ObdelinTextSection() {
        }


        public ObdelinTextSection(string s) : this(null, s, null) {
        }


        public ObdelinTextSection(string id, string s) : this(id, s, null) {
        }

        public ObdelinTextSection(string id, string s, string css) {
            if (id != null) {
                this.ID = id;
            }

            if (css != null) {
                this.CssClass = css;
            }

            Literal t = new Literal();
            t.Text = s;
            Controls.Add(t);
        }
    }


}
