using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Web;

using Pelvitix.Util;

namespace Pelvitix.Webframework
{
    /// <summary>
    /// <remarks>Sonderfall Browser reload (F5)! Dann ist alles wie neu. Die interne Uhr laeuft weiter, wegen der
    /// letzten Aktualisierungstabelle</remarks>
    /// </summary>
    public class Session
    {
        private MainMenu _MainMenu;

        /// <summary>
        /// Results parked by TransferResults for a different dialog thread; created lazily by
        /// InitPendingResults.
        /// </summary>
        public List<WebDataStructure> PendingResults;

        #region Ressourcenverwaltung ausserhalb von GC

        /// <summary>Freigabe-Gefaess einer Session. ZU BEACHTEN, dass hier keine Tracing-Ausgaben stehen duerfen, da sonst die Performance erheblich verschlechtert wird</summary>
        public class Finalizer
        {
            /// <summary>
            /// Counts Finalizer objects not yet collected, shared across all sessions; every change
            /// happens under _LockSessionCnt.
            /// </summary>
            private static int _SessionCounter = 0;
            private static object _LockSessionCnt = new Object();
            internal Stack _Threads = new Stack();
            private int _SessionNo;
            private string _SessionID;
            /// <summary>
            /// Ever-increasing number, never decremented, so temp folder names stay unique even
            /// when an IIS session ID is reused.
            /// </summary>
            private static int _SessionNoCnt = 0;

            /// <summary>Anzahl der noch gueltigen Sessions</summary>
            public static int SessionCounter
            {
                get { return _SessionCounter; }
            }

            public Finalizer(string sessionID)
            {
                bool lockTaken = false;
                try
                {
                    // Monitor.Enter with lockTaken guarantees the lock is only released if it was
                    // actually acquired.
                    Monitor.Enter(_LockSessionCnt, ref lockTaken);
                    _SessionCounter++;
                    _SessionNo = ++_SessionNoCnt;
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(_LockSessionCnt);
                }
                _SessionID = sessionID;
            }
            public void Close()
            {
                try
                {   // steht immer eine Schleife in der Hauptprozedur, die auf weitere Events wartet.
                    // Das ResetEvent soll diese in einen anderen Thread schalten, in dem die Ressourcen und der Thread selbst freigegeben wird.
                    ClearThreads();
                    // Runs after the dialogs have been aborted so none of them still writes into
                    // the folder being deleted.
                    ClearTempPath(false);
                }
                catch (Exception ex)
                {
                    Pelvitix.Util.Tracing.Trace(_SessionID, Tracing.Keys.ERROR, "Finalizer.Close", new String[] { ex.ToString() });
                }
             }

            public void ClearThreads()
            {
                // Pops each dialog before aborting it, so an exception leaves the rest on the
                // stack for a later call.
                while (_Threads!=null && _Threads.Count>0)
                {
                    ObdelinDialog dlg = (ObdelinDialog)_Threads.Pop();
                    dlg.Abort();
                }
            }

            /// <summary>
            /// Runs on the GC finalizer thread; any exception is swallowed because one escaping a
            /// finalizer would end the process.
            /// </summary>
            ~Finalizer()
            {
                try
                {
                    bool lockTaken = false;
                    try
                    {
                        Monitor.Enter(_LockSessionCnt, ref lockTaken);
                        // Decremented only here, so SessionCounter includes sessions already
                        // closed but not yet collected.
                        _SessionCounter--;
                    }
                    finally
                    {
                        if (lockTaken) Monitor.Exit(_LockSessionCnt);
                    }
                    Close();

                    Pelvitix.Util.Tracing.Trace(
                        _SessionID, Tracing.Keys.RESOURCEUSAGE, "~Session",
                        new String[] { "R.I.P. Objects remaining: " + _SessionCounter.ToString()
                                     + ", thereof alive: " + WebApplication.SessionCnt.ToString() }
                    );
                }
                catch (Exception)
                {
                }
            }

