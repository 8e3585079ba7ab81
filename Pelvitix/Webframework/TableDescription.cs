using System.Collections.Generic;
using System.Data;
using System;


namespace Pelvitix.Webframework
{
  /// <summary>Describes a tabpanel.</summary>
  public class TableDescription
  {
    /// <summary>Prefix used for rowkeys.</summary>
    public const string DefaultRowPrefix = "ROWx";
    public const string RowPrefix2 = "ROWy";
#if !MonoCS
    /// <summary>Width of fixed columns.</summary>
    private const int FIXCOLWIDTH = 20;
    /// <summary>Mimimum width of resizeable columns.</summary>
    private const int MINCOLWIDTH = 30;
#endif
    /// <summary>Internal counter for generating rowkeys.</summary>
    private int _RowKeyCnt = 0;
    /// <summary>List of column indices used for sorting.</summary>
    private List<int> _SortOrder = new List<int>();
    /// <summary>Left fixed columns.</summary>
    protected int _FixLeft = 0;
    /// <summary>Id for the tab.</summary>
    public string TabId;
    /// <summary>Colums of this table.</summary>
    public List<Column> Cols = new List<Column>();
    /// <summary>Key for (dynamic) sections handling.</summary>
    private string _SectionKey;
    /// <summary>Contains the key of the row which is selected or null.</summary>
    public string SelectedKey;
    /// <summary>Contains all rows.</summary>
    protected List<ITabRowItem> _RowItems = new List<ITabRowItem>();
    /// <summary>Maps rowkeys to indices of rows.</summary>
    private Dictionary<string, int> _RowIndex = new Dictionary<string, int>();
    /// <summary>Points to an alternativ view definition, if available.</summary>
    protected ITabAutoRefresh _AutoRefresh;
    /// <summary>In true at most one row at a time can be edited.</summary>
    public bool SingleRowEdit;

    /// <summary>
    /// Flags for <see cref="TableDescription.CreateTableHeader"/>
    /// </summary>
    public enum CthFlags
    {
      /// <summary>Flag "Do not set column priority to header cells".</summary>
      KeepPrio = 2,
      /// <summary>Flag "Do also generate a container panel".</summary>
      AddContainerPanel = 4,
      /// <summary>Flag "Add a page parameter".</summary>
      AddPageParam = 8,
      /// <summary>Hints for the client's rendering of the table, named by the pages.</summary>
      NoDataStructure = 16,
      WithBorder = 32,
      SortByTableHeader = 64,
      NoSelectCheckbox = 128,
      NoButtons = 256,
      NoASearch = 512,
      Minimal = 1024
    }

    /// <summary>
    /// The ident of the owner panel (for structure updates etc.)
    /// </summary>
    public string StructPanelName
    {
      get
      {
        return TabId + "Pnl";
      }
    }


    /// <summary>
    /// The key for (dynamic) sections handling.
    /// </summary>
    public string SectionKey
    {
      get
      {
        return _SectionKey;
      }
    }

    /// <summary>
    /// The selected row.
    /// </summary>
    public ITabRowItem SelectedItem
    {
      get
      {
        return GetRowItem(SelectedKey);
      }
    }

    /// <summary>
    /// The selected index or -1.
    /// </summary>
    public int SelectedIndex
    {
      get
      {
        return GetRowIndex(SelectedKey);
      }
    }

    /// <summary>
    /// Constructor sets TabId and calculates SectionKey.
    /// </summary>
    /// <param name="page">The owning page.</param>
    /// <param name="tabId">The tab id.</param>
    /// <param name="fixLeft">Number of fixed columns.</param>
    public TableDescription(ObdelinPage page, string tabId, int fixLeft = 0)
    {
      TabId = tabId;
      string sect = ((page is ObdelinDialog) ? ((ObdelinDialog)page).DialogIdent : string.Empty);
      _SectionKey = tabId + sect;
      _FixLeft = fixLeft;
    }

    /// <summary>
    /// Clears the current selection.
    /// </summary>
    public void ClearSelectedRow()
    {
      SelectedKey = null;
    }

    /// <summary>
    /// Clears all row items.
    /// </summary>
    public void Clear()
    {
      ClearRowItems();
      Cols.Clear();
    }

    /// <summary>
    /// Clears all row items.
    /// </summary>
    public void ClearRowItems()
    {
      _RowItems.Clear();
      _RowIndex.Clear();
      _RowKeyCnt = 0;
    }

    /// <summary>
    /// Returns the list of the row items.
    /// </summary>
    public List<ITabRowItem> RowItems
    {
      get
      {
        return _RowItems;
      }
    }

    /// <summary>
    /// The alternative view definition, if available.
    /// </summary>
    public ITabAutoRefresh AutoRefresh
    {
      get
      {
        return _AutoRefresh;
      }
    }

