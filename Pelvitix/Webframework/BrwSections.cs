/*
 * Gathers nine section identifiers as string constants; some values differ from their names, such
 * as MenuLine being "menu1".
 */
namespace Pelvitix.Webframework
{
  public class BrwSections
  {
    public const string UI = "ui";
    public const string Header = "header";
    public const string MenuLine = "menu1";
    public const string Tools = "tools";
    public const string Data = "data";
    public const string Dlg = "dlg";
    public const string DlgMsg = "msg";
    public const string DlgPostBox = "postBox";
    public const string Footer = "footer";
  }
}
