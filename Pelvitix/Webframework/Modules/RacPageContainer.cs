/*
 * Hosts the project editor as a tab strip of seven sub pages and handles the toolbar they share:
 * Create document, Save, Save as and Cancel, plus extra buttons on the rooms and results pages.
 * The base container gets each request first, and only requests it leaves at None reach the
 * toolbar switch here. Cancel goes through the module's save prompt before returning home, and
 * report creation prints just the first variant.
 */
using Pelvitix.Util;

namespace Pelvitix.Webframework.Modules {
	public class RacPageContainer : PageContainer {
		public static class ControlIdents {
			public const string VsContainerPage = "vsContainerPage";
			public const string PnlScroll     = "pnlScroll";
			public const string TabsMain      = "tabsMain";
			public const string TabPrj        = "tabProject";
			public const string TabRequirements = "tabRequirements";
			public const string TabCost       = "tabCost";
			public const string TabInstallation = "tabInstallation";
			public const string TabRooms      = "tabRooms";
			public const string TabBuilding   = "tabBuilding";
			public const string TabInfo       = "tabInfo";
			public const string BtnCreateDoc  = "btnCreateDoc";
			public const string BtnSave       = "btnSave";
			public const string BtnSaveAs     = "btnSaveAs";
			public const string BtnCancel     = "btnCancel";
		}
		
		private RacModule _AppMod { get { return (RacModule) _Module; } }
		protected override string TabStripId { get { return ControlIdents.TabsMain; } }

		/// <summary>
		/// Each page is registered under its tab key; ResetResultPage and IsVariantPage find pages
		/// by these keys, so TabCost has to stay paired with PageResults.
		/// </summary>
		public RacPageContainer(Session session, Module module) : base(session, module, false) {
			this.AppendSubPage(new PagePrj(session, module),           ControlIdents.TabPrj);
			this.AppendSubPage(new PageRequirements(session, module),  ControlIdents.TabRequirements);
			this.AppendSubPage(new PageBuilding(session, module),      ControlIdents.TabBuilding);
			this.AppendSubPage(new PageRoom(session, module),          ControlIdents.TabRooms);
			this.AppendSubPage(new PageInstallation(session, module),  ControlIdents.TabInstallation);
			this.AppendSubPage(new PageResults(session, module),       ControlIdents.TabCost);
			this.AppendSubPage(new PageInfo(session, module),          ControlIdents.TabInfo);
			}
		
		/// <summary>
		/// Resets the page registered under TabCost; does nothing if no sub page has that key.
		/// </summary>
		public void ResetResultPage() {
			PageContainer.SubPageInfo spi = base._SubPages.Find(r => r.Key == ControlIdents.TabCost);
			if (spi != null)
				spi.Page.Reset();
			}

		/// <summary>
		/// True when the rooms, installation or cost tab is current; false for any other tab and
		/// when no page is current.
		/// </summary>
		public bool IsVariantPage() {
			PageContainer.SubPageInfo spi = CurrentSubPageInfo;
			if(spi != null){
				// If current page is not in this variable, but one switch would change to another 
				// Variant --> change, too
				if (spi.Key == ControlIdents.TabRooms || spi.Key == ControlIdents.TabInstallation || spi.Key == ControlIdents.TabCost)
					return true;
				}	
			return false;
			}
			
		public override ServerEvents GetDataChanges(System.Collections.Queue queryQueue, System.Collections.Generic.List<WebDataStructure> resultList) {
			ServerEvents events = base.GetDataChanges(queryQueue, resultList);
			if (events == ServerEvents.None) {
				switch ((Actions)_requestAction) {
					case Actions.ButtonClick :
						switch(_requestKey) {
							case ControlIdents.BtnCancel :
								// When AskAndSave refuses, the request is marked Handled and the
								// editor stays open instead of going home.
								if (_AppMod.AskAndSave())
									this.Home(resultList);
								else
									events = ServerEvents.Handled;
								break;
							case ControlIdents.BtnSave :
								// Save passes false and Save as passes true to the module's Save.
								_AppMod.Save(false, resultList);
								break;
							case ControlIdents.BtnSaveAs :
								_AppMod.Save(true, resultList);
								break;
							case ControlIdents.BtnCreateDoc :
								CreateReports(resultList);
								break;
							}
						break;
					}
				}
			return events;
			}

