/*
 * Creates an iframe element whose name attribute equals its ID, with the border, frameBorder and
 * frameSpacing attributes all set to 0.
 */
using System.Web.UI;
using System.Web.UI.HtmlControls;


namespace Pelvitix.Webframework.WebControls {
    public class ObdelinIFrame : HtmlGenericControl {

        public ObdelinIFrame(string id) {
            this.TagName = "iframe";
            this.ID = id;
            this.Attributes["name"] = id;
            this.Attributes["border"] = "0";
            this.Attributes["frameBorder"] = "0";
            this.Attributes["frameSpacing"] = "0";
        } // func
    } // class
} // ns
