/*
 * Builds a tab strip as a panel of links. It keeps one placeholder per tab under the key "data" +
 * KEY_DELIM + id, which setDataObject can replace with a content control that is shown only for
 * the selected tab.
 */
using System.Collections;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Pelvitix.Webframework.WebControls
{
  public class ObdelinTabList: Panel
  {
    private Hashtable containerlist = new Hashtable();
    /// <summary>
    /// Id of the last tab added as selected; setDataObject hides the content of every other tab.
    /// </summary>
    protected string selectedKey;

    public ObdelinTabList(string id)
    {
      if (id != null)
      {
        this.ID = id;
      }
      this.CssClass = "tabList";
    }

    public void addTab(string id, string text, bool selected)
    {
      HyperLink lnk = new HyperLink();
      lnk.ID = "t" + DefaultWebPage.KEY_DELIM + id;
      lnk.NavigateUrl = "javascript:void 0;";
      lnk.Attributes["onactivate"] = "catchEvent(event)";
      if (selected)
      {
        selectedKey = id;
        lnk.CssClass = "obdelinTab_act";
      }
      else
        lnk.CssClass = "obdelinTab";

      Controls.Add( lnk);

      Label lbl = new Label();
      lbl.Text = text;
      lnk.Controls.Add( lbl);

      lbl = new Label();
      lbl.CssClass = "trC";
      lnk.Controls.Add( lbl);

      // Hashtable.Add throws on a repeated key, so each tab id can be added only once.
      containerlist.Add( "data" + DefaultWebPage.KEY_DELIM + id, new PlaceHolder());
    }


    public WebControl getDataObject(string id)
    {
      if (id != null)
      {
        // The default PlaceHolder is not a WebControl, so this returns null until setDataObject
        // stores a control.
        return containerlist[ "data" + DefaultWebPage.KEY_DELIM + id] as WebControl;
      }

      return null;
    }


    public void setDataObject(string id, WebControl cntrl)
    {
      if ((id != null) && (cntrl != null))
      {
        containerlist[ "data" + DefaultWebPage.KEY_DELIM + id] = cntrl;
        cntrl.CssClass = "tabListData";
        // Visibility is fixed when this call runs, so it must come after the addTab call that
        // selects a tab.
        cntrl.Style[ HtmlTextWriterStyle.Display] = id == selectedKey ? "" : "none";
      }
    }
  }
}