    /// <summary>Modes used by <see cref="TableDescription.SortBy"/></summary>
    public enum SortModes
    {
      /// <summary>Ascending mode.</summary>
      Asc = 0,
      /// <summary>Descending mode.</summary>
      Desc = 1,
      /// <summary>Invert mode.</summary>
      Invert = 2
    }

    /// <summary>
    /// Describes a column of a tab.
    /// </summary>
    public class Column
    {
      /// <summary>Maximal width.</summary>
      public int MaxWidth = -1;
      /// <summary>Minimum width.</summary>
      public int MinWidth;
      /// <summary>Factor for growing.</summary>
      public int FlexGrow = 1;
      /// <summary>Caption of this column.</summary>
      public string Caption;
      /// <summary>Alternative caption of this column.</summary>
      public string AltCaption;
      /// <summary>Priority of this column.</summary>
      public int Prio = -1;
      /// <summary>Type of this column.</summary>
      public DisplayType DType;
      /// <summary>Alignment of this column.</summary>
      public AlignType Align = AlignType.Right;
      /// <summary>Sortable column.</summary>
      public bool AllowSort;
      /// <summary>Name of this column.</summary>
      public string Name;
      /// <summary>Cell has to be filled.</summary>
      public bool Mandatory;
      /// <summary>Reference for group column children.</summary>
      public int RefIdx;

      /// <summary>
      /// Constructor defines Name, Width, Caption and Align.
      /// </summary>
      /// <param name="name">The column name.</param>
      /// <param name="minWidth">The minimum width.</param>
      /// <param name="caption">The column caption.</param>
      /// <param name="align">Alignment of this column.</param>
      /// <param name="maxWidth">The maximum width.</param>
      public Column(string name, int minWidth, string caption, AlignType align = AlignType.Right, int maxWidth = -1)
      {
        Name = name;
        MinWidth = minWidth;
        MaxWidth = maxWidth;
        Caption = caption;
        Align = align;
      }

      /// <summary>
      /// Initializes a new instance of the Column class.
      /// </summary>
      public Column()
      {

      }
    }

    /// <summary>
    /// Inverts the sorting mode of the given column.
    /// </summary>
    /// <param name="colName">The column name.</param>
    /// <param name="mode">One of Asc, Desc, Invert.</param>
    public void SortBy(string colName, SortModes mode)
    {
      int ix = GetColIndex(colName);
      if (ix >= 0)
      {
        SortBy(ix, mode);
      }
    }

    /// <summary>
    /// Inverts the sorting mode of the given column.
    /// </summary>
    /// <param name="colIdx">The column index.</param>
    /// <param name="mode">One of Asc, Desc, Invert.</param>
    public void SortBy(int colIdx, SortModes mode)
    {
      colIdx++;
      if (mode == SortModes.Invert)
      {
        if (_SortOrder.Count > 0 && _SortOrder[0] == colIdx)
        {
          mode = SortModes.Desc;
        }
        else
        {
          mode = SortModes.Asc;
        }
      }
      if (mode == SortModes.Desc)
      {
        colIdx = -colIdx;
      }
      _SortOrder.Remove(colIdx);
      _SortOrder.Remove(-colIdx);
      _SortOrder.Insert(0, colIdx);
    }

    /// <summary>
    /// Helper to parse a numerical value out of a key. If the key is null or invalid the default value is returned.
    /// </summary>
    /// <param name="key">The row key</param>
    /// <param name="defVal">The default value to return in case of an invalid key</param>
    /// <returns>The numerical value of the key or the default value.</returns>
    public static int ParseRowKey(string key, int defVal)
    {
      int res = defVal;
      try
      {
        res = Convert.ToInt32(key.Substring(DefaultRowPrefix.Length));
      }
      catch
      {
        ; // ok, null, do nothing
      }
      return res;
    }

    /// <summary>
    /// Returns the TabRowItem which belongs to the given row key.
    /// </summary>
    /// <param name="key">The row key.</param>
    /// <returns>The matching row item instance or null.</returns>
    public ITabRowItem GetRowItem(string key)
    {
      int ix = GetRowIndex(key);
      if (ix >= 0)
      {
        return RowItems[ix];
      }
      return null;
    }

    /// <summary>
    /// Returns the index of the row with the given rowkey.
    /// </summary>
    /// <param name="key">The row key.</param>
    /// <returns>The found index or -1.</returns>
    public int GetRowIndex(string key)
    {
      if (key != null && _RowIndex.ContainsKey(key))
      {
        return _RowIndex[key];
      }
      return -1;
    }

    /// <summary>
    /// Returns the column index of the column with the given column name.
    /// </summary>
    /// <param name="colName">The column name.</param>
    /// <returns>The found index or -1.</returns>
    public int GetColIndex(string colName)
    {
      for (int i = 0; i < Cols.Count; i++)
      {
        if (Cols[i].Name == colName)
        {
          return i;
        }
      }
      return -1;
    }

