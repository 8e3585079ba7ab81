/*
 * Lets a user pick a folder or file by browsing a tree of the desktop folder, the drives and their
 * contents, and optionally type a file name. Show stores the caption, flags and extension.
 * GetInitialData then builds the panel, adds the root nodes and expands the tree along the
 * remembered folder. Later requests arrive in GetDataChanges, which loads child levels on demand
 * through GetTreeLevel, records selections in NodeSelect and checks the name with CheckFilename on
 * OK. The chosen folder is kept in the session environment under a fixed key, so the next dialog
 * opens there.
 */
namespace Pelvitix.Webframework
{
	using System;
	using System.Diagnostics;
	using System.Collections;
	using System.Collections.Generic;
	using System.IO;
	using Pelvitix;

	public class FileDialog : ObdelinDialog
	{
		public override string PageName
		{
			get
			{
				return "FileDialog";
			}
		}

		/// <summary>
		/// Joins folder and file name when a file name is set, e.g. "C:\Data\" and "a.txt" give
		/// "C:\Data\a.txt"; otherwise returns only the folder, as in DirOnly use.
		/// </summary>
		public string SelectedPath
		{
			get
			{
				return SelectedFileName != null ? System.IO.Path.Combine(SelectedFolder, SelectedFileName)
					: SelectedFolder;
			}
		}

		/// <summary>
		/// Bit flags passed to Show: DirOnly lets OK succeed without a file name and keeps file
		/// nodes out of the tree, and Save shows the file name textbox unless DirOnly is also set.
		/// </summary>
		public enum Flags
		{
			DirOnly = 1,
			Save    = 2	// open file for writing
		}

		// ********************* private data ****************
		private string _Caption;

		/// <summary>
		/// see Flags
		/// </summary>
		private Flags _Flags;

		/// <summary>
		/// for example ".txt"
		/// </summary>
		private string _FileExtension;

		/// <summary>
		/// for example "*.txt"
		/// </summary>
		private string _FileExtensionFilter;

		/// <summary>
		/// Set by NodeSelect, or read back from the session in GetInitialData; paths taken from
		/// folder nodes end in a separator.
		/// </summary>
		public string SelectedFolder;

		/// <summary>
		/// Set from a clicked file node or from the txtFilename textbox; CheckFilename may append
		/// the default extension to it.
		/// </summary>
		public string SelectedFileName;

		/// <summary>
		/// Name of the persistent variable to store last folder
		/// </summary>
		private const string FDLG_LAST_PATH = "fdlg_LastPath";

		/// <summary>
		/// Holds every node shown; GetInitialData clears and refills it, and GetTreeLevel grows it
		/// one level at a time.
		/// </summary>
		private FileTree _Tree;

		/// <summary>
		/// class FileDialog
		/// </summary>
		public FileDialog(Session session)
			: base(session, session.GetModule("Kernel"), true)
		{
			_MaxWidth = 700;
			// Section "tree" and parent "pnlTree" match the struct panel that GetInitialData
			// creates.
			_Tree = new FileTree(session, "tree", "pnlTree");
		}

		/// <summary>
		/// Same ids as the literals used in GetInitialData and GetDataChanges.
		/// </summary>
		public class ControlIdents
		{
			public const string PnlMain= "pnlMain";
			public const string PnlTree= "pnlTree";
			public const string BtnOk= "btnOk";
			public const string BtnCancel= "btnCancel";
			public const string TxtFilename = "txtFilename";
					
			public const string Tree = "tree";
		}

		public override ServerEvents GetDataChanges(System.Collections.Queue/*<Hashtable>*/ queryQueue,
			System.Collections.Generic.List<WebDataStructure> resultList)
		{
			// The base class handles the request first; the dialog's own actions run only when it
			// reported no event.
			ServerEvents evnt = base.GetDataChanges(queryQueue, resultList);

			if (evnt == ServerEvents.noEvent)
			{
				switch ((Actions)_requestAction)
				{
				case Actions.ButtonClick:
					// OK closes with ReturnCodes.OK only if a folder is chosen, a file name is
					// given unless DirOnly is set, and CheckFilename passes; otherwise the dialog
					// stays open. Any other button key closes it and keeps the Cancel code set by
					// Show.
					if (_requestKey == "btnOk") 
					{
						if (SelectedFolder != null && (!String.IsNullOrEmpty(SelectedFileName) || (_Flags & Flags.DirOnly) != 0) &&
							CheckFilename())
						{
							_rc = ReturnCodes.OK;
							Close();
						}
					}
					else
						Close();
					break;

				case Actions.Change:
					// Typed text replaces the file name without checks; validation waits until OK.
					if (_requestKey == "txtFilename")
						SelectedFileName = _requestValue;
					break;

				case Actions.NodeSelect:
					NodeSelect(_ResultList, _requestKey);
					break;

				// The requested node's children are read from disk at this moment, not when the
				// tree was built.
				case Actions.GetChildNodes:
					GetTreeLevel(resultList, _requestKey);
					break;
				}
			}

			return evnt;
		}

