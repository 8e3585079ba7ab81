/*
 * Binds one property definition to a row of a PropertyTable, reading and writing its value in the
 * current project's attribute value list for that definition. GetValue, GetFormatedValue and
 * SetValue map each column name to the value, unit, price, used flag, count or the group-selection
 * flag. FillCbx builds the value list and may reset a stored value that is no longer offered.
 * FinalizeDV and FinalizeUpdateWds attach client attributes such as actions, images and disabled
 * flags, and both end in TransferAuxValues. _IsFirstOfGroup must be set by the owner table's
 * AddRowItem before the row is rendered.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;

using Pelvitix.GARRITRO.Rac.DB;
using Pelvitix.Webframework;

namespace Pelvitix.Webframework.Modules {

	// ---------------------------------------------------------------------
	public class PtTabRowItem : TabRowItemBase {
	
				/// <summary>
				/// Decides whether the group checkbox and group label appear in this row.
				/// </summary>
				protected internal bool _IsFirstOfGroup;	// internal since this property is implemented at construtction adn should not change
				
        protected PropertyTable _OwnerTable;
				private DbPropertyRecord _AttDef;

				/// <summary>
				/// Built lazily and cached by GetGroupSelectionAttDef; every row of a group builds
				/// a record with the same id.
				/// </summary>
				private DbPropertyRecord _GroupAttDef;
				private string _SectionKey = null;		// added if record exists only in priceList or only on sensorPanel, null otherwise
					
		// -------------------------------------------------------------------
		public string Id {
			get {return _AttDef.Id;}
			}
		
		// -------------------------------------------------------------------
		public string GroupId {
			get {return _AttDef.GroupId;}
			}
		
		// -------------------------------------------------------------------
		public bool GroupSelected {
      		// Defaults to true when there is no value list or no stored selection; otherwise the
      		// stored object is cast to bool.
      		get {
							bool selected = true;
							RacProject.AttValues attVals = CurrentValueList;
							if (attVals != null) {
								DbPropertyRecord grpAttDef = GetGroupSelectionAttDef();
								object selObj = attVals.GetValue(grpAttDef.Id);
								if (selObj != null)
									selected = (bool)selObj;
								}
	        			return selected;
                }
		   		}
		
		// -------------------------------------------------------------------
		public DbPropertyRecord.Styles Style {
			get {return _AttDef.Style;}
			}
		
		// -------------------------------------------------------------------
		public string HelpText {
			// For combobox rows with a FormatStr, a DbStdNorm record is looked up by that table
			// and the culture-independent value text. Its non-empty description replaces the
			// definition's help text, and a missing text becomes an empty string.
			get {
				string text = _AttDef.HelpText;
				if (_AttDef.DisplayTp == DisplayType.Combobox && _AttDef.FormatStr != null) {
					Database dataBase = ((RacModule)_OwnerTable.Session.AppMod).DataBase;
					DbStdNorm stdNorm = dataBase.GetRecord<DbStdNorm>(_AttDef.FormatStr, Format.ToCultIndepStr(Value, DataTp));
					if (stdNorm != null && !string.IsNullOrEmpty(stdNorm.Description))
						text = stdNorm.Description;
					}
				if (text != null)
					return text;
				return string.Empty;
				}
			}
		
		// -------------------------------------------------------------------
		public Format.DataType DataTp {
			get {return _AttDef.DataTp;}
			}
		
		// -------------------------------------------------------------------
		public RacProject.AttValues CurrentValueList {
			get {return _OwnerTable.CurrentProject.GetValueList(_AttDef);}
			}
			
		// -------------------------------------------------------------------
		public object Value {
      		// Expression defaults (starting with "=") stored in AttVals are recalculated on every
      		// read, so the value follows its inputs. The result is null when no value list exists.
      		get {
							RacProject.AttValues attVals = CurrentValueList;
							// check if we have only a unevaluated expression for the default value
							if (_AttDef.StorageLocation == DbPropertyRecord.StorageLocations.AttVals 
								&& _AttDef.DefValXml != null && _AttDef.DefValXml.StartsWith("=")) {
									attVals.CalculateDefaultAttValue(_AttDef.Id);
								}
							if (attVals == null)
								return null;
							return attVals.GetValue(_AttDef.Id);
		    		}
				}
		
		// -------------------------------------------------------------------
		public bool Used {
      		// Treated as used unless a stored value object says otherwise.
      		get {
							bool used = true;
							RacProject.AttValues attVals = CurrentValueList;
							if (attVals != null) {
								RacProject.AttValue val = attVals.GetAttValObj(_AttDef.Id);
								if (val != null)
									used = val.Used;
								}
	        			return used;
                }
		   		}
		
		// -------------------------------------------------------------------
		public DbPropertyRecord AttDef {
			get {return _AttDef;}
			}
		
		// -------------------------------------------------------------------
        public PtTabRowItem(PropertyTable ownerTable, DbPropertyRecord dbRec, string sectionKey = null) {
			_OwnerTable = ownerTable;
			_AttDef = dbRec;
			_SectionKey = sectionKey;
			}

		// -------------------------------------------------------------------
        public override void FillCbx(WebDataStructure wds, string colName, bool isInitial) {
            if (colName == PropertyTable.COL_PROP_VALUE) {

				object selected = Value;
				string selectedId = Format.ToCultIndepStr(selected, DataTp);
				List<DbRecord> values = ((RacModule)_OwnerTable.Session.AppMod)
											.DataBase.GetRecords<DbRecord>(_AttDef.FormatStr);
				RapRoom room = ((RacModule)_OwnerTable.Session.AppMod).CurrentProject.CurrentVariant.CurrentRoom;
				// When the room's sgmPerDistr value is 1, the four listed record ids are removed.
				int sgmPerDistr = room.Content.GetValue("sgmPerDistr", 0);
				if (sgmPerDistr == 1) {
					List<string> unsupported = new List<string>(new string[] {"switched", "stop2pos230V24V", "stop3pos230V", "SMI"});
					values = values.FindAll(r => !unsupported.Contains(r.Id));
					}
				if (_AttDef.Id == "lighting2Type" || _AttDef.Id == "shading2Type"
				 || _AttDef.Id == "hc2Type" || _AttDef.Id == "opType") {
					// The type list is emptied while the room's matching count is not positive,
					// e.g. "opType" reads "opTypeCount".
					double typeCount = room.Content.GetValue(_AttDef.Id + "Count", 0d);
					if (typeCount <= 0d)
						values.Clear();
					}
				bool containsSelected;
				containsSelected = false;
				if (values != null) {
					foreach (DbRecord s in values) {
				        wds.AddDomVal(s.Id, s.Name);
						if (s.Id == selectedId)
				        	containsSelected = true;
						}
					// On an initial fill, a missing selection gets an empty entry at the top.
					// Otherwise the value is reset to its default, and if that is not offered
					// either, to the first entry. For example, with list a,b, stored x and default
					// y, the value becomes "a"; an empty list stores null.
					if (!containsSelected) {
						if (isInitial)
							wds.Domain.Insert(0, new DomainValue("", string.Empty));
						else {
							RacProject.AttValues attVals = CurrentValueList;
							if (attVals != null) {
								attVals.SetDefault(_AttDef);
								selectedId = Format.ToCultIndepStr(Value, DataTp);
								containsSelected = wds.Domain.Find(r => r.Ident == selectedId) != null;
								if (!containsSelected) {
									selectedId = wds.Domain.Count > 0 ? wds.Domain[0].Ident : null;
									attVals.SetValue(_AttDef, selectedId);
									}
								}
							}
						}
					}
				}
      		}
		
		// -------------------------------------------------------------------
        public override string GetRangeName(string colName) {
			// The value cell's range name is the bare id. Name, help, price checkbox and price
			// cells use "column_id", e.g. "help_bldgArea". AddRowItem pairs these names as refresh
			// dependencies; other columns return null.
			switch (colName) {

				case PropertyTable.COL_PROP_NAME :
				case PropertyTable.COL_HELP :
				case PropertyTable.COL_CHK_PRICE :
				case PropertyTable.COL_PRICE :
					return colName + "_" + Id;
					
				case PropertyTable.COL_PROP_VALUE :
					return Id;				
					}
			return null;
          	}
		
		// -------------------------------------------------------------------
    public override object GetValue(string colName) {
			string colUnit;
			string shortName;
			RacProject.AttValues attVals;
			RacProject.AttValue ca;

			switch (colName) { 

				case PropertyTable.COL_GRP_BOX :
					// Only a group's first row carries the checkbox; other rows fall through to
					// null.
					if (_IsFirstOfGroup)
						return GroupSelected;
					break;
				
				case PropertyTable.COL_GRP_NAME :
					if (!_IsFirstOfGroup) 
						return null;
					return _OwnerTable.Transl.Text("group_" + GroupId);

				case PropertyTable.COL_PROP_NAME :
					return _AttDef.Name;
				
				case PropertyTable.COL_PROP_VALUE :
					return Value;
						
				case PropertyTable.COL_PROP_UNIT :
					colUnit = _AttDef.UnitId;
					// Unit id "lc" (case-insensitive) becomes the local currency. Other ids use
					// the "unit_" translation when one exists, else the raw id.
					if (string.Compare(colUnit, "lc", true) == 0) /* localCurrency */ {
						colUnit = ((RacModule)_OwnerTable.Session.AppMod).DataBase.LocalCurrency;
						}
					else {
						if (!string.IsNullOrEmpty(colUnit)) {
							shortName = _OwnerTable.Transl.TextNull("unit_" + colUnit);
							if (shortName != null)
								colUnit = shortName;
							}
						}
					return colUnit;
				
				case PropertyTable.COL_CHK_PRICE : 
					if (HasPriceCheckbox())
						return Used;
					break;
				
				case PropertyTable.COL_PRICE : 
					attVals = CurrentValueList;
					if (attVals != null) {
						ca = attVals.GetAttValObj(_AttDef.Id);
						if (ca != null)
							return ca.Price;
						}
					break;
				
				case PropertyTable.COL_COUNT :
					// Counted afresh on each call; HasPriceCheckbox and TransferAuxValues rely on
					// the result being a boxed int.
					return _OwnerTable.CurrentProject.CurrentVariant.CountUsage(Id, ((RacModule)_OwnerTable.Session.AppMod).DataBase);

				case PropertyTable.COL_HELP :
					if (Id == "bldgArea" && IsAreaToLarge())
						return _OwnerTable.Transl.Text("errMsgBldgArea");
					return HelpText;
				}
			return null;
	     }
      	
		// -------------------------------------------------------------------
		public override string GetFormatedValue(string colName, Format fmt) {
			// Formatted doubles or decimals in a combobox use the culture-independent text so they
			// match the Idents FillCbx wrote; elsewhere the definition's format string applies.
			// Other non-empty-format textbox values show the record name found under the base
			// text, falling back to that text.
			if (colName == PropertyTable.COL_PROP_VALUE
			 && !string.IsNullOrEmpty(_AttDef.FormatStr)) {
				 DisplayType dspTp = GetDisplayType(colName);
				if (DataTp == Format.DataType.DoubleFormated
					 || DataTp == Format.DataType.DecimalFormated ) {
					if (dspTp == DisplayType.Combobox)
						return Format.ToCultIndepStr(GetValue(colName), Format.DataType.DoubleFormated);
					else return fmt.GetValue(Value, "{0:" + _AttDef.FormatStr + "}");
					}
				else {
					if (dspTp == DisplayType.Textbox) {
						Database dataBase = ((RacModule)_OwnerTable.Session.AppMod).DataBase;
						string txtValue = base.GetFormatedValue(colName, fmt);
						DbRecord dbItem = dataBase.GetRecord<DbRecord>(_AttDef.FormatStr, txtValue);
						if (dbItem != null)
							return dbItem.Name;
						return txtValue;
						}
					}
				}
			else if (colName == PropertyTable.COL_PRICE) {
				object priceObj = GetValue(colName);
				if (priceObj == null)
					return string.Empty;
				double dVal = (double)priceObj;
				// Both format sections are the same unsigned pattern, so -1234.5 shows as
				// "1,234.50".
				return fmt.GetValue(dVal, "{0:#,##0.00;#,##0.00}");
				}

			return base.GetFormatedValue(colName, fmt);
			}
		
		// -------------------------------------------------------------------
		public override bool SetValue(string colName, Format fmt, string valueFormated) {
			bool success = false;
			DbPropertyRecord attDef = null;
			RacProject.AttValue attVal;
			object value = null;
			RacProject.AttValues attVals;

			
			switch (colName) {
				case PropertyTable.COL_PROP_VALUE :
					if (_AttDef.DataTp == Format.DataType.DoubleFormated
					 && _AttDef.DisplayTp == DisplayType.Combobox) {
						// Combobox doubles arrive as the culture-independent Idents from FillCbx,
						// so they are not parsed with the user's format.
						value = Format.FromCultIndepStr(valueFormated, Format.DataType.DoubleFormated); 
						success = (value != null);
					}
					else 
						success = fmt.TryParse(valueFormated, DataTp, out value);
					attDef = _AttDef;
					break;
				case PropertyTable.COL_GRP_BOX :
					attDef = GetGroupSelectionAttDef();
					success = fmt.TryParse(valueFormated, Format.DataType.Bool, out value);
					break;
				case PropertyTable.COL_PROP_NAME :
					// Only "1" or "0" toggle Used; the current value is written back unchanged so
					// the list records the change and the project is marked dirty.
					if (valueFormated == "1" || valueFormated == "0") {
						if ((attVal = GetAttValObj()) != null) {
							attVal.Used = valueFormated == "1" ? true : false;
							success = true;
							attDef = _AttDef;
							value = attVal.Value;
							}
						}
					break;
				case PropertyTable.COL_CHK_PRICE :
					if (valueFormated == "1" || valueFormated == "0") {
						if ((attVal = GetAttValObj()) != null) {
							attVal.Used = valueFormated == "1" ? true : false;
							success = true;
							attDef = _AttDef;
							value = attVal.Value;
							}
						}
					break;
				case PropertyTable.COL_PRICE :
					if ((attVal = GetAttValObj()) != null) {
						success = fmt.TryParse(valueFormated, Format.DataType.DoubleFormated, out value);
						if (success) {
							attVal.Price = (double)value;
							_OwnerTable.CurrentProject.DirtyFlag = true;
							}
						}
					break;
				}

			if (success && attDef != null) {
				attVals = CurrentValueList;
				if (attVals != null) {
					attVals.SetValue(attDef, value);
					_OwnerTable.CurrentProject.DirtyFlag = true;
					}
				}
					
			return success;
			}
		
		// -------------------------------------------------------------------
		private RacProject.AttValue GetAttValObj() {
			RacProject.AttValues attVals = CurrentValueList;
			RacProject.AttValue val = attVals.GetAttValObj(_AttDef.Id);
			// if only a default is in AttDefs (in this case no AttValObj is assigned by AssureExistance)
			if (val == null) {
				attVals.SetValue(_AttDef, null);
				val = attVals.GetAttValObj(_AttDef.Id);
				}
			return val;
			}
		
		// -------------------------------------------------------------------
		private DbPropertyRecord GetGroupSelectionAttDef() {
			// The synthetic Bool checkbox definition "GrpSelected_" plus the group id holds the
			// group selection in RacClobs storage.
			if (_GroupAttDef == null)
				_GroupAttDef = new DbPropertyRecord("GrpSelected_" + GroupId, null,
												DisplayType.Checkbox, Format.DataType.Bool,
										 		DbPropertyRecord.StorageLocations.RacClobs);
			return _GroupAttDef;
			}
		
		// -------------------------------------------------------------------
        public override DisplayType GetDisplayType(string colName) {
			// Non-first rows show a plain cell in place of the group checkbox; columns not listed
			// here report Unknown.
			switch (colName) {
				case PropertyTable.COL_PROP_VALUE :
					return _AttDef.DisplayTp;
				case PropertyTable.COL_GRP_BOX :
					if (!_IsFirstOfGroup)
						return DisplayType.Textbox;
					return DisplayType.Checkbox;
				case PropertyTable.COL_PRICE :
					if ((_AttDef.Style & DbPropertyRecord.Styles.EditablePrice) != 0)
						return DisplayType.textBoxRight;
					return DisplayType.Textbox;
				case PropertyTable.COL_CHK_PRICE :
					if (HasPriceCheckbox())
						return DisplayType.Checkbox;
					return DisplayType.Textbox;
				}
			return DisplayType.Unknown;
			}

		// -------------------------------------------------------------------
		private bool HasPriceCheckbox() {
			// Needs the WithPriceCheckbox style and a non-zero int usage count; a null or non-int
			// count also hides the checkbox.
			bool hasPriceCheckbox = (_AttDef.Style & DbPropertyRecord.Styles.WithPriceCheckbox) != 0;
			if (hasPriceCheckbox) {
				object count = GetValue(PropertyTable.COL_COUNT);
				if (count == null || !(count is int) || (int)count == 0)
					hasPriceCheckbox = false;
				}
			return hasPriceCheckbox;
			}
		
		// -------------------------------------------------------------------
		public override string GetCbxId(string colName) {
			if (colName == PropertyTable.COL_PROP_VALUE 
			 && _AttDef.DisplayTp == DisplayType.Combobox
			 && !string.IsNullOrEmpty(_AttDef.FormatStr)) {
				// The row key is part of the id, so rows sharing a FormatStr still get separate
				// lists; CreateTable de-duplicates on this id.
				return _RowKey + "_" + _AttDef.FormatStr;
				}
			return null;
			}
      
		// -------------------------------------------------------------------
		public string GetImagePath(string colName) {
			Database dataBase = ((RacModule)_OwnerTable.Session.AppMod).DataBase;
			string fileName = GetValue(colName) as string;
			if (fileName != null) {
				return WebApplication.GetLocalPath(Path.Combine("DB", dataBase.ContextRC, dataBase.ContextLang, fileName));
				}
			return null;
			}
		
		// -------------------------------------------------------------------
	    public override void FinalizeDV(DomainValue dv) {
						
        if (dv.Ident == "groupCheckbox") {
					string displayTp = dv.Auxiliaries["displaytype"] as string;
					// The action is attached only when the cell really is a checkbox, i.e. on the
					// group's first row.
					if (displayTp == Convert.ToString(DisplayType.Checkbox))
						dv.Auxiliaries["action"] = ClientAction.CreateActionString(null, _OwnerTable.TabId,
																				null, Convert.ToString(ClientAction.Actions.ModifyPtStrct),
																				RowKey, "value", "groupCheckbox");
					}
					
        else if (dv.Ident == "val") {
					DisplayType dspTp = GetDisplayType(PropertyTable.COL_PROP_VALUE);
					if (dspTp == DisplayType.textArea) {
						dv.Auxiliaries["rowCount"] = 5;
						}
					else if (dspTp == DisplayType.Image) {
						string imagePath = GetImagePath(PropertyTable.COL_PROP_VALUE);
						if (imagePath != null) {
							dv.Auxiliaries["image"] = imagePath;
							// An image spans two columns, covering the unit cell as well.
							dv.Auxiliaries["colspan"] = 2;
							dv.Auxiliaries["align"] = Convert.ToString(AlignType.none);
							}
						}
					else if (dspTp == DisplayType.Checkbox) {
						dv.Auxiliaries["action"] = ClientAction.CreateActionString(null, _OwnerTable.TabId,
																				null, Convert.ToString(ClientAction.Actions.ModifyProperty),
																				RowKey, "value", dv.Ident);
						}
					}
					
				else if (dv.Ident == "chkPrice") {
					dv.Auxiliaries["action"] = ClientAction.CreateActionString(null, _OwnerTable.TabId,
																				null, Convert.ToString(ClientAction.Actions.ModifyProperty),
																				RowKey, "value", dv.Ident);
					}
					
				else if (dv.Ident == "name") {
					if ((_AttDef.Style & DbPropertyRecord.Styles.GroupSelect) != 0) {
						dv.Auxiliaries["selected"] = (GroupSelected && Used) ? "true" : "false";
						dv.Auxiliaries["action"] = ClientAction.CreateActionString(null, _OwnerTable.TabId,
																				null, Convert.ToString(ClientAction.Actions.ModifyPtStrct),
																				RowKey, "value", "name");
						}
					if (Id == "sgmImage") {
						WebDataStructure.AppendCSS(dv.Auxiliaries, "vAlignTop");
						}
					}

			// In group-select tables every cell except the group checkbox is disabled while the
			// group is unselected, so the group can still be re-selected.
			if ((_OwnerTable.Style & DbPropertyRecord.Styles.GroupSelect) != 0
			 && dv.Ident != PropertyTable.COL_GRP_BOX && !GroupSelected) {
				dv.Auxiliaries["disabled"] = "true";
				}

			// Runs last so its disabled and CSS rules are added on top of the per-column ones.
			TransferAuxValues(dv.Auxiliaries, dv.Ident);
			}

		// -------------------------------------------------------------------
    public override void FinalizeUpdateWds(WebDataStructure wds, string colName) {
			if (colName == PropertyTable.COL_PROP_VALUE) {
				DisplayType dspTp = GetDisplayType(colName);
				if (dspTp == DisplayType.Image) {
					string imagePath = GetImagePath(colName);
						if (imagePath != null)
							wds.Auxiliaries["image"] = imagePath;
						else
							wds.Auxiliaries["image"] = WebApplication.GetLocalPath("modules/kernel/images/empty10.png");
					}
				}
			else if (colName == PropertyTable.COL_PROP_NAME
			 && (_AttDef.Style & DbPropertyRecord.Styles.GroupSelect) != 0) {
					wds.Auxiliaries["selected"] = (GroupSelected && Used) ? "true" : "false";
				}
			TransferAuxValues(wds.Auxiliaries, colName);
      }

		// -------------------------------------------------------------------
		private void TransferAuxValues(Hashtable auxiliaries, string colName) {
									
			// An unused row disables its price cell in price-list tables, otherwise its value
			// cell.
			if (!Used) {
				bool withPrice = (_OwnerTable.Style & DbPropertyRecord.Styles.PriceList) != 0;
				if (withPrice) {
					if (colName == PropertyTable.COL_PRICE) {
						auxiliaries["disabled"] = "true";
						}
					}
				else {
					if (colName == PropertyTable.COL_PROP_VALUE) {
						auxiliaries["disabled"] = "true";
						}
					}
				}
			if (colName == PropertyTable.COL_PROP_VALUE || colName == PropertyTable.COL_CHK_PRICE
					|| colName == PropertyTable.COL_PRICE) {
				// Rows in the "sensorsPanel" section disable value, price checkbox and price while
				// their usage count is not a non-zero int.
				if (_SectionKey == "sensorsPanel") {
					object count = GetValue(PropertyTable.COL_COUNT);
					if (count == null || !(count is int) || (int)count == 0) {
						auxiliaries["disabled"] = "true";
						}
					}
				}
			if (colName == PropertyTable.COL_PROP_VALUE) {
				if (_SectionKey == "sensorsPanel") {
					RacProject.AttValues attVals = CurrentValueList;
					if (attVals != null) {
						// The default of 0 means a missing "includeWire2Calc" value also disables
						// the cell.
						int include = attVals.GetValue("includeWire2Calc", 0);
						if (include == 0)
							auxiliaries["disabled"] = "true";
						}
					}
				if (_AttDef.Id == "opLicenseUserPerRoom") {
					RapRoom room = ((RacModule)_OwnerTable.Session.AppMod).CurrentProject.CurrentVariant.CurrentRoom;
					string opType = room.Content.GetValue("opType") as string;
					// This cell stays disabled unless the room's opType is "innovative".
					if (opType != "innovative")
						auxiliaries["disabled"] = "true";
					}
				}

			if (_AttDef.Id == "bldgArea") {
				// mark if building too big
				if (colName == PropertyTable.COL_PROP_VALUE || colName == PropertyTable.COL_HELP) {
					if (IsAreaToLarge()) {
						WebDataStructure.AppendCSS(auxiliaries, "errMsg");
						}
					else {
						// "cssClear" removes the error class once the area is back within the
						// limit.
						auxiliaries["cssClear"] = "errMsg";
						}
					}
				}
			}

		// -------------------------------------------------------------------
		private bool IsAreaToLarge() {
			bool tooLarge = false;
			RacProject.AttValues attVals = CurrentValueList;
			if (attVals != null) {
				// A missing value yields NaN, and any comparison with NaN is false, so a missing
				// area or limit never counts as too large. For example, 1200 against a limit of
				// 1000 returns true.
				double bldgArea = attVals.GetValue("bldgArea", Double.NaN);
				double maxBldgArea = attVals.GetValue("bldgAreaInp", Double.NaN);
				tooLarge = bldgArea > maxBldgArea;
				}
			return tooLarge;
			}
		}
    }