    /// <summary>
    /// Insert a new row item in this tab (may overwrite existing ones).
    /// </summary>
    /// <param name="prevRowKey">Insert after this row - 0 for first.</param>
    /// <param name="item">The item instance to add.</param>
    /// <returns>The key of the new item. Null in case of an error.</returns>
    public string InsertRowItem(string prevRowKey, ITabRowItem item)
    {
      if (item != null)
      {
        int ix;
        if (prevRowKey == null)
        {
          ix = 0;
        }
        else
        {
          ix = GetRowIndex(prevRowKey);
          if (ix >= 0)
          {
            ix++;
          }
          else
          {
            ix = RowItems.Count;
          }
        }
        item.RowKey = GetNextRowKey();
        _RowItems.Insert(ix, item);
        RecalcRowIndex();

        return item.RowKey;
      }
      return null;
    }

    /// <summary>Recalculate the row indices after row changes.</summary>
    private void RecalcRowIndex()
    {
      _RowIndex.Clear();
      for (int i = 0; i < _RowItems.Count; i++)
      {
        _RowIndex[_RowItems[i].RowKey] = i;
      }
    }

    /// <summary>
    /// Removes the given row.
    /// </summary>
    /// <param name="rowKey">The key of the row.</param>
    /// <param name="selectNext">Select next row automatically.</param>
    public void RemoveRowItem(string rowKey, bool selectNext = true)
    {
      ITabRowItem item = GetRowItem(rowKey);
      if (item != null)
      {
        RemoveRowItem(item, selectNext);
      }
    }

    /// <summary>
    /// Removes the given row item.
    /// </summary>
    /// <param name="item">The row item instance.</param>
    /// <param name="selectNext">Select next row automatically.</param>
    public void RemoveRowItem(ITabRowItem item, bool selectNext = true)
    {
      if (item != null)
      {
        bool trysel = false;
        if (item.RowKey == SelectedKey)
        {
          SelectedKey = null;
          if (selectNext) trysel = true;
        }
        int ix = GetRowIndex(item.RowKey);
        if (ix >= 0)
        {
          _RowItems.RemoveAt(ix);
          RecalcRowIndex();
          if (trysel)
          {
            if (ix < _RowItems.Count) SelectedKey = _RowItems[ix].RowKey;
            else if (ix > 0) SelectedKey = _RowItems[ix-1].RowKey;
          }
        }
      }
    }

    /// <summary>
    /// Removes the given row items.
    /// </summary>
    /// <param name="rowKeys">The keys of the rows.</param>
    public void RemoveRowItems(List<string> rowKeys)
    {
      int ix;
      foreach (string rowKey in rowKeys)
      {
        ix = GetRowIndex(rowKey);
        if (ix >= 0)
        {
          _RowItems.RemoveAt(ix);
          RecalcRowIndex();
        }
      }
    }

    /// <summary>
    /// Adds a new row item to this tab (may overwrite existing ones).
    /// </summary>
    /// <param name="item">The item instance to add.</param>
    public virtual void AddRowItem(ITabRowItem item)
    {
      item.RowKey = GetNextRowKey();
      _RowItems.Add(item);
      _RowIndex[item.RowKey] = _RowItems.Count - 1;
    }

    /// <summary>
    /// Gets next unused rowkey.
    /// </summary>
    /// <returns>A fresh rowkey.</returns>
    private string GetNextRowKey()
    {
      return DefaultRowPrefix + Convert.ToString(_RowKeyCnt++);
    }

    /// <summary>
    /// If the selected row doesn't exist anymore remove the selection.
    /// </summary>
    public void CheckSelection()
    {
      if (SelectedKey != null)
      {
        bool ok = (GetRowItem(SelectedKey) != null);
        if (!ok)
        {
          SelectedKey = null;
        }
      }
    }

    /// <summary>
    /// Adds the definition of a column with the given paramters.
    /// </summary>
    /// <param name="name">Name of the colum.</param>
    /// <param name="caption">Caption string.</param>
    /// <param name="minWidth">Mimimum width in pixels.</param>
    /// <param name="dType">Type of the colum cells.</param>
    /// <param name="align">Default alignment of the columns.</param>
    /// <param name="flexgrow">Factor by which this column grows in ExtJS.</param>
    /// <param name="prio">ExtJS column priority 0(prime)-maxint(low). -1 for auto.</param>
    /// <param name="maxWidth">The maximum width.</param>
    /// <returns>The <see cref="TableDescription.Column">Column</see> object just created.</returns>
    public Column AddColDef(string name, string caption, int minWidth, AlignType align = AlignType.Default)
    {
      return AddColDef(name, caption, minWidth, DisplayType.Text, align);
    }

