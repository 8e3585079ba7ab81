/*
 * Holds upper-case URL parameter names and, in URLParamValues, two parameter values, all as string
 * constants.
 */
namespace Pelvitix.Webframework
{
  public class URLParamNames
  {
    public const string MODULE = "MODULE";
    public const string PAGE = "PAGE";
    public const string WINID = "WINID";
    public const string DLGID = "DLGID";
    public const string ACTION = "ACTION";
    public const string KEY = "KEY";
    public const string TITLE = "TITLE";
    public const string TARGET = "TARGET";
    public const string SORT = "SORT";
    public const string COL = "COL";
    public const string ROW_CONTINUE_IDX = "ROWCONTINUEIDX";
    public const string VALUE = "VALUE";
    public const string WIDTH = "WIDTH";
    public const string HEIGHT = "HEIGHT";
    public const string CONTEXT = "CONTEXT";
    public const string FILES = "FILES";
    public const string LANG = "LANG";
    public const string RC = "RC";
    public const string FORWARD = "FORWARD"; //technical use only, not meant to appear in page query string
    /// <summary>
    /// The OM_ names map to short codes spelled differently from the names, such as OM_STEPID being
    /// "SID".
    /// </summary>
    public const string OM_DOCTYPE = "DTP";
    public const string OM_STEPID = "SID";
    public const string OM_EXT = "EXT";
    public const string NOREDIRECT = "NOREDIRECT";
    public const string TRACE_LEVEL = "TRACING";
  }

  public class URLParamValues
  {
    /// <summary>
    /// MB_ALL and VALUE are parameter values, not names; VALUE here is lower-case "value" while
    /// URLParamNames.VALUE is "VALUE", so == tells them apart.
    /// </summary>
    public const string MB_ALL = "@@ALL";
    public const string VALUE = "value";
  }
}