            //---------------------------------------------
            internal string TempPath
            //---------------------------------------------
            {
                get
                {
                    string tempRootPath = WebApplication.SessionRootPath;
                    // E.g. session number 7 with ID "abc" gives "<root>/0007_abc"; numbers above
                    // 9999 simply get more digits.
                    string tempPath = Path.Combine(tempRootPath, _SessionNo.ToString("0000") + "_" + _SessionID);
                    return tempPath;
                }
            }

            /// <summary>Clear the session directory</summary>
            internal bool ClearTempPath(bool keepOrCreate)
            {
                string tempPath = TempPath;
                int deletedCount = 0;
                string[] excpts = null;
                // When the folder is kept or created, its "resources" subfolder is spared.
                if (keepOrCreate) excpts = new string[] { "resources" };
                OFile.ClearDirectory(tempPath, keepOrCreate, true, out deletedCount, excpts);
                Pelvitix.Util.Tracing.Trace(_SessionID, Tracing.Keys.PAGENAVIGATION, "ClearTempPath", new string[] { deletedCount.ToString(), System.Environment.UserName });
                // Reports whether the folder exists afterwards, so with keepOrCreate false, true
                // means it could not be removed.
                return System.IO.Directory.Exists(tempPath);
            }
        }
        #endregion

        #region Variablen

        /// <summary>Flags, die beschreiben, welche Objekte jetzt an den Client transferiert werden sollen.</summary>
        public TransferRequestFlags TransferRequest;
        /// <summary>
        /// Bit flags combined with |; ProcessSessionStateChanges resets them to 0 after every
        /// cycle.
        /// </summary>
        public enum TransferRequestFlags { 
            TransferBreadCrumbs = 0x01,
            RefreshBreadCrumbs =  0x02
        }

        /// <summary>Das Freigabe objekt der Session</summary>
        private Finalizer _Finalizer;

        private string _Scheme;
        private string _Host;
        private string _Port;

        /// <summary>Referenz auf das Session-Umgebungsobjekt mit den beschreibenden Variablen</summary>
        private SessionEnv _Environment;

        /// <summary>Format definition object for this session</summary>
        private Format _Format;

        /// <summary>Der aktuelle Benutzer</summary>
        private IUser _CurrentUser;

        public ObdelinDialog MainThread;

        /// <summary>Der momentane Result-Dialog = Dialog, der die Mehrfacheingaben uebernimmt</summary>
        private ObdelinDialog _CurrentResultThread;

        /// <summary>Windows-ID der Session (zur Erzeugung von Ident-Namen, die eindeutig sein muessen)</summary>
        private string _WinId;

        /// <summary>ID der Session</summary>
        private string _ID;

        // letze Pending Message (Ausgabe von Ziel EXCEPTION im Frame annotations des OBDELIN-Clienten)
        private string _PendingMessage;

        /// <summary>Object with all information about browser client of this connection</summary>
        private BrowserDescription _CurrentBrowser;

        /// <summary>List of already loaded modules (Connektoren) for this framework web session</summary>
        private Dictionary<string, Module> _Modules = new Dictionary<string, Module>();

        List<ICookieable> _PendingCookies = new List<ICookieable>();

        #endregion

        #region Eigenschaften
        public string Scheme
        {
            get { return _Scheme; }
        }

        public SessionEnv Environment
        {
            get { return _Environment; }
        }

        public Format Format
        {
            get { return _Format; }
        }

        public IUser CurrentUser
        {
            get { return _CurrentUser; }
        }

        public ObdelinDialog CurrentResultThread
        {
            get { return _CurrentResultThread; }
        }

        public string WinId
        {
            get { return _WinId; }
        }

        public string ID
        {
            get { return _ID; }
        }

        public string PendingMessage
        {
            get { return _PendingMessage; }
            set { _PendingMessage = value; }
        }
        public List<ICookieable> PendingCookies
        {
            get { return _PendingCookies; }
        }

