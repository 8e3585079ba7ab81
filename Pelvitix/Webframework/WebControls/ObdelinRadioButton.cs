/*
 * Radio button in the given group and check state, whose value attribute repeats its ID.
 */
namespace Pelvitix.Webframework.WebControls {
    using System.Web.UI.WebControls;

    internal class ObdelinRadioButton : RadioButton {
        public ObdelinRadioButton(string groupName, string id, bool selected) {
            GroupName = groupName;
            ID = id;
            Attributes["value"] = id;
            Checked = selected;
        }
    }
}