		/// <summary>
		/// Check if filename exists. Set selected path.
		/// </summary>
		private bool CheckFilename()
		{
			bool result = true;
			Translation trans = _Module.Translation;
			// Path.GetExtension returns the text from the last dot, e.g. ".txt" for "notes.txt"
			// and an empty string for "notes".
			string ext = System.IO.Path.GetExtension(SelectedFileName);

			// Checked only when Show was given an extension; a name without any extension gets it
			// appended, e.g. "notes" becomes "notes.txt", so SelectedPath then includes it.
			if (!String.IsNullOrEmpty(_FileExtension) &&
				!String.Equals(ext, _FileExtension, StringComparison.OrdinalIgnoreCase))
			{
				if (ext == String.Empty)
				{
					SelectedFileName += _FileExtension;
				}
				else
				{
					// A different extension is rejected with a message; the comparison ignores
					// case, so ".TXT" matches ".txt".
					result = false;
					_Session.MsgBox(trans.Text("err_FileExtension"));
				}
			}
			return result;
		}

		private void NodeSelect(List<WebDataStructure> resultList, string key)
		{
			// The cast holds because FileTree.CreateNode makes every node a FileNode; an unknown
			// key gives null.
			FileTree.FileNode node = (FileTree.FileNode) _Tree.GetNode(key);

			if (node != null)
			{
				// A file sets both folder and name, and the textbox is sent again so it shows the
				// new name; a folder changes only the folder and keeps the current file name.
				if (node.NodeType == FileTree.NODE_TYPE_FILE)
				{
					SelectedFolder = Path.GetDirectoryName(node.Path);
					SelectedFileName = Path.GetFileName(node.Path);
					CreateFileNameInput(resultList);
				}
				else
				{
					SelectedFolder = node.Path;
				}
				// Static session value that GetInitialData reads when SelectedFolder is still
				// null, so the next dialog reopens here.
				_Session.Environment.SetValue(FDLG_LAST_PATH, SelectedFolder, SessionEnv.SvFlags.Static);
			}
			// Called even for an unknown key; SetSelectedNode does nothing when the node is
			// missing.
			_Tree.SetSelectedNode(resultList, key);
		}

		private void CreateDummyForm(List<WebDataStructure> resultList, TreeDescription.Node node)
		{
			WebDataStructure wds = _Tree.CreateEditAreaWds(resultList, node, null);
			string ext = Path.GetExtension(((FileTree.FileNode) node).Path);

			if (ext != null)
			{
				ext = ext.ToLower();
				// image?
				if (ext == ".png" || ext == ".jpg" || ext == ".gif")
				{
					WebDataStructure wdsi = WebDataStructure.AddImageGO(resultList, "imgXYZ", null);
					wdsi.ParentId = wds.Ident;
					wdsi.Sections = (Hashtable) wds.Sections.Clone();
					wdsi.Graphics[0].SetAbsSrc(_Session, ((FileTree.FileNode) node).Path);
					wdsi.Graphics[0].Width = 1000;
				}
			}
		}

