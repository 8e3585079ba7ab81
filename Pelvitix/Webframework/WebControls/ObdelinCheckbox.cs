/*
 * Renders a checkbox as a plain input element and keeps its state only in HTML attributes: checked
 * and disabled are either present or removed, and the getters test for their presence. So whatever
 * the properties set is exactly what is rendered.
 */
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace Pelvitix.Webframework.WebControls {
    public class ObdelinCheckbox : HtmlGenericControl {

        public ObdelinCheckbox(string id, bool selected)
            : this(id, selected, true) {
        }


        public ObdelinCheckbox(string id, bool selected, bool useQualifiedId) : base("input") {
            // With useQualifiedId the ID gets "c" plus DefaultWebPage.KEY_DELIM as prefix before
            // id; the name attribute repeats the full ID, so the posted field key matches the
            // control ID.
            this.ID = (useQualifiedId ? "c" + DefaultWebPage.KEY_DELIM : "") + id;
            Attributes["name"] = this.ID;
            Attributes["type"] = "checkbox";

            // ansonsten default = uncheck
            if (selected) {
                Attributes["checked"] = "checked";
            } // else
        } // func


        public bool Selected {
            get{
                return (Attributes["checked"] != null);
            }
            set{
                if (value) {
                    Attributes["checked"] = "checked";
                } else {
                    Attributes.Remove("checked");
                } // else
            }
        } // prop

        public bool Enabled {
            get {
                return (Attributes["disabled"] == null);
            }
            set {
                if (!value) {
                    Attributes["disabled"] = "disabled";
                } else {
                    Attributes.Remove("disabled");
                } // else
            }
        } // prop


        public string CssClass {
            get {
                return Attributes["class"];
            }
            set {
                Attributes["class"] = value;
            }
        } // prop


        /// <summary>
        /// Write-only; the number is stored as text, e.g. 3 becomes "3".
        /// </summary>
        public int TabIndex {
            set {
                Attributes["tabIndex"] = value.ToString();
            }
        } // prop


    } // class
} // ns