        public BrowserDescription CurrentBrowser
        {
            get { return _CurrentBrowser; }
        }
        public MainMenu MainMenu
        {
            get { return _MainMenu; }
        }
        public ObdelinDialog CurrentDialog
        {
            // The top of the dialog stack is the active dialog; null when the stack is empty.
            get { return _Finalizer._Threads.Count > 0 ? (ObdelinDialog)_Finalizer._Threads.Peek() : null; }
        }
        public Dictionary<string, Module> Modules
        {
            get { return _Modules; }
        }

        //--------------------------------------------
        public Stack Threads
        //--------------------------------------------
        {
            get { return _Finalizer._Threads; }
        }

        /// <summary>Alle Objekte werden mit einer eindeutigen ID versehen, die sich im neuen Dialogfenster und im Men&uuml;
        /// wiederfindet. Die ID hat die Form xxx-XXXXXXX_yyyTT, wobei xxx die innere Windows-ID (Stack-Postion eindeutig, die immer 
        /// weiterzaehlt), die xxx-XXXXXXXX ist die aeussere Windows-ID (Session-ID im IIS), yyy die Nummer des Dialoges (in Windows innerhalb des 
        /// Threads fix, 999=Hauptdialog und ist im Thread eindeutig -> Eindeutigkeit S xxx-XXXXXXX_yyy) und TT ist Sessionweit eindeutig
        /// und wird bei jedem abruf hochgezaehlt.</summary>
        /// <date>12.10.09</date>
        private int _DlgCnt = 0;
        /// <summary>Der Hauptmenuedialog wird immer mitgedreht, da der Z&auml;hler fuer die gesamte Session gilt.
        /// Der Zaehler wird aus 3 Ziffern (0-999) gebildet, wird bei jedem Zugriff um eins erhoeht (bei 999 springt er um).</summary>
        public string KeyCounter
        {
            get
            {
                // Post-increment then modulo gives 000..999 and wraps, e.g. the 1001st read
                // returns "000" again. Not synchronised between threads.
                int counterValue = _DlgCnt++ % 1000;
                return String.Format("{0:000}", counterValue);
            }
        }

        public string TemplatePageSuffix
        {
            // Throws if read before Init has created _Environment.
            get { return (string)_Environment.GetValue("PageSuffix"); }
        }
        #endregion

        //-----------------------------------------------------------
        public Session(string sessionID, BrowserDescription browser)
        //-----------------------------------------------------------
        {
            // The menu is created before _Finalizer, so the MainMenu constructor must not touch
            // Threads or CurrentDialog.
            _MainMenu = new MainMenu(this);

            _Finalizer = new Finalizer(sessionID);
            _ID = sessionID;
            _CurrentBrowser = browser;
        }

        //-----------------------------------------------------------
        public void FinalizeSession()
        //-----------------------------------------------------------
        {   // Wird beim Monitor-Ereignis für Timeout aufgerufen
            Pelvitix.Util.Tracing.Trace(
                _ID, Tracing.Keys.RESOURCEUSAGE,
                "FinalizeSession",
                new String[] { "Objects remaining: " + Session.Finalizer.SessionCounter.ToString(),
                               ", thereof alive: " + WebApplication.SessionCnt.ToString() }
            );
            // Flags release in the environment before the finalizer closes dialogs and removes the
            // temp folder.
            _Environment.SetValue("ReleaseResources", true);

            _Finalizer.Close();
        }

        // wird bei Anmeldevorgang aufgerufen
        //-----------------------------------------------------------
        public void CreateNewWinId()
        //-----------------------------------------------------------
        {
            DateTime now = DateTime.Now;
            // Day of year plus time to milliseconds, e.g. day 42 at 14:03:05.123 gives
            // "42-140305.123"; not unique across years.
            _WinId = now.DayOfYear + "-" + now.ToString("HHmmss.fff");

            Pelvitix.Util.Tracing.Trace(this._ID, Tracing.Keys.PAGENAVIGATION, "NewWinId", new String[] { this._WinId });
        }

