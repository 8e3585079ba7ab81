/*
 * Describes a property grid as a table whose columns depend on style flags, and turns client edits
 * into value writes and row updates. The constructor fixes the column layout and wires an
 * auto-refresh updater. AddRowItem then receives PtTabRowItem rows in display order and records
 * which cells must refresh together. CreateTable emits the header, one combobox list per distinct
 * list id, and the visible rows. GetDataChanges handles client edits: it writes through SetValue,
 * may clear or re-emit related rows, and flags the module to transfer its main result. All methods
 * share the inherited _RowItems list and _AutoRefresh updater.
 */
using System;
using System.Collections.Generic;

using Pelvitix.GARRITRO.Rac.DB;
using Pelvitix.Webframework;

namespace Pelvitix.Webframework.Modules {
	// ---------------------------------------------------------------------
  public class PropertyTable : TableDescription {

		#region public fields

		/// <summary>
		/// Column names are the keys that PtTabRowItem switches on in GetValue, SetValue,
		/// GetDisplayType and GetRangeName, so renaming one changes both classes and the client
		/// action strings.
		/// </summary>
		public const string COL_GRP_NAME = "group";
		public const string COL_GRP_BOX = "groupCheckbox";
		public const string COL_PROP_NAME = "name";
		public const string COL_PROP_VALUE = "val";
		public const string COL_PROP_UNIT = "unit";
		public const string COL_CHK_PRICE = "chkPrice";
		public const string COL_PRICE = "price";
		public const string COL_COUNT = "count";
		public const string COL_HELP = "help";

		public const string CBX_ID_EMPTY = "";

		#endregion

		#region private/protected fields

		private Translation _Transl;
		protected Session _Session;
		/// <summary>
		/// Bit flags set once in the constructor; they decide which optional columns exist and how
		/// CreateTable hides the header and filters rows.
		/// </summary>
		protected DbPropertyRecord.Styles _Style;

		#endregion
		
    // -------------------------------------------------------------------
    public RacProject CurrentProject {
      // Casts the session's AppMod to RacModule, so this throws InvalidCastException when the
      // session runs another module type.
      get { return ((RacModule)_Session.AppMod).CurrentProject;} 
		}

    // -------------------------------------------------------------------
		public Translation Transl {
			get {return _Transl;}
		}

    // -------------------------------------------------------------------
		public Session Session {
			get {return _Session;}
		}

    // -------------------------------------------------------------------
		public DbPropertyRecord.Styles Style {
			get {return _Style;}
		}
		
		// -------------------------------------------------------------------
    public PropertyTable(ObdelinPage page, string tabId, PtAutoRefresh updater, DbPropertyRecord.Styles style = DbPropertyRecord.Styles.Default)
                                                                      : base(page, tabId) {
			// Column order is the order of AddColDef calls. Without OneGroupOnly, the group column
			// (110) plus the name column (150) take the same 260 width as the single name column
			// used when the group column is left out.
			Database dataBase;

			_Transl = page.Module.Translation;
			_Session = page.Session;
			_Style = style;
			dataBase = ((RacModule)_Session.AppMod).DataBase;

			if ((_Style & DbPropertyRecord.Styles.GroupSelect) != 0)
        AddColDef(COL_GRP_BOX, "", 20, DisplayType.Textbox, AlignType.none, 0, 4);	// must be first column
			if ((_Style & DbPropertyRecord.Styles.OneGroupOnly) == 0) {
				AddColDef(COL_GRP_NAME, "", 110, DisplayType.Textbox, AlignType.none, 0, 3);
				AddColDef(COL_PROP_NAME, "", 150, DisplayType.Textbox, AlignType.none, 0, 0);
				}
			else {
				AddColDef(COL_PROP_NAME, "", 260, DisplayType.Textbox, AlignType.none, 0, 0);
				}
			AddColDef(COL_PROP_VALUE, "", 150, DisplayType.Textbox, AlignType.right, 0, 1);
			AddColDef(COL_PROP_UNIT, "", 50, DisplayType.Textbox, AlignType.none, 0, 2);

			if ((_Style & DbPropertyRecord.Styles.PriceList) != 0) {
        AddColDef(COL_CHK_PRICE, " ", 20, DisplayType.Checkbox, AlignType.right);
        // The price header text takes the database's local currency as a format argument.
        AddColDef(COL_PRICE, _Transl.Text("col_Price", dataBase.LocalCurrency), 80, DisplayType.textBoxRight, AlignType.right);
				}
			if ((_Style & DbPropertyRecord.Styles.WithCount) != 0) {
        AddColDef(COL_COUNT, _Transl.Text("col_Count"), 50, DisplayType.Textbox, AlignType.right);
				}
			
			// The help column is always added last; FinalizeColPrio runs once every optional
			// column is in place.
			AddColDef(COL_HELP, "", 100, DisplayType.Textbox, AlignType.none, 1, 5);
			FinalizeColPrio();

			// A caller-supplied updater is used as given and this table is not registered with it;
			// only a newly built PtAutoRefresh gets AddTabDesc(this).
			if (updater != null)
				_AutoRefresh = updater;
			else {
				_AutoRefresh = new PtAutoRefresh(CurrentProject.AttValDep);
				((PtAutoRefresh)_AutoRefresh).AddTabDesc(this);
				}
			}
		
