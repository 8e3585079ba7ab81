namespace Pelvitix.Webframework {
using System;
using System.Collections.Generic;
using System.Collections;

public class SortDialog : ObdelinDialog {

  /// <summary>
  /// Control identifier
  /// </summary>
  public class ControlIdents {
    public const string VsMain = "vsMain";
    public const string TabItemList = "tabItemList";
    public const string BtnOk = "btnOk";
    public const string BtnCancel = "btnCancel";
  }

  /// <summary>
  /// Row item that keeps the original list element
  /// </summary>
  public class ListItem : SimpleTabRowItem {
    /// <summary>
    /// Holds the caller's element so the new order can be written back unchanged.
    /// </summary>
    internal Object Original;
  }

  /// <summary>
  /// Columns
  /// </summary>
  public enum Columns {
    /// <summary>
    /// Negative value; no column is defined for it in the constructor.
    /// </summary>
    Original = -1,
    Caption = 0,
    Up = 1,
    Down = 2
  }

  /// <summary>
  /// Ctor
  /// </summary>
  /// <param name="session">Webframework session context</param>
  public SortDialog(Session session) : base(session, session.GetModule("Kernel"), true) {
    _MaxWidth = 400;

    _TabDesc = new TableDescription(this, ControlIdents.TabItemList, 0);
    // The caption column is the text; the up and down columns are images that act as clickable
    // arrows.
    _TabDesc.AddColDef(Convert.ToString(Columns.Caption), null, 50, DisplayType.Text, AlignType.Left, 1, 0, -1);
    _TabDesc.AddColDef(Convert.ToString(Columns.Up), null, 20, DisplayType.Image, AlignType.Center, 0, 1, -1);
    _TabDesc.AddColDef(Convert.ToString(Columns.Down), null, 20, DisplayType.Image, AlignType.Center, 0, 2, -1);
  }

  /// <summary>
  /// Processes user actions
  /// </summary>
  /// <param name="resultList">Input from web page</param>
  /// <returns>status</returns>
  public override ServerEvents GetDataChanges(Queue queryQueue, List<WebDataStructure> resultList) {
    ServerEvents serverEvent = base.GetDataChanges(queryQueue, resultList);
    if (serverEvent == ServerEvents.unknown) {
      // Other actions fall through and keep the base event unchanged.
      switch (_requestAction) {
        case (int) Actions.ButtonClick:
          if (_requestKey == ControlIdents.BtnOk) {
            _rc = ReturnCodes.OK;
            Close();
          } else if (_requestKey == ControlIdents.BtnCancel) {
            // Cancel keeps _rc at Cancel as set in Show.
            Close();
          }
          break;
        case (int) Actions.TabCellClick:
          if (_requestCol == Convert.ToString(Columns.Up)) {
            MoveVariant(resultList, _requestKey, true);
          } else if (_requestCol == Convert.ToString(Columns.Down)) {
            MoveVariant(resultList, _requestKey, false);
          }
          break;
      }
    }
    return serverEvent;
  }

  /// <summary>
  /// Moves rows
  /// </summary>
  /// <param name="resultList">Display data</param>
  /// <param name="rowKey">Identifies selected row</param>
  /// <param name="up_direction">direction up</param>
  private void MoveVariant(List<WebDataStructure> resultList, string rowKey, bool up_direction) {
    ITabRowItem rowItem = _TabDesc.GetRowItem(rowKey);
    // An unknown row key is ignored, and the list is not redrawn.
    if (rowItem != null) {
      _TabDesc.SwapRowItem(rowKey, up_direction);
      // Marks the order as changed; Show writes back only when this is set and OK was pressed.
      _DirtyFlag = true;

      // The table section is cleared before rebuilding so rows are not added twice.
      WebDataStructure.AddResetSection(resultList, _TabDesc.SectionKey, PageRenderer);
      CreateListArea(resultList);
    }
  }

  /// <summary>
  /// Builds display data
  /// </summary>
  /// <param name="query">Arguments from command line</param>
  /// <param name="resultList">Output</param>
  public override bool GetInitialData(Hashtable query, List<WebDataStructure> resultList) {

    Translation trans = _Module.Translation;

    // General parameters
    base.GetInitialData(query, resultList);

    // Create MainView
    WebDataStructure wds = WebDataStructure.AddViewPanel(resultList, ControlIdents.VsMain, _Caption);
    wds.AddButton(ControlIdents.BtnOk, trans.Text("btnOk"), AlignType.Left, true);
    wds.AddButton(ControlIdents.BtnCancel, trans.Text("btnCancel"), AlignType.Right, true);

    CreateListArea(resultList);
    return true;
  }

  private void CreateListArea(List<WebDataStructure> resultList) {

    WebDataStructure wdsTabHeader = _TabDesc.CreateTableHeader(_Session, resultList, ControlIdents.VsMain, TableDescription.CthFlags.NoButtons|TableDescription.CthFlags.NoSelectCheckbox);
    wdsTabHeader.EnableRowSelect();
    wdsTabHeader.Visible = false;

    DomainValue dv;

    int numRows = _TabDesc.RowItems.Count;
    for (short rowIndex = 0; rowIndex < numRows; rowIndex++) {
      WebDataStructure wdsRow = _TabDesc.CreateTableRow(resultList, _TabDesc.RowItems[rowIndex], _Session);
      dv = wdsRow.Domain[1];
      // The first row gets no up arrow and the last none down; stale actions are removed because
      // rows are rebuilt after moves.
      if (rowIndex > 0) {
        dv.Auxiliaries["image"] = WebApplication.CreateIconUrl("button/sort_up_b.gif");
        dv.Auxiliaries["action"] = ClientAction.CreateActionString(null, null, null,
          Convert.ToString(Actions.TabCellClick), wdsRow.Ident, null, Convert.ToString(Columns.Up));
      }
      else if (dv.Auxiliaries.ContainsKey("action")) {
        dv.Auxiliaries.Remove("action");
      }
      dv = wdsRow.Domain[2];
      // For a single row both arrows are left without an action, so nothing can move.
      if (rowIndex < _TabDesc.RowItems.Count-1) {
        dv.Auxiliaries["image"] = WebApplication.CreateIconUrl("button/sort_down_b.gif");
        dv.Auxiliaries["action"] = ClientAction.CreateActionString(null, null, null,
          Convert.ToString(Actions.TabCellClick), wdsRow.Ident, null, Convert.ToString(Columns.Down));
      }
      else if(dv.Auxiliaries.ContainsKey("action")) {
        dv.Auxiliaries.Remove("action");
      }
      resultList.Add(wdsRow);
    }
  }

  public delegate bool FilterFunction(Object o);

  /// <summary>
  /// Displays the dialogue
  /// </summary>
  /// <param name="caption">Title</param>
  /// <param name="items">Input/Output list</param>
  /// <param name="filter">Service function</param>
  /// <returns>Off if cancelled.</returns>
  public bool Show(String caption, IList items, FilterFunction filter = null) {
    _Caption = caption;
    _rc = ReturnCodes.Cancel;
    // Maps each shown row to its position in items, e.g. a filter that keeps items 0, 2 and 5
    // gives [0, 2, 5].
    List<int> originalIndex = new List<int>();
    for (int i = 0; i < items.Count; i++) {
      // Filtered-out items keep their position; only shown items change places among those slots.
      if (filter == null || filter(items[i])) {
        ListItem li = new ListItem();
        li.SetValue(Convert.ToString(Columns.Caption), null, items[i].ToString());
        li.Original = items[i];
        _TabDesc.AddRowItem(li);
        originalIndex.Add(i);
      }
    }
    // Blocks until OK or Cancel closes the dialog.
    Show();
    if (_rc == ReturnCodes.OK && _DirtyFlag) {
      for (int i = 0; i < _TabDesc.RowItems.Count; i++) {
        // Row i takes the place of the i-th shown item, so the list keeps its length and hidden
        // items stay put.
        items[originalIndex[i]] = ((ListItem) _TabDesc.RowItems[i]).Original;
      }
    }
    // True only when OK was pressed and a row was moved; OK with no change returns false.
    return _rc == ReturnCodes.OK && _DirtyFlag;
  }

  /// <summary>
  /// Dialog title
  /// </summary>
  private string _Caption;
  private TableDescription _TabDesc;
}
}