        //-----------------------------------------------------------
        public void Clear()
        //-----------------------------------------------------------
        {
            _MainMenu.Clear();

            // Aborts dialogs but, unlike Close, leaves the temp folder in place.
            _Finalizer.ClearThreads();
            // die Module müssen auch gelöscht werden, die halten sonst noch den IUser in der Datenbank
            foreach (KeyValuePair<string, Module> kvp in _Modules)
            {
                kvp.Value.Clear();
            }
            // Bei der Modulinitialisierung wird die CurrentUser von den anderen Modules angefordert. Daher muss die Modulliste hier unberührt bleiben.
        }

        //-----------------------------------------------------------
        public bool ClearTempPath(bool keepOrCreate)
        //-----------------------------------------------------------
        {
            return _Finalizer.ClearTempPath(keepOrCreate);
        }

        public void InitPendingResults()
        {
            if (PendingResults == null) PendingResults = new List<WebDataStructure>();
        }

        public string GetTempPath()
        {
            string tempPath = _Finalizer.TempPath;
            // The folder is created only when it is missing, so existing files survive.
            if (!System.IO.Directory.Exists(tempPath)) OFile.ClearDirectory(tempPath, true, true);
            return tempPath;
        }

        private IAppModule _AppMod = null;
        /// <summary>get active application module</summary>
        public IAppModule AppMod
        {
            get
            {
                if (_AppMod == null)
                {
                    IAppModuleDef appDef = WebApplication.AppMod;
                    if (appDef != null)
                    {   // only for defined apps
                        // Cached once found; a null result is retried on every access.
                        _AppMod = GetModule(((ModuleDefinition)appDef).Name) as IAppModule;
                    }
                }
                return _AppMod;
            }
        }
        public KernelModule KernelModule
        {
            get
            {
                return (KernelModule)GetModule("Kernel");
            }
        }
        public Translation AppModTranslation
        {
            get
            {
                // Throws when no application module is defined, since AppMod is then null.
                return ((Module)AppMod).Translation;
            }
        }

        public Translation KernelTranslation
        {
            get
            {   // Achtung: Hier wird eine Kernelabhaengigkeit angenommen.
                return GetTanslation("Kernel");
            }
        }

        public Translation GetTanslation(string moduleName)
        {
            Translation translation = null;
            Module mod = GetModule(moduleName);
            if (mod != null) translation = mod.Translation;
            // Always returns a Translation; an empty one is used when the module or its
            // translation is missing.
            if (translation == null) translation = new Translation();
            return translation;
        }

        /// <date>2007-07-26 19:42:44.000 ApplicationRootname/Rootpath entfernt und im Web.config abgebaut</date>
        /// <date>30.08.2008 Versionsentfernung</date>
        /// <returns>
        /// null - alles fest
        /// sonst Hinweistext
        /// </returns>
        //-------------------------------------------------------------------------
        public string Init(HttpRequest request, Hashtable query)
        //-------------------------------------------------------------------------
        {
            string retCreateSession = null;
            try
            {
                // Must come first; the module pool and application settings used below depend on
                // it.
                WebApplication.Init(_ID, request);

                if (request != null)
                {
                    _Scheme = request.Url.Scheme;
                    _Host = request.Url.Host;
                    _Port = Convert.ToString(request.Url.Port);
                    Pelvitix.Util.Tracing.Trace(this._ID, Tracing.Keys.RESOURCEUSAGE, "Start", new String[] { request.Url.ToString() });
                }
                // Initialisierung des Environment für Browser-Sonderfälle, den Browser auf evtl. Javascript-Fehler
                // untersucht und diese dann an den Client geschickt werden soll. Im Environment wird der Browsermehrwert und die Umgebung gepflegt
                _Environment = new SessionEnv(this);

                if (WebApplication.ModulePool != null)
                {   // ggf. Module mit LoadTime erzeugen
                    foreach (KeyValuePair<string, ModuleSettings> reg in WebApplication.ModulePool.RegisteredModules)
                    {
                        if (reg.Value.DefObjData.loadOnStartup)
                        {
                            // Startup modules are created here so they exist before the
                            // environment and application module are initialised.
                            GetModule(reg.Value.DefObjData.name);
                        }
                    }
                }

                // Anmeldename aus SharePoint verfügbar machen
                _Environment.SetValue("CurrentUserLogin", GetCurrentHttpUserName());

                // Initialisiert alle Elemente für dieses Objekt mit den passenden Environmentvariablen. Nach der Objekterzeugung müssen DIE Umgebungsvariablen nachgezogen werden.
                _Environment.Init(CurrentUser);

                {   // Wirt-Session
                    IAppModule Mod = AppMod;
                    if (Mod != null)
                    {
                        AppMod.InitSession(this, request, query);
                    }
                }

                // A null request is traced without URL.
                Pelvitix.Util.Tracing.Trace(_ID, Tracing.Keys.PAGENAVIGATION, "Session.Init done.", new String[] { WebApplication.SessionCnt.ToString(), request != null ? request.Url.ToString() : null });

            }
            catch (Exception ex)
            {
                // Returns the error text instead of throwing; null means success.
                retCreateSession = ex.ToString();
            }
            return retCreateSession;
        }