    public Column AddColDef(string name, string caption, int minWidth, DisplayType dType, AlignType align, int flexgrow = 1, int prio = -1, int maxWidth = -1)
    {
      Column cd = new Column();
      Cols.Add(cd);
      cd.Caption = caption;
      cd.Name = name;
      cd.MinWidth = minWidth;
      cd.MaxWidth = maxWidth;
      cd.DType = dType;
      cd.Align = align;
      cd.FlexGrow = flexgrow;
      cd.Prio = prio;
      return cd;
    }

    /// <summary>Creates a header structure for the table and adds it to the result list.</summary>
    /// <param name="resultList">Storage buffer for sending multiple WebDataStructures, usually <see cref="TabPage"/>.CurrentResponse</param>
    /// <param name="sectionKey">Key for dynamic sections handling.</param>
    /// <param name="tabId">The unique id of the tab/table..</param>
    /// <param name="parentId">The unique id of the parent element or null in order to deactivate sending this parameter.</param>
    /// <returns>The generated structure.</returns>
    public static WebDataStructure CreateTableHeader(List<WebDataStructure> resultList, string sectionKey, string tabId, string parentId)
    {
      WebDataStructure structure = new WebDataStructure();
      if (resultList != null)
      {
        resultList.Add(structure);
      }

      structure.Type = DisplayType.Tabheader;
      structure.Ident = tabId;
      if (!string.IsNullOrEmpty(sectionKey)) structure.Sections[sectionKey] = true;
      if (parentId != null) structure.Auxiliaries["parent_id"] = parentId;

      return structure;
    }

    /// <summary>Creates a header structure for the table and adds it to the result list.</summary>
    /// <param name="session">The current session instance (for Format).</param>
    /// <param name="resultList">Storage buffer for sending multiple WebDataStructures, usually <see cref="TabPage"/>.CurrentResponse</param>
    /// <param name="parentId">The unique id of the parent element or null in order to deactivate sending this parameter.</param>
    /// <param name="flags">Control flags. See <see cref="Pelvitix.Webframework.TableDescription.CthFlags"/> .</param>
    /// <returns>The generated structure.</returns>
    public WebDataStructure CreateTableHeader(Session session, List<WebDataStructure> resultList, string parentId, CthFlags flags = 0)
    {
      WebDataStructure structure;
      if ((flags & CthFlags.AddContainerPanel) != 0)
      {
        string panelname = StructPanelName;
        structure = WebDataStructure.AddViewPanel(resultList, panelname, null);
        structure.ParentId = parentId;
        structure.Auxiliaries["css"] = "struct";
        parentId = panelname;
      }

      structure = TableDescription.CreateTableHeader(resultList, SectionKey, TabId, parentId);
      if ((flags & CthFlags.KeepPrio) == 0)
      {
        FinalizeColPrio();
      }
      if ((flags & CthFlags.AddPageParam) != 0)
      {
        structure.Auxiliaries["page"] = TabId;
      }

      int sortedCol = -1;
      bool asc = true;
      if (_SortOrder.Count > 0)
      {
        sortedCol = _SortOrder[0];
        if (sortedCol < 0)
        {
          asc = false;
          sortedCol = -sortedCol;
        }
        sortedCol--; // -1 if nothing is sorted, else column index
      }

      for (int i = 0; i < Cols.Count; i++)
      {
        Column col = Cols[i];
        DomainValue head = new DomainValue();
        structure.Domain.Add(head);
        if (col.MinWidth >= 0)
        {
          head.Auxiliaries["width"] = Convert.ToString(col.MinWidth);
        }
        if (col.MaxWidth >= 0)
        {
          head.Auxiliaries["maxWidth"] = Convert.ToString(col.MaxWidth);
        }
        head.Auxiliaries["flexgrow"] = Convert.ToString(col.FlexGrow);
        head.Auxiliaries["name"] = col.Name;
        head.Auxiliaries["prio"] = col.Prio;
        head.Value = col.Caption;
        if (col.AltCaption != null)
        {
          head.Auxiliaries["title"] = col.AltCaption;
        }
        head.Ident = col.Name != null ? col.Name : Convert.ToString(i);
        if (i < _FixLeft) head.Auxiliaries["fixcol"] = Convert.ToString(AlignType.Left); // fixed col?
        if (col.DType != DisplayType.Unknown) head.Auxiliaries["displaytype"] = Convert.ToString(col.DType);
        if (col.Align != AlignType.Default) head.Auxiliaries["align"] = Convert.ToString(col.Align);
        if (col.AllowSort)
        {
          head.Auxiliaries["sortable"] = ClientAction.CreateActionString(null, TabId, null, Convert.ToString(Actions.SortCol), null, null, col.Name);
        }
        if (sortedCol == i)
        {
          head.Auxiliaries["order"] = asc ? "asc" : "desc";
        }
      }

      return structure;
    }

