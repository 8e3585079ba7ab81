/*
 * Keeps the web application's shared state in static members and fills it in Init, which runs
 * behind an auto-reset event until one pass succeeds. Init takes name and physical directory from
 * the first request, starts tracing, loads the module pool and calls the application module in
 * phases 1 and 2, builds the menu, reads the OBDELIN and SQL settings from web.config, and starts
 * clearing old session folders on a separate thread. Path, MIME, icon and URL helpers read the
 * name and directory that Init stored. RSS feeds live in a shared dictionary that UpdateFeeds
 * refreshes on worker threads and GetFeeds reads, each under a lock on that dictionary.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using System.Web;
using System.Collections;
using System.Configuration;
using Pelvitix.Util;

namespace Pelvitix.Webframework {
	public static class WebApplication {
		#region Configuration keys

		/// <summary>
		/// Names of appSettings entries that ReadWebCfgAppSetting looks up in the application's
		/// web.config; SqlPwd holds a value that GetConstrFromWebConfig passes through
		/// Cryptography.Decrypt.
		/// </summary>
		public class WebConfigKeys {
			public const string SQL_SERVER = "SqlServer";
			public const string SQL_PWD = "SqlPwd";
			public const string OBDELIN_PROTOCOL = "OBDELIN-Protocol";
			public const string MAIL_REPLY = "MailReplyAddress";
			public const string MAIL_SERVER = "MailServer";
			public const string MAIL_LOGIN = "MailLogin";
			public const string MAIL_PWD = "MailPwd";
			public const string MAIL_DMeth = "MailDeliveryMethod";
		} // class

		/// <summary>
		/// Names of the URL parameters of a request (see URLParamNames).
		/// </summary>
		public const string ModArg = URLParamNames.MODULE;
		public const string DlgArg = URLParamNames.DLGID;
		public const string PageArg = URLParamNames.PAGE;
		public const string ActionArg = URLParamNames.ACTION;
		public const string KeyArg = URLParamNames.KEY;
		public const string ValueArg = URLParamNames.VALUE;

		#endregion

		#region Menu

        /// <summary>
        /// One menu entry; LoadMenuDefinition builds a root node whose ChildNodes hold the module
        /// pool's entries on one level, ordered by Sortorder, and Selected marks the entry
        /// GetInitialMenuItem returns.
        /// </summary>
        public class MenuTreeNode {
            public string Key = string.Empty;
            public int Sortorder = 0;
            public string ModuleName;
            public string PageName;
            public bool Selected = false;
            public List<MenuTreeNode> ChildNodes = new List<MenuTreeNode>();
        } // class

        #endregion

		/// <summary>
		/// Null until Init or AddModuleDefinition creates a pool.
		/// </summary>
		public static ModulePool ModulePool {
			get { return _ModulePool; }
		}
		
		/// <summary>
		/// The request's application path without its leading slash, e.g. "/shop" becomes "shop";
		/// null before Init.
		/// </summary>
		public static string AppName {
			get { return _AppName; }
        } // property


        /// <summary>
        /// True only when not in OBDELIN mode and web.config has a non-empty SqlServer setting.
        /// </summary>
        public static bool IsOnlineVersion {
            get { return _IsOnlineVersion; }
        }


        /// <summary>
        /// Comes from the OBDELIN-Protocol setting when it is exactly "true" or "false"; otherwise
        /// from whether the first request's URL starts with the local loopback prefix in Init,
        /// ignoring case.
        /// </summary>
        public static bool IsOBDELIN {
            get { return _IsOBDELIN; }
        }


		public static MenuTreeNode MenuTree {
            get { return _MenuTree; }
        } // property

        /// <summary>
        /// Stays null when web.config gives no SqlServer connection string.
        /// </summary>
        public static SqlClient SqlClient {
            get { return _SqlClient;  }
        } // property

        public static IAppModuleDef AppMod {
            get { return _AppMod; }
        } // property

        /// <summary>
        /// Changed only through CountSession, under its own lock.
        /// </summary>
        public static int SessionCnt {
            get { return _SessionCnt; }
        } // property

        /// <summary>
        /// DateTime.MinValue until Init starts.
        /// </summary>
        public static DateTime Started {
            get { return _Started; }
        } // property

        public static OSInfo OSInfo
        {
            get { return _OSInfo; }
        } // property

        /// <summary>
        /// Physical directory from the first request, with any trailing backslash removed.
        /// </summary>
        public static string ApplicationDirectory {
            get { return _AppDirectory; }
        } // property

        /// <summary>
        /// Null until Init; then holds fragments such as "&lt;script".
        /// </summary>
        public static List<string> ParamBadList {
            get { return _ParamBadList; }
        } // property
        
        /// <summary>
        /// A menu entry with this sortorder skips the ordered insert and is appended after its
        /// parent's existing children.
        /// </summary>
        private const int DefaultMenuSortorder = -1; 

        private static ModulePool _ModulePool = null;
        private static string _AppName;
        private static bool _IsOnlineVersion;
        private static bool _IsOBDELIN;
        private static MenuTreeNode _MenuTree = null;
        private static SqlClient _SqlClient = null;
        private static IAppModuleDef _AppMod = null;
        private static int _SessionCnt;
        private static string _AppDirectory;
        // Das lock-Objekt
        private static AutoResetEvent _WaitHandle = new AutoResetEvent(true);
        /// <summary>
        /// Set only when every Init step has run without an exception, so a failed Init is
        /// attempted again on the next call.
        /// </summary>
        private static bool _initDone = false;
        private static object _LockSessionCnt = new object();
        private static DateTime _Started = DateTime.MinValue;
        private static OSInfo _OSInfo = new OSInfo();
        /// <summary>
        /// Created by Init; UpdateFeeds, LoadFeeds and GetFeeds lock on this dictionary itself, so
        /// they need Init to have run, as lock throws on a null reference.
        /// </summary>
        private static Dictionary<string, RssFeed> _Feeds;

        /// <summary>
        /// Adds val, which may be negative, to the live session count; the lock keeps concurrent
        /// updates from losing changes.
        /// </summary>
        public static void CountSession(int val) {
            lock (_LockSessionCnt) {
                _SessionCnt += val;
            } // lock
        } // func


		public static void Clear() {
        } // func

        #region Productive Methods

		/// <summary>
		/// Sessions folder under the temp path, e.g. temp C:\Temp and AppName "shop" give
		/// C:\Temp\shop\Sessions.
		/// </summary>
		public static string SessionRootPath {
			get {
                return Path.Combine(Path.GetTempPath(), Path.Combine(WebApplication.AppName, "Sessions"));
			} 
		} // func


		/// <summary>
		/// Built from AppName, e.g. "shop" gives "shop\Environment".
		/// </summary>
		public static string RegRootKey {
			get {
				return _AppName + "\\Environment";
			}
		} // prop


        /// <summary>
        /// Every request may call this; the first successful run fills the shared state, and later
        /// calls find _initDone set and only pass through the gate.
        /// </summary>
        public static void Init(string callerSessionId, HttpRequest request) {
            // prevent from concurrent access
            lock (_WaitHandle) {
                // WaitOne blocks until the event is signaled and, as an auto-reset event,
                // unsignals it again, so one caller at a time proceeds; Reset keeps it unsignaled
                // and the lock makes the pair one step.
                _WaitHandle.WaitOne();
                _WaitHandle.Reset();
            } // lock

            if (!_initDone) {
                try {
                    _Started = DateTime.Now;
                    _Feeds = new Dictionary<string, RssFeed>();
                    // A root application path "/" leaves an empty name.
                    _AppName = request.ApplicationPath;
                    if (_AppName.StartsWith("/")) {
                        _AppName = _AppName.Substring(1, _AppName.Length - 1);
                    }
                    // Trimming the trailing backslash lets other members append "\web.config" or
                    // combine paths without a doubled separator.
                    _AppDirectory = request.PhysicalApplicationPath;
                    if (_AppDirectory.EndsWith("\\")) {
                        _AppDirectory = _AppDirectory.Substring(0, _AppDirectory.Length - 1);
                    }
                    Tracing.Init(WebApplication.ApplicationDirectory, WebApplication._AppName, WebApplication.AppName, null, true);
                    Tracing.Trace(callerSessionId, Tracing.Keys.Info, "WebApplication.Init", request.ApplicationPath, _AppDirectory);


                    Tracing.Trace(callerSessionId, Tracing.Keys.Info, "WebApplication.Init", "Create ModulePool", WebApplication.ApplicationDirectory);
                    _ModulePool = new ModulePool();
                    // The pool's Init returns the application module or null; its InitApplication
                    // gets phase 1 here, before the menu and settings are read, and phase 2 once
                    // SQL, bad list and session folders are done.
                    _AppMod = _ModulePool.Init(callerSessionId);
                    if (_AppMod != null) {
                        _AppMod.InitApplication(callerSessionId, 1);
                    } // if

                    // Runs after the pool exists, since the menu is built from its entries.
                    LoadMenuDefinition(callerSessionId);
                    // A missing setting reads as "", which falls to the URL check, e.g. a request
                    // to the loopback address turns OBDELIN on while one through a host name does
                    // not.
                    string obdelinFlag = ReadWebCfgAppSetting(WebConfigKeys.OBDELIN_PROTOCOL);
                    if (obdelinFlag == "true") {
                        _IsOBDELIN = true;
                    } else if (obdelinFlag == "false") {
                        _IsOBDELIN = false;
                    } else {
                        _IsOBDELIN = request.Url.AbsoluteUri.StartsWith("http://127.0.0.1", StringComparison.CurrentCultureIgnoreCase);
                    } // else

                    // The local OBDELIN mode is never treated as the online version, whatever the SQL
                    // setting says.
                    if (_IsOBDELIN) {
                        _IsOnlineVersion = false;
                    } else {
                        // is context database server given
                        string s = ReadWebCfgAppSetting(WebConfigKeys.SQL_SERVER);
                        _IsOnlineVersion = !string.IsNullOrEmpty(s);
                    } // else

                    // Leaves _SqlClient null when no connection string is configured.
                    InitSqlConnection(callerSessionId);
                    if (_SqlClient != null) {
                        Tracing.Trace(callerSessionId, Tracing.Keys.Info, "WebApplication.Init", "InitSqlConnection: success");
                    } else {
                        Tracing.Trace(callerSessionId, Tracing.Keys.Info, "WebApplication.Init", "InitSqlConnection: no parameter");
                    } // else

                    InitParamBadList();
                    // With 0 days every existing session folder counts as old enough, since any
                    // age in hours is at least 0, so all leftovers are cleared at startup on a
                    // separate thread.
                    CheckSessionDirectory(callerSessionId, 0);

                    if (_AppMod != null) {
                        _AppMod.InitApplication(callerSessionId, 2);
                    } // if

                    _initDone = true;
                } // try 
                catch (Exception ex) {
                    // The error is traced and _initDone stays false; fields set before the failure
                    // keep their values.
                    Tracing.Trace(callerSessionId, Tracing.Keys.Error, "WebApplication.Init", ex.ToString());
                } // catch
            } // if

            // Releases the next waiting caller, which then sees _initDone and skips the setup.
            _WaitHandle.Set();
		} // func


       

        /// <summary>
        /// Sets the application module and directory directly without Init, so nothing else is
        /// initialized.
        /// </summary>
        public static void SetDebugData(IAppModuleDef appMod, string webAppDir) {
            _AppMod = appMod;
            _AppDirectory = webAppDir;
        } // func


        /// <summary>
        /// Wraps the definition in new ModuleSettings and sets its Name to name, overwriting any
        /// earlier name; the pool is created here when none exists yet.
        /// </summary>
        public static void AddModuleDefinition(string name, ModuleDefinition mdef) {
            ModuleSettings ms = new ModuleSettings();
            mdef.Name = name;
            ms.DefObj = mdef;

            if (_ModulePool == null) {
                _ModulePool = new ModulePool();
            }
            _ModulePool.AddRegisteredModule(ms);
        } // end func

        private static List<string> _ParamBadList = null;
        /// <summary>
        /// Replaced with a new list on each successful Init.
        /// </summary>
        private static void InitParamBadList() {
            _ParamBadList = new List<string>();

            // tags
            _ParamBadList.Add("<script");
        } // func

        private static Hashtable _Mimetypes = null;
        /// <summary>
        /// Built on first read from ReadMimetypeDefinition and then reused.
        /// </summary>
        public static Hashtable MimeTypes {
            get {
                if (_Mimetypes == null) {
                    _Mimetypes = ReadMimetypeDefinition();
                }

                return _Mimetypes;
            }
        } // prop
        
        
        /// <summary>
        /// Keys are lower-case extensions with a leading dot, the form GetMimetype looks up.
        /// </summary>
        public static Hashtable ReadMimetypeDefinition() {
            // Typen siehe auch
            // http://www.freeformatter.com/mime-types-list.html
            
            Hashtable ht = new Hashtable();
            ht[".asf"]  = "video/x-ms-asf";
            ht[".asp"]  = "text/asp";	 
            ht[".avi"]  = "video/avi";
            ht[".bmp"]  = "image/bmp";
            ht[".css"]  = "text/css";
            ht[".doc"]  = "application/msword";
            ht[".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
            ht[".dsf"]  = "application/dsf"; 
            ht[".gif"]  = "image/gif";
            ht[".hit"]  = "application/hit";
            ht[".htm"]  = "text/html";
            ht[".html"] = "text/html";
            ht[".jpg"]  = "image/jpeg";
            ht[".midi"] = "audio/midi";
            ht[".mp3"]  = "audio/mpeg3";
            ht[".mpg"]  = "audio/mpeg";
            ht[".pdf"]  = "application/pdf";
            ht[".pgp"]  = "application/pgp";
            ht[".png"]  = "image/png";
            ht[".ppt"]  = "application/vnd.ms-powerpoint";
            ht[".rft"]  = "application/rft";
            ht[".rtf"]  = "application/rtf";
            ht[".sgml"] = "text/sgml";
            ht[".tiff"] = "image/tiff";
            ht[".txt"]  = "text/plain";
            ht[".wav"]  = "audio/wav";
            ht[".xls"]  = "application/vndms-excel";
            ht[".xml"]  = "text/xml";
            ht[".xsl"]  = "text/xml";
            ht[".xxx"]  = "application/octet-stream";
            ht[".zip"]  = "application/x-zip-compressed";
           
            return ht;
        } // func


        /// <summary>
        /// The extension is lower-cased and must include the dot, e.g. ".PDF" gives
        /// "application/pdf", while "pdf", null or an unlisted extension give
        /// "application/unknown".
        /// </summary>
        public static string GetMimetype(string extension) {

            Hashtable ht = WebApplication.MimeTypes;
            string key = extension != null ? extension.ToLower() : null;
            if (extension != null && ht != null && ht.ContainsKey(key)) {
                return (string) ht[key];
            }

            return "application/unknown";
        } // func


		#endregion

		#region Path functions

        /// <summary>
        /// Turns forward slashes into backslashes and appends to the application directory, e.g.
        /// "img/a.png" becomes C:\inetpub\shop\img\a.png; a leading slash makes the path rooted,
        /// and Path.Combine then returns it without the directory.
        /// </summary>
        public static string GetPhysicalPath(string appRelPath) {
            if (appRelPath == null) {
                return null;
            }

            return Path.Combine(_AppDirectory, appRelPath.Replace("/", "\\"));
        } 
  

        /// <summary>
        /// Builds a site-rooted URL path with forward slashes, e.g. "img\a.png" with appName "shop"
        /// gives "/shop/img/a.png"; appName falls back to AppName, and only when both are null is
        /// the converted path returned without a prefix.
        /// </summary>
        public static string GetLocalPath(string appRelPath, string appName = null) {
            if (appName == null) {
                appName = _AppName;
            }

            if (appRelPath == null) {
                return null;
            }

            if (appName != null) {
                return "/" + appName + "/" + appRelPath.Replace("\\", "/");
            }
            return appRelPath.Replace("\\", "/");
        } // method




        #endregion

	    #region Menu


		/// <summary>
		/// Replaces the tree with a fresh root on every call, so a reload does not duplicate
		/// entries; without a pool the root stays empty.
		/// </summary>
		public static void LoadMenuDefinition(string callerSessioId) {
            _MenuTree = new MenuTreeNode();

            if (_ModulePool != null) {
                foreach (ModulePool.MenuEntry e in _ModulePool.MenuEntries) {
                    AddMenuItem(callerSessioId, e);
                }
            } // if
        } // func


        /// <summary>
        /// Copies the entry's fields into a new node and files it under the root; an exception is
        /// traced and the node is still returned, though it may not be in the tree.
        /// </summary>
        private static MenuTreeNode AddMenuItem(string callerSessionId, ModulePool.MenuEntry mItem) {
            MenuTreeNode tn = new MenuTreeNode();
            try {
                tn.Key          = mItem.Name;
                tn.PageName     = mItem.PageName;
                tn.ModuleName   = mItem.ModuleName;
                tn.Selected     = mItem.Initialselected;

                AddMenuChildNode(_MenuTree, tn, mItem.Sortorder);
			} // try
			catch (Exception e) {
                Tracing.Trace(callerSessionId, Tracing.Keys.Error, "Application.AddItem", e.ToString());
			} // catch

            return tn;
        } // end func


        /// <summary>
        /// Inserts before the first child with a larger Sortorder, keeping ascending order and
        /// equal values in arrival order, e.g. children 10 and 30 with a new 20 give 10, 20, 30,
        /// and a second 10 lands after the first.
        /// </summary>
        private static void AddMenuChildNode(MenuTreeNode parentItem, MenuTreeNode item, int sortorder) {
            if (sortorder.Equals(DefaultMenuSortorder)) {

                item.Sortorder = sortorder;
                parentItem.ChildNodes.Add(item);
                return;
            } // if

            // bestimmt becomes true when such a child is found, leaving idx at its position;
            // otherwise the item is appended.
            bool bestimmt = false;
            int idx = -1;
            foreach (MenuTreeNode ctn in parentItem.ChildNodes) {
                idx++;
                if (ctn.Sortorder > sortorder) {
                    bestimmt = true;
                    break;
                } // if
            } // for

            if (bestimmt) {
                item.Sortorder = sortorder;
                parentItem.ChildNodes.Insert(idx, item);
                return;
            } // if

            item.Sortorder = sortorder;
            parentItem.ChildNodes.Add(item);
        } // end func


        /// <summary>
        /// Returns the first top-level entry marked Selected, or null when none is; the menu must
        /// already be built.
        /// </summary>
        public static MenuTreeNode GetInitialMenuItem() {
            return WebApplication.MenuTree.ChildNodes.Find(delegate(MenuTreeNode r) { return r.Selected; });
        } // func


        /// <summary>
        /// Opens the web.config in the application directory on every call and returns the value
        /// for key, or "" when the file or key is missing, since the collection's indexer yields
        /// null for an unknown key and the Value access then throws.
        /// </summary>
        public static string ReadWebCfgAppSetting(string key)
        {
            string value = "";
            if (File.Exists(_AppDirectory + "\\web.config")) {
                ExeConfigurationFileMap confFileMap = new ExeConfigurationFileMap();
                confFileMap.ExeConfigFilename = _AppDirectory + "\\web.config";
                Configuration cfg = ConfigurationManager.OpenMappedExeConfiguration(confFileMap, ConfigurationUserLevel.None);
                KeyValueConfigurationCollection keyValColl = cfg.AppSettings.Settings;
                try {
                    value = keyValColl[key].Value;
                }
                catch {
                    value = "";
                }
            }
            return value;
        }

      #endregion

        #region Tools

        /// <summary>
        /// HttpUtility encodes spaces as "+", which keepSpace turns back into spaces, e.g. "a
        /// b&amp;c" gives "a+b%26c" or "a b%26c"; a literal plus is encoded as %2B and is not
        /// affected. Null passes through.
        /// </summary>
        public static string UrlEncode(string s, bool keepSpace = false) {
            if (s != null) {
                s = HttpUtility.UrlEncode(s);
                if (keepSpace) {
                    s = s.Replace("+", " ");
                }
            } // if
            return s;
        } // func 


        public static string UrlDecode(string s) {
            return HttpUtility.UrlDecode(s);
        } // func 

        /// <summary>
        /// E.g. "x.gif" with AppName "shop" gives "/shop/modules/kernel/images/x.gif".
        /// </summary>
        public static string CreateIconUrl(string linkImage) {
            return "/" + AppName + "/modules/kernel/images/" + linkImage;
        } // func
        

        /// <summary>
        /// Maps a file name or extension to a document icon group, e.g. "Report.PPTX" becomes "ppt"
        /// and the URL ends in button/document_ppt.gif.
        /// </summary>
        public static string CreateIconUrlFromExt(string ext) {
            const string TEMP_PATH = "button/document_{0}.gif";
            
            // Only input longer than one character with a dot is reduced to its lower-case
            // extension; a bare "pdf" is used as given and matched with case, so "PDF" and null
            // end as "unknown".
            if (ext != null && ext.Length > 1 && ext.IndexOf(".") >= 0) {
                ext = System.IO.Path.GetExtension(ext);
                if (ext.Length > 0) {
                    ext = ext.Substring(1);
                }
                ext = ext.ToLower();
            }
             
            // Several extensions share one icon; the listed document types keep their own name and
            // anything else uses the unknown icon.
            switch (ext) {
                case "ppt":
                case "pptx":
                    ext = "ppt";
                    break;
                case "html":
                case "htm":
                    ext = "html";
                    break;
                case "avi":
                case "mov":
                case "wmv":
                    ext = "avi";
                    break;
                case "png":
                case "gif":
                case "tif":
                case "tiff":
                case "jpeg":
                case "jpg":
                case "bmp":
                    ext = "png";
                    break;
                case "doc":
                case "docx":
                case "pdf":
                case "xls":
                case "csv":
                case "zip":
                case "multi":
                    break;
                default:
                    ext = "unknown";
                    break;
            } // switch

            string iconPath = string.Format(TEMP_PATH, ext);
            return CreateIconUrl(iconPath);
        } // end func


        #endregion

        #region SQL


        /// <summary>
        /// Callback handed to SqlClient; statements and errors are both traced at Debug level, with
        /// contextInfo in the session id slot.
        /// </summary>
        private static void ReportSqlMessage(SqlClient.MessageTypes mtp, string contextInfo, string msg) {
            if (mtp == SqlClient.MessageTypes.Statement) {
                Tracing.Trace(contextInfo, Tracing.Keys.Debug, "SQL Statement", msg);
            } else {
                Tracing.Trace(contextInfo, Tracing.Keys.Debug, "SQL Error", msg);
            } // else
        } // func


        private static void InitSqlConnection(string callerSessionId) {
            string parms = GetConstrFromWebConfig();
            if (parms != null) {
                _SqlClient = new SqlClient(parms, ReportSqlMessage);
            } // if
        } // func


        /// <summary>
        /// The SqlServer setting is a connection string to which the decrypted SqlPwd is appended,
        /// e.g. "server=db;user id=app" and password pw give "server=db;user id=app;password=pw";
        /// an empty result becomes null, which means no SQL client.
        /// </summary>
        private static string GetConstrFromWebConfig() {
            // ist um ggfs auf eine alternative Datenbank umzustellen
            string parms = ReadWebCfgAppSetting(WebConfigKeys.SQL_SERVER);
            if (!string.IsNullOrEmpty(parms)) {
                string j = ReadWebCfgAppSetting(WebConfigKeys.SQL_PWD);
                if ( !string.IsNullOrEmpty(j)) {
                    j = Cryptography.Decrypt(j);
                    if (j != null) {
                        parms = parms + ";password=" + j;
                    } // if
                } // if
            } // if

            if (parms == string.Empty) {
                parms = null;
            }

            return parms;
        } // func


        #endregion

        #region Tracing

        /// <summary>
        /// Writes the session count, the session object counter and the process and available
        /// memory in megabytes to the trace.
        /// </summary>
        public static void TraceStatistics(string sessionID) {
            Tracing.Trace(sessionID, Tracing.Keys.Info, "Statistics", "Sessions alive: " + SessionCnt, "Objects: " + Session.Finalizer.SessionCounter);
            Tracing.Trace(sessionID, Tracing.Keys.Info, "Statistics", "Process Memory [Mb]: " + OSInfo.ProcessMemory, "Available Memory [Mb]: " + OSInfo.AvailableMemory);
        } // func

        
        #endregion

        #region Session handling

        /// <summary>
        /// Counts the session folders and, when daysToClear is 0 or more, clears the old ones on a
        /// background thread, so the return value counts folders before any are deleted. Returns 0
        /// when the session root does not exist yet.
        /// </summary>
        public static int CheckSessionDirectory(string sessionID, int daysToClear) {
            string rootPath = WebApplication.SessionRootPath;
            DirectoryInfo[] dirs = null;
            if (rootPath != null) {
                DirectoryInfo diTmp = new DirectoryInfo(rootPath);
                // Only the direct subfolders of the session root are counted and passed on.
                dirs = diTmp.Exists ? diTmp.GetDirectories() : null;
                if ( (dirs != null) && (daysToClear >= 0) ) {
                    // A new Thread is a foreground thread by default, so the process waits for the
                    // clearing to finish before it exits.
                    Thread th = new Thread(ClearSessionDirectory);
                    ClearSessionDirParams p = new ClearSessionDirParams();
                    p.SessionDirs = dirs;
                    p.DaysToClear = daysToClear;
                    p.SessionID = sessionID;
                    th.Start(p);
                } // if
            } // if

            if (dirs != null) {
                return dirs.Length;
            } 
            return 0;
        } // method


        /// <summary>
        /// Bundles the arguments, because a thread start takes a single object.
        /// </summary>
        internal class ClearSessionDirParams {
            internal DirectoryInfo[] SessionDirs;
            internal int DaysToClear;
            internal string SessionID;
        } // class


        /// <summary>
        /// Clears each folder created at least DaysToClear times 24 hours ago, e.g. 2 days means
        /// folders 48 hours or older; counts of cleared and skipped folders are traced, and an
        /// exception ends the loop and is traced.
        /// </summary>
        private static void ClearSessionDirectory(object o) {
            ClearSessionDirParams dirParams = o as ClearSessionDirParams;
            if (dirParams != null) {
                try {
                    Tracing.Trace(dirParams.SessionID, Tracing.Keys.Info, "ClearSessionDirectory.Start", dirParams.SessionDirs.Length.ToString());

                    int cntDeleted = 0; int cntSkipped = 0;
                    // heute is taken once, so every folder is measured against the same moment.
                    DateTime heute = DateTime.Now;
                    foreach (DirectoryInfo di in dirParams.SessionDirs) {
                        DateTime created = di.CreationTime;
                        TimeSpan dt = heute - created;
                        if (dt.TotalHours >= (24 * dirParams.DaysToClear)) {
                            if (Pelvitix.Util.OFile.ClearDirectory(di.FullName, false, true)) {
                                cntDeleted++;
                            } else {
                                cntSkipped++;
                            } // else
                        } else {
                            cntSkipped++;
                        } // else

                    } // each

                    Tracing.Trace(dirParams.SessionID, Tracing.Keys.Info, "ClearSessionDirectory.Finished", "Deleted:", cntDeleted.ToString(), "Skipped:", cntSkipped.ToString());
                } // try
                catch (Exception e) {
                    Tracing.Trace(dirParams.SessionID, e);
                } // catch
            } // if
        } // method


        #endregion

        #region Feeds

        /// <summary>
        /// Bundles the session id and URL list for the loader thread.
        /// </summary>
        internal class FeedLoaderParams {
            internal string SessionId;
            internal List<string> UpdateList;
        } // class

        /// <summary>
        /// Queues a URL when forced, not yet cached, or read 30 minutes ago or earlier, e.g. a feed
        /// read at 10:00 is fetched again from 10:30; loading runs on a new thread, so GetFeeds
        /// sees results only later, and a URL still loading is queued again by a second call.
        /// </summary>
        public static void UpdateFeeds(string sessionId, List<string> urls, bool forceUpdate = false) {
            if (urls != null) {
                List<string> updateList = new List<string>();
                lock (_Feeds) { 
                    foreach (string url in urls) {
                        Tracing.Trace(sessionId, Tracing.Keys.Info, "UpdateFeeds", "CheckUrl", url);
                        RssFeed tmp;
                        if (forceUpdate || ! _Feeds.TryGetValue(url, out tmp) ) {
                            updateList.Add(url);
                        } else { 
                            // Feed schon bekannt, prüfen ob überfällig
                            if (tmp.ReadTime.AddMinutes(30) <= DateTime.Now) {
                                updateList.Add(url);   
                            } // if 
                        } // else
                    } // each
                } // lock

                if (updateList.Count > 0) {
                    Thread th = new Thread(LoadFeeds);
                    FeedLoaderParams p = new FeedLoaderParams();
                    p.UpdateList = updateList;
                    p.SessionId = sessionId;
                    th.Start(p);
                } // if
            } // if
        } // func


        /// <summary>
        /// Each URL is fetched on its own; a failure is traced and the loop goes on, and a failed
        /// fetch leaves any older cached copy with its old ReadTime, so the next UpdateFeeds queues
        /// it again.
        /// </summary>
        private static void LoadFeeds(Object o) {
            FeedLoaderParams feedParams = o as FeedLoaderParams;
            if (feedParams != null) {
                foreach (string url in feedParams.UpdateList) {
                    try {
                        Tracing.Trace(feedParams.SessionId, Tracing.Keys.Info, "LoadFeeds", url);
                        // The download runs outside the lock, so UpdateFeeds and GetFeeds are not
                        // held up while it waits.
                        string infMsg; RssFeed feed = XMLFile.CreateFromUrl<RssFeed>(url, out infMsg);
                        if (feed != null) {
                            feed.ReadTime = DateTime.Now;
                            lock (_Feeds) {
                                _Feeds[url] = feed;
                            }
                        } else {
                            if (infMsg != null) {
                                Tracing.Trace(feedParams.SessionId, Tracing.Keys.Info, "LoadFeeds", infMsg);
                            }
                        } // else
                    } catch (Exception e) {
                        Tracing.Trace(feedParams.SessionId, e);
                    }
                }
            } // if
        } // func


        /// <summary>
        /// Collects the channels of the cached feeds for the given URLs, in list order, into one
        /// new RssFeed; uncached URLs are skipped and a null list yields an empty feed.
        /// </summary>
        public static RssFeed GetFeeds(List<string> urls) {
            RssFeed merged = new RssFeed();
            if (urls != null) {
                lock (_Feeds) {
                    foreach (string url in urls) {
                        RssFeed tmp;
                        if (_Feeds.TryGetValue(url, out tmp)) {
                            merged.Channels.AddRange(tmp.Channels);
                        } // if
                    } // each
                } // lock
            } // if

            return merged;
        } // func
        

        #endregion
    } // class
} // ns