		public override bool GetInitialData(Hashtable query, List<WebDataStructure> resultList)
		{
			Translation trans = _Module.Translation;

			base.GetInitialData(query, resultList);

			WebDataStructure wds = WebDataStructure.AddViewPanel(resultList, "pnlMain", _Caption);

			wds.AddButton("btnOk", trans.Text("btnOk"), AlignType.Left, true);
			wds.AddButton("btnCancel", trans.Text("btnCancel"), AlignType.Right, true);

			// *** determine start path e.g. ["c:", "windows", "fonts"]
			// Special folders
			string desktop = System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
			// The trailing backslash is removed so the prefix test and the split depth below match
			// folder paths, e.g. "D:\Home\Desk" splits into 3 parts.
			if (desktop != null && desktop != String.Empty && desktop.EndsWith("\\"))
				desktop = desktop.Substring(0, desktop.Length - 1);
			// Without a folder set before Show, the folder last stored by NodeSelect is used; it
			// can still be null.
			if (SelectedFolder == null) {
				SelectedFolder = (string) _Session.Environment.GetValue(FDLG_LAST_PATH);
			}

			// Path from last navigation (stored session value or SelectedFolder)
			string rootDrive = String.Empty;
			string[] startupPath = null;
			// rootDrive names the root node to expand first: the desktop path when the folder lies
			// under it, otherwise the first letter plus ":\", e.g. "C:\".
			if (SelectedFolder != null)
			{
				string last = SelectedFolder.EndsWith("\\") ? 
					SelectedFolder.Substring(0, SelectedFolder.Length - 1) : SelectedFolder;
				// The trailing separator is cut before splitting, e.g. "C:\Data\Docs\" becomes
				// ["C:", "Data", "Docs"].
				startupPath = last.Split('\\');

				// Path to desktop is often deeper
				if (!String.IsNullOrEmpty(desktop) && 
					SelectedFolder.StartsWith(desktop, StringComparison.InvariantCultureIgnoreCase))
				{
					// Under the desktop the walk starts at the desktop node. Entries covered by
					// the desktop path are nulled so the expansion loop skips them, e.g. desktop
					// "D:\Home\Desk" and folder "D:\Home\Desk\Work" leave only "Work".
					rootDrive = desktop;
					
					// mark "desktop path entries" as processed, since they're known
					int desktopDepth = desktop.Split('\\').Length;
					for (int i = 0; i < desktopDepth; i++)
					{
						startupPath[i] = null;
					}
				}
				else if (startupPath.Length > 0 && startupPath[0].Length > 0)
					rootDrive = startupPath[0][0] + ":\\";
			}

			// *** build navigation tree
			// Special folders
			_Tree.Clear();
			// The node whose children are loaded next while walking startupPath; a root node sets
			// it when it matches rootDrive.
			FileTree.FileNode nextExpand = null;
			// The tree panel, header and both node types are added to resultList before any node.
			WebDataStructure.AddStructPanel(resultList, "pnlTree", "pnlMain");
			_Tree.CreateHeaderWds(resultList);
			wds = _Tree.CreateNodeTypeWds(resultList, FileTree.NODE_TYPE_FOLDER, false);
			wds = _Tree.CreateNodeTypeWds(resultList, FileTree.NODE_TYPE_FILE, false);
			// No desktop node is added if desktop is null or empty, as it is for a process without a desktop folder.
			System.IO.DirectoryInfo di = String.IsNullOrEmpty(desktop) ? null : new DirectoryInfo(desktop);
			if (di != null && di.Exists)
			{
				string inner = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);

				Pelvitix.Util.Tracing.Trace(_Session.ID, Pelvitix.Util.Tracing.Keys.Info, "FileDialog.GetInitialData",
					new string[] { "Adding Desktop", desktop, inner });

				// The node's caption is the last name of the Desktop special folder, while its
				// path is the DesktopDirectory path.
				string caption = Path.GetFileName(inner);
				if (!string.IsNullOrEmpty(caption))
				{
					FileTree.FileNode newNode = (FileTree.FileNode) AddTreeFolder(caption, null);
					newNode.Path = desktop;
					// A case-insensitive match with rootDrive makes the desktop the first node to
					// expand.
					if (String.Compare(desktop, rootDrive, true) == 0)
						nextExpand = newNode;
					newNode.CreateWds(resultList);
				}
			}

			// Drives
			DriveInfo[] drives = DriveInfo.GetDrives();
			foreach (DriveInfo drive in drives)
			{
				string driveName = drive.Name;
				// Each drive whose root exists becomes a root folder captioned without its
				// backslash, e.g. "C:\" shows as "C:"; drives that throw here are skipped.
				try
				{
					di = new DirectoryInfo(driveName);
					if (di.Exists)
					{
						string caption = driveName;
						if (caption.EndsWith("\\"))
							caption = caption.Substring(0, caption.Length - 1);
						FileTree.FileNode newNode = (FileTree.FileNode) AddTreeFolder(caption, null);
						// drive.Name keeps its backslash, so it compares with a rootDrive such as
						// "C:\".
						if (driveName.ToLower() == rootDrive.ToLower())
							nextExpand = newNode;
						newNode.CreateWds(resultList);
					}
				}
				catch {}
			}

