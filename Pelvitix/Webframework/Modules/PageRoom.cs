/*
 * Drives the rooms page. The page shows one tab per room of the current variant, and the variant's
 * CurrentRoomIndex is the only record of which room is shown. The constructor registers
 * auto-refresh dependencies among rows of the room, sgm and equipment sections. GetDataChanges
 * handles the add and delete buttons, tab clicks and value exports. After the room list changes,
 * it flags the main result for transfer and reloads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Pelvitix.GARRITRO.Rac.DB;

namespace Pelvitix.Webframework.Modules {
	class PageRoom : PropertyPage {
		public class	ControlIdents {
			public	const		string		TabsRooms			= "tabsRooms";
			public	const		string		TabRoomPrefix		= "tabRoom_";
			public	const		string		PnlScroll2			= "pnlScroll2";
			public	const		string		BtnAddRoom			= "btnAddRoom";
			public	const		string		BtnDelRoom			= "btnDelRoom";
		}

		public override string	TabCaption					{	get { return _Module.Translation.Text("tabcap_Rooms"); }	}
		protected override string	BaseTable					{	get { return "Room"; }	}
		/// <summary>
		/// Derived from the current room index, so index 2 gives "tabRoom_2". The page keeps no
		/// selection of its own.
		/// </summary>
		protected override string	SelectedPageKey				{	get { return ControlIdents.TabRoomPrefix +  _AppMod.CurrentProject.CurrentVariant.CurrentRoomIndex.ToString (); }	}
		protected override string	ContentAreaControlId		{	get { return ControlIdents.PnlScroll2; }	}

		public PageRoom (Session session, Module module) : base (session, module) {
			{
				Section				defTypeSection				=	_Sections.Find (r => r.Key == "roomPanel");

				if (defTypeSection != null ) {
					PropertyTable	propTable					=	defTypeSection.ContentTable;
					// roomPanel must contain the opType, opLicenseUserPerRoom and opTypeCount
					// rows, because none of the looked-up rows is null-checked.
					PtTabRowItem	defTypeStarter				=	propTable.RowItems.Find (r => ((PtTabRowItem) r).Id == "opType") as PtTabRowItem;
					PtTabRowItem	rowItem						=	propTable.RowItems.Find (r => ((PtTabRowItem) r).Id == "opLicenseUserPerRoom") as PtTabRowItem;
					
					// This and the next registration form a chain: opTypeCount to opType, and
					// opType to opLicenseUserPerRoom.
					propTable.AutoRefresh.Dependencies.Add (defTypeStarter.GetRangeName ("val"), rowItem.GetRangeName ("val"));

					defTypeStarter				=	propTable.RowItems.Find (r => ((PtTabRowItem) r).Id == "opTypeCount") as PtTabRowItem;
					rowItem						=	propTable.RowItems.Find (r => ((PtTabRowItem) r).Id == "opType") as PtTabRowItem;
					propTable.AutoRefresh.Dependencies.Add (defTypeStarter.GetRangeName ("val"), rowItem.GetRangeName ("val"));
				}
			}
			{
				Section				sgmSection				=	_Sections.Find (r => r.Key == "sgmPanel");
				Section				equipSection				=	_Sections.Find (r => r.Key == "equipPanel");
				
				if (sgmSection != null && equipSection != null) {
					PtTabRowItem	rowItem;
					string []		tabIds					=	new string [] {
																	"lighting1Type",
																	"lighting2Type",
																	"shading1Type",
																	"shading2Type"
																};
					// Each of the four equipment type rows is registered against sgmPerDistr.
					// Pairs with a missing row are skipped.
					PtTabRowItem	sgmPerDistrTypes		=	sgmSection.ContentTable.RowItems.Find (r => ((PtTabRowItem) r).Id == "sgmPerDistr") as PtTabRowItem;
					PropertyTable	equipTable				=	equipSection.ContentTable;

					foreach (var targetId in tabIds) {
						rowItem					=	equipTable.RowItems.Find (r => ((PtTabRowItem) r).Id == targetId) as PtTabRowItem;

						if (sgmPerDistrTypes != null && rowItem != null) {
							//	Im Equipment-Tab müssen nur die Typen abhängig sein, nicht die Anzahlen.
							equipTable.AutoRefresh.Dependencies.Add (sgmPerDistrTypes.GetRangeName ("val"), rowItem.GetRangeName ("val"));
						}
					}
					
					// The variable is reused for count rows. These three pairs are not checked, so
					// the equipment section must contain them.
					sgmPerDistrTypes		=	equipTable.RowItems.Find (r => ((PtTabRowItem) r).Id == "lighting2TypeCount") as PtTabRowItem;
					rowItem					=	equipTable.RowItems.Find (r => ((PtTabRowItem) r).Id == "lighting2Type") as PtTabRowItem;
					equipTable.AutoRefresh.Dependencies.Add (sgmPerDistrTypes.GetRangeName ("val"), rowItem.GetRangeName ("val"));

					sgmPerDistrTypes		=	equipTable.RowItems.Find (r => ((PtTabRowItem) r).Id == "shading2TypeCount") as PtTabRowItem;
					rowItem					=	equipTable.RowItems.Find (r => ((PtTabRowItem) r).Id == "shading2Type") as PtTabRowItem;
					equipTable.AutoRefresh.Dependencies.Add (sgmPerDistrTypes.GetRangeName ("val"), rowItem.GetRangeName ("val"));

					sgmPerDistrTypes		=	equipTable.RowItems.Find (r => ((PtTabRowItem) r).Id == "hc2TypeCount") as PtTabRowItem;
					rowItem					=	equipTable.RowItems.Find (r => ((PtTabRowItem) r).Id == "hc2Type") as PtTabRowItem;
					equipTable.AutoRefresh.Dependencies.Add (sgmPerDistrTypes.GetRangeName ("val"), rowItem.GetRangeName ("val"));
				}
			}
		}

		protected override void	CreateTabControl (List<WebDataStructure> resultList) {
			WebDataStructure	da						=	null;

			da					=	WebDataStructure.AddActionLinkList (resultList, ControlIdents.TabsRooms, null);
			da.AppendCSS ("tabControl");
			da.ParentId			=	"pnlScroll";
			da.Auxiliaries["level"]	=	2;
			
			da.Domain			=	new List<DomainValue> ();

			RapVariant			variant					=	_AppMod.CurrentProject.CurrentVariant;
			
			int					rtNr					=	0;
			
			foreach (RapRoom rt in variant.Rooms) {
				DomainValue			domVal;
				
				domVal		=	new DomainValue ();
				da.Domain.Add (domVal);
				// The ident uses the room's position in Rooms. The action value is just that
				// number, which GetDataChanges parses back into CurrentRoomIndex.
				domVal.Ident	=	ControlIdents.TabRoomPrefix + rtNr.ToString ();
				domVal.Value	=	rt.Name;
				domVal.Selected	=	rtNr == variant.CurrentRoomIndex;
				domVal.Auxiliaries["action"]	=	ClientAction.CreateActionString (Convert.ToString (Actions.ActionLinkClick),
					ControlIdents.TabsRooms, rtNr.ToString ());
				
				rtNr++;
			}

			da					=	WebDataStructure.AddStructPanel (resultList, ControlIdents.PnlScroll2, "pnlScroll");
			da.AppendCSS ("scrollable");
		}

		public override ServerEvents GetDataChanges (Queue queryQueue, List<WebDataStructure> resultList) {
			ServerEvents					result						=	base.GetDataChanges (queryQueue, resultList);
			
			// Acts only when the base class did not handle the request.
			if (result == ServerEvents.None) {
				RapVariant		variant			=	_AppMod.CurrentProject.CurrentVariant;
				
				switch ((Actions) _requestAction) {
				case Actions.ButtonClick:
					switch (_requestKey) {
					case ControlIdents.BtnAddRoom:
						if (AddRoom ()) {
							// The OR keeps any transfer flags that are already set.
							_AppMod.TransferRequest	|=	RacModule.TransferRequestFlags.MainResult;
							
							Reload (resultList);
							
							result				=	ServerEvents.PageReload;
						}

						break;
					case ControlIdents.BtnDelRoom:
						if (DeleteRoom (resultList)) {
							_AppMod.TransferRequest	|=	RacModule.TransferRequestFlags.MainResult;
							
							Reload (resultList);
							
							result				=	ServerEvents.PageReload;
						}
						
						break;
					}
					break;
				case Actions.ActionLinkClick:
					// TryParse writes straight into CurrentRoomIndex. When parsing fails, the
					// index becomes 0 and no reload follows.
					if (_requestKey == ControlIdents.TabsRooms && int.TryParse (_requestValue, out variant.CurrentRoomIndex)) {
						Reload (resultList);

						result	=	ServerEvents.PageReload;
					}
					break;
				case Actions.DataExport:
					// The section is found by matching the request's page string against
					// "tabContent" plus the section key.
					Section		section		=	_Sections.Find (r => _requestPageStr == "tabContent" + r.Key);
					
					if (section != null) {
						PtTabRowItem	rItem				=	section.ContentTable.GetRowItem (_requestKey) as PtTabRowItem;

						if (rItem.Id == "roomName") {
							//	Raumname geändert, Tab-Controle mit neuem Tabnamen anzeigen.
							CreateTabControl (resultList);
						}
						
						// Any exported room value resets the result page.
						_AppMod.ResetResultPage ();
					}
					
					break;
				}
			}
			
			return	result;
		}
		
		/// <summary>
		/// Offers a combobox with "new" and every existing room as a template. On confirmation, it
		/// adds a room, names it and resets the results. Returns whether the dialog was confirmed.
		/// </summary>
		private bool		AddRoom () {
			Translation						trnsl					=	_Module.Translation;
			
			RapVariant						currVariant				=	_AppMod.CurrentProject.CurrentVariant;

			Database						database				=	_AppMod.DataBase;

			//	Vorgabedialog erstellen
			InputDialog.DlgData [] 			inputCtrl				=	new InputDialog.DlgData [1];
			
			inputCtrl [0]					=	new InputDialog.DlgData (string.Empty, "ID_NEW", DisplayType.Combobox);
			inputCtrl [0].DomainValues		=	new List<DomainValue> ();
			
			DomainValue						domVal				=	new DomainValue ("ID_NEW", trnsl.Text ("roomNewName"));
			inputCtrl [0].DomainValues.Add (domVal);

			int						rtVarNr;
			for (rtVarNr = 0; rtVarNr < currVariant.Rooms.Count; rtVarNr++) {
				domVal						=	new DomainValue (rtVarNr.ToString (), currVariant.Rooms [rtVarNr].Name);
				inputCtrl [0].DomainValues.Add (domVal);
			}
			
			//	...und Anzeigen.
			InputDialog				propDlg				=	new InputDialog (_Session, 350);
			
			bool					done				=	propDlg.Show (trnsl.Text ("roomAddTitle"),
				trnsl.Text ("roomAskCopy"), inputCtrl);

			if (done) {
				int				refIdx		=	-1;

				// The combobox text holds the chosen key, either "ID_NEW" or a room index. A text
				// that does not parse also leaves the reference at -1.
				if (inputCtrl [0].Text != "ID_NEW") {
					if (int.TryParse (inputCtrl [0].Text, out int newRefIdx)) {
						refIdx	=	newRefIdx;
					}
				}

				RapRoom			newRoom		=	currVariant.AddRoom (_AppMod.CurrentProject, refIdx);

				if (newRoom != null) {
					//	Namen kreieren und setzen.
					newRoom.Content.SetValue (database.GetAttDef ("roomName"), _AppMod.CreateNewRoomName (newRoom));
				}
				
				_AppMod.ResetResultPage ();
			}

			return	done;
		}
		
		private bool		DeleteRoom (List<WebDataStructure> resultList) {
			bool			done						=	false;
			
			RapVariant		currVariant					=	_AppMod.CurrentProject.CurrentVariant;
			int				rtNr						=	currVariant.CurrentRoomIndex;

			// The current room index must point to an existing room.
			string 			msg							=	_Module.Translation.Text ("roomAskDel", currVariant.Rooms [rtNr].Name);
			MsgButtons		msgRes						=	_Session.MsgBox (msg, MsgButtons.YesNo);

			if (msgRes == MsgButtons.Yes) {
				currVariant.DeleteRoom (_AppMod.CurrentProject, rtNr);
				
				done		=	true;
				// The selection moves to the previous room, or stays at 0 when the first room is
				// deleted. For example, deleting index 3 selects 2.
				if (rtNr > 0) {
					rtNr--;
				}
				currVariant.CurrentRoomIndex	=	rtNr;
				
				_AppMod.ResetResultPage ();
			}
			
			return	done;
		}
	}
}