        public void SetDebugData(IAppModule appMaod)
        {
            this._AppMod = appMaod;
        }

        //-------------------------------------------------------------------------
        public string GetCurrentHttpUserName()
        //-------------------------------------------------------------------------
        {
            try
            {
                return System.Web.HttpContext.Current.User.Identity.Name;
            }
            catch
            {
                return null;
            }
        }

        //-------------------------------------------------------------------------
        public void SetFormatInfo()
        //-------------------------------------------------------------------------
        {
            _Format = new Format( this, (WebApplication.AppMod != null) ? WebApplication.AppMod.FmtAllowThousands : true);
        }
         
        //-------------------------------------------------------------------------
        #region Synch for Threads
        //-------------------------------------------------------------------------
        private EventWaitHandle _MainThreadWaitHandle = new AutoResetEvent(false);

        //-------------------------------------------------------------------------
        /// <summary>stop</summary>
        /// <date>2007-07-26 17:37:19.000 wait </date>
        public void ThreadSignalRed()
        //-------------------------------------------------------------------------
        {
            // With an AutoResetEvent, Reset blocks the next wait until ThreadSignalGreen.
            _MainThreadWaitHandle.Reset();
        }

        //-------------------------------------------------------------------------
        public void ThreadSignalWait()
        //-------------------------------------------------------------------------
        {
            // Blocks indefinitely; only ThreadSignalGreen releases it, and each Set releases a
            // single waiter.
            _MainThreadWaitHandle.WaitOne();
        }

        //-------------------------------------------------------------------------
        public void ThreadSignalGreen(ObdelinDialog resultSource)
        //-------------------------------------------------------------------------
        {
            // The result source is stored before Set so the woken thread sees it.
            _CurrentResultThread = resultSource;
            _MainThreadWaitHandle.Set();
        }


        #endregion


        //-------------------------------------------------------------------------
        //-------------------------------------------------------------------------
        // Funktion, um Anfragen ueber ein oder mehrere Datasets in einem Hashmap an die Session
        public void PerformDataChangeLoop(Queue queryQueue, List<WebDataStructure> resultList, ref ServerEvents currentServerEvent)
        //-------------------------------------------------------------------------
        //-------------------------------------------------------------------------
        {
            Pelvitix.Util.Tracing.Trace(this._ID, Tracing.Keys.PAGENAVIGATION, "Session.PerformDataChangeLoop", new String[] { "Start" });

            _MainMenu.Navigation.Clear();
            ServerEvents newServerEvent;
            // Peek rather than Dequeue: handlers receive the whole queue and see the current query
            // at its head; it is removed only after handling, so handlers must not dequeue it
            // themselves.
            while (queryQueue.Count > 0)
            {
                Hashtable query = (Hashtable)queryQueue.Peek();
                string moduleName = Module.GetQueryParam(query, "MODULE");
                newServerEvent = currentServerEvent;
                // A query without MODULE goes to the page selected in the main menu; with no
                // selected page it is ignored.
                if (String.IsNullOrEmpty(moduleName))
                {   // die ausgewaehlte Seite aussuchen
                    ObdelinPage page = MainMenu.CurrentPage;
                    if (page!=null)
                    {
                        newServerEvent = page.GetDataChanges(queryQueue, resultList);
                    }
                }
                else
                {   // das gewaehlte Modul anstossen
                    Module module = GetModule(moduleName);
                    if (module != null)
                    {
                        newServerEvent = module.GetDataChanges(queryQueue, resultList);
                    }
                }

                // falls ein Modul einen hoeheren Level anfordert, so bleibt dieser uebrig
                if (newServerEvent > currentServerEvent) currentServerEvent = newServerEvent;

                queryQueue.Dequeue();
            }
            // Session-level results are appended once, after all queries have been handled.
            newServerEvent = ProcessSessionStateChanges(resultList, currentServerEvent);
            if (newServerEvent > currentServerEvent) currentServerEvent = newServerEvent;
        }