			// Expand path nodes
			if (startupPath != null)
			{
				// One level per path entry: load the current node's children, then find the child
				// whose caption equals the entry, ignoring case. For ["C:", "Data", "Docs"] it
				// loads C:, finds Data, loads it, finds Docs and, as the last entry, loads Docs
				// too. A missing entry stops the walk.
				Predicate<TreeDescription.Node> predi = null;
		
				// (i=0 is drive or already handled)
				for (int i = 1; i < startupPath.Length; i++)
				{
					// Find folder with matching caption (Note: special folders and drives
					// are already expanded)
					if (startupPath[i] != null)
					{
						// Stops when the previous entry had no match or no root node matched
						// rootDrive.
						if (nextExpand == null)
							break;

						GetTreeLevel(resultList, nextExpand.Key);
						// Gives an empty child list when GetTreeLevel added nothing, so
						// ChildNodes.Find never runs on null.
						nextExpand.MarkAsLoaded();
						// The delegate reads startupPath[i] during Find, inside the same
						// iteration.
						predi = delegate(TreeDescription.Node r) 
							{ return String.Compare(startupPath[i], r.Caption, true) == 0; };
						nextExpand = nextExpand.ChildNodes.Find(predi) as FileTree.FileNode;

						// expand last match
						if (i == startupPath.Length - 1 && nextExpand != null)
							GetTreeLevel(resultList, nextExpand.Key);
					}
				}
			}
			// Added last, so the file name textbox follows the tree in resultList.
			CreateFileNameInput(resultList);
			return false;
		}

		private void CreateFileNameInput(List<WebDataStructure> resultList)
		{
			// Only in Save mode without DirOnly; prefilled with SelectedFileName, which NodeSelect
			// keeps current.
			if ((_Flags & Flags.DirOnly) == 0 && (_Flags & Flags.Save) != 0)
			{
				WebDataStructure.AddInput(resultList, "txtFilename", 
					_Module.Translation.Text("fdlg_Filename"),
					SelectedFileName, "pnlMain");
			}
		}

		/// <summary>
		/// Add tree node of folder
		/// </summary>
		private TreeDescription.Node AddTreeFolder(string caption, string parentKey)
		{
			// A null parentKey adds a root node whose path is the caption itself, e.g. "C:", which
			// the FileNode setter ends with the directory separator.
			FileTree.FileNode node = 
				(FileTree.FileNode) _Tree.AddNode(parentKey, FileTree.NODE_TYPE_FOLDER);
			node.Caption = caption;
			FileTree.FileNode parentNode = (FileTree.FileNode) _Tree.GetNode(parentKey);
			// Child paths join parent path and caption, e.g. "C:\" and "Data" give "C:\Data",
			// stored with a trailing separator.
			node.Path = parentNode == null ? caption : System.IO.Path.Combine(parentNode.Path, caption);
			return node;
		}

		/// <summary>
		/// Add tree node of file
		/// </summary>
		/// <param name="fileName">full filename</param>
		private void AddTreeFile(List<WebDataStructure> resultList, 
			string fileName, string parentKey)
		{
			// Files are never added as root nodes; they are created already loaded, so CreateWds
			// marks them with noChildren.
			if (parentKey != null)
			{
				FileTree.FileNode node = 
					(FileTree.FileNode) _Tree.AddNode(parentKey, FileTree.NODE_TYPE_FILE);
				node.MarkAsLoaded();
				node.Path = fileName;
				node.Caption = Path.GetFileName(fileName);
				node.CreateWds(resultList);
			}
		}

