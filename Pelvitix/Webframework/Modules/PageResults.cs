/*
 * Renders the results page as three sub-tabs selected by SelectedPageKey: a building property
 * table, a cost overview made from the ResultsCostsOverview sections, and a component list. Each
 * view runs the calculation controller before it draws. GetDataChanges switches tabs, stores panel
 * states, toggles the debug columns and reloads. IsRowValid decides which cost rows appear by
 * comparing project or room attributes against fixed values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Pelvitix.GARRITRO.Rac.DB;
namespace Pelvitix.Webframework.Modules {
	class PageResults : PropertyPage {
		/// <summary>
		/// The three Tcp idents serve as page keys, as tab idents and as translation keys in
		/// CreateTabControl.
		/// </summary>
		public	class	ControlIdents {
			public	const		string		TabsL2					= "tabsL2";

			public	const		string		TcpBuilding				= "tcpBuilding";

			public	const		string		TcpCost					= "tcpCost";

			public	const		string		TcpComp					= "tcpComp";

			public	const		string		PnlScroll2				= "pnlScroll2";

			public	const		string		TabBuilding				= "tabBuilding";

			public	const		string		TabCost					= "tabCost";
			
			public	const		string		BtnDbgCols				= "btnDbgCols";

		}

		
		public override string		TabCaption					{	get { return _Module.Translation.Text ("tabcap_Results"); }	}

		protected override string	BaseTable					{	get { return "ResultsCostsOverview"; }	}

		/// <summary>
		/// Content goes into the inner scrollable panel that CreateTabControl adds inside
		/// pnlScroll.
		/// </summary>
		protected override string	ContentAreaControlId		{	get { return ControlIdents.PnlScroll2; }	}
		
		protected		PropertyTable		_BuildingTable;
		/// <summary>
		/// Toggled by the debug button. When set, it adds the group and source columns to the
		/// component table.
		/// </summary>
		private			bool				_ShowDebugCols;


		public PageResults (Session session, Module module) : base (session, module) {
			_BuildingTable	=	CreateTable (ControlIdents.TabBuilding, "ResultsBuilding");

			// The building tab is selected first.
			SelectedPageKey	=	ControlIdents.TcpBuilding;
		}


		public	string		GetDbgBtnText () {
			// Returns null outside the component tab. On that tab, the text names what the next
			// click does: "off" while the columns are shown.
			return	(SelectedPageKey != ControlIdents.TcpComp) ? null : _Module.Translation.Text (_ShowDebugCols ? "btnDbgColsOff" : "btnDbgColsOn");
		}

		/// <summary>
		/// Builds a property table with one row per record of the named database table. A null
		/// record list gives an empty table.
		/// </summary>
		private			PropertyTable			CreateTable (string ident, string tableName) {
			var						result				=	new PropertyTable (this, ident, null);

			List<DbPropertyRecord>	propRecords			=	_AppMod.DataBase.GetRecords<DbPropertyRecord> (tableName);

			if (propRecords != null) {
				foreach (DbPropertyRecord propRec in propRecords) {
					PtTabRowItem	ptRowDescr		=	new PtTabRowItem (result, propRec);

					result.AddRowItem (ptRowDescr);
				}
			}

			return	result;
		}

		public override void Reset () {
			FillSections ();
		}


		public override void GetPageData (List<WebDataStructure> resultList, string pageKey, bool webVersion = true) {
			switch (pageKey) {
			case ControlIdents.TcpBuilding:
				GetPageDataBuildung (resultList);
				break;
			case ControlIdents.TcpCost:
				// The cost sections are rebuilt from current data every time this tab is drawn.
				FillSections ();
				GetPageDataCostsOverview (resultList);
				break;
			case ControlIdents.TcpComp:
				ShowDebugTable (resultList);
				break;
			}
		}


		public override ServerEvents GetDataChanges (Queue queryQueue, List<WebDataStructure> resultList) {
			ServerEvents					result						=	base.GetDataChanges (queryQueue, resultList);

			// This switch runs whatever the base returned. Each case may overwrite its result.
			switch ((Actions) _requestAction) {
			case Actions.ActionLinkClick:
				if (_requestKey == ControlIdents.TabsL2)  {
					// The link's value is the tab ident that CreateTabControl put in the action
					// string.
					SelectedPageKey	=	_requestValue;
					Reload (resultList);

					result	=	ServerEvents.PageReload;
				}

				break;
			case Actions.CheckBoxClick:
				if (SelectedPageKey == ControlIdents.TcpCost) {
					// Panel states are stored only on the cost tab. A reload is requested only
					// when StorePanelState returns true.
					if (StorePanelState (_requestKey, _requestValue == "1")) {
						result	=	ServerEvents.PageReload;
					}
				}

				break;
			case Actions.ButtonClick:
				if (_requestKey == ControlIdents.BtnDbgCols) {
					result				=	ServerEvents.PageReload;

					// Reload draws with the flipped flag, so both the extra columns and the button
					// label change together.
					_ShowDebugCols	=	!_ShowDebugCols;

					Reload (resultList);
				}
					
				break;
			case Actions.DataExport:
				if (SelectedPageKey == ControlIdents.TcpCost) {
					// Earlier output is discarded so that the cost tab is rebuilt whole after a
					// value export.
					resultList.Clear ();

					Reload (resultList);
				}

				break;
			}

			return	result;
		}

		private void GetPageDataBuildung (List<WebDataStructure> resultList) {
			// The building table is recalculated before the controller runs and before it is
			// drawn.
			_BuildingTable.ReCalc ();
			_AppMod.CalcCtrl.Run ();

			_BuildingTable.CreateTable (resultList, ContentAreaControlId, true);
		}

		private void GetPageDataCostsOverview (List<WebDataStructure> resultList) {
			_AppMod.CalcCtrl.Run ();

			string						pnlCtrlId					=	ContentAreaControlId;
			
			RapVariant					variant						=	_AppMod.CurrentProject.CurrentVariant;
			
			// Saved because the loop moves the current room index for room-type panels. It is
			// restored after the loop.
			int							rtIdx						=	variant.CurrentRoomIndex;
			
			bool						doOpen						=	true;
			
			foreach (Section section in _Sections) {
				string[]			parts				=	section.Key.Split ('_');
				
				// A key like "costOvRoomTypePanel_2" splits into ["costOvRoomTypePanel", "2"] and
				// selects room 2 before that panel's table is created. Other keys leave the index
				// where the previous section put it.
				if (parts [0] == "costOvRoomTypePanel" && (parts.Length > 1 && int.TryParse (parts [1], out int partIdx))) {
					variant.CurrentRoomIndex	=	partIdx;
				}
				
				SubPageContent		subPage				=	GetSubPageData (SelectedPageKey);
				
				WebDataStructure	tgPanel				=	WebDataStructure.AddTogglePanel (resultList, section.Key, section.Title, ContentAreaControlId, "pnlgrp_" + section.Key);
				
				tgPanel.EnablePanelOpenAction (true);

				// doOpen is true only for the first section and is passed as the default panel
				// state.
				tgPanel.Selected	=	subPage.GetPanelState (section.Key, doOpen);
				// The table is placed inside the toggle panel just added, whose id is the section
				// key.
				pnlCtrlId			=	section.Key;
				doOpen				=	false;
				
				section.ContentTable.CreateTable (resultList, pnlCtrlId, true);
			}
			
			variant.CurrentRoomIndex	=	rtIdx;
		}

		/// <summary>
		/// Wiring and license cost rows are shown when any listed attribute has its expected value.
		/// All other rows defer to the base rule.
		/// </summary>
		protected override bool	IsRowValid (DbPropertyRecord rowDef, RapRoom room) {
			bool result = false;
			
			List<KeyValuePair<string, object>>		condMatch		=	new List<KeyValuePair<string, object>> ();
			bool									inProj			=	false;

			switch (rowDef.Id) {
			case "cobWiring":
			case "cortWiring":
				// Either condition is enough, because the checks below stop at the first match.
				// For example, includeWire2Calc 0 and includeNet2Calc 1 makes cobWiring valid.
				condMatch.Add (new KeyValuePair<string, object> ("includeWire2Calc", 1));
				condMatch.Add (new KeyValuePair<string, object> ("includeNet2Calc", 1));
				// Project-level rows test the current variant's own content. The other rows test
				// its rooms.
				inProj	=	true;
				break;
			case "cobLicense":
				condMatch.Add (new KeyValuePair<string, object> ("opType", "innovative"));
				condMatch.Add (new KeyValuePair<string, object> ("sunPositionTracking", 1));
				condMatch.Add (new KeyValuePair<string, object> ("automatedSlatGuiding", 1));
				break;
			case "cobWiringDevices":
			case "cortWiringDevices":
				condMatch.Add (new KeyValuePair<string, object> ("includeWire2Calc", 1));
				inProj	=	true;
				break;
			case "cobWiringNetwork":
			case "cortWiringNetwork":
				condMatch.Add (new KeyValuePair<string, object> ("includeNet2Calc", 1));
				inProj	=	true;
				break;
			case "cobLicenseOp":
				condMatch.Add (new KeyValuePair<string, object> ("opType", "innovative"));
				break;
			case "cobLicenseSunPosTrck":
				condMatch.Add (new KeyValuePair<string, object> ("sunPositionTracking", 1));
				break;
			case "cobLicenseAutSlatGuid":
				condMatch.Add (new KeyValuePair<string, object> ("automatedSlatGuiding", 1));
				break;
			default:
				result	=	base.IsRowValid (rowDef, room);
				break;
			}
			
			string				attId					=	null;
			object				cmpVal					=	null;

			if (condMatch.Count > 0) {
				if (inProj) {
					var		project						=	_AppMod.CurrentProject;
					
					var		currVariant						=	project.CurrentVariant;
					
					foreach (KeyValuePair<string, object> kvp in condMatch) {
						attId	=	kvp.Key;
						cmpVal	=	kvp.Value;
						
						object	actualVal					=	currVariant.Content.GetValue (attId);

						// Object.Equals also compares the boxed types, so a stored long 1 or
						// string "1" does not match int 1.
						if (Object.Equals (actualVal, cmpVal)) {
							result	=	true;
							break;
						}
					}
				} else {
					// The break only leaves the room loop. Later conditions are still tested, but
					// result stays true.
					foreach (KeyValuePair<string, object> kvp in condMatch) {
						attId	=	kvp.Key;
						cmpVal	=	kvp.Value;

						foreach (RapRoom	tRm in _AppMod.CurrentProject.CurrentVariant.Rooms) {
							// A null room tests every room of the variant. Otherwise only the
							// given room is tested.
							if (room == null || tRm == room) {
								object	actualVal					=	tRm.Content.GetValue (attId);
									
								if (Object.Equals (actualVal, cmpVal)) {
									result	=	true;
									break;
								}
							}
						}
					}
				}
			}

			return	result;
		}
		
		/// <summary>
		/// Builds a second-level tab strip with three entries, each firing ActionLinkClick with its
		/// own ident. It then adds the scrollable panel that receives the content.
		/// </summary>
		protected override void CreateTabControl (List<WebDataStructure> resultList) {
			Translation			trnsl					=	_Module.Translation;

			WebDataStructure	da						=	null;

			da					=	WebDataStructure.AddActionLinkList (resultList, ControlIdents.TabsL2, null);
			da.AppendCSS ("tabControl");
			da.ParentId			=	"pnlScroll";
			da.Auxiliaries["level"]	=	2;
			
			da.Domain			=	new List<DomainValue> ();

			DomainValue			domVal;

			domVal	=	new DomainValue ();
			da.Domain.Add (domVal);
			domVal.Ident		=	ControlIdents.TcpBuilding;
			domVal.Value		=	trnsl.Text (ControlIdents.TcpBuilding);
			// Marks the entry that matches the current page key.
			domVal.Selected		=	domVal.Ident == SelectedPageKey;
			domVal.Auxiliaries["action"]	=	ClientAction.CreateActionString (Convert.ToString (Actions.ActionLinkClick), ControlIdents.TabsL2, domVal.Ident);

			domVal	=	new DomainValue ();
			da.Domain.Add (domVal);
			domVal.Ident		=	ControlIdents.TcpCost;
			domVal.Value		=	trnsl.Text (ControlIdents.TcpCost);
			domVal.Selected		=	domVal.Ident == SelectedPageKey;
			domVal.Auxiliaries["action"]	=	ClientAction.CreateActionString (Convert.ToString (Actions.ActionLinkClick), ControlIdents.TabsL2, domVal.Ident);

			domVal	=	new DomainValue ();
			da.Domain.Add (domVal);
			domVal.Ident		=	ControlIdents.TcpComp;
			domVal.Value		=	trnsl.Text (ControlIdents.TcpComp);
			domVal.Selected		=	domVal.Ident == SelectedPageKey;
			domVal.Auxiliaries["action"]	=	ClientAction.CreateActionString (Convert.ToString (Actions.ActionLinkClick), ControlIdents.TabsL2, domVal.Ident);
			
			da					=	WebDataStructure.AddStructPanel (resultList, ControlIdents.PnlScroll2, "pnlScroll");
			da.AppendCSS ("scrollable");
		}
		
		private void ShowDebugTable (List<WebDataStructure> resultList) {
			Translation				trnsl					=	_Module.Translation;
			
			_AppMod.CalcCtrl.Run ();

			// Row cells are filled by position 0 to 4 in ShowDbgTabForRt, so the column order must
			// match. The two debug columns are added only when the flag is set.
			TableDescription	desc		=	new TableDescription (this, "dbgTabComponents");
												
			desc.AddColDef ("room", trnsl.Text ("resCo_ColRoomType"), 150);
			desc.AddColDef ("count", trnsl.Text ("resCo_ColCount"), 50, AlignType.Right);
			desc.AddColDef ("name", trnsl.Text ("resCo_ColName"), 200, DisplayType.Multiline, AlignType.Left, 5);
			
			if (_ShowDebugCols) {
				desc.AddColDef ("hwGrp", trnsl.Text ("resCo_ColGrp"), 80);
				desc.AddColDef ("source", trnsl.Text ("resCo_ColSources"), 200, DisplayType.Multiline, AlignType.Left, 50);
			}
			
			desc.FinalizeColPrio ();
			
			desc.CreateTableHeader (_Session, resultList, ContentAreaControlId, TableDescription.CthFlags.Minimal);

													int			rowIdx			=	0;
			// Building-level components come first, then each room's. rowIdx carries across the
			// groups, so row numbers run on without a break.
			rowIdx	=	ShowDbgTabForRt (resultList, desc, trnsl.Text ("resCo_HdrBuilding"), _AppMod.CurrentProject.CurrentVariant.Components, rowIdx);

			foreach (RapRoom 	room in _AppMod.CurrentProject.CurrentVariant.Rooms) {
				rowIdx	=	ShowDbgTabForRt (resultList, desc, room.Name, room.Components, rowIdx);
			}
		}

		/// <summary>
		/// Writes one row per component and returns the next free row index. The group name appears
		/// only on the group's first row. For example, rowIdx 3 with two components fills rows 3
		/// and 4 and returns 5, and an empty list returns 3.
		/// </summary>
		private int ShowDbgTabForRt (List<WebDataStructure> resultList, TableDescription tab,
			string groupName, List<RapHardware> components, int rowIdx) {
			
			var						database				=	_AppMod.DataBase;
			
			bool					showGroupName			=	true;

			foreach (RapHardware hw in components) {
				WebDataStructure	dataList			=	tab.CreateTableRow (resultList, rowIdx++, false);
				DbHardware			hwDef				=	database.GetRecord<DbHardware> ("Hardware", hw.HwId);

				dataList.Domain [0].Value	=	showGroupName ? groupName : string.Empty;
				dataList.Domain [1].Value	=	hw.Count.ToString ();
				// Falls back to the raw hardware id when no Hardware record is found.
				dataList.Domain [2].Value	=	(hwDef == null) ? hw.HwId : hwDef.Name;
				if (_ShowDebugCols) {
					dataList.Domain [3].Value	=	(hwDef == null) ? string.Empty : hwDef.GroupId;
					dataList.Domain [4].Value	=	hw.Source;
				}
				
				showGroupName	=	false;
			}

			return	rowIdx;
		}
	}
}