		// -------------------------------------------------------------------
		public bool GetDataChanges(List<WebDataStructure> resultList, Actions action, string key, string value, string colName) {
			bool ok = false;
			PtTabRowItem ri, typeRow;

			switch (action) {

				// For the four listed count properties, setting the count to the exact text "0"
				// also clears the matching type row. The type id is the count id minus its "Count"
				// suffix, e.g. "hc2TypeCount" (12 chars) minus 5 gives "hc2Type".
				case ClientAction.Actions.ModifyProperty :
					// write data
					SetValue(resultList, key, colName, value, _Session.Format);
					if (colName == COL_PROP_VALUE) {
						ri = GetRowItem(key) as PtTabRowItem;
						if (ri != null) {
							if (ri.AttDef != null) {
								switch (ri.AttDef.Id) {
									case "shading2TypeCount" :
									case "lighting2TypeCount" :
									case "hc2TypeCount" :
									case "opTypeCount" :
										if (value == "0") {
											string typeId = ri.AttDef.Id.Substring(0, ri.AttDef.Id.Length - "Count".Length);
											// in this case also reset list box to empty
											typeRow = _RowItems.Find(r => ((PtTabRowItem)r).AttDef.Id == typeId) as PtTabRowItem;
											if (typeRow != null) {
												// Writing null empties the type row's list
												// selection, matching FillCbx, which clears the type
												// list while the count is not positive.
												SetValue(resultList, typeRow.RowKey, COL_PROP_VALUE, null, _Session.Format);
												}
											}
										break;
									}
								}
							}
						}
					ok = true;
					break;

				// A group checkbox change re-creates every row of the same group, because
				// FinalizeDV disables cells of unselected groups. A name-column change toggles the
				// row's Used flag in PtTabRowItem.SetValue.
				case ClientAction.Actions.ModifyPtStrct :
					// write data
					if (colName == COL_GRP_BOX) {
						SetValue(resultList, key, colName, value, _Session.Format);
						ri = GetRowItem(key) as PtTabRowItem;
						foreach (PtTabRowItem p in _RowItems) {
							if (ri.GroupId == p.GroupId)
								CreateTableRow(resultList, p, _Session);
							}
						ok = true;
						}
					else if (colName == COL_PROP_NAME) {
						SetValue(resultList, key, colName, value, _Session.Format);
						ok = true;
						}
					break;
				}
			// OR-ing keeps any transfer flags already requested by other handlers.
			if (ok)
				((RacModule)_Session.AppMod).TransferRequest |= RacModule.TransferRequestFlags.MainResult;  
			return ok;
      }
      
		// -------------------------------------------------------------------
		public void ReCalc() {
			DbPropertyRecord rec;
			RacProject.AttValues atts;
			foreach (PtTabRowItem ri in _RowItems) {
				rec = ri.AttDef;
				if (rec.DefValXml != null && rec.DefValXml.StartsWith("=")) {
					atts = CurrentProject.GetValueList(rec);
					if (atts != null)
						atts.CalculateDefaultAttValue(rec.Id);
					}
				}
			}

		// -------------------------------------------------------------------
		public override void AddRowItem(ITabRowItem item) {

			// The first-of-group flag compares with the previous row only, so rows must arrive
			// grouped. Groups A, A, B, A mark the 1st, 3rd and 4th rows as first.
			string lastId = _RowItems.Count == 0 ? null : ((PtTabRowItem)_RowItems[_RowItems.Count-1]).GroupId;
			((PtTabRowItem)item)._IsFirstOfGroup = ((PtTabRowItem)item).GroupId != lastId;
			
			// The flag is set before the base add so the stored item already carries it.
			base.AddRowItem(item);
			
			// dependencies
			if (_AutoRefresh != null 
				&& item.GetDisplayType(COL_PROP_VALUE) == DisplayType.Combobox)
				_AutoRefresh.Dependencies.Add(item.GetRangeName(COL_PROP_VALUE), item.GetRangeName(COL_HELP));
			if (_AutoRefresh != null) {
				if ((((PtTabRowItem)item).Style & DbPropertyRecord.Styles.GroupSelect) != 0)
					_AutoRefresh.Dependencies.Add(item.GetRangeName(COL_PROP_NAME), item.GetRangeName(COL_PROP_VALUE));
				if ((((PtTabRowItem)item).Style & DbPropertyRecord.Styles.WithPriceCheckbox) != 0)
					_AutoRefresh.Dependencies.Add(item.GetRangeName(COL_CHK_PRICE), item.GetRangeName(COL_PRICE));
				}
			}
		