namespace Pelvitix.Webframework {
using System;
using System.Collections.Generic;
using System.Collections;

/// <summary>
/// Base class for rows used in a TableDescription
/// </summary>
public abstract class TabRowItemBase : ITabRowItem {
  protected string _RowKey = null;
  protected TabEditStates _EditState = TabEditStates.ReadOnly;

  /// <summary>
  /// Value of an individual cell
  /// </summary>
  /// <param name="colName">Column key</param>
  /// <returns>Value</returns>
  public abstract object GetValue(String colName);

  /// <summary>
  /// Key of a table row
  /// </summary>
  public virtual string RowKey {
    get { return _RowKey; }
    set { _RowKey = value; }
  }

  public virtual TabEditStates EditState {
    get { return _EditState; }
    set { _EditState = value; }
  }

  /// <summary>
  /// Ident of range selection combo box
  /// </summary>
  /// <param name="colName"></param>
  /// <returns></returns>
  public virtual string GetRangeName(string colName) {
    return null;
  }

  /// <summary>
  /// Ident of a combox box
  /// </summary>
  ///  /// <param name="colName"></param>
  /// <returns></returns>
  public virtual string GetCbxId(string colName) {
    return null;
  }

  /// <summary>
  /// Optional function for combo boxes
  /// </summary>
  /// <param name="colName">Column</param>
  /// <param name="isInitial">True=this is the initalized row</param>
  /// <param name="wds">Control</param>
  public virtual void FillCbx(WebDataStructure wds, String colName, bool isInitial) {
  }

