using System;
using System.IO;
using System.Web;
using System.Drawing;

namespace Pelvitix.Webframework {
// -------------------------------------------------------
// WebControl states and names
// -------------------------------------------------------
public enum Actions
{
  /// <summary>
  /// Numeric values are exchanged with client script, so existing numbers must not be changed.
  /// </summary>
  Unknown = 0,
  StartSession = 1,
  ItemSelect = 2,
  RowSelect = 3,
  Cancel = 4,
  Save = 5,
  GetChildNodes = 6,
  NodeSelect = 7,
  Expand = 8,
  PerformStartupCheck = 9,
  OpenContextMenu = 10,
  ButtonClick = 11,
  Navigate = 13,
  NavigateBack = 14,
  TabClick = 15,
  Quit = 16,
  PrepareOwfcShowExtWin = 17,
  OwfcShowExtWin = 18,
  ShowDoc = 19,
  AskAlive = 21,
  MainMenuItemSelect = 23,
  ShowGroup = 25,
  OpenPage = 26,
  Change = 27,
  EmergencyCall = 28,
  TabCellClick = 29,
  ExportDocType = 30,
  ShowMessage = 31,
  SortCol = 32,

  /// <summary>
  /// Values from 100 upward are kept apart from the generic actions below them.
  /// </summary>
  ShowProjects = 100,
  OpenProject = 101,
  ShowPlant = 102,
  ShowRoom = 103,
  ShowProduct = 104,
  Search = 105,
  ShowProductByASN = 106,

  /// <summary>
  /// Names the pages and the client use. The control frame's first request (DataRequest) and its
  /// forward to the application module (Initialize) start the session; KeyPress is a button press,
  /// and so is a dialog's GetDataChanges (its form's submit); LoadData asks for the data a page exports; a modified property (ModifyProperty) is the change
  /// the pages handle as DataExport.
  /// </summary>
  DataRequest = StartSession,
  Initialize = StartSession,
  KeyPress = ButtonClick,
  ActionLink = ButtonClick,
  rowSelect = RowSelect,
  CellClick = TabCellClick,
  CellButtonClick = TabCellClick,
  CellValueChanged = Change,
  ValueUpdate = Change,
  ServerEvent = 200,
  Menu = 201,
  ShowPage = 202,
  ActionLinkClick = 203,
  CheckBoxClick = 204,
  DataExport = 205,
  LoadData = DataExport,
  GetDataChanges = ButtonClick,
  ModifyProperty = DataExport,
  ModifyPtStrct = 208
}

public enum DisplayType
{
  Unknown = 0,
  ViewPanel = 1,
  TogglePanel = 2,
  Form = 3,
  Panel = 4,
  Popup = 5,
  ActionLink = 6,
  ActionLinkList = 7,
  Slider = 8,
  DefaultLink = 9,
  Textlist = 10,
  Image = 11,
  AreaMap = 12,
  Text = 13,
  Dialog = 14,
  TextButton = 15,
  Radiobutton = 16,
  IFrame = 17,
  Command = 18,
  Checkbox = 19,
  Tabheader = 20,
  Tabrow = 21,
  Input = 22,
  Textbox = 23,
  Button = 24,
  Matchbox = 25,
  Combobox = 26,
  BlockNav = 27,
  Chart = 28,
  ChartSeries = 29,
  Data = 30,
  Treeheader = 31,
  NodeType = 32,
  Node = 33,
  CCQuery = 34,
  Password = 35,
  File = 36,
  MetaTags = 37,
  TabControl = 38,
  /// <summary>
  /// Types the pages and the reference database name that have no counterpart above.
  /// </summary>
  String = 39,
  Label = 40,
  Boolean = 41,
  EditableSwitch = 42,
  FnDefine = 43,
  Link = 44,
  List = 45,
  Multiline = 46,
  PbInpLogin = 47,
  textBoxRight = 48,
  EditableString = 49,
  Panel1C = 50,
  Panel2C = 51,
  TwoValList = 52,
  textArea = 53
}

public enum TabEditStates
{
  unchanged = 0,
  changed = 1,
  toDelete = 2,
  deleted = 3,
  ReadOnly = 4
}


/// <summary>
/// error is negative so it sorts below every normal event.
/// </summary>
public enum ServerEvents
{
  error = -1,
  inProgress = 0,
  updateView = 1,
  changeView = 2,
  openDialog = 3,
  updateDialog = 4,
  clientMessage = 5,

  /// <summary>
  /// Names the pages use. Every "nothing happened" name is inProgress, the base's result for a
  /// request it did not handle; the others are results of a handled request.
  /// </summary>
  SE_None = inProgress,
  NoChange = inProgress,
  NoEvent = inProgress,
  noEvent = inProgress,
  None = inProgress,
  unknown = inProgress,
  SE_EventLoop = updateView,
  SE_LoopResults = updateView,
  On = updateView,
  Handled = updateView,
  IsUpdating = updateView,
  DataChange = updateView,
  DataChanged = updateView,
  Refresh = updateView,
  ToBeUpdatedDatabase = updateView,
  PageReload = changeView,
  OwnerHandled = updateDialog
}

/// <summary>
/// DontCare is -1 so it is distinct from both boolean values.
/// </summary>
public enum Bool3 { False = 0, True = 1, DontCare = -1 };

/// <summary>
/// Values are single bits and may be combined, for example 0x01 | 0x08 = 0x09 for real borders with
/// adjusted columns.
/// </summary>
[Flags]
public enum DS_FLAGS
{
  UseRealBorder    = 0x01,
  NoWraps          = 0x02,
  ExposeText       = 0x04,
  AdjustColumns    = 0x08,
  MultiSections    = 0x10,
  SeparateBorders  = 0x20,
  ShowFullHeight   = 0x40,
  PlainTable       = 0x80,
  /// <summary>
  /// The headline row is left out when this bit is set.
  /// </summary>
  HeadlessMode     = 0x100, // do not display (empty) headlineRow
  NoRowSelect      = 0x200,
  AutoRowSelect    = 0x400
}
}