		/// <summary>
		/// Set file list or sub folder node under node with key parentKey
		/// </summary>
		/// <param name="parentKey">node key or null for drive list</param>
		private void GetTreeLevel(List<WebDataStructure> resultList, string parentKey)
		{
			// An unknown or null key adds nothing.
			FileTree.FileNode parentNode = _Tree.GetNode(parentKey) as FileTree.FileNode;

			if (parentNode != null) {
				try
				{
					DirectoryInfo di = new DirectoryInfo(parentNode.Path);

					// folder nodes
					DirectoryInfo[] subDirs = di.GetDirectories();
					if (subDirs != null)
					{
						// Subfolders are sorted by name in a SortedList. Each becomes expandable
						// only if it holds subfolders or files matching the filter; otherwise it
						// is marked loaded and sent with noChildren.
						SortedList<string, DirectoryInfo> dirList 
							= new SortedList<string,DirectoryInfo>();
						foreach (DirectoryInfo subDir in subDirs)
						{
							dirList.Add(subDir.Name, subDir);
						}

						foreach (KeyValuePair<string, DirectoryInfo> kvp in dirList)
						{
							bool hasSubFolders = false;
							// A subfolder that cannot be listed counts as empty instead of ending
							// the whole level.
							try 
							{
								DirectoryInfo[] sub = kvp.Value.GetDirectories();
								hasSubFolders = sub != null && sub.Length > 0;

								// only search files if no subfolders found
								if (!hasSubFolders)
								{
									// One subfolder already makes the node expandable, so files
									// are listed only when none exists.
									FileInfo[] subFiles = kvp.Value.GetFiles(_FileExtensionFilter);
									hasSubFolders = subFiles != null && subFiles.Length > 0;
								}
							}
							catch
							{
								hasSubFolders = false;
							}
							TreeDescription.Node tdn = AddTreeFolder(kvp.Key, parentKey);

							if (!hasSubFolders)
								tdn.MarkAsLoaded();
							tdn.CreateWds(resultList);
						}
					}

					// The filter comes from Show, e.g. "*.txt". File nodes are added unless _Flags
					// equals DirOnly exactly.
					FileInfo[] files = di.GetFiles(_FileExtensionFilter);

					// file nodes
					if (files != null && _Flags != Flags.DirOnly)
					{
						SortedList<string, FileInfo> fileList = new SortedList<string,FileInfo>();
						foreach (FileInfo fileInfo in files)
						{
							fileList.Add(fileInfo.Name, fileInfo);
						}

						foreach (KeyValuePair<string, FileInfo> kvp in fileList)
						{
							AddTreeFile(resultList, kvp.Value.FullName, parentKey);
						}
					}
				}
				catch (Exception ex)
				{
					// Any failure while listing is traced; nodes already added stay in the tree
					// and in resultList.
					Pelvitix.Util.Tracing.Trace(_Session.ID, ex);
				}
			}
		}

		public bool Show(string caption, Flags flags, string fileExtension)
		{
			_Caption = caption;
			_Flags = flags;
			_FileExtension = fileExtension;
			// e.g. ".txt" gives "*.txt"; a null extension gives "*", which lists all files.
			_FileExtensionFilter = "*" + _FileExtension;

			// Only the OK branch in GetDataChanges changes _rc, so any other way of closing
			// returns false.
			_rc = ReturnCodes.Cancel;
			Show();
			return _rc == ReturnCodes.OK;
		}

		/// <summary>
		/// Specific tree implementation for file navigation. 
		/// You shouldn't need to access instances of that class.
		/// </summary>
		internal class FileTree : TreeDescription
		{
			public const string NODE_TYPE_FOLDER = "folder";
			public const string NODE_TYPE_FILE = "file";

			internal FileTree(Session session, string brwSection, string parentId)
				: base(session, brwSection, parentId)
			{}

			/// <summary>
			/// Makes every node that AddNode creates a FileNode, which the casts in FileDialog rely
			/// on.
			/// </summary>
			protected override Node CreateNode(TreeDescription tree, string key, string parentKey, string nodeType)
			{
				return new FileNode(tree, key, parentKey, nodeType);
			}

			/// <summary>
			/// Not needed in case of FileDialog
			/// </summary>
			protected override void BuildTree(Node parent, string[] nodeTypes = null, 
				bool recursive = true, object selectedItem = null)
			{}

			internal class FileNode : Node
			{
				/// <summary>
				/// Full path of the folder or file this node stands for.
				/// </summary>
				private string _Path;

				public string Path
				{
					get { return _Path; }
					set
					{
						// Folder paths always end in the directory separator so Path.Combine and prefix checks
						// behave the same for drives and subfolders.
						if (_NodeType == FileTree.NODE_TYPE_FOLDER && value != null && !value.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
						{
							// Make sure directory sign is added
							_Path = value + System.IO.Path.DirectorySeparatorChar;
						}
						else
							_Path = value; 
					}
				}

				internal FileNode(TreeDescription tree, string key, string parentKey, string nodeType)
					: base(tree, key, parentKey, nodeType)
				{ }
			}
		}
	}
}