    /// <summary>
    /// Creates a row structure for the table and adds it to the result list.
    /// </summary>
    /// <param name="resultList">Storage buffer for sending multiple WebDataStructures, usually <see cref="TabPage"/>.CurrentResponse</param>
    /// <param name="rowIdx">The (numerical) index of the row to be generated.</param>
    /// <param name="selected">True if the row should be selected.</param>
    /// <returns>The generated structure.</returns>
    public WebDataStructure CreateTableRow(List<WebDataStructure> resultList, int rowIdx, bool selected)
    {
      return CreateTableRow(resultList, DefaultRowPrefix + Convert.ToString(rowIdx), selected);
    }

    /// <summary>
    /// Creates a row structure for the table and adds it to the result list.
    /// </summary>
    /// <param name="resultList">Storage buffer for sending multiple WebDataStructures, usually <see cref="TabPage"/>.CurrentResponse</param>
    /// <param name="rowIdent">The unique ident of the row item.</param>
    /// <param name="selected">True if the row should be selected.</param>
    /// <returns>The generated structure.</returns>
    public WebDataStructure CreateTableRow(List<WebDataStructure> resultList, string rowIdent, bool selected)
    {
      int j = 0;
      WebDataStructure structure = new WebDataStructure(resultList, DisplayType.Tabrow, rowIdent);
      structure.Selected = selected;
      if (!string.IsNullOrEmpty(SectionKey)) structure.Sections[SectionKey] = true;

      for (int i = 0; i < Cols.Count; i++)
      {
        DomainValue content = new DomainValue();
        structure.Domain.Add(content);
        content.Ident = Convert.ToString(j++);
      }

      return structure;
    }

    /// <summary>
    /// Creates a row structure for the table and adds it to the result list.
    /// </summary>
    /// <param name="resultList">Storage buffer for sending multiple WebDataStructures, usually <see cref="TabPage"/>.CurrentResponse</param>
    /// <param name="item">The row item instance to display.</param>
    /// <param name="session">The current session instance (for Format).</param>
    /// <returns>The generated structure.</returns>
    public WebDataStructure CreateTableRow(List<WebDataStructure> resultList, ITabRowItem item, Session session)
    {
      WebDataStructure structure = new WebDataStructure();
      if (resultList != null)
      {
        resultList.Add(structure);
      }

      structure.Type = DisplayType.Tabrow;
      structure.Ident = item.RowKey;
      structure.Selected = (structure.Ident == SelectedKey);
      if (!string.IsNullOrEmpty(SectionKey)) structure.Sections[SectionKey] = true;

      for (int i = 0; i < Cols.Count; i++)
      {
        Column col = Cols[i];
        DomainValue content = new DomainValue();
        content.Ident = col.Name != null ? col.Name : Convert.ToString(i);
        content.Value = item.GetFormatedValue(col.Name, session.Format);
        structure.Domain.Add(content);
        if (Cols[i].Mandatory) content.Auxiliaries["mandatory"] = true;

        // check, if item itself wants to have a special displaytype for this col
        DisplayType displayType = item.GetDisplayType(Cols[i].Name);
        if (displayType == DisplayType.Unknown)
        {
          displayType = (Cols[i].DType);
        }
        else
        {
          content.Auxiliaries["displaytype"] = Convert.ToString(displayType);
        }
        switch (displayType)
        {
          case DisplayType.ActionLink:
            content.Auxiliaries["action"] = ClientAction.CreateActionString(null, TabId, null, Convert.ToString(Actions.TabCellClick), structure.Ident, null, Cols[i].Name);
            break;
          case DisplayType.Radiobutton:
          case DisplayType.Checkbox:
            content.Selected = (content.Value != "0" && content.Value != string.Empty && content.Value != null);
            break;
          case DisplayType.Image:
            if (!string.IsNullOrEmpty(content.Value))
            {
              content.Auxiliaries["image"] = content.Value;
            }
            break;
          case DisplayType.Combobox:
            string cbxIdent = item.GetCbxId(Cols[i].Name);
            if (cbxIdent != null)
            {
              content.Auxiliaries["child_id"] = cbxIdent;
            }
            break;
          case DisplayType.Input:
            if (SingleRowEdit && SelectedKey != structure.Ident)
            {
              content.Auxiliaries["displaytype"] = Convert.ToString(DisplayType.Text);
            }
            break;
        }
        item.FinalizeDV(content);
      }

      return structure;
    }