		#region CreateTable

		// -------------------------------------------------------------------
    public void CreateTable(List<WebDataStructure> resultList, string parentId, bool webVersion) {
      WebDataStructure wds;

		  wds = CreateTableHeader(_Session, resultList, parentId, CthFlags.WithBorder);
			wds.AppendCSS("propertyTable");  
			// The header is hidden unless the table shows prices or counts.
			if ((Style & (DbPropertyRecord.Styles.PriceList | DbPropertyRecord.Styles.WithCount)) == 0)
				wds.Visible = false;

    	// Every column is asked for a list id, but only value cells of combobox rows with a
    	// FormatStr return one, so each such row gets a single list, filled as an initial fill.
    	List<string> comboBoxLists = new List<string>();
    	for (int c = 0; c < Cols.Count; c++) {
				foreach (ITabRowItem ri in _RowItems) {
					string key = ri.GetCbxId(Cols[c].Name);
					if (key != null && !comboBoxLists.Contains(key)) {
						comboBoxLists.Add(key);
						wds = WebDataStructure.AddComboBox(resultList, key);
						wds.Sections[SectionKey] = true;
						((PtTabRowItem)ri).FillCbx(wds, COL_PROP_VALUE, true);
						}
					}
	    	}

			int countFound;
			bool groupSelected, showProperty;
			string s;
			{
				string groupName = null;
				{
					string suppressId = null;
					// -1 when the group column is absent, as in OneGroupOnly tables.
					int groupNameCol = GetColIndex(PropertyTable.COL_GRP_NAME);
					foreach (PtTabRowItem ri in _RowItems) {
						// The web version skips all filtering and emits every row.
						if (!webVersion) {
							countFound = 1;
							if ((Style & DbPropertyRecord.Styles.WithCount) != 0)
								countFound = CurrentProject.CurrentVariant.CountUsage(ri.Id, ((RacModule)Session.AppMod).DataBase);
							groupSelected = true;
							if ((Style & DbPropertyRecord.Styles.GroupSelect) != 0) {
				        		groupSelected = ri.GroupSelected;
								}

							showProperty = true;
							// A row whose id ends in "Count" is hidden when its value is null or
							// the int 0.
							if (ri.Id.EndsWith("Count")) {
								if (ri.Value == null || (ri.Value is int && ((int)ri.Value == 0)))
									showProperty = false;
								}
							if ((Style & DbPropertyRecord.Styles.OneGroupOnly) == 0) {
								// The group label is taken from the group's first row and carried
								// to the next row actually emitted, so a hidden first row does not
								// lose the label.
								s = ri.GetValue(COL_GRP_NAME) as string;
								if (s != null)
									groupName = s;
								}

							// suppress count-property, if count is zero
							if (suppressId != null && (ri.Id + "Count") == suppressId) {
								suppressId = null;
								continue;
								}
							if (suppressId != null)
								suppressId = null;
				        	// Rows of unselected groups, unused rows, rows with no counted usage
				        	// and zero-count rows are skipped; only the zero-count case arms
				        	// suppressId.
				        	if (!groupSelected || !ri.Used || countFound <= 0 || !showProperty) {
								if (showProperty)
				          			continue;
								suppressId = ri.Id;
								continue;
								}
							}

				        wds = CreateTableRow(resultList, ri, _Session);
						if (ri.Id == "totalBuilding" || ri.Id == "cortTotal") {
							wds.AppendCSS("bold");
							}
						if (!webVersion && (Style & DbPropertyRecord.Styles.OneGroupOnly) == 0) {
							// show group name for first row
							if (groupName != null && groupNameCol != -1) {
								// The pending label is written into the first emitted row and
								// cleared, so each group shows it once.
								wds.Domain[groupNameCol].Value = groupName;
								groupName = null;
								}
							}
						}
					}
				}
			}

		#endregion

		
    // -------------------------------------------------------------------------------
    public class PtAutoRefresh : AutoRefreshBase {

      // ---------------------------------------------------------------------
      public PtAutoRefresh(Dependencies dep) : base(null, dep) {
				// Lists the columns this updater re-checks on refresh; these are value, price
				// checkbox, help and price.
				_ColsToCheck = new string[] {COL_PROP_VALUE, COL_CHK_PRICE, COL_HELP, COL_PRICE};
				}
			}

    // -------------------------------------------------------------------------------
    // delegate definitions to fill combobox and listbox lists
    public delegate void FillCbxListFct(WebDataStructure wds, PtTabRowItem ri);
		}

	// -------------------------------------------------------------------------------
	}