  /// <summary>
  /// Formated value of a column, e.g. float
  /// </summary>
  /// <param name="colName">Key</param>
  /// <param name="fmt">Format, null if fmt not needed</param>
  /// <returns>Value</returns>
  public virtual string GetFormatedValue(String colName, Format fmt) {
    return GetFormatedValue(this, colName, fmt);
  }

  /// <summary>
  /// Display type of a column
  /// </summary>
  /// <param name="colName">Key</param>
  /// <returns>Type</returns>
  public virtual DisplayType GetDisplayType(String colName) {
    return DisplayType.Unknown;
  }

  /// <summary>
  /// Gets new value after editing
  /// </summary>
  /// <param name="colName">Key</param>
  /// <param name="fmt">Format</param>
  /// <param name="value">New value</param>
  /// <returns>Validation flag</returns>
  public abstract bool SetValue(string colName, Format fmt, string valueFormated);

  /// <summary>
  /// Create HTML snippet for every cell after redrawing the table row
  /// </summary>
  /// <param name="dv">Domain value</param>
  /// <param name="colName">Key</param>
  public virtual void FinalizeDV(DomainValue dv) {
  }

  /// <summary>
  /// Finalize update view of a cell
  /// </summary>
  /// <param name="dv">DomainValue</param>
  /// <param name="colName">Key</param>
  public virtual void FinalizeUpdateWds(WebDataStructure wds, string colName) {
  }

  public static string GetFormatedValue(ITabRowItem item, string colName, Format fmt) {
    Object val = item.GetValue(colName);
    if (val != null) {
      // Doubles need a format; without one the cell is empty, not the raw value.
      if (val is double) {
        if (fmt == null) {
          return String.Empty;
        }
        else {
          return fmt.GetValue(val, "{0:0.00}");
        }
      }
      else if (val is bool) {
        // Booleans are rendered as "1" or "0".
        return ((bool) val) ? "1" : "0";
      }
      else {
        return val.ToString();
      }
    }
    else {
      // Null means the cell has no value, unlike the empty string for an unformatted double.
      return null;
    }
  }

}

/// <summary>
/// Simple key/value structure
/// </summary>
public class SimpleTabRowItem : TabRowItemBase {
  private Dictionary<String, String> _Data = new Dictionary<string, string>();

  public void Clear() { _Data.Clear(); }
  public override object GetValue(String colName) {
    // A missing column yields null instead of throwing.
    if (_Data.ContainsKey(colName)) return _Data[colName];
    else return null;
  }
  public override bool SetValue(String colName, Format fmt, String valueFormated) {
    _Data[colName] = valueFormated;
    return true;
  }

};
}