    /// <summary>
    /// Creates a row for the table and adds it to the data table.
    /// </summary>
    /// <param name="tabData">The output data table.</param>
    /// <param name="item">The row item instance to display.</param>
    /// <param name="session">The current session instance (for Format).</param>
    public void CreateTableRow(DataTable tabData, ITabRowItem item, Session session)
    {
      if (tabData == null)
      {
        return;
      }

      DataRow row = tabData.Rows.Add(new object[Cols.Count]);

      for (int i = 0; i < Cols.Count; i++)
      {
        row[i] = item.GetFormatedValue(Cols[i].Name, session.Format);
      }
    }

    /// <summary>
    /// Creates the columns and rows of the table and adds them to the data table.
    /// </summary>
    /// <param name="tabData">The output data table.</param>
    /// <param name="session">The current session instance (for Format).</param>
    public void CreateTableRows(DataTable tabData, Session session)
    {
      if (tabData != null)
      {
        for (int i = 0; i < Cols.Count; i++)
        {
          Column col = Cols[i];
          DataColumn column = new DataColumn();
          tabData.Columns.Add(column);
          column.ColumnName = col.Name != null ? col.Name : Convert.ToString(i + 1);
        }

        int limcnt = RowItems.Count - 1;
        for (int i = 0; i <= limcnt; i++)
        {
          CreateTableRow(tabData, RowItems[i], session);
        }
      }
    }

    #region Sorting
    /// <summary>Compares two WebDataStructures according to the given list of sorted columns.</summary>
    internal class ColumnComparer: IComparer<WebDataStructure>
    {
      /// <summary>Stores the col indices used for sorting.</summary>
      private List<int> _SortCols;
      /// <summary>Calculated type of the column currently compared.</summary>
      private System.Type _tp;
      /// <summary>Calculated types per sort column index.</summary>
      private Dictionary<int, System.Type> _ColTypes = new Dictionary<int, System.Type>();

      /// <summary>Constructs a Columncomparer.</summary>
      /// <param name="sortCols">Stores the col indices used for sorting (1 based).</param>
      internal ColumnComparer(List<int> sortCols) { _SortCols = sortCols; }

      /// <summary>
      /// Returns 1, 0, -1, if x is greater, equal, smaller than y.
      /// </summary>
      /// <param name="x">First record.</param>
      /// <param name="y">Second record.</param>
      /// <returns>1, 0, -1, if x is greater, equal, smaller than y.</returns>
      public int Compare(WebDataStructure x, WebDataStructure y)
      {
        int res = 0;

        for (int ix = 0; ix < _SortCols.Count; ix++)
        {
          int colIx = _SortCols[ix];
          bool asc = (colIx > 0);
          if (colIx < 0) colIx = -colIx;
          colIx--;

          DomainValue va = x.Domain[colIx];
          DomainValue vb = y.Domain[colIx];
          object va_value = (va.SortKey != null) ? va.SortKey : va.Value;
          object vb_value = (vb.SortKey != null) ? vb.SortKey : vb.Value;
          _ColTypes.TryGetValue(colIx, out _tp);
          if (_tp == null)
          {
            if (va_value != null)
            {
              _tp = va_value.GetType();
            }
            else if (vb_value != null)
            {
              _tp = vb_value.GetType();
            }
            else
            {
              return 0;
            }
            _ColTypes[colIx] = _tp;
          }
          if (asc)
          {
            res = CompareInnerValues(_tp, va_value, vb_value);
          }
          else
          {
            res = CompareInnerValues(_tp, vb_value, va_value);
          }
          if (res != 0)
          {
            break;
          }
        }

        return res;
      }

      /// <summary>
      /// The common comparison operator for two values.
      /// </summary>
      /// <param name="tp">The type of both arguments.</param>
      /// <param name="va">Left value.</param>
      /// <param name="vb">Right value.</param>
      /// <returns>1, 0, -1, if va is greater, equal, smaller than vb.</returns>
      internal static int CompareInnerValues(System.Type tp, object va, object vb)
      {
        if (tp == typeof(System.DateTime))
        {
          DateTime a = (va == null) ? DateTime.MinValue : (DateTime)va;
          DateTime b = (vb == null) ? DateTime.MinValue : (DateTime)vb;
          return DateTime.Compare(a, b);
        }
        else if (tp == typeof(int))
        {
          int a = (va == null) ? int.MinValue : (int)va;
          int b = (vb == null) ? int.MinValue : (int)vb;
          if (a < b) return -1;
          if (a > b) return 1;
          return 0;
        }
        else if (tp == typeof(double))
        {
          double a = (va == null) ? double.MinValue : (double)va;
          double b = (vb == null) ? double.MinValue : (double)vb;
          return a.CompareTo(b);
        }
        else
        {
          string a = (va == null) ? string.Empty : va.ToString();
          string b = (vb == null) ? string.Empty : vb.ToString();
          return string.Compare(a, b);
        }
      }
    }

    #endregion

