/*
 * Holds five CSS class base names as string constants, so every caller spells them the same way.
 */
using System.Web;
using System.Web.UI.WebControls;

namespace Pelvitix.Webframework
{
  public class CSSBaseNames
  {
    public const string TabControl = "tabControl";
    public const string PropertyTable = "propertyTable";
    public const string Bold = "bold";
    public const string Scrollable = "scrollable";
    public const string VAlignTop = "vAlignTop";
  }
}
