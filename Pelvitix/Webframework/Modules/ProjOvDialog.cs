/*
 * Shows the signed-in user's projects from the Projects table in a sortable grid with row
 * selection, in one of two modes chosen by Show. Save-as mode offers a name input and a Save
 * button, while open mode offers in-place renaming, row deletion, Open, Download and Upload. Show
 * must run first, since InitTableDescr creates _TabValues and fixes the mode that every later
 * handler reads; the dialog framework then fills the page through GetInitialData and routes each
 * user action through GetDataChanges. Project content is kept as an XML string in the Content
 * column and read back into a RacProject. Show returns true when _rc is OK, which the Save and
 * Open buttons set after success.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Pelvitix.Util;

namespace Pelvitix.Webframework.Modules {
	public class ProjOvDialog : ObdelinDialog {
		public class ControlIdents {
			public const string VsMain = "vsMain";
			public const string TblValues = "tblValues";
			public const string BtnCancel = "btnCancel";
			public const string BtnSave = "btnSave";
			public const string BtnOpen = "btnOpen";
			public const string BtnUpload = "btnUpload";
			public const string BtnDownload = "btnDownload";
			public const string TxtPrjName = "inpPrjName";
			}
		/// <summary>
		/// One grid row per stored project; the delete column has no value of its own (GetValue
		/// returns null for it) and only gets its button image in FinalizeDV.
		/// </summary>
		internal class PrjTabRowItem : TabRowItemBase {
			public const string COL_ID = "id";
			public const string COL_NAME = "name";
			public const string COL_LAST_CHANGE = "lastChange";
			public const string COL_DELETE = "delete";
	
			private int _Id;
			public string PrjName;
			public DateTime LastChange;

			/// <summary>
			/// Set by Init after the row is built; FinalizeDV reads the owner's mode through it, so
			/// a row must be initialized before it is rendered.
			/// </summary>
			private ProjOvDialog _OwnerForm;
			
			//*****************************main part of this class***************************************
			public int Id {
				get { return _Id; }
				}

			internal void Init(ProjOvDialog ownerForm) {
				this._OwnerForm = ownerForm;
				}

			/// <summary>
			/// Maps column names to fields; unknown names, COL_DELETE included, yield null.
			/// </summary>
			public override object GetValue(string colName) {
				switch (colName) {
					case COL_ID     : return _Id;
					case COL_NAME   : return PrjName;
					case COL_LAST_CHANGE : return LastChange;
					}
				return null;
				}

			/// <summary>
			/// Accepts any cell edit without storing it; renames are written by the dialog's
			/// EditName instead.
			/// </summary>
			public override bool SetValue(string colName, Format fmt, string valueFormated) {
				return true;
				}

			//*****************************db operation methods******************************************

			internal static PrjTabRowItem ProjectRfct(SqlClient.Query q) {
				PrjTabRowItem rt = null;
				if (q != null) {
					rt = new PrjTabRowItem();
					rt._Id       = (int)q.GetValue(0, 0);
					rt.PrjName   = (string)q.GetValue(1, null);
					rt.LastChange = (DateTime)q.GetValue(2, DateTime.MinValue);
					}
				return rt;
				}



			/// <summary>
			/// Adds the delete icon to the delete column's cell in open mode; in save-as mode that
			/// column is not defined at all.
			/// </summary>
			public override void FinalizeDV(DomainValue dv) {
				if (!_OwnerForm._SaveAsSelectMode)
					if (dv.Ident == COL_DELETE) {
						dv.Auxiliaries["image"] = WebApplication.CreateIconUrl("button/delete.gif");
						}
					}
			}
		#region Variables
		public override string PageName { get { return "ProjOv"; } }
		protected RacModule _AppMod { get { return (RacModule)_Module; } }


		/// <summary>
		/// Set once per Show by InitTableDescr; decides the column set, the buttons and whether the
		/// name input exists.
		/// </summary>
		bool _SaveAsSelectMode;

		private TableDescription _TabValues;
		
		// only used and valid if save-as-mode
		private string _CurrentPrjName;	// displayed in project name input if in save-as-mode
		

		/// <summary>
		/// Name of the selected row, or null when there is no table or no selection.
		/// </summary>
		private string _SelectedPrjName {
			get {
				if (_TabValues != null && _TabValues.SelectedItem != null)
					return ((PrjTabRowItem)_TabValues.SelectedItem).PrjName;
				return null;
				}
			}
		#endregion
		
		public ProjOvDialog(Session session, Module module) : base(session, module, true) {
			this._MaxWidth = 600;
			}

		/// <summary>
		/// Builds a new table description, so rows from an earlier Show are dropped. In save-as
		/// mode the name column is read-only and there is no delete column; in open mode the name
		/// cell is editable and a button column is added. FinalizeColPrio runs after every column
		/// has been added.
		/// </summary>
		private void InitTableDescr(bool saveAsSelectMode) {
			Translation tl = _Module.Translation;
			this._SaveAsSelectMode = saveAsSelectMode;
			this._TabValues = new TableDescription(this, ControlIdents.TblValues, TabFlags.None);

			//columns
			if (this._SaveAsSelectMode) {
				this._TabValues.AddColDef(PrjTabRowItem.COL_NAME,        tl.Text("poColName"),       -1,    DisplayType.String, AlignType.Left, +1, 	-1, -1);
				this._TabValues.AddColDef(PrjTabRowItem.COL_LAST_CHANGE, tl.Text("poColLastChange"), 120,   DisplayType.String, AlignType.Right, 0,   -1, -1);
				}
			else {
				this._TabValues.AddColDef(PrjTabRowItem.COL_NAME,        tl.Text("poColName"),       -1,   DisplayType.EditableString, AlignType.Left, +1,   -1, -1);
				this._TabValues.AddColDef(PrjTabRowItem.COL_LAST_CHANGE, tl.Text("poColLastChange"), 120,  DisplayType.String,         AlignType.Right, 0,    -1, -1);
				this._TabValues.AddColDef(PrjTabRowItem.COL_DELETE,      tl.Text("poColDelete"),     70,   DisplayType.Button,         AlignType.Center, 0,   -1, -1);
				}
			
			this._TabValues.FinalizeColPrio();
			}
		/// <summary>
		/// Rows are loaded, and in open mode the first one preselected, before the buttons are
		/// built, so Open and Download start enabled whenever any project exists.
		/// </summary>
		public override bool GetInitialData(Hashtable query, List<WebDataStructure> resultList) {
			LoadRowItems();
			SetButtonsEnabled(resultList);
			GetTabData(resultList);
			if (this._SaveAsSelectMode)
				CreateInpPrjName(resultList);
			return true;
			}

		/// <summary>
		/// Sends the header with click-to-sort and row selection, then one row per loaded item in
		/// list order.
		/// </summary>
		private void GetTabData(List<WebDataStructure> resultList) {
			//create output
			WebDataStructure wt = this._TabValues.CreateTableHeader(this._Session, resultList, ControlIdents.VsMain, 
				TableDescription.CthFlags.SortByTableHeader);
			wt.EnableRowSelect();
			foreach (PrjTabRowItem ri in this._TabValues.RowItems)
				this._TabValues.CreateTableRow(resultList, ri, this._Session);
			}

		/// <summary>
		/// The base dialog handles the request first; only when it reports None does this dialog
		/// claim it as OwnerHandled and dispatch on action, key and column. Requests that match no
		/// case below still return OwnerHandled.
		/// </summary>
		public override ServerEvents GetDataChanges(Queue queryQueue, List<WebDataStructure> resultList) {
			ServerEvents events = base.GetDataChanges(queryQueue, resultList);
			if (events == ServerEvents.None) {
				events = ServerEvents.OwnerHandled;
				switch ((Actions)this._requestAction) {
					case Actions.rowSelect :
						ChangeRowSelect(resultList, this._requestKey);
						break;
					case Actions.CellValueChanged :
						// Typing in the name input replaces _CurrentPrjName; an edit of a grid
						// name cell renames that project in the database.
						if (this._requestKey == ControlIdents.TxtPrjName) {
							ChangePrjInpName(resultList, this._requestValue);
							break;
							}
						if (_requestCol == "name") {
							EditName(resultList, _requestKey, _requestValue);
							break;
							}
						break;
					case Actions.CellButtonClick :
						if (_requestCol == "delete") {
							// clicked on remove rule (x)
							DeleteProjectRow( resultList, _requestKey);
							break;
							}
						break;
					case Actions.ButtonClick:
						switch(this._requestKey) {
							case ControlIdents.BtnSave :
						        // Saves the module's current project under the typed name; a false
						        // result, also when the user declines to overwrite, shows the save
						        // error and leaves the dialog open.
						        if (SaveAsProj(this._AppMod.CurrentProject, _CurrentPrjName)) {
							        _rc = ReturnCodes.OK;
							        this.Close();
							        }
						        else
							        this._Session.MsgBox(_Module.Translation.Text("po_ErrSaveProject"));
						        break;
							case ControlIdents.BtnOpen:
								// Closes only when loading succeeded; a failed load leaves the
								// dialog open without a message.
								if (LoadSelectedProj()) {
									_rc = ReturnCodes.OK;
									this.Close();
									}
								break;
							case ControlIdents.BtnUpload:
								UploadFile(resultList);
								break;
							// Closes without touching _rc.
							case ControlIdents.BtnCancel:
								this.Close();
								break;
							}
						break;
					}
				}
			return events;
			}

		/// <summary>
		/// Selects the clicked row and pushes that selection to the client before the modal Yes/No
		/// question, so the user sees which project is meant. The row is removed and the grid
		/// reloaded only after the database reports a deleted row; No or a failed delete leaves the
		/// list unchanged.
		/// </summary>
		private void DeleteProjectRow(List<WebDataStructure> resultList, string rowKey) {
			PrjTabRowItem ri = (PrjTabRowItem)this._TabValues.GetRowItem(rowKey);
			if (ri != null) {
				bool allChangesMade = false;
				this._TabValues.SelectRow(this._Session, resultList, rowKey);
				this._Session.TransferResults(resultList, null);
				MsgButtons mb = _Session.MsgBox(_Module.Translation.Text("po_AskDeleteProject", ri.PrjName), MsgButtons.YesNo, MsgIcons.Warning, null);
				if (mb == MsgButtons.Yes) {
					allChangesMade = DeleteProjectFromSqlServer(ri.Id);
					if (!allChangesMade)
						_Session.MsgBox(_Module.Translation.Text("po_ErrDeleteProject", ri.PrjName));
					}
				if (allChangesMade) {
					this._TabValues.RemoveRowItem(ri, true);
					this.Reload(resultList);
					}
				}
			}

		/// <summary>
		/// Renames a project from its grid cell. The duplicate test ignores case and skips the row
		/// itself: renaming 'plan' to 'PLAN' is allowed, but renaming it to 'Plan' while another
		/// row holds 'plan' is refused. Only PrjName and DateModified are written, because a
		/// RacProject holding just Id and name is saved with includeContent false. On a duplicate
		/// the name cell is sent again from the row's unchanged PrjName.
		/// </summary>
		private void EditName(List<WebDataStructure> resultList, string rowKey, string newName) {
			bool revert = false;
			PrjTabRowItem ri = (PrjTabRowItem)this._TabValues.GetRowItem(rowKey);
			if (ri != null) {
				revert = false;
				if (this._TabValues.RowItems.Find(r => (String.Compare(((PrjTabRowItem)r).PrjName, newName, true) == 0) && r.RowKey != rowKey) != null) {
					this._Session.MsgBox(_Module.Translation.Text("po_ErrPrjExists", newName));
					revert = true;
					}
				else {
					ri.PrjName = newName;
					ri.LastChange = DateTime.Now;
					RacProject prj = new RacProject();
					prj.Id = ri.Id;
					prj.FileName = newName;
					if (SaveProjectChgToSqlServer(prj, false, newName)) {
						// Note: this._TabValues.Invalidate();
						// would work, too, but is very slow. using database is faster!
						this._TabValues.UpdateTabCell(resultList, rowKey, PrjTabRowItem.COL_LAST_CHANGE, _Session.Format);
						}
					else
						revert = true;
					}
				if (revert)
					// is is not possible to revert change of name, because it never happened
					//  otherwise that problem could be solved by using the InputDV directly
					this._TabValues.UpdateTabCell(resultList, rowKey, PrjTabRowItem.COL_NAME, _Session.Format);
				}
			}
		
		
		/// <summary>
		/// In save-as mode, picking a row copies its name into the input, so Save then targets that
		/// project and asks before overwriting it.
		/// </summary>
		private void ChangeRowSelect(List<WebDataStructure> resultList, string rowKey) {
			this._TabValues.SelectRow(this._Session, resultList, rowKey);
			ChangePrjInpName(resultList, _SelectedPrjName);
			}

		/// <summary>
		/// Has no effect in open mode. An empty name becomes null, which disables Save; the input
		/// and the button panel are both re-sent so they stay in step.
		/// </summary>
		private void ChangePrjInpName(List<WebDataStructure> resultList, string name) {
			if (this._SaveAsSelectMode) {
				if (name == "")
					name = null;
				this._CurrentPrjName = name;
				CreateInpPrjName(resultList);
				SetButtonsEnabled(resultList);
				}
			}

		private void CreateInpPrjName(List<WebDataStructure> resultList) {
			WebDataStructure.AddInput(resultList, ControlIdents.TxtPrjName, _Module.Translation.Text("poColName"), this._CurrentPrjName, ControlIdents.VsMain);
			}
		

		/// <summary>
		/// Rebuilds the whole button panel for the current mode and state; called on first load and
		/// after every name change.
		/// </summary>
		private WebDataStructure SetButtonsEnabled(List<WebDataStructure> resultList) {
			Translation tl = _Module.Translation;
			WebDataStructure result = WebDataStructure.AddViewPanel(resultList, ControlIdents.VsMain, tl.Text("poCaption"));
			if (this._SaveAsSelectMode)
				result.AddButton(ControlIdents.BtnSave, tl.Text("btnSaveProj"), AlignType.Right, (this._CurrentPrjName != null));
			else {
				bool somethingSelected = (this._TabValues.SelectedKey != null);
				result.AddButton(ControlIdents.BtnOpen, tl.Text("btnOpenProj"), AlignType.Right, somethingSelected); 
				// Download gets a client-side action instead of a server click: it requests bin
				// data in RapProject mode for this session, which PrepareBinData answers.
				DomainValue btn = result.AddButton(ControlIdents.BtnDownload, tl.Text("btnDownloadProj"), AlignType.Right, somethingSelected);
				
				// can't use result.AddLink() because 'decoration' UI styles for buttons and links are different
				// use logic from WebDataStructure.AddButton, but use 'new' Action.ShowDoc
				ClientAction ca = new ClientAction();
				ca.AddActionShowDoc(this._Session.ID, null, DefaultWebPage.BinDataModes.RapProject, this._Session.CurrentBrowser.OS);
				btn.Auxiliaries["action"] = ca.ToString();
				// Upload stays enabled even with an empty list, since it creates projects.
				result.AddButton(ControlIdents.BtnUpload, tl.Text("btnUploadProj"), AlignType.Right, true); 
				}
			result.AddButton(ControlIdents.BtnCancel, this._Session.KernelTranslation.Text("btnCancel"),   AlignType.Right, true);
			return result;
			}

		/// <summary>
		/// Ignores mode, action and value and exports the selected row: its content is read from
		/// the database and written to a '.rap' file, named from the project name via
		/// OFile.CheckFileName, in the session's temp folder. Returns that path, or null when
		/// nothing is selected, the id is not positive, or loading or writing fails.
		/// </summary>
		public override string PrepareBinData(DefaultWebPage.BinDataModes mode, string action, string value) {
			string fileSpec = null;
			if (this._TabValues.SelectedItem != null) {
				PrjTabRowItem ri = (PrjTabRowItem)this._TabValues.SelectedItem;
				if (ri.Id > 0) {
					fileSpec = OFile.CheckFileName(OFile.CheckMode.All, ri.PrjName) + ".rap"; 
					fileSpec = System.IO.Path.Combine(_Session.GetTempPath(), fileSpec);
					if (fileSpec != null) {
						bool ioOk = false;
						RacProject rp = LoadProjectFromSqlServer(ri.Id, ri.PrjName);
						if (rp != null)
							ioOk = rp.Save(fileSpec);
						if (!ioOk)
							fileSpec = null;
						}
					}
				}
			return fileSpec;
			}


		/// <summary>
		/// Callers use this instead of the base Show: calling the base Show directly would leave
		/// _TabValues null for GetInitialData. In save-as mode the name input starts with the
		/// current project's file name, or the translated new-project name when that is null or
		/// empty.
		/// </summary>
		internal bool Show(bool saveAsSelectMode) {
			InitTableDescr(saveAsSelectMode);
			if (this._SaveAsSelectMode) {
				this._CurrentPrjName = this._AppMod.CurrentProject.FileName;
				if (string.IsNullOrEmpty(this._CurrentPrjName))
					this._CurrentPrjName = this._Module.Translation.Text("txtPrjNameNew");
				}
			base.Show();
			return (this._rc == ReturnCodes.OK);
			}


		#region database operations
		/// <summary>
		/// Refills the row list with the current user's projects, most recent change first and then
		/// by name; with no user the list stays empty. Each row is bound to this dialog before it
		/// is added. In open mode the first, most recently changed row is preselected; in save-as
		/// mode nothing is selected, so the input keeps its initial name.
		/// </summary>
		private void LoadRowItems() {
			this._TabValues.RowItems.Clear();
			IUser user = this._Session.CurrentUser;
			if (user != null) {
				string sql = "select PrjId, PrjName, DateModified from " + WebApplication.AppMod.OnlineTabPrefix + "Projects where UserId=" + 
					SqlClient.MakeSqlString(SqlClient.DataTypeGroups.Int, user.Id, SqlClient.MakeSQLFlags.Default) +
					" order by DateModified desc, PrjName";
				PrjTabRowItem[] values = (PrjTabRowItem[]) WebApplication.SqlClient.GetValues(sql, PrjTabRowItem.ProjectRfct, typeof(PrjTabRowItem), this._Session.ID);
				if (values != null) {
					foreach (PrjTabRowItem ri in values) {
						ri.Init(this);
						this._TabValues.AddRowItem(ri);
						}
					}
				}
			if (!this._SaveAsSelectMode)
				if (this._TabValues.RowItems.Count > 0)
					this._TabValues.SelectedKey = this._TabValues.RowItems[0].RowKey;
			}

		/// <summary>
		/// Id 0 counts as no project and returns false without a query; otherwise success means at
		/// least one row was deleted.
		/// </summary>
		private bool DeleteProjectFromSqlServer(int prjId) {
			bool changed = false;
			if (prjId != 0) {
					// delete from database
					string sqlCmd = "delete from " + WebApplication.AppMod.OnlineTabPrefix + "Projects where PrjId=" +
						SqlClient.MakeSqlString(SqlClient.DataTypeGroups.Int, prjId);
					if (WebApplication.SqlClient.Execute(sqlCmd, this._Session.ID) > 0)
						changed = true;
				}
			return changed;
			}

		/// <summary>
		/// Looks among the loaded rows for the same name, ignoring case. A match asks to overwrite
		/// and then updates that row's id with full content, so prj takes over that id; declining
		/// returns false. No match inserts a new row.
		/// </summary>
		private bool SaveAsProj(RacProject prj, string prjName) {
			bool ok = false;
			PrjTabRowItem ri = this._TabValues.RowItems.Find(r => (String.Compare(((PrjTabRowItem)r).PrjName, prjName, true) == 0)) as PrjTabRowItem;
			if (ri != null) {
				// if project with that name already exists: overwrite?
				MsgButtons mb = this._Session.MsgBox(_Module.Translation.Text("po_AskOverwrite", prjName), MsgButtons.YesNo, MsgIcons.Warning, null);
				if (mb == MsgButtons.Yes)
					ok = SaveProjectChgToSqlServer(prj, true, prjName, ri.Id);
				}
			else
				ok = SaveProjectNewToSqlServer(prj, prjName);
			return ok;
			}

		/// <summary>
		/// Saves prj's content over its own database row under prj.FileName; a project with Id 0
		/// has no row and yields false.
		/// </summary>
		internal bool SaveProj(RacProject prj) {
			return SaveProjectChgToSqlServer(prj, true, prj.FileName);
			}

		/// <summary>
		/// prjId 0 means use prj.Id, and if that is 0 too nothing is written. Content is included
		/// only when includeContent is set, while PrjName and DateModified are written every time.
		/// When at least one row is updated, prj's Id and FileName are set to what was stored, e.g.
		/// prjId 0 with prj.Id 7 updates PrjId=7 and prj.Id stays 7.
		/// </summary>
		private bool SaveProjectChgToSqlServer(RacProject prj, bool includeContent, string prjName, int prjId = 0) {
			bool ok = false;
			if (prj != null) {
				DateTime now = DateTime.Now;
				if (prjId == 0)
					prjId = prj.Id;
				if (prjId != 0) {
					// update existing row
					string sqlCmd = "update " + WebApplication.AppMod.OnlineTabPrefix + "Projects set";
					if (includeContent)
						sqlCmd += " Content=" + SqlClient.MakeSqlString(SqlClient.DataTypeGroups.String, prj.SaveToString(), SqlClient.MakeSQLFlags.Default) + ",";
					sqlCmd += " PrjName=" + SqlClient.MakeSqlString(SqlClient.DataTypeGroups.String, prjName, SqlClient.MakeSQLFlags.Default) +
						", DateModified=" + SqlClient.MakeSqlString(SqlClient.DataTypeGroups.Date, now, SqlClient.MakeSQLFlags.Default) +
						" where PrjId=" + SqlClient.MakeSqlString(SqlClient.DataTypeGroups.Int, prjId, SqlClient.MakeSQLFlags.Default);
					if (WebApplication.SqlClient.Execute(sqlCmd, this._Session.ID) > 0) {
						prj.Id = prjId;
						prj.FileName = prjName;
						ok = true;
						}
					}
				}
			return ok;
			}
		
		private bool SaveProjectNewToSqlServer(RacProject prj, string prjName) {
			bool ok = false;
			if (prj != null) {
				string sqlCmd;
				int prjId;
				DateTime now = DateTime.Now;

				sqlCmd = "insert into " + WebApplication.AppMod.OnlineTabPrefix + "Projects(UserId, PrjName, Content, DateCreated, DateModified) values (" +
					SqlClient.MakeSqlString(SqlClient.DataTypeGroups.Int,    this._Session.CurrentUser.Id) + ", " +
					SqlClient.MakeSqlString(SqlClient.DataTypeGroups.String, prjName) + ", " +
					SqlClient.MakeSqlString(SqlClient.DataTypeGroups.String, prj.SaveToString()) + ", " +
					SqlClient.MakeSqlString(SqlClient.DataTypeGroups.Date,   now) + ", " +
					SqlClient.MakeSqlString(SqlClient.DataTypeGroups.Date,   now) + ") select @@IDENTITY";
				object obj = WebApplication.SqlClient.GetValue(sqlCmd, this._Session.ID);
				if (obj != null) {
					prjId = Convert.ToInt32(obj);
					prj.FileName = prjName;
					prj.Id = prjId;
					ok = true;
					}
				}
			return ok;
			}


		/// <summary>
		/// On success replaces the module's current project; on failure the current project is
		/// kept.
		/// </summary>
		private bool LoadSelectedProj() {
			bool ok = false;
			if (this._TabValues != null && this._TabValues.SelectedItem != null) {
				PrjTabRowItem ri = (PrjTabRowItem)this._TabValues.SelectedItem;
				RacProject prj = LoadProjectFromSqlServer(ri.Id, ri.PrjName);
				if (prj != null) {
					this._AppMod.CurrentProject = prj;
					ok = true;
					}
				}
			return ok;
			}

		/// <summary>
		/// Reads the Content column and deserializes it as XML into a RacProject; id and name come
		/// from the arguments, not from the stored content. Returns null when no string comes back
		/// or deserialization yields null.
		/// </summary>
		private RacProject LoadProjectFromSqlServer(int prjId, string prjName) {
			string sqlCmd;
			RacProject prj = null;
			sqlCmd = "Select Content from " + WebApplication.AppMod.OnlineTabPrefix + "Projects where PrjId=" + 
				SqlClient.MakeSqlString(SqlClient.DataTypeGroups.Int, prjId);
			string cont = WebApplication.SqlClient.GetValue(sqlCmd, this._Session.ID) as string;
			if (cont != null) {
				prj = (RacProject) XMLFile.CreateFromString(cont, typeof(RacProject));
				if (prj != null) {
					prj.Id = prjId;
					prj.FileName = prjName;
					}
				}
			return prj;
			}


		/// <summary>
		/// Runs the modal upload dialog and imports the first posted file only. The project is
		/// named after the file without its extension, so 'Hall.rap' becomes 'Hall', and gets Id 0
		/// so SaveAsProj inserts it or, if a loaded row has that name, offers to overwrite. Other
		/// error codes or an empty file list end without a message; the grid is reloaded only after
		/// a successful save.
		/// </summary>
		private void UploadFile(List<WebDataStructure> resultList) {
			bool ok = false;
			Translation tl = _Module.Translation;
			List<UploadDialog.PostedFile> fileList;
			UploadDialog uo = new UploadDialog(_Session);
			UploadDialog.ErrorCodes ec = uo.Show(tl.Text("po_UploadPrjCap"), out fileList);
			if (ec == UploadDialog.ErrorCodes.SizeExceeded)
				_Session.MsgBox(tl.Text("po_UploadErrOversized"));
			else {
				if (ec == UploadDialog.ErrorCodes.OK && fileList != null && fileList.Count > 0) {
					string fileName = System.IO.Path.GetFileNameWithoutExtension(fileList[0].Name);
					RacProject prj = XMLFile.CreateFromBytes<RacProject>(fileList[0].ByteData);
					if (prj != null) {
						prj.FileName = fileName;
						prj.Id = 0;	// new project, not found in database
						ok = SaveAsProj(prj, fileName);
						if (ok)
							this.Reload(resultList);
						}
					else {
						_Session.MsgBox(tl.Text("po_UploadErrFormat"));
						}
					}
				}
			}

		#endregion
		}
	}