    /// <summary>Sorts the given rows according to the current sort order.</summary>
    /// <param name="srcRows">A list of WebDataStructures describing the merged and/or transformed rows of views.</param>
    /// <returns>The sorted list of data rows.</returns>
    public List<WebDataStructure> ProcessSortOrder(List<WebDataStructure> srcRows)
    {
      if (_SortOrder.Count > 0)
      {
        ColumnComparer comparer = new ColumnComparer(_SortOrder);
        srcRows.Sort(comparer); // sort by clicking header cells
      }
      return srcRows;
    }


    /// <summary>
    /// Convenience method. Sets and re-formats the value of the row item and updates the cell.
    /// After that, it triggers an automatic updates if defined (<see cref="TableDescription.TriggerAutoUpdate"/>).
    /// </summary>
    /// <param name="resultList">Storage buffer for sending multiple WebDataStructures, usually <see cref="TabPage"/>.CurrentResponse</param>
    /// <param name="rowKey">Key of the row.</param>
    /// <param name="colName">Name of the column.</param>
    /// <param name="value">The new value.</param>
    /// <param name="fmt">The current session format object.</param>
    public void SetValue(List<WebDataStructure> resultList, string rowKey, string colName, string value, Format fmt)
    {
      ITabRowItem item = GetRowItem(rowKey);
      if (item != null)
      {
        // re-format
        item.SetValue(colName, fmt, value);
        value = item.GetFormatedValue(colName, fmt);

        // and set new value again!
        item.SetValue(colName, fmt, value);
      }
      else
      {
        value = null; // no item -> no value to update
      }

      // update the display
      UpdateTabCell(resultList, item, rowKey, colName, value);
      if (item != null)
      {
        // update dependent values
        TriggerAutoUpdate(resultList, item.GetRangeName(colName), rowKey, colName, fmt);
      }
    }

    /// <summary>
    /// Selects a row item of this tab. If <see cref="TableDescription.SingleRowEdit"/> is true, the previously selected row is untoggled.
    /// This applies to tabs that have changed the display type of the selected row to form inputs.
    /// </summary>
    /// <param name="session">The current session instance (for Format).</param>
    /// <param name="resultList">Storage buffer for sending multiple WebDataStructures, usually <see cref="TabPage"/>.CurrentResponse</param>
    /// <param name="rowKey">The key of the row.</param>
    public void SelectRow(Session session, List<WebDataStructure> resultList, string rowKey)
    {
      string oldKey = SelectedKey;
      SelectedKey = rowKey;
      WebDataStructure structure = WebDataStructure.AddTabRow(resultList, SectionKey, rowKey);
      structure.Selected = true;
      if (SingleRowEdit && oldKey != rowKey)
      {
        ITabRowItem item;
        if (oldKey != null)
        {
          item = GetRowItem(oldKey);
          if (item != null)
          {
            foreach (TableDescription.Column col in Cols)
            {
              if (col.DType == DisplayType.Input)
              {
                 WebDataStructure.UpdateTabCell(resultList, SectionKey, oldKey, col.Name, item.GetFormatedValue(col.Name, session.Format), DisplayType.Text);
              }
            }
          }
        }
        item = GetRowItem(rowKey);
        if (item != null)
        {
          foreach (TableDescription.Column col in Cols)
          {
            if (col.DType == DisplayType.Input)
            {
              WebDataStructure.UpdateTabCell(resultList, SectionKey, rowKey, col.Name, item.GetFormatedValue(col.Name, session.Format), col.DType);
            }
          }
        }
      }
    }

    /// <summary>
    /// Call view definition in order to process all dependent cells of a range name (loadRange + actionstack).
    /// </summary>
    /// <param name="resultList">Storage buffer for sending multiple WebDataStructures, usually <see cref="TabPage"/>.CurrentResponse</param>
    /// <param name="rangename">Name of the range.</param>
    /// <param name="rowKey">Key of the row.</param>
    /// <param name="colName">Name of the column.</param>
    /// <param name="fmt">The current session format object.</param>
    public void TriggerAutoUpdate(List<WebDataStructure> resultList, string rangename, string rowKey, string colName, Format fmt)
    {
      if (_AutoRefresh != null)
      {
        List<string> rangeNames = _AutoRefresh.GetTagetRangeNames(rangename);
        foreach (string rn in rangeNames)
        {
          List<RangeRef> refs = _AutoRefresh.ResolveRangeName(rn);
          if (refs != null)
          {
            TableDescription target;
            foreach (RangeRef rr in refs)
            {
              target = (rr.TabDef == null) ? this : rr.TabDef;
              target.UpdateTabCell(resultList, rr.RowKey, rr.colName, fmt);
            }
          }
        }
      }
    }

