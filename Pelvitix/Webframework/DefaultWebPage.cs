/*
 * Sets up a page per request and renders it for a module-driven web application. Page_Load first
 * starts profiling, then gets or creates the framework Session kept in the ASP.NET session. It
 * parses and filters the query string into _Query, picks the target module and dialog from MODULE
 * and DLGID, and finally calls the subclass's PageLoad. Subclasses then fill _WebData through
 * GetInitialData and can merge POST fields with AddPostParams. Render either writes a small
 * restart or cookie-error stub or renders normally, and then stops the profiling started in
 * PageBegin. Most members read _Session, _Query or _ModuleName, so they are only usable after
 * Page_Load has set them.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using Pelvitix.Util;

namespace Pelvitix.Webframework
{
    /// <summary>
    /// Basispraeferenzhalter fuer alle ShowXXX-Klassen
    /// zur zentralisierten Steuerung und Ablaeufen im Browser Fenster:
    ///     - Screenconstants und Initialisierung
    ///     - Steuerung Canvas
    ///     - Blaettern INNERHALB einer Entitaet
    /// </summary>
    public abstract class DefaultWebPage : Page
    {
        /// <summary>
        /// Relevanz je Bit
        /// </summary>
        [Flags]
        public enum BinDataModes
        {
            /// <summary>Default Wert, wenn auch andere Bits gesetzt sind, ist das nachfolgende Image ein Downloaddialog</summary>
            DownloadDialog = 1,
            /// <summary>Lese Daten (Blob) aus DB</summary>
            ReadFromDB = 2,
            /// <summary>Lese den Dateinamen aus der Session</summary>
            FileNameOnEnv = 4,
            /// <summary>
            /// Value with no bits set. The entries below are aliases for the flag bits above, so
            /// for example DownloadDialog | FileNameOnEnv gives 5.
            /// </summary>
            BDMNone = 0,
            BDMDisposition = DownloadDialog,
            ContentDisposition = DownloadDialog,
            BDMFromDBBlob = ReadFromDB,
            BDMNoContentsFile = FileNameOnEnv,
            RapProject = 8
        }

        /// <summary>
        /// Key under which the framework Session object is stored in the ASP.NET session state.
        /// </summary>
        public const string SESSIONKEY = "OWFSESSION";
        /// <summary>
        /// Used both as the name and as the expected value of the cookie that shows whether the
        /// browser accepts cookies.
        /// </summary>
        public const string COOKIETEST = "OWFCOOKIE";
        public static string KEY_DELIM = "_x_";
        /// <summary>
        /// Matched against the end of the request path, ignoring case, so "/myapp/App.aspx" matches
        /// "/app.aspx". A new session started on any other path is flagged for restart.
        /// </summary>
        private static string[] ALLOWED_STARTPAGES =
        {
            "/app.aspx", "/life_test.aspx"
        };

        //-----------------------------------------------------------
        // *** FIELDS ***
        //-----------------------------------------------------------
        protected string _PageName = null;
        /// <summary>
        /// Null until InitSession runs; members that read its ID or modules fail before that.
        /// </summary>
        protected Session _Session = null;
        /// <summary>
        /// Keys from the query string are upper-cased; keys added by AddPostParams keep the
        /// spelling sent after their prefix.
        /// </summary>
        protected Hashtable _Query;
        /// <summary>
        /// Only created when no restart is needed, so it stays null on a restart request.
        /// </summary>
        protected List<WebDataStructure> _WebData;
        /// <summary>
        /// True when this request created a new session on a page that is not a start page; Render
        /// then replaces the page output.
        /// </summary>
        protected bool _MustRestart = false;
        /// <summary>Platz fuer MetaTags, die der Entwickler setzen kann und die spaeter in Render an den Output angehaengt werden.
        /// Der Indent sollte die Einrueckung der Site-Templates sein.</summary>
        protected Hashtable _MetaTags = null;
        public const string METATAG_TITLE = "Title";

        private int[] MeasureConst = { 20, 26, 20, 20, 18, 20, 107, 186, 21, 21 };

        /// <summary>
        /// Set from the MODULE query parameter in Page_Load, which overrides any value given to
        /// SetPageDefaults.
        /// </summary>
        private string _ModuleName = null;                  // via Hash (MODULE-Key) Kommunikationspartner für die Page
        /// <summary>
        /// Empty DLGID values are turned into null, so null means the main dialog.
        /// </summary>
        private string _DialogIdent = null;                 // für ObdelinDialog-Identifizierung via Hash (CCID-Key)

        private JSSupport _JsSupport = new JSSupport();
        protected string ModuleName
        {
            get { return _ModuleName; }
        }
        protected string DialogIdent
        {
            get { return _DialogIdent; }
        }
        /// <summary>
        /// Called at the end of Page_Load, after session and query setup, and also when a restart
        /// has been flagged.
        /// </summary>
        abstract protected void PageLoad();
        public JSSupport JsSupport
        {
            get { return _JsSupport; }
            set { _JsSupport = value; }
        }

        protected bool IsDebugVersion
        {
            get
            {
                return false;
            }
        }
        /// <summary>
        /// Resolved on each access through Session.GetModule, which upper-cases the name and
        /// creates the module on first use. A null module name makes that lookup return null.
        /// </summary>
        protected Module Module
        {
            get { return _Session.GetModule(_ModuleName); }
        }

        //-----------------------------------------------------------
        protected string ApplicationName
        //-----------------------------------------------------------
        {
            get
            {
                // For an application name "App" this yields "/App/". If reading the name throws,
                // an empty string is returned instead.
                try { return "/" + WebApplication.AppName + "/"; }
                catch { return string.Empty; }
            }
        }

        /// <summary>Ziel (sub-)Frame aus dem Controller-Dokument für die aktuellen if_stat.contents[0-9]-Request
        /// Wird im Default-Web-Page-Konstruktor mit dem Standard-Ziel-(sub-)Frame belegt
        /// und kann von Views, Tables und FunctionSets mit Hilfe der StaticControllerFrameReference()-Methoden gesetzt werden.</summary>
        //-----------------------------------------------------------
        private string _StaticControllerPath = null;
        public string StaticControllerFrameReference
        {
            get
            {
                // Falls back to "top.f_stat" when unset; assigning null restores this default on
                // the next read.
                if (_StaticControllerPath == null) _StaticControllerPath = "top.f_stat";
                    return _StaticControllerPath;
            }
            set { _StaticControllerPath = value; }
        }

        //-----------------------------------------------------------
        protected string DataPageName
        //-----------------------------------------------------------
        {
            // The session's PageSuffix environment value is inserted, so a suffix "_m" gives
            // "data_m.aspx".
            get { return "data" + _Session.TemplatePageSuffix + ".aspx"; }
        }

        /// <summary>Letzte Modifikationszeit des Dokumentes</summary>
        /// <date>30.04.2010</date>
        //-----------------------------------------------------------
        protected long GetTimeStamp()
        //-----------------------------------------------------------
        {
            // Ticks divided by TicksPerMillisecond gives local time in milliseconds since year 1.
            // The value is traced before being returned.
            long stamp = DateTime.Now.Ticks;
            stamp = stamp / TimeSpan.TicksPerMillisecond;
            string SessionGUID = _Session == null ? null : _Session.ID;
            Tracing.Trace(SessionGUID, Tracing.Keys.PAGENAVIGATION, "DefaultWebPage.GetTimeStamp", new String[] { stamp.ToString() });
            return stamp;
        }

        /// <summary>HTML-RealTime-String with files last write date ready for appending. Is not file is found, it returns an empty string.</summary>
        /// <date>29.04.10</date>
        //-----------------------------------------------------------
        protected string GetRTParamForFile(string filename)
        //-----------------------------------------------------------
        {
            string RTParam = null;
            // An existing file gets "?RT=" plus its 14-digit yyyyMMddHHmmss last-write time
            // appended, so browsers reload it after it changes. For a missing file RTParam stays
            // null and the name comes back unchanged.
            string realfile = WebApplication.GetPhysicalPath( filename );
            if (System.IO.File.Exists(realfile))
            {
                System.IO.FileInfo fi = new System.IO.FileInfo(realfile);
                DateTime datetime = fi.LastWriteTime;
                RTParam = "?RT=" + datetime.ToString("yyyyMMddHHmmss");
            }
            return filename + RTParam;
        }

        //-----------------------------------------------------------
        protected bool IsOBDELIN
        //-----------------------------------------------------------
        {
            get
            {
                return WebApplication.IsOBDELIN;
            }
        }
        public bool IsDialog
        {
            get { return (_DialogIdent != null); }
        }

        /// <summary>Holt Bezeichner des Modules oder ggf. der AppMod anhaengigen Dialogkonditionen</summary>
        public string GetHtmlText(string ident)
        { // erstmal abschliessend
            return GetText(ident);
        }

        /// <summary>Holt den Textbezeichner des Bereiches</summary>
        private string GetText(string ident)
        {
            // Returns an empty string when there is no current module or the module has no
            // translation.
            Module mod = Module;
            if (mod != null)
            {
                Translation translation = mod.Translation;
                if (translation != null)
                {
                    return translation.Text(ident);
                }
            }
            return String.Empty;
        }
        //-----------------------------------------------------------
        public string GetBoolean(bool b)
        //-----------------------------------------------------------
        {
            // Gives "true" or "false" in lower case, the spelling JavaScript expects.
            return b.ToString().ToLower();
        }

        // Liste der zu suchenden feindlichen Befehlssequenzen
        private static string ExcludeEvilStrings(string src)
        {
            // If the value contains any entry of ParamBadList, ignoring case, the whole value is
            // replaced by an empty string, not just the match. Null values and a missing list pass
            // the input through.
            if (src != null)
            {
                if (WebApplication.ParamBadList != null)
                {
                    foreach (string badstr in WebApplication.ParamBadList)
                    {
                        if (src.IndexOf(badstr, StringComparison.InvariantCultureIgnoreCase) >= 0)
                        {
                            return string.Empty;
                        }
                    }
                }
            }
            return src;
        }

        /// <summary>HTTP-Post Parameter in einen Hash stecken.</summary>
        /// <date>2007-07-26 19:11:35.000 offene Http-Scripterkennung, Vermeidung von Sonderzeichen (bis vollstaendige Filterung vorgenommen wird)</date>
        public void AddPostParams(Hashtable query, bool secureHTML)
        {
            if (Request.HttpMethod == "POST")
            {
                if (query == null) query = new Hashtable();
                // Kennzeichen, dass man einen Post-Back hatte uebergeben
                query["isPostback"] = true;
                // Uploaded files are stored as the whole collection under the key "FILES".
                if (Request.Files != null && Request.Files.Count > 0)
                {
                    query["FILES"] = Request.Files;
                }
                // Only keys starting with pbInp or pbCmd are taken; all other request parameters
                // are ignored.
                foreach (string key in Request.Params.Keys)
                {
                    string keyname = null;
                    if (key.IndexOf("pbInp") == 0)
                    {
                        keyname = key.Substring("pbInp".Length);
                    }
                    else if (key.IndexOf("pbCmd") == 0)
                    {   // Kommazusaetze bei Action-Ids abschneiden
                        // Cuts off everything from the first underscore, so "pbCmdSave_12" becomes
                        // "Save". An underscore at position 0 is kept, so "pbCmd_x" becomes "_x".
                        keyname = key.Substring("pbCmd".Length);
                        int separatorPos = keyname.IndexOf('_');
                        if (separatorPos > 0) keyname = keyname.Substring(0, separatorPos);
                    }
                    if (keyname != null)
                    {
                        object val = Request.Params[key];
                        // With secureHTML the value is filtered and then HTML-encoded. Without it,
                        // string values are only filtered, so markup survives.
                        if (val != null && secureHTML!=false)
                        {
                            // Fuer sichere HTML Inhalte (Serverkomponenten) duerfen keine oeffnenden Klammern rausgefiltert werden
                            if (val is string[])
                            {   // nur secure !
                                for (int ti = 0; ti < ((string[])val).Length; ti++)
                                {
                                    ((string[])val)[ti] = Server.HtmlEncode(ExcludeEvilStrings(((string[])val)[ti]));
                                }
                            }
                            else if (val is string)
                            {   // nur secure !
                                val = Server.HtmlEncode(ExcludeEvilStrings((string)val));
                            }
                        }                        
                        else if (val is string)
                        {
                            val = ExcludeEvilStrings((string)val);
                        }
                        query[keyname] = val;
                        if (val!=null)
                        {
                            // The value of a key named pwd, in any casing, is masked in the trace.
                            // Tracing reads _Session.ID, so this needs InitSession to have run.
                            string sval = string.Compare( keyname, "pwd", true)==0 ? "******" : val.ToString();
                            Pelvitix.Util.Tracing.Trace(_Session.ID, Tracing.Keys.PAGENAVIGATION, "AddPostParams", new string[] { keyname, sval  });
                        }
                    }
                }
            }
        }

        /// <summary>Liefert einen Request-Parameter, ggf. gekapselt via Modul und/oder Dialog falls vorhanden</summary>
        /// <param name="key">Schluessel ohne Modul und/oder Dialogbezeichner</param>
        /// <returns>Wert des Parameters</returns>
        /// <date>17.04.2010</date>
        protected string GetQueryParam(string key)
        {
            // These helpers pass _Query to Module, so they only work after Page_Load has built it.
            return Module.GetQueryParam(_Query, key);
        }
        protected int GetQueryParamInt(string key, int defaultValue)
        {
            return Module.GetQueryParamInt(_Query, key, defaultValue);
        }
        protected int GetQueryParamInt(string key)
        {
            return Module.GetQueryParamInt(_Query, key);
        }

        // Initialisiert die Seiten-Attribute
        protected void SetPageDefaults(string moduleName, string pageName)
        {
            // Must be called before Page_Load for pageName to become the default PAGE parameter.
            this._ModuleName = moduleName;
            this._PageName = pageName;
        }

        /// <date>2007-07-26 19:02:05.000 offene Http-Scripterkennung</date>
        public static Hashtable GetQueryParams(HttpRequest request)
        {
            // Only the first value of a repeated key is kept, and each value is filtered. Keys
            // without a name are skipped and all other keys are upper-cased.
            NameValueCollection queryStringCollection = request.QueryString;
            Hashtable query = new Hashtable();
            foreach (String key in queryStringCollection.AllKeys)
            {
                if (key != null)
                {
                    string[] vals = queryStringCollection.GetValues(key);
                    if (vals != null && vals.Length > 0)
                    {
                        Module.AddQueryParam(query, key.ToUpper(), ExcludeEvilStrings(vals[0]));
                    }
                }
            }
            // Korrektur Key-Schluessel, der haeufig falsch-escaped uebermittelt wird.
            string keyValue = request.Params.Get("KEY");
            // Falls back to the KEY value from the wider request parameters, such as form fields,
            // when the query string did not provide one.
            if (keyValue != null && ! query.ContainsKey("KEY"))
            {
                Module.AddQueryParam(query, "KEY", ExcludeEvilStrings(keyValue));
            }

            return query;
        }

        // Grundinitialisierung der Klasse!
        protected void Page_Load()
        {
            try
            {
                // Starts the profiling that Render stops at its end.
                PageBegin();

                _MustRestart = InitSession();

                Pelvitix.Util.Tracing.Trace(this._Session.ID, Tracing.Keys.PAGENAVIGATION, "Page_Load", new String[] { "Url=" + Request.Url.ToString(), "MustRestart=" + _MustRestart });

                // The query is parsed even on a restart, though module and page defaults are only
                // applied without one.
                this._Query = GetQueryParams(Request);

                if (!this._MustRestart)
                {
                    _WebData = new List<WebDataStructure>();
                    if (this._Query.ContainsKey("MODULE"))
                    {   // dies ist das Zielmodul / die Zielseite
                        _ModuleName = Module.GetQueryParam(this._Query, "MODULE");
                        // Without DLGID the lookup is expected to give an empty string, which the
                        // next line turns into null.
                        _DialogIdent = Module.GetQueryParam(this._Query, "DLGID");
                        // Mit einen Key-Wert als Dialog-Ident ist es ein normaler Hauptdialog
                        if (this._DialogIdent==string.Empty) this._DialogIdent = null;
                    }
                    // Page-Key mit userDefault-Seite vereinigen
                    if (!this._Query.ContainsKey("PAGE") && this._PageName != null)
                    {   // nur wenn noch nicht vorhanden
                        // The default page only fills PAGE when the request did not send its own.
                        Module.AddQueryParam(_Query, "PAGE", this._PageName);
                    }
                }
                this.PageLoad();
            }
            catch (Exception ex)
            {
                // Any exception is traced and swallowed, so Render still runs afterwards. _Session
                // may be null here if InitSession failed.
                string SessionGUID = this._Session != null ? this._Session.ID : null;
                Tracing.Trace(SessionGUID, Tracing.Keys.ERROR, "Page_Load", new String[] { ex.ToString() });
            }
        }

        /// <summary>
        /// Reuses the Session stored under SESSIONKEY and then never asks for a restart. Otherwise
        /// it creates, initializes and stores a new Session, and asks for a restart unless the path
        /// is an allowed start page. On a start page outside OBDELIN it also sets the test cookie
        /// for seven days.
        /// </summary>
        private bool InitSession()
        {
            bool mustRestart = false;
            System.Web.SessionState.HttpSessionState session = HttpContext.Current.Session;
            _Session = (Session)session[SESSIONKEY];

            if (_Session == null)
            {	// Neue Session erzeugen, wenn keine vorhanden ist
                BrowserDescription browser = new BrowserDescription(Request.ServerVariables.Get("HTTP_USER_AGENT"));
                string sessionGUID = HttpContext.Current.Session.SessionID;

                _Session = new Session(sessionGUID, browser);
                // The new session is initialized with its own parse of the query string, separate
                // from the _Query that Page_Load builds afterwards.
                _Session.Init(this.Request, DefaultWebPage.GetQueryParams(Request));

                Pelvitix.Util.Tracing.Trace(sessionGUID, Tracing.Keys.PAGENAVIGATION, "InitSession", new String[] { "new Session created", sessionGUID, browser.Src });

                HttpContext.Current.Session.Add(SESSIONKEY, _Session);

                // 60 * 24 = 1440 minutes, so offline builds keep the session for one day.
                if (!WebApplication.IsOnlineVersion) session.Timeout = 60 * 24; // Minuten für Debugging
                mustRestart = true;

                // Test, ob das Cookie gesetzt ist

                string path = Request.Url.LocalPath;
                foreach (string allowedStart in ALLOWED_STARTPAGES)
                {
                    if (path.EndsWith(allowedStart, StringComparison.OrdinalIgnoreCase))
                    {
                        mustRestart = false;
                        break;
                    }
                }

                // The test cookie is set only on an allowed start page outside OBDELIN; Render checks
                // for it on a later restart to tell timeout from disabled cookies.
                if (!mustRestart && !this.IsOBDELIN)
                { // set cookie at start page
                    HttpCookie cookie = this.Response.Cookies[COOKIETEST];
                    cookie.Value = COOKIETEST;
                    cookie.Expires = DateTime.Now.AddDays(7);
                }
            }
            return mustRestart;
        }

        /**********************************************
         * ACHTUNG, darf nicht eingesprungen werden   *
         **********************************************/
        protected override void Render(HtmlTextWriter writer)
        {
            try
            {
                // Restart case: the page state is lost, so only a script stub is written instead
                // of the page.
                if (this._MustRestart)
                {	// die html-page ist kaputt weil session abgelaufen, soll neu starten
                    // ueberpruefe ob Cookies moeglich sind
                    HttpCookie cookie = Request.Cookies.Get(COOKIETEST);
                    // Counts only when the cookie exists and holds exactly the COOKIETEST value.
                    bool cookPresent = cookie != null && cookie.Value == DefaultWebPage.COOKIETEST;

                    // A returning test cookie means cookies work and the session simply expired,
                    // so the client restarts. OBDELIN clients always restart.
                    if (cookPresent || this.IsOBDELIN)
                    {
                        writer.Write("<html><body onload=\"top.restart();\"></body></html>");
                        Tracing.Trace(_Session.ID, Tracing.Keys.PAGENAVIGATION, "Render", new String[] { "Session Timeout", HttpContext.Current.Request.Url.ToString() });
                    }
                    else
                    { // ca. cookieless. Session mit sessionid wird unbrauchbar gemacht;
                        // The message is put inside a single-quoted JavaScript string, so it must
                        // not contain single quotes.
                        string msg = "Dear user,<BR/>this application requires cookies. To use it, please enable cookies in your browser settings.";
                        Tracing.Trace(_Session.ID, Tracing.Keys.PAGENAVIGATION, "Render", new String[] { "Missing Cookies" });
                        writer.Write("<html><body onload=\"top.emergencyExit('" + msg + "');\"></body></html>");
                    }
                }
                else
                {
                    base.Render(writer);
                }
            }
            catch (HttpException htex)
            {
                // HTTP errors are traced as navigation and other errors as ERROR; either way any
                // output already written stays, and the method continues.
                Tracing.Trace(_Session.ID, Tracing.Keys.PAGENAVIGATION, "Render.HTTPException", new String[] { htex.GetHttpCode().ToString(), htex.Message });
            }
            catch (Exception ex)
            {
                Tracing.Trace(_Session.ID, Tracing.Keys.ERROR, "Render", new String[] { ex.ToString() });
            }

            // Always reached after the try block, pairing with the StartProfiling call in
            // PageBegin.
            Tracing.StopProfiling(_Session.ID);
            Tracing.Trace(_Session.ID, Tracing.Keys.PAGENAVIGATION, "End Render", new String[] { this.Request.Url.ToString() });
        }

        /// <summary>
        /// Overrides that skip this call leave the StopProfiling in Render without a matching
        /// start.
        /// </summary>
        protected virtual void PageBegin()
        {
            Tracing.StartProfiling(null, "PageBegin: Url=" + this.Request.Url.ToString());
        }

        // anstelle des bisherigen GetCSSText
        protected void GetInitialData()
        {
            GetInitialData(null);
        }
        protected void GetInitialData(string targetPage)
        {
            // PStop below runs even on failure, because the catch block swallows the exception.
            Tracing.Profiler.PStart(Profiler.PROF_IDS.GETDATA, "DefaultWebPage.GetInitialData");
            try
            {
                // Clears the results of an earlier call first. On a restart request _WebData is
                // null, and the resulting exception is caught and traced.
                _WebData.Clear();
                if (_ModuleName != null)
                {
                    if (_DialogIdent != null)
                    {   // Sonderbehandlung fuer Dialoge wenn ein Initialaufruf ueber Get kommt. Die Dialoge unterstuezen diese Moeglichkeit als eigenaendige Einheiten
                        // The dialog is looked up by ident among the session's dialog stack; an
                        // unknown ident leaves the list empty.
                        ObdelinDialog dlg = _Session.FindDialog(_DialogIdent);
                        if (dlg!=null) dlg.GetInitialData(_Query, _WebData);
                    }
                    else
                    {
                        // targetPage is null when called through the parameterless overload.
                        Module.GetInitialData(_Query, _WebData, targetPage);
                    }
                }
            }
            catch (Exception ex)
            {
                Tracing.Trace(_Session.ID, Tracing.Keys.ERROR, "DefaultWebPage.GetInitialData", new String[] { ex.ToString() });
            }
            Tracing.Profiler.PStop(Profiler.PROF_IDS.GETDATA);
        }

        /// <summary>
        /// Does nothing unless DATAXCHANGE tracing is enabled. It joins each structure's
        /// ToString(0) into one trace entry, and traces any failure as an error under the given
        /// activity.
        /// </summary>
        public static void TraceDataObjects(string sessionID, string activity, List<WebDataStructure> wdsList)
        {
            if (Tracing.IsKeyEnabled(Tracing.Keys.DATAXCHANGE))
            {
                StringBuilder sb = new StringBuilder();
                try
                {
                    foreach (WebDataStructure wds in wdsList)
                    {
                        sb.Append(wds.ToString(0));
                    }
                    Tracing.Trace(sessionID, Tracing.Keys.DATAXCHANGE, null, new string[] { sb.ToString() });
                }
                catch (Exception ex)
                {
                    Tracing.Trace(sessionID, Tracing.Keys.ERROR, activity, new String[] { ex.ToString() });
                }
            }
        }
       
        /// <summary>
        /// Writes each pending cookie into the response with a 1000-day expiry, then clears the
        /// list so each cookie is sent only once.
        /// </summary>
        protected void TranferCookies()
        {
            foreach (ICookieable cookieData in _Session.PendingCookies)
            {
                Pelvitix.Util.Tracing.Trace(_Session.ID, Tracing.Keys.PAGENAVIGATION, "TranferCookie", new String[] { "cookieData.CookieName" });
                HttpCookie cookie = Response.Cookies[cookieData.CookieName];
                cookie.Expires = DateTime.Now.AddDays(1000);
                cookieData.WriteCookie(cookie);
            }
            _Session.PendingCookies.Clear();
        }

        /// <summary>Fuegt im Header Meta-Angaben zur Seite hinzu.</summary>
        /// <param name="indent">optionalen, den Inhalt einrueckender, Zeichenkette (kann leer bzw. null sein)</param>
        protected string GetMetaTags(string indent)
        {
            // The title comes first, followed by one meta element per other entry, in the table's
            // enumeration order. Entries are separated by a line break plus indent, with none
            // before the first. For example, Title "X" and author "A" with indent "  " give
            // "<title>X</title>\r\n  <meta name="author" content="A" />". Values are written
            // unencoded, and an empty or null table gives "".
            StringBuilder sb = new StringBuilder();
            if (_MetaTags != null)
            {
                string delim = string.Empty;
                string title = (string)_MetaTags[METATAG_TITLE];
                if (title != null)
                {
                    sb.Append("<title>");
                    sb.Append(title);
                    sb.Append("</title>");
                    delim = "\r\n" + indent;
                }
                // Each key is cast to string, so a non-string key throws an InvalidCastException.
                foreach (DictionaryEntry de in _MetaTags) if ((string)de.Key != METATAG_TITLE)
                {
                    sb.Append(delim);
                    sb.Append("<meta name=\"");
                    sb.Append(de.Key);
                    sb.Append("\" content=\"");
                    sb.Append(de.Value);
                    sb.Append("\" />");
                    delim = "\r\n" + indent;
                }
            }
            return sb.ToString();
        }
    }
}
