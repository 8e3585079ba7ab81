/*
 * Base for module pages and dialogs. A page holds its session and module and turns a request
 * query, a hashtable keyed by names such as MODULE, PAGE, ACTION and KEY, into typed request
 * fields through SetQueryParams; GetInitialData and GetDataChanges call it before derived classes
 * handle the request. A non-null dialog ident makes the page a dialog, which changes its top
 * section and how its results are transferred. Leaving a page runs a dirty check that can ask the
 * user and call Save. Navigation helpers either queue a Kernel follow-up query or go through the
 * main menu's pending request.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Web;
using System.Diagnostics;
using System.Data.SqlClient;
using System.Net.Mail;

using Pelvitix.Util;

namespace Pelvitix.Webframework
{
  /// <summary>
  /// Base class for Modules and DataFrame Dialogs.
  /// </summary>
  public abstract class ObdelinPage
  {
    #region data members
    //transfered from follow up query
    protected string _requestActionStr;
    /// <summary>
    /// Set together by SetQueryParams and kept until it runs again, so they describe the last
    /// parsed query.
    /// </summary>
    protected int _requestAction;
    protected string _requestKey;
    protected string _requestCol;
    protected string _requestValue;
    protected string _requestModule;
    protected string _requestPageStr;
    protected int _requestPage;
    private string _requestDlgId;
    protected int _requestRowContiIdx;
    protected Hashtable _requestQuery;

    /// <summary>
    /// Read by BeforeLeavePage to decide whether to ask about saving.
    /// </summary>
    protected bool _DirtyFlag;

    protected Session _Session;
    protected string _DialogIdent; //null if this page is not a dialog
    protected Module _Module; //null Modules are allowed while building the module. Important: ensure ObdelinApp-access only
    #endregion

    #region access methods

    public virtual bool DirtyFlag
    {
      get
      {
        return _DirtyFlag;
      }
      set
      {
        _DirtyFlag = value;
      }
    }

    /// <summary>
    /// Needs a module; SetQueryParams uses it to turn PAGE into a number.
    /// </summary>
    public virtual Type PageType
    {
      get
      {
        return this._Module.Definition.PageType;
      }
    }

    public Session Session
    {
      get
      {
        return this._Session;
      }
    }

    public virtual string DialogIdent
    {
      get
      {
        return _DialogIdent;
      }
    }
    public virtual bool IsDialog
    {
      get
      {
        return _DialogIdent != null;
      }
    }

    /// <summary>
    /// "data" for ordinary pages, the dialog ident for dialogs.
    /// </summary>
    protected string TopSection
    {
      get
      {
        if (!this.IsDialog)
        {
          return "data";
        }
        return _DialogIdent;
      }
    }

    /// <summary>
    /// Level at which MainMenu.SelectItem places this page's breadcrumb when it is opened from the
    /// menu; 0 starts a new trail.
    /// </summary>
    public virtual int BreadCrumbStartIndex
    {
      get
      {
        return 0;
      }
    }

    public Module Module
    {
      get { return _Module; }
    }


    public virtual string ModuleName
    {
      get
      {
        if (_Module == null)
        {
          return null;
        }
        return _Module.Definition.Name;
      }
    }

    public virtual string PageName
    {
      get
      {
        return this.GetType().Name;
      }
    }

    /// <summary>
    /// Null means MainMenu keeps the caption it already has for this breadcrumb.
    /// </summary>
    public virtual string BreadCrumbCaption
    {
      get
      {
        return null;
      }
    }

    public virtual string PageRenderer
    {
      get
      {
        return this.PageName;
      }
    }

    #endregion

    public ObdelinPage(Session session, Module module)
    {
      _Session = session;
      _Module = module;
    }
    /// <summary>
    /// The session lookup by name is used only when no module object was passed.
    /// </summary>
    public ObdelinPage(Session session, Module module, string moduleName)
      : this(session, module)
    {
      if (_Module == null && moduleName != null)
      {
        _Module = this._Session.GetModule(moduleName);
      }
    }
    public virtual void ChangeLanguage(bool isInitial)
    {

    }
    /// <summary>
    /// The as-cast gives null for pages that are not an ObdelinDialog, so the session receives no
    /// dialog for them.
    /// </summary>
    public void TransferResults(List<WebDataStructure> resultList)
    {
      _Session.TransferResults(resultList, this as ObdelinDialog);
    }
    /// <summary>
    /// A missing PAGE leaves _requestPage at 0 rather than the previous request's value;
    /// ROWCONTINUEIDX is read through the integer lookup.
    /// </summary>
    protected void SetQueryParams()
    {
      this._requestPage = 0;
      this._requestPageStr = Module.GetQueryParam(_requestQuery, "PAGE");
      if (_requestPageStr != null)
      {
        this._requestPage = Module.GetEnumVal(this.PageType, this._requestPageStr);
      }
      this._requestActionStr = Module.GetQueryParam(_requestQuery, "ACTION");
      this._requestAction = Module.GetEnumVal(typeof(Actions), this._requestActionStr);
      this._requestKey = Module.GetQueryParam(_requestQuery, "KEY");
      this._requestCol = Module.GetQueryParam(_requestQuery, "COL");
      this._requestValue = Module.GetQueryParam(_requestQuery, "VALUE");
      this._requestModule = Module.GetQueryParam(_requestQuery, "MODULE");
      this._requestDlgId = Module.GetQueryParam(_requestQuery, "DLGID");
      this._requestRowContiIdx = Module.GetQueryParamInt(_requestQuery, "ROWCONTINUEIDX");
    }

    /// <summary>
    /// A null query, as ShowPage passes, clears the stored query but keeps the fields from the last
    /// parse; the base returns false.
    /// </summary>
    public virtual bool GetInitialData(Hashtable query, List<WebDataStructure> resultList)
    {
      this._requestQuery = query;
      if (query != null)
      {
        SetQueryParams();
      }
      return false;
    }


    public virtual ServerEvents GetDataChanges(Queue queryQueue, List<WebDataStructure> resultList)
    {
      ServerEvents eventFlags = ServerEvents.inProgress;
      if (queryQueue != null)
      {
        // Peek leaves the query in the queue, so a module triggered from a dialog below reads the
        // same entry.
        this._requestQuery = (Hashtable)queryQueue.Peek();
        SetQueryParams();
        Pelvitix.Util.Tracing.Trace(_Session.ID, Tracing.Keys.Info, "Page.GetDataChanges", GetType().ToString());

        // Only dialogs forward, and only for queries that name a module but no dialog id;
        // otherwise the result stays inProgress.
        if (this.IsDialog && _requestDlgId == null && _requestModule != null)
        {
          //trigger other module from dialog: These module too must change data
          Module mod = _Session.GetModule(_requestModule);
          if (mod != null)
          {
            eventFlags = mod.GetDataChanges(queryQueue, resultList);
          }
        }
      }
      return eventFlags;
    }
    public virtual void Reset()
    {
    }

    #region standard actions

    public virtual bool BeforeLeavePage(List<WebDataStructure> resultList, int oldLevel, int newLevel)
    {
      return BeforeLeavePage(resultList, oldLevel, newLevel, MsgButtons.Cancel | MsgButtons.No | MsgButtons.Yes);
    }
    /// <summary>
    /// Returns whether the page may be left; a clean page always may. For a dirty page the user is
    /// asked: No leaves without saving, Cancel stays, and any other answer tries Save and leaves
    /// only if it succeeds, clearing the dirty flag.
    /// </summary>
    public virtual bool BeforeLeavePage(List<WebDataStructure> resultList, int oldLevel, int newLevel, MsgButtons but)
    {
      bool closePage = true;
      bool trySave = true;
      if (DirtyFlag)
      {
        //MessageBox
        switch (_Session.MsgBox(_Session.KernelTranslation.Text("msg_AskSave"), but, MsgIcons.Question, null))
        {
          case MsgButtons.No:
            trySave = false;
            break;
          case MsgButtons.Cancel:
            trySave = false;
            closePage = false;
            break;
        }
        if (trySave)
        {
          //Try to save dirty data
          closePage = Save();
          if (closePage)
          {
            DirtyFlag = false; //ack save
          }
        }
      }
      return closePage;
    }

    public virtual List<string> GetMatchboxData(string controlIdent, string value)
    {
      return null;
    }

    public virtual string GetEmergencyCallMsg()
    {
      return null;
    }
    #endregion

    #region Navigation
    public virtual void Reload (List<WebDataStructure> resultList) 
    {
      _Session.MainMenu.Navigation.Reload();
    }

    /// <summary>
    /// Queues a Kernel Navigate to the previous level, e.g. key "2" when the current level is 3,
    /// the same action the breadcrumb bar sends.
    /// </summary>
    public virtual void NavigateBack(Queue queryQueue)
    {
      string[] args = new string[] { "MODULE", "Kernel", "ACTION", Convert.ToString(Actions.Navigate), "KEY", Convert.ToString(_Session.MainMenu.CurrentLevel - 1) };
      Module.AddFollowUpQuery(queryQueue, args);
    }

    public virtual DeepLink GetDeepLink(bool hitMode)
    {
      return null;
    }

    /// <summary>
    /// Needs a module; the title is BreadCrumbCaption, which may be null.
    /// </summary>
    protected DeepLink GetDeepLink(string action)
    {
      DeepLink dl = new DeepLink();
      dl.AddParam("MODULE", this._Module.Definition.Name);
      dl.AddParam("ACTION", action);
      dl.Title = this.BreadCrumbCaption;
      return dl;
    }
    #endregion
    /// <summary>
    /// The default reports success, so a dirty page without an override is closed and marked clean.
    /// </summary>
    public virtual bool Save()
    {
      return true;
    }

    public virtual void BeforePageShow(List<WebDataStructure> resultList)
    {

    }

    public virtual string PrepareBinData(DefaultWebPage.BinDataModes mode, string action, string value)
    {
      return null;
    }

    /// <summary>
    /// Uses the overridable GetDeepLink(true) for the page URL and the application module's
    /// translation for caption and text; nothing is added without an application module.
    /// </summary>
    protected void AddMetaTags(List<WebDataStructure> resultList)
    {
      IAppModule app = _Session.AppMod;
      if (app != null)
      {
        DeepLink dl = this.GetDeepLink(true);
        string url = app.CreateDeepLink(dl);
        Translation trans = ((Module)app).Translation;
        WebDataStructure.AddMetaTags(resultList, trans.TextNull("siCaption"), trans.TextNull("siTxt1"), url);
      }
    }
  }
}