    /// <summary>
    /// Convenience method. Re-format a tab cell value after a reload and updates it on the client.
    /// </summary>
    /// <param name="resultList">Storage buffer for sending multiple WebDataStructures, usually <see cref="TabPage"/>.CurrentResponse</param>
    /// <param name="rowKey">The key of the row.</param>
    /// <param name="colName">The name of the column.</param>
    /// <param name="fmt">The current session format object.</param>
    public void UpdateTabCell(List<WebDataStructure> resultList, string rowKey, string colName, Format fmt)
    {
      ITabRowItem item = GetRowItem(rowKey);
      if (item != null)
      {
        string value = item.GetFormatedValue(colName, fmt);
        UpdateTabCell(resultList, item, rowKey, colName, value, fmt);
      }
    }

    /// <summary>
    /// This method should be called after a value of a cell had changed and the result should be displayed.
    /// </summary>
    /// <param name="resultList">Storage buffer for sending multiple WebDataStructures, usually <see cref="TabPage"/>.CurrentResponse</param>
    /// <param name="tri">The row item instance..</param>
    /// <param name="rowKey">The row of the cell.</param>
    /// <param name="colName">The column of the cell.</param>
    /// <param name="value">The new value.</param>
    protected void UpdateTabCell(List<WebDataStructure> resultList, ITabRowItem tri, string rowKey, string colName, string value, Format fmt = null)
    {
      DisplayType displayType = DisplayType.Unknown;
      if (tri != null)
      {
        displayType = tri.GetDisplayType(colName);
      }
      if (displayType == DisplayType.Unknown)
      {
        Column col = Cols.Find(c => c.Name == colName);
        if (col != null)
        {
          displayType = col.DType;
        }
      }
      if (displayType != DisplayType.Unknown)
      {
        string cbxIdent = null;
        if (displayType == DisplayType.Combobox && tri != null)
        {
          cbxIdent = tri.GetCbxId(colName);
          if (cbxIdent != null)
          {
            WebDataStructure ws = WebDataStructure.AddComboBox(resultList, cbxIdent, null, null);
            ws.Sections[SectionKey] = true;

            tri.FillCbx(ws, colName, false);
            // Refilling the list may store another value (one the list still offers), so it is formatted again.
            if (fmt != null)
              value = tri.GetFormatedValue(colName, fmt);
          }
        }
        WebDataStructure structure = WebDataStructure.UpdateTabCell(resultList, SectionKey, rowKey, colName, value, displayType);  // ok, now value has the formated content
        if (cbxIdent != null)
        {
          structure.Auxiliaries["child_id"] = cbxIdent;
        }
        if (tri != null)
        {
          tri.FinalizeUpdateWds(structure, colName);
        }
      }
    }

    /// <summary>Assign priorities for all columns without priority and ensure correct assignment if columns already have priorities.
    /// <p>Note: The priority values are restricted to the value range 0 to the number of columns - 1.
    /// No jumps and no duplick values occur.</p>
    /// </summary>
    public void FinalizeColPrio()
    {
      int colCnt = Cols.Count;
      int maxUnassignedPrio = int.MinValue;
      foreach (Column col in Cols)
      {
          if (col.Prio > maxUnassignedPrio)
          {
              maxUnassignedPrio = col.Prio;
          }
      }
      foreach (Column col in Cols)
      {
          if (col.Prio == -1)
          {
              col.Prio = ++maxUnassignedPrio;
          }
      }

      List<KeyValuePair<int, int>> sortPrio = new List<KeyValuePair<int, int>>(colCnt);
      for (int i = 0; i < colCnt; i++)
      {
        Column col = Cols[i];
        sortPrio.Add(new KeyValuePair<int, int>(i, col.Prio));
      }
      sortPrio.Sort(FinalizeColPrio_Compare);

      for (int i = 0; i < colCnt; i++)
      {
        Cols[sortPrio[i].Key].Prio = i;
      }
    }

    private int FinalizeColPrio_Compare(KeyValuePair<int, int> x1, KeyValuePair<int, int> x2)
    {
      return x1.Value.CompareTo(x2.Value);
    }

    /// <summary>Swap the given row item.</summary>
    /// <param name="rowKey">The key of the row.</param>
    /// <param name="up_direction">True, if swap direction is up.</param>
    /// <returns>Position of the second swapped row.</returns>
    public int SwapRowItem(string rowKey, bool up_direction)
    {
      int ixa = _RowIndex[rowKey];
      int ixb = -1;

      if (up_direction && ixa >= 1 && ixa < _RowIndex.Count)
      {
        ixb = ixa - 1;
      }
      else if (!up_direction && ixa >= 0 && ixa < _RowIndex.Count - 1)
      {
        ixb = ixa + 1;
      }

      if (ixb >= 0)
      {
        ITabRowItem swap = _RowItems[ixa];
        _RowItems[ixa] = _RowItems[ixb];
        _RowItems[ixb] = swap;
        RecalcRowIndex();
      }

      return ixb;
    }
  }
}
