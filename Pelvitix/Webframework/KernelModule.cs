namespace Pelvitix.Webframework {
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using Pelvitix.Webframework;
	using static Pelvitix.Util.Tracing;
	
	/// <summary>
	/// Module that carries out session-wide requests. Its actions are starting the session, picking
	/// a menu item, moving through the breadcrumbs, going back, quitting, answering keep-alive
	/// checks and showing messages.
	/// </summary>
	public class KernelModule: Module {
		/// <summary>
		/// When set at session start, this query is queued in place of the main menu's own
		/// initialisation.
		/// </summary>
		public Hashtable DeepLinkQuery;
		/// <summary>
		/// Read by GetStartQueryParam; while it is null, every lookup returns null.
		/// </summary>
		public Hashtable StartQuery;

		/// <summary>
		/// Declared with new, so it hides any nested class of the same name in Module.
		/// </summary>
		public new class ControlIdents {
			public const string BtnOk = "btnOk";
			public const string BtnClose = "btnClose";
			public const string BtnDelete = "btnDelete";
			public const string BtnBack = "btnBack";
			public const string BtnCancel = "btnCancel";
			public const string BtnYes = "btnYes";
			public const string BtnNo = "btnNo";
			public const string BtnSave = "btnSave";
			public const string BtnSaveAs = "btnSaveAs";
		}
		public KernelModule(ModuleDefinition mDef, Session session): base(mDef, session) {
		}

		/// <summary>
		/// returns the value to a parameter transmittet in StartQuery
		/// </summary>
		/// <param name="paramName">parameters name (will be converted to uppercase)</param>
		public string GetStartQueryParam(string paramName) {
			// The name is uppercased before the lookup, so "id" and "ID" find the same entry. A
			// null name throws here only when StartQuery is set.
			if (StartQuery != null) { return GetQueryParam(StartQuery, paramName.ToUpper()); }
			return null;
		}


		
		/// <summary>
		/// Acts only when the base call returns inProgress. Cases that do not assign result
		/// (emergency call, show message, external window) keep inProgress as their result.
		/// </summary>
		public override ServerEvents GetDataChanges(Queue queryQueue, List<WebDataStructure> resultList) {
			Hashtable query = (Hashtable)queryQueue.Peek();

			ServerEvents result = base.GetDataChanges(queryQueue, resultList);
			if (result == ServerEvents.inProgress) {
				switch ((Actions)_requestAction) {
					case Actions.StartSession:
						// The follow-up query for the application module is added before the deep
						// link or the main menu queues anything.
						ForwardInitSession(queryQueue);
						if (DeepLinkQuery != null) {
							queryQueue.Enqueue(DeepLinkQuery);
						} else {
							_Session.MainMenu.Init(queryQueue);
						}
						SendMessages();
						result = ServerEvents.updateView;
						break;
					case Actions.MainMenuItemSelect:
						SelectMainMenuItem(queryQueue, resultList, this._requestKey);
						result = ServerEvents.updateView;
						break;
					case Actions.Navigate:
						// The request key holds an absolute level, which is turned into a relative
						// offset. For example, key "1" at CurrentLevel 3 gives offset -2, and
						// Navigate then targets level 1.
						int offset = Convert.ToInt32(this._requestKey) - _Session.MainMenu.CurrentLevel;
						result = Navigate(queryQueue, resultList, offset);
						break;
					case Actions.Quit:
						result = QueryCloseApplication(resultList);
						break;
					case Actions.AskAlive:
						_Session.SendCliWinAction(resultList, Convert.ToString(Actions.AskAlive), null);
						result = ServerEvents.clientMessage;
						break;
					case Actions.EmergencyCall:
						ShowEmergencyCall();
						break;
					case Actions.ShowMessage:
						ShowMessage(this._requestKey);
						break;
					case Actions.PrepareOwfcShowExtWin:
						WebDataStructure.AddOwfcShowExtWin(_Session, resultList, this._requestValue, this._requestKey);
						break;
					case Actions.NavigateBack:
						result = NavigateBack(queryQueue, resultList, this._requestValue);
						break;
				}
			}
			return result;
		}

		/// <summary>
		/// Sends the session texts again so the client gets them in the new language. The isInitial
		/// flag is not read.
		/// </summary>
		public override void ChangeLanguage(bool isInitial) {
			SendMessages();
		}

		/// <summary>
		/// Each translation key that has no text adds no command. TransferResults is called even
		/// when both keys are missing and the list is empty.
		/// </summary>
		private void SendMessages() {
			List<WebDataStructure> resultList = new List<WebDataStructure>(2);
			string t = this.Translation.TextNull("msgRestartSession");
			if (t != null) {
				WebDataStructure w = WebDataStructure.AddCommand(null, WebDataStructure.CommandKeys.TimeoutMessage, null);
				w.Description = t;
				resultList.Add(w);
			}
			t = this.Translation.TextNull("msgCloseBrw");
			if (t != null) {
				WebDataStructure w = WebDataStructure.AddCommand(null, WebDataStructure.CommandKeys.Dirtyflag, null);
				w.Description = t;
				resultList.Add(w);
			}
			_Session.TransferResults(resultList, null);
		}

		/// <summary>
		/// At the top level outside a dialog, goes to the initial menu item. An open dialog is
		/// closed. Otherwise goes one breadcrumb level up. Each of these paths returns updateView.
		/// </summary>
		private ServerEvents NavigateBack(Queue queryQueue, List<WebDataStructure> resultList, string targetLevel) {
			ObdelinDialog dialog = _Session.CurrentDialog;
			// if we are at top level, goto initial module and page - if any
			if (!dialog.IsDialog && _Session.MainMenu.BreadCrumbCount <= 1) {
				MainMenu.BreadCrumb breadCrumb = _Session.MainMenu.GetBreadCrumb(0);
				if (breadCrumb != null) {
					WebApplication.MenuTreeNode mTNode = WebApplication.GetInitialMenuItem();
					if (mTNode != null) {
						string modName = mTNode.ModuleName;
						Module defMod = _Session.GetModule(modName);
						if (defMod != null) {
							int defPgIndex = defMod.GetPageNbr(mTNode.PageName);
							// Selects the initial item only if breadcrumb 0 points elsewhere. If
							// it already shows the initial module and page, nothing changes.
							if (breadCrumb.ModuleName != modName || breadCrumb.PageNbr != defPgIndex) {
								SelectMainMenuItem(queryQueue, resultList, mTNode.Key);
								return ServerEvents.updateView;
							}
						}
					}
				}
				return ServerEvents.updateView;
			} else {
				if (dialog.IsDialog) {
           dialog.Close();
           return ServerEvents.updateView;
        } else {
					return Navigate(queryQueue, resultList, -1);
				}
			}
		}


		private void ForwardInitSession(Queue queryQueue) {
			if (WebApplication.AppMod != null) {
				// Alternating name/value pairs that address the application module with the
				// StartSession action.
				string[] fetchQuery = {"MODULE", WebApplication.AppMod.Name, "ACTION", Convert.ToString(Actions.StartSession)};
				AddFollowUpQuery(queryQueue, fetchQuery);
			}
		}

		private void ShowEmergencyCall() {
			string msg = null;
			ObdelinPage p = _Session.MainMenu.CurrentPage;
			if (p != null) {
				msg = p.GetEmergencyCallMsg();
			}
			// Falls back to the kernel's "msgLongUrl" text when there is no current page or the
			// page gives no message.
			if (msg == null) {
				msg = _Session.KernelTranslation.Text("msgLongUrl");
			}
			_Session.MsgBox(msg);
		}

		private void ShowMessage(string key) {
			if (key != null) {
				// The key has the form "module.textKey" and is split at the first dot. For
				// example, "Orders.msgDone.x" gives module "Orders" and text key "msgDone.x". A
				// missing, leading or trailing dot shows nothing.
				int indx = key.IndexOf('.');
				if (indx > 0 && indx < key.Length - 1) {
					string modName = key.Substring(0, indx);
					string txtKey = key.Substring(indx + 1);
					Module mod = _Session.GetModule(modName);
					if (mod != null) {
						_Session.MsgBox(mod.Translation.Text(txtKey));
					}
				}
			}
		}

		private bool SelectMainMenuItem(Queue queryQueue, List<WebDataStructure> resultList, string menuKey) {
			Module m = _Session.MainMenu.GetModuleByMenuKey(menuKey);
			// Traces the module title, or the raw menu key when no module matches it.
			Trace(_Session.ID, Keys.Session, "SelectMainMenuItem", (m == null ? menuKey : m.ModuleTitle));
			Hashtable query = (Hashtable)queryQueue.Peek();
			if (WebApplication.AppMod != null) {
				AddFollowUpQuery(queryQueue, query, "MODULE", WebApplication.AppMod.Name, "FORWARD", "true");
			}
			// The bool from SelectItem is ignored by both callers in this class.
			return _Session.MainMenu.SelectItem(queryQueue, resultList, menuKey, m);
		}

		private ServerEvents QueryCloseApplication(List<WebDataStructure> resultList) {
			ServerEvents result = ServerEvents.updateView;
			// Quitting is considered only while the session has at most one thread. Otherwise
			// nothing happens and updateView is returned.
			if (_Session.Threads.Count <= 1) {
				// allow every module to cancel quit process
				bool doQuit = true;
				Trace(_Session.ID, Keys.Session, "QueryCloseApplication");
				foreach (KeyValuePair<string, Module> kv in _Session.Modules) {
					// The first module whose BeforeQuit returns false stops the loop and cancels
					// the quit. Later modules are not asked.
					doQuit = kv.Value.BeforeQuit(resultList);
					if (!doQuit) { break; }
				}
				// The thread count is checked again after the BeforeQuit calls. If it is now above
				// one, the quit is dropped.
				if (doQuit && _Session.Threads.Count <= 1) {
					ObdelinPage p = _Session.MainMenu.CurrentDataFramePage;
					// The current data page can still veto leaving; -1 is passed as its target
					// level.
					if (p != null && !p.BeforeLeavePage(resultList, _Session.MainMenu.CurrentLevel, -1)) {
						doQuit = false;
					}
				} else { doQuit = false; }
				if (doQuit) {
					result = _Session.CloseApplication(resultList);
				}
			}
			return result;
		}

		private ServerEvents Navigate(Queue queryQueue, List<WebDataStructure> resultList, int offset) {
			ServerEvents result = ServerEvents.updateView;
			int targetLevel = _Session.MainMenu.CurrentLevel + offset;
			MainMenu.BreadCrumb breadCrumb = _Session.MainMenu.GetBreadCrumb(targetLevel);
			Trace(_Session.ID, Keys.Session, "Breadcrumb", breadCrumb == null ? null : breadCrumb.Caption);
			ObdelinPage p = _Session.MainMenu.CurrentDataFramePage;
			// If the page refuses to be left, navigation stops and updateView is returned.
			if (p != null && !p.BeforeLeavePage(resultList, _Session.MainMenu.CurrentLevel, targetLevel)) { return result; }
			// jump direct to a tree node
			if (breadCrumb != null) {
				// An unknown target level yields a null breadcrumb. In that case no navigation
				// happens, but updateView is still returned.
				_Session.MainMenu.Navigation.Navigate(targetLevel);
			}
			return result;
		}
	}
}
