using System;
using System.Collections;
using System.Collections.Generic;
using Pelvitix.Util;

namespace Pelvitix.Webframework.Modules
{
  internal class Home : ObdelinPage
  {
    private RacModule _AppMod {get {return (RacModule)_Module;}}

    /// <summary>Text for the breadcrumb navigation.</summary>
    public override string BreadCrumbCaption
    {get {return null;}}

    public Home(Session session, Module module) : base(session, module) {}

    /// <summary>
    ///   Name of this page to find this page by in the translation file.
    /// </summary>
    public override string PageName {get {return "Home";}}

    /// <summary>
    ///   Called when an initial screen should be shown.
    /// </summary>
    /// <param name="query">Parameters needed to create the page's data.
    ///   Can be null.</param>
    /// <param name="resultList">List of data structures to return to
    ///   client.</param>
    /// <returns>If true then page content can be kept from last round
    ///   trip to server.</returns>
    public override bool GetInitialData(Hashtable query,
                                        List<WebDataStructure> resultList)
    {
      // Links are built only when the base page reports that the content from the last round trip
      // cannot be kept; either way this method returns true.
      if (!base.GetInitialData(query, resultList))
      {
        var translation = _Module.Translation;

        // An expired demo licence gets no menu, so neither the new nor the open action can be
        // reached from this page.
        if (_AppMod.IsVersionValid(false)
            != Pelvitix.GARRITRO.Eec.LicenceKey.ValidityStates.ValidExitedDemo)
        {
          var lnkMenu = WebDataStructure.AddActionLinkList(resultList,
                                                           ControlIdents.
                                                             LnkMenu);

          var lnkMenuNew =
            lnkMenu.AddDomVal(ControlIdents.LnkMenuNew,
                              translation.Text("home_LnkNew"));
          var actionNew = ClientAction.CreateActionString(
            Convert.ToString(Actions.Menu), ControlIdents.LnkMenuNew);
          lnkMenuNew.Auxiliaries["action"] = actionNew;

          var lnkMenuOpen = lnkMenu.AddDomVal(ControlIdents.LnkMenuOpen,
                                              translation.Text("home_LnkOpen"));

          string actionOpen = ClientAction.CreateActionString(
            Convert.ToString(Actions.Menu),
            ControlIdents.LnkMenuOpen);
          lnkMenuOpen.Auxiliaries["action"] = actionOpen;
        }
      }
      return true;
    }

    /// <summary>
    ///   Dispatcher method for page events called by client's GET.
    /// </summary>
    /// <param name="queryQueue">Query forwarded to page content
    ///   providing object.</param>
    /// <param name="resultList">List of data structures to return to
    ///   client.</param>
    /// <returns>The server events returned by the base page.</returns>
    public override ServerEvents GetDataChanges(
      Queue queryQueue, List<WebDataStructure> resultList)
    {
      var serverEvents =
        base.GetDataChanges(queryQueue, resultList);

      // Only menu clicks are handled here; any other action or unknown key returns the base events
      // unchanged.
      var actions = (Actions)
        _requestAction;

      if (actions == Actions.Menu)
      {
        if (_requestKey == ControlIdents.LnkMenuNew)
        {
          ShowProject(resultList, false);
        }
        else if (_requestKey == ControlIdents.LnkMenuOpen)
        {
          ShowProject(resultList, true);
        }
      }

      return serverEvents;
    }

    /// <summary>
    /// Sets the current project, either new or loaded, then appends the start page to the
    /// navigation. If loading fails, it returns before any navigation, header or transfer flag is
    /// set.
    /// </summary>
    private void ShowProject(List<WebDataStructure> resultList, bool open)
    {
      if (open)
      {
        if (!Load(resultList))
        {
          // Leave server events empty to show no page.
          return;
        }
      }
      else
      {
        // New Project
        _AppMod.CurrentProject = new RacProject();
        _AppMod.CurrentProject.SetDefaults(_Session);
      }

      Pelvitix.Webframework.
        ObdelinPage page = _Module.CreatePageObject((int)
          RacModule.PageKeys.NavStart);
      _Session.MainMenu.Navigation.Append(_Module,
        (int)RacModule.PageKeys.NavStart, page,
        (int)Pelvitix.Webframework.MenuNavigation.NavOptions.Join);

      _AppMod.CreateHeader(resultList, false);

      // Or-ing keeps any transfer flags that are already set.
      _AppMod.TransferRequest |=
        RacModule.TransferRequestFlags.MainResult;
    }

    /// <summary>
    /// Returns true only if a project is current afterwards, and that project has then been
    /// initialised with InitAfterLoad.
    /// </summary>
    private bool Load(List<WebDataStructure> resultList)
    {
      var openingChanged = false;

      // Cleared first so that a cancelled dialog or a failed load leaves no previous project
      // behind and yields false.
      _AppMod.CurrentProject = null;

      // The online branch assigns no project itself, so the result depends only on CurrentProject
      // once the dialog has been shown.
      if (WebApplication.IsOnlineVersion)
      {
        if (_AppMod.CheckUser(resultList)) // Check whether user is logged in
        {
          ProjOvDialog dialog = new ProjOvDialog(_Session, _AppMod);
          dialog.Show(false);
        }
      }
      else
      {
        var fd = new FileDialog(_Session);

        if (fd.Show(
          _Module.Translation.Text("OpenCaption"), 0, ".rap")
            && fd.SelectedPath != null)
        {
          var path = fd.SelectedPath;

          if (path != null)
          {
            _AppMod.CurrentProject =
              XMLFile.CreateFromFile<RacProject>(path);

            // A file that cannot be read as a project leaves CurrentProject null, so the user sees
            // an error and Load returns false.
            if (_AppMod.CurrentProject == null)
              _Session.MsgBox(
                _Module.Translation.Text("err_OpenPrjFile"));
          }
        }
      }

      if (_AppMod.CurrentProject != null)
      {
        _AppMod.CurrentProject.InitAfterLoad(_Session);
        openingChanged = true;
      }
      return openingChanged;
    }

    /// <summary>
    ///   Generate a deep link text for this module.
    /// </summary>
    /// <param name="hitMode">Return ActionLink.</param>
    /// <returns>The deep link as a string or if hitMode is true an ActionLint object.</returns>
    public override DeepLink GetDeepLink(bool hitMode)
    {
      // hitMode is not used; the link always targets the ShowPage action with KEY=Home.
      DeepLink deepLink =
        base.GetDeepLink(
          Convert.ToString(Actions.ShowPage));
      deepLink.AddParam("KEY", "Home");
      return deepLink;
    }

    /// <summary>Identifiers of controls of the home module.</summary>
    public class ControlIdents
    {
      /// <summary>Left side menu in home page.</summary>
      public const string LnkMenu = "lnkMenu";

      /// <summary>Link in LnkMenu to start a new project.</summary>
      public const string LnkMenuNew = "lnkMenuNew";

      /// <summary>Link in LnkMenu to open an existing project.</summary>
      public const string LnkMenuOpen = "lnkMenuOpen";

      /// <summary>Star Page, title symbol.</summary>
      public const string TxtTitle = "txtTitle";
    }
  }
}
