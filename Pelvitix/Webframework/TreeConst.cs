using System.Web.UI.WebControls;
using System.Web.UI;
namespace Pelvitix.Webframework
{
  public class TreeConst
  {
    /// <summary>
    /// The separator between parts of a tree key, so parts must not contain '~'.
    /// </summary>
    public const char KeyDelim = '~';
  }

}