        //-------------------------------------------------------------------------
        private ServerEvents ProcessSessionStateChanges(List<WebDataStructure> resultList, ServerEvents currentServerEvent)
        //-------------------------------------------------------------------------
        {
            //--
            // Breadcrumb
            ServerEvents newEvent = _MainMenu.CreateBcAndContent(resultList);

            if ((this.TransferRequest & TransferRequestFlags.RefreshBreadCrumbs) != 0)
            {
                // A refresh implies a transfer, so breadcrumbs are both reloaded and sent.
                TransferRequest |= TransferRequestFlags.TransferBreadCrumbs;
                this._MainMenu.ReloadBreadCrumbCaptions();
            }
            if ((this.TransferRequest & TransferRequestFlags.TransferBreadCrumbs) != 0)
            {
                resultList.Add(this._MainMenu.GetBreadCrumbWDS());
            }

            TransferRequest = 0;

            // Requires a defined application module and a current dialog; both are dereferenced
            // without null checks.
            AppMod.ProcessSessionStateChanges(resultList);

            WebDataStructure wds = WebDataStructure.AddCommand(resultList, WebDataStructure.CommandKeys.Dirtyflag, null);
            // Uses the cached field, which is set by the AppMod call just above.
            wds.Selected = _AppMod.Dirtyflag;

            CurrentDialog.SetSectionDefault(resultList);

            return newEvent;

        }

        public ObdelinDialog FindDialog(string dlgIdent)
        {
            foreach (ObdelinDialog dlg in this.Threads)
            {
                if (dlg.DialogIdent == dlgIdent)
                {
                    return dlg;
                }
            }
            return null;
        }

