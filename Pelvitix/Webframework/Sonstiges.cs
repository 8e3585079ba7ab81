/*
 * Collects string constants in four classes: module names, short-channel action names, keys for
 * auxiliary attributes, and values for some of those attributes. BlockNavigator uses
 * AuxKeys.DISABLED as a key set to "true" on its navigation buttons, and AuxKeys.PARENT_ID as the
 * key for a caller-given parent id. Const values are copied into each referencing assembly at
 * compile time, so changing one means rebuilding those assemblies.
 */
namespace Pelvitix.Webframework
{
  public class KnownModules
  {
    public const string Kernel = "Kernel";
    public const string RAC = "RAC";
  }

  /// <summary>
  /// Three values match LocActions exactly, but Matchbox here is "Matchbox" while LocActions uses
  /// "MatchBox"; == compares strings ordinally, so those two are not equal.
  /// </summary>
  public class ShortChannelActions
  {
    public const string CheckBusy = "CheckBusy";
    public const string Exit = "Exit";
    public const string Trace = "Trace";
    public const string Matchbox = "Matchbox";
  }

  public class AuxKeys
  {
    /// <summary>
    /// RESET_NODE and COMMIT_NODE are static fields rather than const, so they can be reassigned at
    /// run time and cannot serve as switch case labels or attribute arguments.
    /// </summary>
    public static string RESET_NODE = "resetNode";
    public static string COMMIT_NODE = "commitNode";

    public const string ACTION = "action";
    public const string ACTION_ONCE = "actionOnce";
    public const string GROUP = "group";
    public const string GROUPBEHAVIOUR = "groupBehaviour";
    public const string TOP = "top";
    public const string LEFT = "left";
    public const string URL = "url";
    public const string DEFAULT_BUTTON = "defaultButton";
    public const string SUBMIT_BUTTON = "submitButton";
    /// <summary>
    /// BlockNavigator.GetCurrentState stores its parentId under this key and skips the entry when
    /// parentId is null.
    /// </summary>
    public const string PARENT_ID = "parent_id";
    public const string PAGE = "page";
    public const string TOP_SECTION = "top_section";
    public const string CHILD_ID = "child_id";
    public const string CONTEXT = "context";
    public const string COLOR = "color";
    public const string TARGET = "target";
    public const string MESSAGE = "message";
    public const string ALT_TEXT = "altText";
    public const string WIDTH = "width";
    public const string MAX_WIDTH = "maxWidth";
    public const string FLEX_GROW = "flexgrow";
    public const string HEIGHT = "height";
    public const string COORDS = "coords";
    public const string SHAPE = "shape";
    public const string APPEND_TEXT = "appendText";
    public const string DISPLAYTYPE = "displaytype";
    public const string MANDATORY = "mandatory";
    public const string ALIGN = "align";
    public const string IMAGE = "image";
    public const string ENCTYPE = "enctype";
    public const string CSS = "css";
    public const string CSS_CLEAR = "cssClear";
    public const string COL_INDEX = "colIndex";
    public const string SKIP = "skip";
    public const string TOOLTIP = "tooltip";
    public const string TOOLTIP_ALT = "tooltipXX"; // if the tooltip is an automatic one: this field contains alternative text that would be presented if... 
    public const string DEFAULT_TEXT = "defautText";
    public const string COLSPAN = "colspan";
    public const string COLSPAN_All = "all";
    public const string SELECTED = "selected";
    public const string CONTINUE = "continue";
    /// <summary>
    /// BlockNavigator sets this key to "true" on First and Prev when the current block is the first
    /// button shown, and on Next and Last when it is the last shown; with ten blocks and block 5
    /// current, buttons 3 to 6 show and none is disabled.
    /// </summary>
    public const string DISABLED = "disabled";
    public const string NAME = "name";
    public const string SORT = "sortable";
    public const string ORDER = "order";
    public const string FIXCOL = "fixcol";
    public const string STYLE = "style";
    public const string SECTION_WIDTH = "sectionWidth";
    public const string HAS_CONTEXTMENU = "hasCM";
    /// <summary>
    /// The three entries below hold the digit strings "1" to "3" rather than key names, and they
    /// sit next to HAS_CONTEXTMENU.
    /// </summary>
    public const string HAS_CM_VAL_CURRENT = "1";
    public const string HAS_CM_VAL_CONTENT = "2";
    public const string HAS_CM_VAL_CONTENT_AND_HEAD = "3";
    public const string IGRNORE_SELECTED = "ignoreSelected";
    public const string INPUT_TYPE = "inputType";
    public const string NODE_TYPE = "nodeType";
    public const string NO_CHILDREN = "noChildren";
    public const string CLOSE = "close";
    public const string STATUS = "status";
    public const string ROW_COUNT = "rowCount";
    public const string ROW_CONTINUE_IDX = "rowContinueIdx";
    public const string UPDATE_COL = "updateCol";
    public const string TITLE = "title";
    public const string DELETE = "delete";
    public const string CHART_LAYOUT = "ChartLayout";
    public const string CHART_Y_TITLE = "ChartYTitle";
    public const string CHART_Y2_TITLE = "ChartY2Title";
    public const string CHART_X_TITLE = "ChartXTitle";
    public const string CHART_X2_TITLE = "ChartX2Title";
    public const string CHART_XAXIS_TYPE = "ChartXAxisType";
    public const string CHART_YAXIS_TYPE = "ChartYAxisType";

    public const string LEVEL = "level";
    public const string PRIO = "prio";
    public const string GRID_FLAG = "gridFlag";
    public const string COUNT = "count";

    /// <summary>
    /// OMNIT_NAME has the same value, "name", as NAME, so both address one entry in any dictionary
    /// keyed by these strings.
    /// </summary>
    public const string OMNIT_NAME = "name";
    public const string OMNIT_TECH_NAME = "technicalname";
    public const string OMNIT_SRC = "clicksource";
    public const string OMNIT_SEARCHTERM = "searchterm";
    public const string OMNIT_COUNTRY = "country";
    public const string OMNIT_LANG = "language";
    public const string OMNIT_STEPID = "stepid";
    public const string OMNIT_EXT = "extension";
    public const string OMNIT_DOCTYPE = "filetype";
    public const string BUTTON_TEXT = "buttonText";
  }

  /// <summary>
  /// These are values rather than keys: ENCTYPE_FORMDATA is the standard HTML form encoding for
  /// multipart posts, and the INPUTTYPE values are standard HTML input types.
  /// </summary>
  public class AuxValues
  {
    public const string GROUPBEHAV_NO_AUTO_OPEN = "NoAutoOpen";
    public const string CSS_STRUCT = "struct";
    public const string CSS_UNIT = "unit";
    public const string ENCTYPE_FORMDATA = "multipart/form-data";
    public const string INPUTTYPE_NUMBER = "number";
    public const string INPUTTYPE_DATE = "date";
    public const string INPUTTYPE_EMAIL = "email";

    /// <summary>
    /// Both sort values are lower case, so callers comparing with == must match that exact casing.
    /// </summary>
    public const string SORT_ASC = "asc";
    public const string SORT_DESC = "desc";
  }
}
