/*
 * Defines the RAC application module: a definition class that loads per-country, per-language
 * databases from the DB directory and caches them for all sessions, and a per-session module that
 * drives the UI. The module picks its database through RacDefinition.GetDatabase, with fallbacks,
 * and reloads country settings from settings.xml. It builds header, menu bar and footer as
 * WebDataStructure entries. Client server events are dispatched to login, language change, variant
 * selection, cost details and licence checks. It also handles saving projects, either through an
 * online project dialog or a local file dialog, and asks before quitting when a project has
 * unsaved changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.IO;
using Pelvitix.Util;
using Pelvitix.Webframework;
using Pelvitix.Webframework.Modules;
using Pelvitix.Reporting;
using Pelvitix.GARRITRO.Eec;
using Pelvitix.GARRITRO.Rac.DB;

namespace Pelvitix.Webframework.Modules
{
  /// <summary>
  /// Module definition shared by all sessions; it creates one RacModule per session and owns the
  /// static database cache.
  /// </summary>
  public class RacDefinition : ModuleDefinition, IAppModuleDef
  {

    /// <summary>
    /// Keys of session environment values read by this module; LicMailTo overrides the translated
    /// licence mail recipient in SendLicenceMail.
    /// </summary>
    public class EnvKeys
    {
      public const string LicMailTo = "LicMailTo";
    }

    public bool FmtAllowThousands
    {
      get { return true; }
    }

    public string OnlineTabPrefix
    {
      get { return "rac_"; }
    }

    /// <summary>
    /// Page identifiers; CreatePageObject casts the integer page id to this enum and caches pages
    /// under the enum name.
    /// </summary>
    public enum Pages
    {
      Home,
      PageContainer
    };

    /// <summary>
    /// Cache of loaded databases shared across sessions, keyed "{rc}.{lang}" in lower case, e.g.
    /// "de.de-at"; every access goes through the lock in GetDatabase.
    /// </summary>
    private static Dictionary<string, Database> _Databases;

    /// <summary>
    /// Pass 1 creates the database cache; GetDatabase locks on it, and locking on a null reference
    /// throws, so pass 1 must run before any database is requested.
    /// </summary>
    public void InitApplication(string callerSessionId, int pass)
    {
      if (pass == 1)
      {
        Format.InitStatics();
        _Databases = new Dictionary<string, Database>();
      }
    }

    public override Module CreateModule(Session session)
    {
      return new RacModule(this, session);
    }

    /// <summary>
    /// Finds a database for a country (rc) and language, loading DB/{rc}/{lang}/data.xml on a cache
    /// miss; rc null or empty means any country, lang null means any language, and the result is
    /// null when nothing is found or an exception is traced.
    /// </summary>
    public static Database GetDatabase(string sessionId, string rc, string lang)
    {
      Database dataBase = null;

      lock(_Databases)
      {
        try
        {
          // Keeps only the last path component, so the language is always used as a single
          // directory name under the country directory.
          if(lang != null)
            lang = Path.GetFileName(lang);

          // Check for resource in Databases collection
          if((lang != null) && (rc != null))
            _Databases.TryGetValue(rc.ToLower() + "." + lang.ToLower(), out dataBase);

          // Scan directories for appropriate database
          if(dataBase == null)
          {
            // First scan directories for country codes...
            string[] srcDirs = Directory.GetDirectories(WebApplication.GetPhysicalPath("DB"));
            // Directories are taken in the order the file system returns them, so with rc empty
            // the first country directory holding a usable language wins.
            foreach(string srcDir in srcDirs)
            {
              string rcName = Path.GetFileName(srcDir);
              // Country names compare ignoring case, so rc "de" matches a directory "DE"; the
              // cache key is lower-cased, so both forms share one entry.
              if(string.IsNullOrEmpty(rc) || (string.Compare(rc, rcName, true) == 0))
              {
                // Check if required language exists
                if(lang != null)
                {
                  string dataPath = Path.Combine(srcDir, lang, "data.xml");
                  // When rc is null the cache lookup above is skipped, so a matching data.xml is
                  // read from file again and replaces any cached entry for that key.
                  if(File.Exists(dataPath))
                  {
                    dataBase = XMLFile.CreateFromFile<Database>(dataPath);
                    // A file that fails to load is traced and the scan goes on with the next
                    // country directory, so a later match can still succeed.
                    if(dataBase != null)
                    {
                      string key = rcName.ToLower() + "." + lang.ToLower();
                      _Databases[key] = dataBase;
                      dataBase.InitAfterLoad(rcName, lang);
                      break;
                    }
                    else
                      Tracing.Trace(sessionId, Tracing.Keys.Err, "GetDatabase", "Error reading database", dataPath);
                  }
                }
                else
                {
                  // ...then scan all language directories...
                  string[] rcDirs = Directory.GetDirectories(srcDir);
                  // Without a language, the first language directory that has a data.xml is taken;
                  // a cached database for that key is returned as is, otherwise the file is loaded
                  // and cached.
                  foreach(string langDir in rcDirs)
                  {
                    string rcLang = Path.GetFileName(langDir);
                    string dataPath = Path.Combine(srcDir, rcLang, "data.xml");
                    if(File.Exists(dataPath))
                    {
                      string key = rcName.ToLower() + "." + rcLang.ToLower();
                      // ...and only return a dataBase if there is none in the cache!
                      if(_Databases.TryGetValue(key, out dataBase))
                        break;
                      else
                      {
                        dataBase = XMLFile.CreateFromFile<Database>(dataPath);
                        if(dataBase != null)
                        {
                          _Databases[key] = dataBase;
                          dataBase.InitAfterLoad(rcName, rcLang);
                          break;
                        }
                      }
                    }
                  }
                  // Stops the country scan once a language directory produced a database;
                  // otherwise the next country directory is tried.
                  if(dataBase != null)
                    break;
                }
              }
            }
          }
        }
        catch(Exception e)
        {
          // Any exception, such as a missing DB directory, is only traced; the method then returns
          // whatever was found, possibly null.
          Tracing.Trace(sessionId, e);
        }
      }
      return dataBase;
    }
  }

  /// <summary>
  /// Per-session module: holds the current database, country settings, open project and calculation
  /// controller, and answers the client's data requests for the RAC pages.
  /// </summary>
  public class RacModule : Module, IAppModule
  {
    /// <summary>
    /// Pages the navigation starts from: a new or opened project starts in the project container.
    /// </summary>
    public enum PageKeys { NavStart = RacDefinition.Pages.PageContainer }

    /// <summary>
    /// Control identifiers used in the built WebDataStructures; they also appear as request keys in
    /// GetDataChanges, e.g. txtMainResult and btnLicenceCheck.
    /// </summary>
    public class ControlIdents
    {
      public const string ImgLogo = "imgLogo";
      public const string FooterData = "footerData";
      public const string MenBarPrjName = "menBarPrjName";
      public const string MenBarVarName = "menBarVarName";
      public const string MainResult = "txtMainResult";
      public const string BtnLicenceCheck = "btnLicenceCheck";
      public const string CliTitle = "cliTitle";
    };

    /// <summary>
    /// Bits other code sets in TransferRequest; ProcessSessionStateChanges reads and clears them.
    /// </summary>
    [Flags]
    public enum TransferRequestFlags
    {
      MainResult = 0x001
    };

    // Seperator for keys of composite dictionaries like Database._Departments
    // Assumption: This character is not an allowed alphabetical character
    public const string DB_KEY_DELIM = ".";
    /// <summary>
    /// Pending refresh requests; MainResult makes the next ProcessSessionStateChanges rebuild the
    /// footer with a fresh main result.
    /// </summary>
    public TransferRequestFlags TransferRequest;

    // Private Things
    private Database _DataBase;
    /// <summary>
    /// Country settings from DB/{rc}/settings.xml; null when no database was found, and every
    /// reader checks for null.
    /// </summary>
    private RcSettings _RcSettings;
    /// <summary>
    /// Open project, or null on the home page; CreateMenuBar in project mode and AskAndSave
    /// dereference it without a check.
    /// </summary>
    public RacProject CurrentProject;
    /// <summary>
    /// Calculation controller; CreateFooterInfo runs it to get the main result shown in the footer.
    /// </summary>
    private ConfigController _CalcCtrl;

    public Database DataBase
    {
      get { return _DataBase; }
    }

    public RcSettings RcSettings
    {
      get { return _RcSettings; }
    }

    public ConfigController CalcCtrl
    {
      get { return _CalcCtrl; }
    }

    /// <summary>
    /// False whenever no project is open.
    /// </summary>
    public bool Dirtyflag
    {
      get { return (CurrentProject != null) && CurrentProject.DirtyFlag; }
    }

    public int CurrentBrwPageLevelOffset
    {
      get { return 0; }
    }

    public RacModule(ModuleDefinition mDef, Session session)
      : base(mDef, session)
    {
      // The calculation controller is made once per module and reused for every footer refresh.
      _CalcCtrl = new ConfigController(_Session);
    }

    /// <summary>
    /// Returns the cached page object for the id or creates and caches it; an id outside the enum
    /// yields null and nothing is cached.
    /// </summary>
    public override ObdelinPage CreatePageObject(int pageId)
    {
      RacDefinition.Pages thePage = (RacDefinition.Pages)pageId;
      // The enum name is the cache key, e.g. PageContainer becomes "PageContainer";
      // ResetResultPage looks up the container page with the same key.
      string pageKey = Convert.ToString(thePage);
      ObdelinPage pageObject = null;
      if(!_Pages.TryGetValue(pageKey, out pageObject))
      {
        switch(thePage)
        {
          case(RacDefinition.Pages.Home):
            pageObject = new Home(_Session, this);
            break;

          case(RacDefinition.Pages.PageContainer):
            pageObject = new RacPageContainer(_Session, this);
            break;
        }
        if(pageObject != null)
          _Pages[pageKey] = pageObject;
      }

      return pageObject;
    }

    /// <summary>
    /// Only acts if the page container has already been created; otherwise there is no result page
    /// to reset.
    /// </summary>
    public void ResetResultPage()
    {
      ObdelinPage theObj;

      // Reset ResultPage, if existent
      if(_Pages.TryGetValue(Convert.ToString(RacDefinition.Pages.PageContainer), out theObj))
        ((RacPageContainer)theObj).ResetResultPage();
    }

    /// <summary>
    /// Dispatches one client request: the base class runs first and a negative result ends
    /// processing, then the request action and request key decide what to build into resultList.
    /// </summary>
    public override ServerEvents GetDataChanges(Queue queryQueue, List<WebDataStructure> resultList)
    {
      Hashtable query = (Hashtable)queryQueue.Peek();
      ServerEvents ev;
      ObdelinPage thePage;

      if((ev = base.GetDataChanges(queryQueue, resultList)) < 0)
        return ev;

      Actions action = (Actions)_requestAction;

      switch(action)
      {
        // Initialize starts a session view: no project, Home as the first navigation page, the
        // large header and the footer.
        case(Actions.Initialize):
          {
            CurrentProject = null;
            ObdelinPage page = CreatePageObject((int)RacDefinition.Pages.Home);
            _Session.MainMenu.Navigation.Append(this, (int)RacDefinition.Pages.Home, page);
            CreateHeader(resultList, true);
            CreateFooterInfo(resultList);
            // When the licence is not Ok, a periodic client action is registered that sends the
            // btnLicenceCheck server event back, which shows the licence message via
            // IsVersionValid(true).
            if(IsVersionValid(false) != LicenceKey.ValidityStates.Ok)
            {
              string actionStr = ClientAction.CreateActionString(Definition.Name, null, null, Convert.ToString(Actions.ServerEvent), "btnLicenceCheck", null, null);
              WebDataStructure.AddCommand(resultList, WebDataStructure.CommandKeys.PeriodicAction, actionStr);
            }
            break;
          }
        case(Actions.ServerEvent):
          switch(_requestKey)
          {
            case("lnkRc"):
              ChangeLanguage(queryQueue, resultList);
              break;
            case("lnkLogInOut"):
              LogInOut(resultList);
              break;
            // Raised by the main result link built in CreateFooterInfo; opens the cost details
            // dialog.
            case("txtMainResult"):
              {
                CostDetailsDialog dlg = new CostDetailsDialog(_Session, this);
                dlg.Show();
                ev = ServerEvents.On;
              }
              break;
            case("btnLicenceCheck"):
              IsVersionValid(true);
              break;
            // Raised by the variant name in the menu bar; after the variant selection the footer
            // and the current page are rebuilt so they show the chosen variant's results.
            case("menBarVarName"):
              {
                VariantSelect dlg = new VariantSelect(_Session, this);
                dlg.ShowDlg();
                // Determine the current page and update result display
                thePage = _Session.MainMenu.CurrentDataFramePage;
                if(thePage != null)
                {
                  CreateFooterInfo(resultList);
                  thePage.Reload(resultList);
                }
                break;
              }
          }
          break;
        // Any other action only sets the return value to On.
        default:
          ev = ServerEvents.On;
          break;
      }
      return ev;
    }

    /// <summary>
    /// Change login state and refresh menu bar
    /// </summary>
    private void LogInOut(List<WebDataStructure> resultList)
    {
      if(_Session.CurrentUser == null)
        SetCurrentUser();
      else
      {
        _Session.Logout();
      }

      MainMenu.BreadCrumb bc = _Session.MainMenu.GetBreadCrumb(0);
      // Home page mode holds when there is no first breadcrumb or its page number is 0; it selects
      // which menu bar is built.
      bool homePageMode = bc == null || bc.PageNbr == 0;
      // Saving on close (AskAndSave) has no result list.
      if(resultList != null)
        CreateMenuBar(resultList, homePageMode);
    }

    /// <summary>
    /// Display LoginDialog and store the 'real' user in User object.
    /// </summary>
    public bool SetCurrentUser()
    {
      // Returns true only if the login dialog returned a user.
      bool result = false;
      // The country is taken before the login, so after the switch only the language changes to
      // the user's setting.
      string rc = _DataBase.ContextRC;

      LoginDialog dlg = new LoginDialog(_Session);
      User user = dlg.Show(LoginDialog.Mode.Login, null);
      if(user != null)
      {
        _Session.SetCurrentUser(user);
        // The user's settings are loaded now: his language takes effect (not under an open project).
        if(CurrentProject == null)
        {
          SetCurrentDB(rc, _Session.Environment.GetValue("Language") as string);
          _Session.Environment.ForceChange("Language");
        }
        result = true;
      }

      return result;
    }

    /// <summary>
    /// Check if a valid user is registered
    /// </summary>
    public bool CheckUser(List<WebDataStructure> resultList)
    {
      // Offline the check always succeeds; online, with no user, the login dialog is shown and the
      // result tells whether a user is now logged in.
      bool result;

      if(WebApplication.IsOnlineVersion)
      {
        if(_Session.CurrentUser == null)
          LogInOut(resultList);
        result = (_Session.CurrentUser != null);
      }
      else
        result = true;
      return result;
    }

    /// <summary>
    /// Handles QueryQueue requests of changing language.
    /// </summary>
    private void ChangeLanguage(Queue queryQueue, List<WebDataStructure> resultList)
    {
      string lang = _Session.Environment.GetValue("Language") as string;
      string rc = _Session.Environment.GetValue("CurrentRC") as string;

      CountryDialog dlg = new CountryDialog(_Session, this);
      CountryDialog.Results res = dlg.Show(ref rc, ref lang);
      if(res != CountryDialog.Results.Cancel)
      {
        SetCurrentDB(rc, lang);
        // Every module of the session is cleared and the page cache emptied, so pages are created
        // again against the new database.
        foreach(KeyValuePair<string, Module> kvp in _Session.Modules)
          kvp.Value.Clear();
        _Pages.Clear();

        CreateHeader(resultList, true);
        CreateFooterInfo(resultList);
        _Session.MainMenu.Navigation.Reload();
      }
    }

    /// <summary>
    /// Create header wds
    /// </summary>
    public void CreateHeader(List<WebDataStructure> resultList, bool homePageMode)
    {
      string sectionName = homePageMode ? "largeHdr" : "smallHdr";
      // Clears the header section first so entries from the previous mode are not left behind.
      WebDataStructure hdr = WebDataStructure.AddResetSection(resultList, "header", sectionName);
      if(homePageMode)
      {
        hdr = WebDataStructure.AddImage(resultList, ControlIdents.ImgLogo, "modules/RAC/images/header-visual.jpg", false, -1, -1);
        hdr.Sections["header"] = true;
        hdr.Auxiliaries["top_section"] = "header";
        hdr = WebDataStructure.AddText(resultList, "txtTitle0", Translation.Text("appCaption0"), null);
        hdr.Sections["header"] = true;
        hdr.Auxiliaries["top_section"] = "header";
        // Both caption texts share the group txtTitle.
        hdr.Auxiliaries["group"] = "txtTitle";
        hdr = WebDataStructure.AddText(resultList, "txtTitle1", Translation.Text("appCaption1"), null);
        hdr.Sections["header"] = true;
        hdr.Auxiliaries["top_section"] = "header";
        hdr.Auxiliaries["group"] = "txtTitle";
      }
      else
      {
        hdr = WebDataStructure.AddImage(resultList, ControlIdents.ImgLogo, "modules/RAC/images/siemens_logo_trans.gif", false, -1, -1);
        hdr.Sections["header"] = true;
        hdr.Auxiliaries["top_section"] = "header";
      }
      CreateMenuBar(resultList, homePageMode);
    }

    /// <summary>
    /// Set title, language environment and user menu
    /// </summary>
    /// <param name="resultList"></param>
    public void CreateMenuBar(List<WebDataStructure> resultList, bool homePageMode)
    {
      DomainValue dVal;
      WebDataStructure MenBar = _Session.MainMenu.GetMenuWds();
      resultList.Add(MenBar);

      if(homePageMode)
      {
        // Country names come from translation keys "RC_" plus the lower-cased country, e.g.
        // "RC_de".
        string rcText = Translation.Text("RC_" + DataBase.ContextRC.ToLower());
        string langText = GetLangName(this.DataBase.ContextLang);
        dVal = MenBar.AddDomVal("lnkRc", Translation.Text("lnkLang", rcText, langText));
        List<string> supportedDDbKeys = GetSupportedDatabaseKeys();
        // With only one database directory there is nothing to switch to, so the link gets no
        // action and shows as plain text.
        if(supportedDDbKeys.Count > 1) // More than one DB version available?
          dVal.Auxiliaries["action"] = ClientAction.CreateActionString(Definition.Name, null, null, Convert.ToString(Actions.ServerEvent), "lnkRc", null, null);

        // Enable LogIn/LogOut menu item
        if(WebApplication.IsOnlineVersion)
        {
          string logInOut = _Session.CurrentUser == null ? "lnkLogin" : "lnkLogout";
          dVal = MenBar.AddDomVal("lnkLogInOut", _Session.KernelTranslation.Text(logInOut));
          dVal.Auxiliaries["action"] = ClientAction.CreateActionString(Definition.Name, null, null, Convert.ToString(Actions.ServerEvent), dVal.Ident, null, null);
        }
      }
      else
      {
        // Title with project name
        string menBarPrjName = CurrentProject.FileName == null ? Translation.Text("txtPrjNameNew") : Translation.Text("txtPrjName", Path.GetFileNameWithoutExtension(CurrentProject.FileName));
        MenBar.AddDomVal("menBarPrjName", menBarPrjName);

        // If in variant calculator mode and current variant name is empty: Set a name
        RacPageContainer rpc = _Session.MainMenu.CurrentDataFramePage as RacPageContainer;
        // Default variant names count from 1: a variant at index 0 gets translation
        // "txtVarNameNew" with 1.
        if((rpc != null) && rpc.IsVariantPage() && (CurrentProject.CurrentVariant.Name == null))
          CurrentProject.CurrentVariant.Name = Translation.Text("txtVarNameNew", CurrentProject.CurrentVariantIndex + 1);
        // On the variant pages the variant's name opens the variant selection (menBarVarName).
        if((rpc != null) && rpc.IsVariantPage())
        {
          dVal = MenBar.AddDomVal(ControlIdents.MenBarVarName, CurrentProject.CurrentVariant.Name);
          dVal.Auxiliaries["action"] = ClientAction.CreateActionString(Definition.Name, null, null, Convert.ToString(Actions.ServerEvent), dVal.Ident, null, null);
        }
      }
    }

    /// <summary>
    /// Displays info about current selection (footer).
    /// </summary>
    /// <param name="resultList"></param>
    public void CreateFooterInfo(List<WebDataStructure> resultList)
    {
      WebDataStructure wds;
      Translation trans = Translation;

      // Clears the footer section so repeated calls, e.g. from ProcessSessionStateChanges, do not
      // add duplicate entries.
      WebDataStructure.AddResetSection(resultList, "footer", null);

      if(CurrentProject != null)
      {
        string actionStr = ClientAction.CreateActionString(Definition.Name, null, null, Convert.ToString(Actions.ServerEvent), ControlIdents.MainResult, null, null);

        // The controller is run on every call, so the footer always shows a result computed from
        // the current project state.
        _CalcCtrl.Run();
        string mainResultString = _Session.Format.GetValue(_CalcCtrl.MainResult, 0, 0);
        wds = WebDataStructure.AddActionLink(resultList, ControlIdents.MainResult, Translation.Text("footer_MainResult", mainResultString, DataBase.LocalCurrency), actionStr, null, false);
        wds.Sections["footer"] = true;
        wds.Auxiliaries["top_section"] = "footer";
      }

      const string ctrlIdent = "footerData";
      wds = WebDataStructure.AddActionLinkList(resultList, ctrlIdent, null);
      wds.Sections["footer"] = true;
      wds.Auxiliaries["top_section"] = "footer";

      // Show copyright remarks
      string text;
      if((text = trans.TextNull("Copyright")) != null)
        wds.AddDomVal("footerData1", text);
      if((text = trans.TextNull("CopyrightInf2")) != null)
        wds.AddDomVal("footerData2", text);

      // Add links
      if((_RcSettings != null) && (_RcSettings.Links != null))
      {
        string scheme = _Session.Scheme;
        foreach(RcSettings.Link link in _RcSettings.Links)
        {
          // A link is shown when it has no language or its language matches the database language,
          // ignoring case, and it has a URL. The session scheme is put in front of the URL.
          if(link.CheckLanguage(_DataBase.ContextLang) && (link.Url != null))
            wds.AddExternalLink(link.Id, trans.Text(link.Id), scheme + "://" + link.Url);
        }
      }
    }

    /// <summary>
    /// Create a list of the existant database keys.
    /// </summary>
    /// <returns>
    /// A list with country and language combinations as a list of "{rc}.{lang}"
    /// </returns>
    public List<string> GetSupportedDatabaseKeys()
    {
      List<string> result = new List<string>();
      string[] rcDirs = Directory.GetDirectories(Path.Combine(WebApplication.ApplicationDirectory, "DB"));

      foreach(string rcDir in rcDirs)
      {
        string[] langDirs = Directory.GetDirectories(rcDir);
        foreach(string langDir in langDirs)
        {
          string rc = Path.GetFileName(rcDir).ToLower();
          string lang = Path.GetFileName(langDir).ToLower();
          result.Add(rc + "." + lang);
        }
      }
      return result;
    }

    /// <summary>
    /// Modules own days: Event occured before new "actual" page is shown.
    /// </summary>
    public void BeforePageShow(int newLevel, MainMenu.BreadCrumb bc)
    {
    }

    /// <summary>
    /// Create a DeepLink string to memorize current state of Variant List
    /// </summary>
    public string CreateDeepLink(DeepLink dl)
    {
      return null;
    }

    /// <summary>
    /// Picks the database from the RC and LANG query parameters; SetCurrentDB falls back when they
    /// are missing or unknown.
    /// </summary>
    public void InitSession(Session session, HttpRequest request, Hashtable query)
    {
      SetCurrentDB(GetQueryParam(query, "RC"), GetQueryParam(query, "LANG"));
      if(WebApplication.IsOnlineVersion)
        User.RunUserCheck(_Session.ID);
    }

    /// <summary>
    /// Selects the session database with a fallback chain: the requested country and language, then
    /// any country with that language, then any database at all.
    /// </summary>
    public void SetCurrentDB(string rc, string lang, bool silent = false)
    {
      // A missing language is traced and replaced by the session's Language value.
      if(string.IsNullOrEmpty(lang))
      {
        Tracing.Trace(_Session.ID, Tracing.Keys.Err, "SetCurrentDB", "called with lang=null");
        lang = _Session.Environment.GetValue("Language") as string;
      }
      _DataBase = RacDefinition.GetDatabase(_Session.ID, rc, lang);
      if(_DataBase == null)
        _DataBase = RacDefinition.GetDatabase(_Session.ID, null, lang);
      if(_DataBase == null)
        _DataBase = RacDefinition.GetDatabase(_Session.ID, null, null);
      // With no database at all the country settings are dropped too and the environment is left
      // unchanged.
      if(_DataBase == null)
      {
        _RcSettings = null;
        Tracing.Trace(_Session.ID, Tracing.Keys.Err, "SetCurrentDB", "No database found.");
        return;
      }

      // Settings are read from the country directory of the database actually found, which may
      // differ from the requested rc.
      string settingsPath = Path.Combine(WebApplication.ApplicationDirectory, "DB", _DataBase.ContextRC, "settings.xml");
      _RcSettings = XMLFile.CreateFromFile<RcSettings>(settingsPath);

      // NoOnline is always set; silent calls suppress the change event, otherwise the language is
      // also applied to the database via ApplyToDb.
      SessionEnv.SvFlags svFlags = SessionEnv.SvFlags.NoOnline;
      if(silent)
        svFlags |= SessionEnv.SvFlags.OmitChangedEvent;
      else
        svFlags |= SessionEnv.SvFlags.ApplyToDb;
      // CurrentRC is always stored without a change event, so only the Language change may notify
      // listeners.
      _Session.Environment.SetValue("CurrentRC", _DataBase.ContextRC, SessionEnv.SvFlags.OmitChangedEvent | SessionEnv.SvFlags.NoOnline);
      _Session.Environment.SetValue("Language", _DataBase.ContextLang, svFlags);
      // Format info is refreshed after the language is stored, so number formatting follows the
      // new language.
      _Session.SetFormatInfo();
    }


    /// <summary>
    /// Get a human readable name for given language (ISO code).
    /// </summary>
    public string GetLangName(string lang)
    {
      string result = null;
      if(lang != null)
      {
        lang = lang.ToLowerInvariant();
        result = Translation.TextNull("Lang_" + lang);
        if(result == null)
          result = Translation.TextNull("Lang_" + lang.Split('-')[0]);
        if(result == null)
          result = lang;
      }

      return result;
    }

    /// <summary>
    /// Ask to save the current project in case of unsaved changes
    /// </summary>
    /// <returns>false if the calling action should be aborted</returns>

    internal bool AskAndSave()
    {
      bool cont = true;

      // Ask to save in case of unsaved changes
      if(CurrentProject.DirtyFlag)
      {
        MsgButtons mb = _Session.MsgBox(_Session.KernelTranslation.Text("msg_AskSave"), MsgButtons.YesNoCancel, MsgIcons.Question);
        if(mb == MsgButtons.Yes)
          cont = Save();
        else if(mb == MsgButtons.Cancel)
          cont = false;
      }

      return cont;
    }

    /// <summary>
    /// Given a Queue, delete it, fill it with the DeepLink of the actual page and enqueue any changes
    /// and request a restart
    /// </summary>
    /// <param name="queryQueue">The queue to operate on</param>
    /// <param name="resultList">The list of changes to enqueue changes to</param>
    private void Restart(Queue queryQueue, List<WebDataStructure> resultList)
    {
      DeepLink dl = _Session.MainMenu.CurrentDataFramePage.GetDeepLink(true);
      if((dl == null) || (dl.Params.Count == 0))
      {
        // Cannot reload current page, go to Home Page
        Home home = new Home(_Session, _Session.AppMod as Module);
        dl = home.GetDeepLink(true);
      }

      if(dl != null)
        queryQueue.Enqueue(dl.GetParams());
    }
    public Stream GetBindataStream(string relFileName)
    {
      Stream stream = null;
      return stream;
    }

    /// <summary>
    /// Does nothing; the footer is created by CreateFooterInfo.
    /// </summary>
    /// <param name="resultList"></param>
    public void GetFooterData(List<WebDataStructure> resultList, ObdelinPage page)
    {
    }

    public System.Collections.Generic.List<string> GetMatchboxData(string ctrlId, string searchString)
    {
      return null;
    }

    public void InvokeQuickSearch(Queue queryQueue, List<WebDataStructure> resultList, string reqVal)
    {
    }

    /// <summary>
    /// Handles the requests collected in TransferRequest and then clears all flags, so each request
    /// is served once.
    /// </summary>
    public void ProcessSessionStateChanges(List<WebDataStructure> resultList)
    {
      if((TransferRequest & TransferRequestFlags.MainResult) != 0)
        CreateFooterInfo(resultList);
      TransferRequest = 0;
    }

    /// <summary>
    /// Only asks to save when a project is open with unsaved changes; false aborts quitting.
    /// </summary>
    public override bool BeforeQuit(List<WebDataStructure> resultList)
    {
      bool result = true;
      if((CurrentProject != null) && (CurrentProject.DirtyFlag))
        result = AskAndSave();

      return result;
    }
    /// <summary>
    /// Saves the current project and returns true on success; without an open project it returns
    /// false.
    /// </summary>
    public bool Save(bool saveAs = false, List<WebDataStructure> resultList = null)
    {
      bool res = false;

      if(CurrentProject != null)
      {
        if(WebApplication.IsOnlineVersion)
        {
          // Online saving needs a logged-in user; CheckUser may show the login dialog and returns
          // false if nobody logs in.
          if(CheckUser(resultList))
          {
            ProjOvDialog dlg = new ProjOvDialog(_Session, this);
            // A project with Id 0, or a save-as request, goes through the project dialog; an
            // existing project is saved in place.
            if(saveAs || (CurrentProject.Id == 0))
              res = dlg.Show(true);
            else
              res = dlg.SaveProj(CurrentProject);
          }
        }
        else
        {
          string fn = CurrentProject.FileName;
          // Offline, a file name is asked for on save-as or when the project has none; cancelling
          // the dialog leaves fn null, so nothing is saved.
          if(saveAs || (CurrentProject.FileName == null))
          {
            FileDialog fd = new FileDialog(_Session);
            if(fd.Show(Translation.Text("SaveAsCaption"), FileDialog.Flags.Save, ".rap"))
              fn = fd.SelectedPath;
            else
              fn = null;
          }

          if(fn != null)
            res = CurrentProject.Save(fn);
        }

        if(res)
          CurrentProject.DirtyFlag = false;

        // On success the menu bar is rebuilt in project mode so it shows the possibly new project
        // name.
        if(resultList != null)
        {
          if(res)
            CreateMenuBar(resultList, false);
        }
      }

      return res;
    }

    /// <summary>
    /// Create a default room name that is not yet used in the current variant
    /// </summary>
    /// <param name="roomToIgnore">Room, that does not exist anymore due to an action in progress</param>
    /// <returns></returns>
    public string CreateNewRoomName(RapRoom roomToIgnore)
    {
      RapVariant rapVariant = CurrentProject.CurrentVariant;
      int i = 1;
      bool collision;
      string newName;

      do
      {
        newName = Translation.Text("roomDefaultName", i++);
        collision = false;
        if(rapVariant.Rooms != null)
          collision = (rapVariant.Rooms.Find(rec => ((rec.Name == newName) && (rec != roomToIgnore))) != null);
      } while(collision);

      return newName;
    }

    /// <summary>
    /// Creates client action JSON string for action @link eec.ShowDoc to show DB documents
    /// </summary>
    /// <param name="dbRelFilename">Document path relative to Data/DB</param>
    /// <returns></returns>
    public string CreateActionShowDbDoc(string dbRelFilename)
    {
      string actionStr;
      if(WebApplication.IsOBDELIN)
      {
        string destUrl = GetOwfcFileUrl(dbRelFilename);
        actionStr = ClientAction.CreateActionOwfcDoc(ControlIdents.CliTitle, destUrl);
      }
      else
      {
        ClientAction action = new ClientAction();
        action.AddActionShowDoc(_Session.ID, _DataBase.DBDir + '/' + dbRelFilename, DefaultWebPage.BinDataModes.ContentDisposition, _Session.CurrentBrowser.OS);
        actionStr = action.ToString();
      }
      return actionStr;
    }
    public string GetOwfcFileUrl(string dbRelPath)
    {
      return @"file://" +  Path.Combine(_DataBase.DBDir, dbRelPath).Replace('\\', '/');
    }

    /// <summary>
    /// Get the URL of the link with the given identifier for the current language
    /// </summary>
    /// <param name="key">Identifier</param>
    /// <returns></returns>
    public string GetLink(string key)
    {
      if((_RcSettings != null) && (_RcSettings.Links != null))
      {
        foreach(RcSettings.Link link in _RcSettings.Links)
        {
          if(link.CheckLanguage(_DataBase.ContextLang) && (string.Compare(link.Id, key, true) == 0))
            return _Session.Scheme + "://" + link.Url;
        }
      }
      return null;
    }

    /// <summary>
    /// Loads licKey.bin from the application directory and returns its validity state; with
    /// showMessage, a missing, invalid or expiring key shows a message that offers to order a
    /// licence by mail.
    /// </summary>
    public LicenceKey.ValidityStates IsVersionValid(bool showMessage)
    {
      LicenceKey.ValidityStates result;
      string msg = null;

      string path = Path.Combine(WebApplication.ApplicationDirectory, "licKey.bin");
      LicenceKey licLic = (LicenceKey)BinFile.Load(path, false);
      if(licLic != null)
      {
        Tracing.Trace(_Session.ID, Tracing.Keys.Err, "Key loaded");
        licLic.InitAfterLoad(WebApplication.AppName);
        result = licLic.CheckValidity(false, "RAC-Tool");
      }
      else
        result = LicenceKey.ValidityStates.Invalid;

      // Each state chooses its message: no key gives lic_Missing, Invalid gives lic_Invalid,
      // BecombingInvalid gives lic_BecomingInvalid with the remaining days, and any other state
      // none.
      if(licLic == null)
      {
        result = LicenceKey.ValidityStates.Invalid;
        msg = Translation.Text("lic_Missing");
      }
      else if(result == LicenceKey.ValidityStates.Invalid)
      {
        msg = Translation.Text("lic_Invalid");
      }
      else if(result == LicenceKey.ValidityStates.BecombingInvalid)
      {
        int days = licLic.ValidDays;
        msg = Translation.Text("lic_BecomingInvalid", licLic.ValidDays);
      }
      else
        msg = null;

      if(showMessage && (msg != null))
      {
        MsgUserButton[] addButtons = new MsgUserButton[] {  new MsgUserButton("btnOk", Translation.Text("lic_BtnOrder"), false),
                                                            new MsgUserButton("btnCancel", Translation.Text("lic_BtnCancel"), false)};
        // The order button returns "btnOk"; only that result starts the licence mail.
        if(_Session.MsgBox(msg, addButtons, MsgIcons.Information, string.Empty) == "btnOk")
          SendLicenceMail();
      }

      return result;
    }

    /// <summary>
    /// Writes a licence request file to the session temp folder and tries to attach it to a new
    /// Outlook mail; if that fails, the file is copied to the clipboard and a mailto link with
    /// subject and body is shown instead.
    /// </summary>
    private void SendLicenceMail()
    {
      string errMsg = null;
      Microsoft.Office.Interop.Outlook.Application app = null;
      bool sentVia = false;

      try
      {
        LicenceRequest request = new LicenceRequest();
        request.ReadFromLocalMachine("RAC-Tool");
        request.RC = _DataBase.ContextRC;
        request.Lang = _DataBase.ContextLang;
        request.Version = _DataBase.Version;

        string reqPath = Path.Combine(_Session.GetTempPath(), "RAC_Key_Info.eki");
        request.Save(reqPath);

        string mailBody = Translation.Text("lic_MailBody");
        string mailSubj = Translation.Text("lic_MailSubject");
        // The environment value LicMailTo, when set, takes precedence over the translated
        // recipient.
        string mailTo = (string)_Session.Environment.GetValue(RacDefinition.EnvKeys.LicMailTo);
        if(mailTo == null)
          mailTo = Translation.Text("lic_MailTo");

        try
        {
          app = new Microsoft.Office.Interop.Outlook.Application();

          // The mail item is only displayed for the user to send; it is not sent here.
          if(app != null)
          {
            Microsoft.Office.Interop.Outlook.MailItem item = (Microsoft.Office.Interop.Outlook.MailItem)app.CreateItem(Microsoft.Office.Interop.Outlook.OlItemType.olMailItem);
            item.Subject = mailSubj;
            item.To = mailTo;
            item.Body = mailBody;
            int offset = mailBody.Length + 1;
            int attachType = 1;
            item.Attachments.Add(request.FileName, attachType, offset, "RAC_Key_Info.eki");

            _Session.MsgBox(Translation.Text("lic_OutlookOk"));
            item.Display(false);

            // Set only after the Outlook mail was shown, so any exception in the Outlook part
            // leads to the clipboard and mailto path.
            sentVia = true;

            // Delete temporary file
            File.Delete(request.FileName);
          }
        }
        catch(Exception e)
        {
          Tracing.Trace(_Session.ID, Tracing.Keys.Fatal, "SendLicenceMail", "Outlook part", e.ToString());
        }

        // The request file stays on disk in this path, since the clipboard refers to it.
        if(!sentVia)
        {
          ClipboardWrapper clipWrap = new ClipboardWrapper();
          clipWrap.CopyFileToClipboard(request.FileName);

          string dl = "mailto:" + mailTo + "?subject=" + UrlEncodeForMailTo(mailSubj) + "&body=" + UrlEncodeForMailTo(mailBody);
          string mail = "mailto:" + mailTo;
          MessageDialog dlg = new MessageDialog(_Session, 500, 260);
          MsgLink[] msgLinks = new MsgLink[] { new MsgLink("id1", mail, dl) };
          dlg.Show(Translation.Text("lic_NoOutlookInstr", mailTo), msgLinks[0], MsgButtons.OK, MsgIcons.None, null);
        }
      }
      catch(Exception e)
      {
        // Any failure outside the Outlook part, e.g. writing the request file, is traced and
        // reported to the user with lic_ErrSendmail.
        Tracing.Trace(_Session.ID, Tracing.Keys.Fatal, "SendLicenceMail", e.ToString());
        errMsg = Translation.Text("lic_ErrSendmail");
      }

      if(errMsg != null)
        _Session.MsgBox(errMsg);
    }


    /// <summary>
    /// Set url argument to convert '%' and for example spaces to the format that is acceptable for url adresses.
    /// </summary>
    /// <param name="argument">Text to convert for mailto:</param>
    /// <returns>Converted String</returns>
    private static string UrlEncodeForMailTo(string argument)
    {
      //" " --> "%20"
      argument = argument.Replace("%", "%25");
      // '%' is replaced before everything else, so the escapes added by later lines are not
      // escaped again; "%20" from a space would otherwise turn into "%2520".
      argument = argument.Replace("\t", "%09");
      argument = argument.Replace("&", "%26");
      argument = argument.Replace(" ", "%20");

      // Reserved chars are being protected according to RFC 1738
      argument = argument.Replace("?", "%3F");
      argument = argument.Replace("\r", "%0D");
      argument = argument.Replace("\n", "%0A");
      argument = argument.Replace(":", "%3A");
      argument = argument.Replace("\"", "%22");
      argument = argument.Replace("ü", "%FC");
      argument = argument.Replace("ä", "%E4");
      argument = argument.Replace("ö", "%F6");
      argument = argument.Replace("Ü", "%DC");
      argument = argument.Replace("Ä", "%C4");
      argument = argument.Replace("Ö", "%D6");
      argument = argument.Replace("ß", "%DF");
      return argument;
    }
  }
}