        /// <date>17.12.2007, 11.04.2007, Startmodul Init entfernt, da man es sich sparen kann, bzw. der Entwickler kann selbst Initialkommandos an seine Module schicken</date>
        //-------------------------------------------------------------------------
        public Module GetModule(string name)
        //-------------------------------------------------------------------------
        {
            Module module = null;
            try
            {
                // Module names are case-insensitive; the cache key is the upper-cased name. A null
                // name throws and is traced, returning null.
                string moduleName = name.ToUpper();

                //Ask for the module in the page modules' hash
                if (_Modules.ContainsKey(moduleName))
                {   // already created
                    module = _Modules[moduleName];
                }
                else
                {   // create new module from the global pool for this session
                    ModuleDefinition moduleDef = WebApplication.ModulePool.GetModuleDefinition(moduleName);
                    if (moduleDef != null)
                    {
                        module = moduleDef.CreateModule(this);
                        if (module != null)
                        {   // store in local session pool  ----  this module is a Dataset, SimpleWebPage or CompoundDocument
                            // Cached per session so each module is created only once; a module
                            // whose creation returns null is not cached and is tried again next
                            // time.
                            _Modules.Add(moduleName, module); // avoid more objects
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tracing.Trace(_ID, ex);
            }
            return module;
        }

        //-------------------------------------------------------------------------
        public void ResetModules()
        //-------------------------------------------------------------------------
        {
            MainMenu.SelectedKey = null;
            foreach (KeyValuePair<string, Module> kvp in _Modules)
            {
                kvp.Value.Reset();
            }
        }

        //-------------------------------------------------------------------------
        public bool SetCurrentUser(IUser user)
        //-------------------------------------------------------------------------
        {
            bool isOk = false;
            
            // Assigned even when null, so a null user also logs out.
            _CurrentUser = user;

            if (_CurrentUser != null)
            {
                // The environment is initialised again for the new user before the login name is
                // overwritten.
                _Environment.Init(_CurrentUser);
                // Anmeldename aus SharePoint verfügbar machen
                _Environment.SetValue("CurrentUserLogin", _CurrentUser.Login);
                isOk = true;
            }
            return isOk;
        }

        //-------------------------------------------------------------------------
        public void Logout()
        //-------------------------------------------------------------------------
        {   // wenn vorher ein Login war!
            _CurrentUser = null;
            _Environment.SetValue("CurrentUserLogin", null);
        }

        //-------------------------------------------------------------------------
        //-------------------------------------------------------------------------
        #region GUI.Interaktion
        //-------------------------------------------------------------------------
        //-------------------------------------------------------------------------

        //-------------------------------------------------------------------------
        public void DownloadFile(List<WebDataStructure> resultList, String filename)
        //-------------------------------------------------------------------------
        {
            Pelvitix.Util.Tracing.Trace(_ID, Tracing.Keys.PAGENAVIGATION, "Session.DownloadFile", new string[] { filename });

            string getBlobURL = WebApplication.GetLocalPath(@"modules\kernel\ui\GetBinData" + this.TemplatePageSuffix + ".aspx", null);

            // Value 5 (1|4): download dialog, file name read from the session environment.
            DefaultWebPage.BinDataModes mode = DefaultWebPage.BinDataModes.DownloadDialog | DefaultWebPage.BinDataModes.FileNameOnEnv;

            // The file name travels via the session environment, not the URL; a second download
            // before the first is fetched overwrites it.
            Environment.SetValue("BinDataFileName", filename);

            String modeStr = Convert.ToString((int)mode);
            String getBlobParam = ModuleDefinition.CreateURLParams(null,null,null,null, modeStr, null, false);

            WebDataStructure.AddCommand( resultList, WebDataStructure.CommandKeys.LoadCC, getBlobURL + getBlobParam);
        }

        //-------------------------------------------------------------------------
        public MsgButtons MsgBox(string msgText)
        //-------------------------------------------------------------------------
        {
            MessageDialog messageDialog = new MessageDialog(this);
            return messageDialog.Show(msgText, MsgButtons.Ok, MsgIcons.Info, null);
        }

        //-------------------------------------------------------------------------
        public MsgButtons MsgBox(string msgText, MsgButtons buttons, MsgIcons icon = MsgIcons.Question, string caption = null)
        //-------------------------------------------------------------------------
        {
            MessageDialog messageDialog = new MessageDialog(this);
            return messageDialog.Show(msgText, buttons, icon, caption);
        }

        //-------------------------------------------------------------------------
        public string MsgBox(string msgText, MsgUserButton[] userButtons,
            MsgIcons icon, string caption)
        //-------------------------------------------------------------------------
        {
            MessageDialog messageDialog = new MessageDialog(this);
            return messageDialog.Show(msgText, userButtons, icon, caption);
        }

        //-------------------------------------------------------------------------
        public void ShowPendingMessage()
        //-------------------------------------------------------------------------
        {
            if (_PendingMessage != null)
            {
                MsgBox(_PendingMessage);
                // Cleared after showing so the message appears only once.
                _PendingMessage = null;
            }
        }

        //-------------------------------------------------------------------------
        //-------------------------------------------------------------------------
        #endregion

        #region Interaktion mit dem OBDELIN-Client (Clientcomponente CliWin.Action)
        //-------------------------------------------------------------------------
        //-------------------------------------------------------------------------

        /// <summary>Sendet die lokale Clientanweisung zum Schlie&szlig;en des Clients; vorher wird die Session sauber freigegeben.</summary>
        /// <param name="resultList">Liste zum Eintragen des Clientbefehls</param>
        /// <returns></returns>
        public ServerEvents CloseApplication(List<WebDataStructure> resultList)
        {
            // Removes the temp folder before quitting, so downloads are no longer possible
            // afterwards.
            _Finalizer.ClearTempPath(false); // keine Ausgabe mehr moeglich
            SendCliWinAction(resultList, Convert.ToString(Actions.Quit), null);
            return ServerEvents.clientMessage;
        }

        /// <summary>Sendet den Applet-Befehl an den Client</summary>
        /// <param name="action">im lokalen Client definierter Bezeichner</param>
        public WebDataStructure SendCliWinAction(List<WebDataStructure> resultList, string action, string value)
        {
            string actionRequest = ClientAction.CreateActionString("CliWin", null, null, action, null, value, null);
            WebDataStructure wds = new WebDataStructure( resultList, DisplayType.CCQuery, "CC" );
			wds.Sections["cCom"] = true;
            wds.Auxiliaries["action"] = actionRequest;

            Pelvitix.Util.Tracing.Trace(_ID, Tracing.Keys.PAGENAVIGATION, "ccResponse", new string[] { actionRequest });
            return wds;
        }
        //-------------------------------------------------------------------------

        /// <summary>Moves the current list of unsend messages from one thread to another thread, because the Get/Put/Get cycle is not symmetrical.
        /// Thanks to Microsoft for maximising the total Session problems.</summary>
        /// <param name="resultList">Liste der Nachrichten, die im Result-Dialog abgearbeitet werden</param> 
        /// <param name="target">Gegen-OBDELIN-Dialog</param>
        public void TransferResults(List<WebDataStructure> resultList, ObdelinDialog target = null)
        {
		    if (target == null) target = this.MainThread;
            // With no main thread the section defaults are not applied, but results are still
            // moved.
            if (target != null) target.SetSectionDefault(resultList);

            InitPendingResults();
            PendingResults.AddRange(resultList);
            // The caller's list is emptied; its entries now live only in PendingResults.
            resultList.Clear();
        }

        /// <summary>Moves the current list of unsend messages from one thread to another thread, because the Get/Put/Get cycle is not symmetrical.
        /// Thanks to Microsoft for maximising the total Session problems.</summary>
        /// <param name="wds">Nachrichtenobjekt</param>
        /// <param name="target">Gegen-OBDELIN-Dialog</param>
        public void TransferResult(WebDataStructure wds, ObdelinDialog target = null)
        {
            List<WebDataStructure> messages = new List<WebDataStructure>(1);
            messages.Add(wds);
            // The target passed in is forwarded; without one, messages go to the main thread.
            TransferResults(messages, target);
        }
        #endregion
        
        /// <summary>Globale Pfadbestimmung aus relativem Pfad</summary>
        /// <param name="appRelPath">appRelPath, der physikalisch zur virtuellen Wurzel gemappt werden soll.</param>
        /// <param name="host">(optional) Host server name e.g. localhost; default is path were the session was initialised first.</param>
        /// <param name="appName">(optional) Basispfad auf dem sich die Anwendung befindet, aber nicht der gemappte Session-Anwendungspfad.
        /// Dieser wird immer bevorzugt, da die einzelnen Sessions ggf. auf eigene Installationen zugreifen. null - keine Angabe. Z.B. /obdelin</param>
        /// <returns>der physikalische Pfad der auf dem Server liegt; null bei Scheiterung</returns>
        public string GetGlobalPath(string appRelPath, string host = null, string appName = null)
        {
            string globalAdr = null;
            if (host == null) host = _Host;
            if (appRelPath != null && host != null)
            {   // Zugriff setzt mindestens bekanntes Sessionobjekt sowie appRelPath voraus
                string serverName = host;
                // For localhost the session's port is added; other hosts get none, so a
                // non-default port is lost.
                if (String.Compare(serverName, "localhost", true) == 0)
                {   // Desktopversion
                    serverName = host + ":" + _Port;
                }
                // Uses the scheme and port of the first request, even when a different host is
                // passed.
                globalAdr = _Scheme + "://" + serverName + WebApplication.GetLocalPath(appRelPath, appName);
            }
            return globalAdr;
        }
    }
}