		/// <summary>
		/// Navigates to the home page, rebuilds the header and then drops the current project; the
		/// flag is added with |= so flags set earlier are kept.
		/// </summary>
		private void Home(System.Collections.Generic.List<WebDataStructure> resultList) {
			ObdelinPage op = this._Module.CreatePageObject((int)RacDefinition.Pages.Home);	// Startseite
			base._Session.MainMenu.Navigation.Append(base._Module, (int)RacDefinition.Pages.Home, op, 0);
			_AppMod.CreateHeader(resultList, true);
			_AppMod.CurrentProject = null;
			_AppMod.TransferRequest |= RacModule.TransferRequestFlags.MainResult;	// query results not handled previously
			}
		protected override void GetContainerPageData(System.Collections.Generic.List<WebDataStructure> resultList) {
			//sidebar
			_AppMod.CreateMenuBar(resultList, false);// create side menu
			SetButtonsEnabled(resultList);
	
			//tabStrip
			WebDataStructure wt = base.CreateTabControl(resultList); 
			// The tab strip and the scroll panel are both placed in VsContainerPage.
			wt.ParentId = ControlIdents.VsContainerPage;
			wt = WebDataStructure.AddStructPanel(resultList, ControlIdents.PnlScroll, ControlIdents.VsContainerPage);
			SubPageInfo spi = CurrentSubPageInfo;
			string pageKey = (spi == null) ? null : spi.Key;
			// Requirements, rooms and cost tabs get a panel without scrolling; every other tab,
			// and the case with no current page, gets the 'scrollable' style.
			switch (pageKey) {
				case ControlIdents.TabRequirements :
				case ControlIdents.TabRooms :
				case ControlIdents.TabCost :
					break;
				default :
					wt.AppendCSS("scrollable");
					break;
				}
			}

		/// <summary>
		/// Page-specific buttons come first, then the four shared ones. The rooms page reads the
		/// current project's variant, so it needs a current project; Delete room is enabled only
		/// with at least two rooms, so the last room cannot be removed. The results page adds a
		/// debug button only when it returns a caption.
		/// </summary>
		private WebDataStructure SetButtonsEnabled(System.Collections.Generic.List<WebDataStructure> resultList) {
			WebDataStructure result = WebDataStructure.AddViewPanel(resultList, ControlIdents.VsContainerPage, null);
			ObdelinPage op = CurrentSubPage;
			if (op is PageRoom) {
				RapVariant var = _AppMod.CurrentProject.CurrentVariant;
				result.AddButton("btnAddRoom", _AppMod.Translation.Text("btnAddRoom"), AlignType.Right, true);
				result.AddButton("btnDelRoom", _AppMod.Translation.Text("btnDelRoom"), AlignType.Right, (var.Rooms.Count >= 2));
				}
			else
				if (op is PageResults) {
				string dbgBtnText = ((PageResults)op).GetDbgBtnText();
				if (dbgBtnText != null)
					result.AddButton("btnDbgCols", dbgBtnText, AlignType.Right, true);
				}
			bool isCreateDocEnabled = true;
			result.AddButton(ControlIdents.BtnCreateDoc, _AppMod.Translation.Text("btnCreateDoc"), AlignType.Right, isCreateDocEnabled);
			result.AddButton(ControlIdents.BtnSave,      _Session.KernelTranslation.Text("btnSave"),    AlignType.Right, true);
			result.AddButton(ControlIdents.BtnSaveAs,    _Session.KernelTranslation.Text("btnSaveAs"),  AlignType.Right, true);
			result.AddButton(ControlIdents.BtnCancel,    _Session.KernelTranslation.Text("btnCancel"),  AlignType.Right, true);
			return result;
			}

		/// <summary>
		/// Clears the print flag on every variant and sets it on the first, so the project needs at
		/// least one variant. The report is built as .docx with the range name cast from -1 and
		/// handed to a BusyDialog that offers it for download.
		/// </summary>
		private void CreateReports(System.Collections.Generic.List<WebDataStructure> resultList) {
			// printInBackground= beim Design nur auf false setzen
			bool printInBackground = false;
			string reportType = ".docx";
			RacReport.RangeNames ranN = (RacReport.RangeNames)(-1);
			foreach (RapVariant v in _AppMod.CurrentProject.Variants)
				v.Print = false;
			_AppMod.CurrentProject.Variants[0].Print = true;	// only one variant could be printed
			
			BusyDialog bo = new BusyDialog(_Session, _AppMod);
			RacReport rrap = new RacReport(_Session, _AppMod, reportType, ranN, printInBackground);
			bo.ShowDownload(rrap, BusyDialog.Flags.ApartViewer | BusyDialog.Flags.ReportEngine | BusyDialog.Flags.DownloadLink, resultList);
			}
		}
	}
