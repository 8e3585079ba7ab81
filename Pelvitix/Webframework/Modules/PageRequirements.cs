/*
 * Shows the requirements as a selection table. The constructor collects the distinct format
 * strings of the Requirements records as categories and builds the table with the first one, then
 * adds one row per record. GetInitialData draws this table into the scroll panel when the base
 * class did not handle the request. GetDataChanges passes data-export requests to the table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Pelvitix.GARRITRO.Rac.DB;

namespace Pelvitix.Webframework.Modules {
	class PageRequirements : ObdelinPage, ISubPage {
		public class	ControlIdents {
			public	const	string		TabRequirements		= "tabRequ";
		}
		
		/// <summary>
		/// Created only when GetRecords returns a list, and null otherwise.
		/// </summary>
		protected		SelectionTable		_SelectionTable;

		protected string BaseTable {
			get { return "Requirements"; }
		}
		
		public string	TabCaption {
			get { return _Module.Translation.Text ("tabcap_Requirements"); }
		}

		protected RacModule _AppMod {
			get { return (RacModule) _Module; }
		}
		
		public PageRequirements (Session session, Module module) : base (session, module) {
			//	1. Liste der verschiedenen, definierten Anforderungskategorien erstellen.
			List<String>		categories			=	new List<string> ();

			var					propRecords			=	_AppMod.DataBase.GetRecords<DbPropertyRecord> (BaseTable);

			if (propRecords != null) {
				foreach (DbPropertyRecord propRec in propRecords) {
					// Keeps first-seen order and skips null and repeated format strings. For
					// example, formats A, B, A give [A, B].
					if (propRec.FormatStr != null && !categories.Contains (propRec.FormatStr)) {
						categories.Add (propRec.FormatStr);
					}
				}

				//	2. Tabelle erstellen.
				// The first category is the initial one; an empty category list makes this index
				// throw.
				_SelectionTable	=	new SelectionTable (this, ControlIdents.TabRequirements, categories [0]);
			}

			//	3. Tabelle füllen...
			if (propRecords != null) {
				foreach (DbPropertyRecord propRec in propRecords) {
					TabRowItemBase	rowItem				=	null;
					
					// Two-value lists and radio buttons pass true as the third argument, and every
					// other display type passes false. Both branches fill the name cell the same
					// way.
					if (propRec.DisplayTp == DisplayType.TwoValList || propRec.DisplayTp == DisplayType.Radiobutton) {
						rowItem		=	new STTabRowItem (_SelectionTable, propRec, true);
						rowItem.SetValue ("name", null, propRec.Name);
					} else {
						rowItem		=	new STTabRowItem (_SelectionTable, propRec, false);
						rowItem.SetValue ("name", null, propRec.Name);
					}
						
					_SelectionTable.AddRowItem (rowItem);
				}
			}
		}
		
		public override bool GetInitialData (Hashtable query, List<WebDataStructure> resultList) {
			var		done		=	base.GetInitialData (query, resultList);
			
			// Only when the base class reports false is the selection table drawn here.
			if (done.Equals (false)) {
				GetPageData (resultList);
				
				done					=	true;
			}
			
			return	done;
		}
		
		public void GetPageData (List<WebDataStructure> resultList, string pageKey = null, bool webVersion = true) {
			_SelectionTable.CreateTable (resultList, "pnlScroll");
		}
		
		public override ServerEvents GetDataChanges (Queue queryQueue, List<WebDataStructure> resultList) {
			ServerEvents					result						=	base.GetDataChanges (queryQueue, resultList);
			
			if (result == ServerEvents.None) {
				// Only a data export is handled. Other actions keep the base result None.
				switch ((Actions) _requestAction) {
				case Actions.DataExport:
					_SelectionTable.SetValue (resultList, _requestKey, _requestCol,
						_requestValue, _Session.Format);
					result	=	ServerEvents.DataChange;
					break;
				}
			}
			
			return	result;
		}
	}
}
