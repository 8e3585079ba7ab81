/*
 * Keeps a session's main menu items and its breadcrumb trail, a list indexed by level whose last
 * entry is the page currently shown. While a request is handled, callers do not edit the trail
 * directly. Instead they record a pending change in the Navigation struct: where to write a
 * breadcrumb, which level to show and where to cut. CreateBcAndContent later applies that change,
 * renders the chosen page into the result list, flags a breadcrumb transfer and clears the
 * request. Navigation must be bound by Init, which Clear does from the constructor, before its
 * methods touch the menu. Selecting a menu item pushes that module's start page through the same
 * pending request.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;

using Pelvitix.Util;

namespace Pelvitix.Webframework
{
  public class MainMenu
  {
    #region data members

    /// <summary>
    /// Owning session; supplies modules, the application module, dialogs, message boxes and
    /// transfer flags.
    /// </summary>
    private Session _Session;
    /// <summary>
    /// Breadcrumb trail indexed by level; CurrentLevel is its last index, so cutting the list is
    /// how navigation goes back.
    /// </summary>
    private List<BreadCrumb> _BreadCrumbs;
    /// <summary>
    /// Rebuilt by CreateMenu; the Selected flag on each item is what SelectedKey reads and writes.
    /// </summary>
    private List<MenuItem> _MenuItems;
    /// <summary>
    /// Pending navigation request. It is a mutable struct held in a field, so its methods must be
    /// called on this field (this.Navigation.X()); a copy in a local would take the changes and
    /// lose them.
    /// </summary>
    public NavRequest Navigation;

    #endregion

    /// <summary>
    /// One level of the trail: the page shown there, its module and page number, and the caption
    /// rendered in the breadcrumb bar. The parameterless form is used by SetLevelData to pad the
    /// list before fields are copied in.
    /// </summary>
    public class BreadCrumb
    {

      #region data members

      public Module Module;
      public string ModuleName;
      public ObdelinPage Page;
      public string Caption = string.Empty;
      public int PageNbr = -1;

      #endregion

      public BreadCrumb()
      {

      }

      /// <summary>
      /// Takes module, module name and caption from the page, so page must not be null here; a null
      /// page caption is stored as null.
      /// </summary>
      public BreadCrumb(int pageNbr, ObdelinPage page)
      {
        this.PageNbr = pageNbr;
        this.Page = page;
        this.Module = page.Module;
        this.ModuleName = this.Module.Definition.Name;
        this.Caption = page.BreadCrumbCaption;
      }
    }

    /// <summary>
    /// Collects what the current request wants to do with the trail without touching it. Bc and
    /// BcLevel name a breadcrumb to write, CurrentLevel the level to show and MaxLevel the last
    /// level to keep. MustNavigate forces the page to be shown even when the level is unchanged.
    /// </summary>
    public struct NavRequest
    {
      #region property members
      private MainMenu _MainMenu;
      private BreadCrumb _Bc;
      private int _BcLevel;
      private int _CurrentLevel;
      private int _MaxLevel;
      private bool _MustNavigate;
      private string _InitialUrl;
      #endregion

      #region property access
      internal BreadCrumb Bc
      {
        get { return _Bc; }
      }

      internal int BcLevel
      {
        get { return _BcLevel; }
      }

      internal int CurrentLevel
      {
        get { return _CurrentLevel; }
      }

      /// <summary>
      /// The setter is used by MainMenu.CutLevel so the pending cut follows a cut already made.
      /// </summary>
      internal int MaxLevel
      {
        get { return _MaxLevel; }
        set { _MaxLevel = value; }
      }

      internal bool MustNavigate
      {
        get { return _MustNavigate; }
      }

      internal string InitialUrl
      {
        get { return _InitialUrl; }
      }
      #endregion

      /// <summary>
      /// Binds the owning menu, which Append, the Find methods, Back and Reload dereference, and
      /// resets the request.
      /// </summary>
      public void Init(MainMenu mainMenu)
      {
        this._MainMenu = mainMenu;
        Clear();
      }

      /// <summary>
      /// True when anything is pending; after Clear all three conditions are false, so
      /// CreateBcAndContent ignores a cleared request.
      /// </summary>
      public bool IsValid
      {
        get { return _Bc != null || _MustNavigate || _MaxLevel >= 0; }
      }

      public void Clear()
      {
        this._Bc = null;
        // -1 means no level to show; CreateBcAndContent renders a page only for levels of 0 or
        // more.
        this._CurrentLevel = -1;
        this._MaxLevel = -1;
        this._MustNavigate = false;
        this._InitialUrl = null;
      }

      public void Append(Module module, int pageNbr, ObdelinPage page, int level = -1)
      {
        Append(module.CreateBreadCrumb(pageNbr, page), level);
      }

      /// <summary>
      /// A negative level pushes the breadcrumb after the last one. Example: with three breadcrumbs
      /// (CurrentLevel 2) the level becomes 3, and CurrentLevel and MaxLevel become 3. A level
      /// inside the trail replaces that level, and when applied everything after it is dropped.
      /// </summary>
      public void Append(BreadCrumb bc, int level = -1)
      {
        if (level < 0)
        {
          level = _MainMenu.CurrentLevel + 1;
        }
        this._Bc = bc;
        this._BcLevel = level;
        this._CurrentLevel = level;
        // MaxLevel only grows here, so the final cut never removes the level just appended.
        if (this._MaxLevel < _CurrentLevel)
        {
          this._MaxLevel = _CurrentLevel;
        }
        this._MustNavigate = true;
        this._InitialUrl = null;
      }

      /// <summary>
      /// Places the new breadcrumb directly after an existing one for prevModName and prevPage,
      /// searching from the front or the back; a negative prevPage matches any page of that module.
      /// Example: a match at index 1 puts the new crumb at level 2. Returns false when nothing
      /// matched, and the crumb is then pushed at the end.
      /// </summary>
      public bool Append(string prevModName, int prevPage, Module module, int pageNbr, ObdelinPage page, bool searchForward)
      {
        int idx;
        if (searchForward)
        {
          idx = FindFirst(prevModName, prevPage);
        }
        else
        {
          idx = FindLast(prevModName, prevPage);
        }
        if (idx >= 0)
        {
          Append(module, pageNbr, page, idx + 1);
          return true;
        }
        else
        {
          Append(module, pageNbr, page);
          return false;
        }
      }

      /// <summary>
      /// Shows an existing level, and setting MaxLevel to it makes CreateBcAndContent cut every
      /// deeper breadcrumb. Bc is left as it is.
      /// </summary>
      public void Navigate(int level)
      {
        this._CurrentLevel = level;
        this._MustNavigate = true;
        this._MaxLevel = level;
      }

      /// <summary>
      /// Returns the deepest index whose module name matches and whose page number equals page, or
      /// has any page number when page is negative; -1 when none match.
      /// </summary>
      public int FindLast(string moduleName, int page)
      {
        for (int breadCrumbIdx = _MainMenu.BreadCrumbCount - 1; breadCrumbIdx >= 0; breadCrumbIdx--)
        {
          BreadCrumb bc = _MainMenu.GetBreadCrumb(breadCrumbIdx);
          if (bc.ModuleName == moduleName)
          {
            if (bc.PageNbr == page || page < 0)
            {
              return breadCrumbIdx;
            }
          }
        }
        return -1;
      }

      /// <summary>
      /// Same match as FindLast, but returns the shallowest index.
      /// </summary>
      public int FindFirst(string moduleName, int page)
      {
        for (int breadCrumbIdx = 0; breadCrumbIdx < _MainMenu.BreadCrumbCount; breadCrumbIdx++)
        {
          BreadCrumb bc = _MainMenu.GetBreadCrumb(breadCrumbIdx);
          if (bc.ModuleName == moduleName)
          {
            if (bc.PageNbr == page || page < 0)
            {
              return breadCrumbIdx;
            }
          }
        }
        return -1;
      }

      /// <summary>
      /// Prefers the breadcrumb pending in this request, matched on the exact page, over the stored
      /// trail. Returns null when neither matches, because GetBreadCrumb(-1) yields null.
      /// </summary>
      public BreadCrumb FindBC(string moduleName, int page)
      {
        if (this._Bc != null && this._Bc.ModuleName == moduleName && this._Bc.PageNbr == page)
        {
          return this._Bc;
        }
        else
        {
          return _MainMenu.GetBreadCrumb(FindFirst(moduleName, page));
        }
      }

      /// <summary>
      /// Going back from level 0 requests level -1, which shows no page and cuts nothing.
      /// </summary>
      public void Back()
      {
        Navigate(_MainMenu.CurrentLevel - 1);
      }
      /// <summary>
      /// Re-shows the current level by re-queuing its stored breadcrumb; does nothing when the
      /// trail is empty. MaxLevel is left alone, so no extra cut is requested.
      /// </summary>
      public void Reload()
      {
        BreadCrumb bc = _MainMenu.GetBreadCrumb(_MainMenu.CurrentLevel);
        if (bc != null)
        {
          this._Bc = bc;
          this._BcLevel = _MainMenu.CurrentLevel;
          this._CurrentLevel = this._BcLevel;
          this._MustNavigate = true;
        }
      }
      /// <summary>
      /// Rebuilds the deepest breadcrumb for this module and page at its existing index, reusing
      /// its page object. If none exists, a new one with a null page is pushed at the end.
      /// </summary>
      public void Reload(Module module, int pageNbr)
      {
        int idx = FindLast(module.Definition.Name, pageNbr);
        if (idx >= 0)
        {
          BreadCrumb bc = _MainMenu.GetBreadCrumb(idx);
          Append(module, pageNbr, bc.Page, idx);
        }
        else
        {
          Append(module, pageNbr, null);
        }
      }
    }

    /// <summary>
    /// One entry of the main menu. Ident is the menu-tree key; ModuleName and PageName name the
    /// module and start page opened on selection.
    /// </summary>
    public class MenuItem
    {
      #region data members

      public Hashtable Urls = new Hashtable();
      public string Ident;
      public string Caption;
      public string ModuleName;
      public string PageName;
      public bool Selected;

      #endregion
    }

    /// <summary>
    /// Client control identifiers; Breadcrumb and MainMenu are used as the Ident of the structures
    /// built below.
    /// </summary>
    public static class ControlIdents
    {
      public const string Breadcrumb = "breadcrumbs";
      public const string MainMenu = "mainMenu";

      public const string LnkRc = "lnkRc";
      public const string LnkLogInOut = "lnkLogInOut";
      public const string LnkFavorites = "lnkFavorites";
    }

    #region access methods

    /// <summary>
    /// Index of the last breadcrumb, or -1 for an empty or missing list; the Current properties
    /// read the entry at this index.
    /// </summary>
    public int CurrentLevel
    {
      get
      {
        if (_BreadCrumbs != null)
        {
          return _BreadCrumbs.Count - 1;
        }
        else
        {
          return -1;
        }
      }
    }

    public List<MenuItem> MenuItems
    {
      get { return _MenuItems; }
    }

    public int BreadCrumbCount
    {
      get
      {
        if (_BreadCrumbs == null)
        {
          return 0;
        }
        return _BreadCrumbs.Count;
      }
    }

    /// <summary>
    /// The getter returns the first selected item's ident, or null. The setter marks items whose
    /// ident equals the value and unmarks all others.
    /// </summary>
    public string SelectedKey
    {
      get
      {
        if (MenuItems != null)
        {
          foreach (MenuItem item in MenuItems)
          {
            if (item.Selected)
            {
              return item.Ident;
            }
          }
        }
        return null;
      }

      set
      {
        if (MenuItems != null)
        {
          foreach (MenuItem item in MenuItems)
          {
            item.Selected = (item.Ident == value);
          }
        }
      }
    }

    public string CurrentModuleName
    {
      get
      {
        if (CurrentLevel >= 0)
        {
          return _BreadCrumbs[CurrentLevel].ModuleName;
        }
        else
        {
          return null;
        }
      }
    }

    public Module CurrentModule
    {
      get
      {
        if (CurrentLevel >= 0)
        {
          return _BreadCrumbs[CurrentLevel].Module;
        }
        else
        {
          return null;
        }
      }
    }

    public int CurrentPageNbr
    {
      get
      {
        if (CurrentLevel >= 0)
        {
          return _BreadCrumbs[CurrentLevel].PageNbr;
        }
        else
        {
          return -1;
        }
      }
    }

    /// <summary>
    /// An open dialog, as reported by the session, takes precedence over the page at the current
    /// breadcrumb level.
    /// </summary>
    public ObdelinPage CurrentPage
    {
      get
      {
        ObdelinPage dlgPage = _Session.CurrentDialog;
        if (dlgPage.IsDialog)
        {
          return dlgPage;
        }
        else
        {
          return CurrentDataFramePage;
        }
      }
    }

    public ObdelinPage CurrentDataFramePage
    {
      get
      {
        if (CurrentLevel >= 0)
        {
          return _BreadCrumbs[CurrentLevel].Page;
        }
        else
        {
          return null;
        }
      }
    }

    #endregion

    /// <summary>
    /// _MenuItems must exist before Clear, which empties it through MenuItems.
    /// </summary>
    public MainMenu(Session session)
    {
      _Session = session;
      _MenuItems = new List<MenuItem>();
      Clear();
    }

    /// <summary>
    /// Resets the pending request first, then replaces the trail and empties the menu items.
    /// </summary>
    public void Clear()
    {
      Navigation.Init(this);
      _BreadCrumbs = new List<BreadCrumb>();
      MenuItems.Clear();
    }
    /// <summary>
    /// Empties only the trail; the pending Navigation request and the menu items are kept.
    /// </summary>
    public void ResetBreadCrumbs()
    {
      _BreadCrumbs = new List<BreadCrumb>();
    }
    /// <summary>
    /// Only raises a session flag; the breadcrumbs are not rebuilt here.
    /// </summary>
    public void RefreshBreadCrumbs()
    {
      _Session.TransferRequest |= Session.TransferRequestFlags.RefreshBreadCrumbs;
    }
    #region Lookup/Gets
    /// <summary>
    /// Searches from the deepest level, so the most recent page for the module and page number
    /// wins; null if none.
    /// </summary>
    public ObdelinPage GetPage(Module mod, int pageId)
    {
      for (int breadCrumbIdx = _BreadCrumbs.Count - 1; breadCrumbIdx >= 0; breadCrumbIdx--)
      {
        if (_BreadCrumbs[breadCrumbIdx].Module == mod && _BreadCrumbs[breadCrumbIdx].PageNbr == pageId)
        {
          return _BreadCrumbs[breadCrumbIdx].Page;
        }
      }
      return null;
    }

    /// <summary>
    /// Out-of-range levels, including the -1 returned by the Find methods, give null instead of
    /// throwing.
    /// </summary>
    public BreadCrumb GetBreadCrumb(int level)
    {
      if (level < 0 || level >= _BreadCrumbs.Count)
      {
        return null;
      }
      return _BreadCrumbs[level];
    }

    /// <summary>
    /// Joins captions with " &gt; ", e.g. "A &gt; B &gt; C". An empty trail yields an empty string;
    /// only a null list gives the fixed text.
    /// </summary>
    public string GetBreadCrumbDebugText()
    {
      StringBuilder builder = new StringBuilder();
      if (_BreadCrumbs == null)
      {
        builder.Append("Navigation empty.");
      }
      else
      {
        foreach (BreadCrumb bc in _BreadCrumbs)
        {
          if (builder.Length > 0)
          {
            builder.Append(" > ");
          }
          builder.Append(bc.Caption);
        }

      }
      return builder.ToString();
    }
    #endregion


    private bool CheckLevel(int level)
    {
      if (level >= 0 && level < _BreadCrumbs.Count)
      {
        return true;
      }
      return false;
    }
    /// <summary>
    /// Keeps levels 0 to maxLevel and returns the new CurrentLevel. Example: with five breadcrumbs,
    /// maxLevel 2 removes indices 3 and 4 and returns 2. A maxLevel of -1, or one at or past the
    /// last index, removes nothing, so this call cannot empty the trail.
    /// </summary>
    public int CutLevel(int maxLevel)
    {
      int startIdx = maxLevel + 1;
      int numberToRemove = _BreadCrumbs.Count - startIdx;
      if (maxLevel != -1 && numberToRemove > 0)
      {
        _BreadCrumbs.RemoveRange(startIdx, numberToRemove);
        // Lowers the pending MaxLevel to the cut just made, and CreateBcAndContent's final cut
        // then reads this value.
        this.Navigation.MaxLevel = maxLevel;
      }
      return CurrentLevel;
    }
    /// <summary>
    /// Copies srcBr's fields into the breadcrumb at level, padding the list with empty breadcrumbs
    /// first; a negative level changes nothing. Example: with two breadcrumbs and level 4, empty
    /// ones are added at indices 2 to 4 and index 4 receives the data. With setCurrent, everything
    /// after level is cut so it becomes the current level.
    /// </summary>
    public void SetLevelData(int level, BreadCrumb srcBr, bool setCurrent = false)
    {
      //ensure indexed access
      if (!CheckLevel(level))
      {
        while (level >= _BreadCrumbs.Count)
        {
          _BreadCrumbs.Add(new BreadCrumb());
        }
      }
      if (CheckLevel(level))
      {
        // The stored object is updated in place; srcBr itself is not put into the list.
        BreadCrumb bc = _BreadCrumbs[level];
        bc.Caption = srcBr.Caption;
        bc.ModuleName = srcBr.ModuleName;
        bc.Module = srcBr.Module;
        bc.Page = srcBr.Page;
        bc.PageNbr = srcBr.PageNbr;
        //maybe overwritten in module by selected auto nav key:
        if (bc.Page != null)
        {
          // A non-null page caption overrides the copied one; a null one keeps srcBr's caption.
          string caption = bc.Page.BreadCrumbCaption;
          if (caption != null)
          {
            bc.Caption = caption;
          }
        }
      }

      if (setCurrent)
      {
        CutLevel(level);
      }
    }
    /// <summary>
    /// Refreshes each caption from its page; breadcrumbs without a page, or whose page caption is
    /// null, keep their text.
    /// </summary>
    public void ReloadBreadCrumbCaptions()
    {
      if (_BreadCrumbs != null)
      {
        foreach (BreadCrumb bc in _BreadCrumbs)
        {
          if (bc.Page != null)
          {
            string caption = bc.Page.BreadCrumbCaption;
            if (caption != null)
            {
              bc.Caption = caption;
            }
          }
        }
      }
    }

    /// <summary>
    /// Applies the pending Navigation to the trail and, when needed, renders the page of the
    /// resulting level into resultList. Always returns updateView, and does nothing more when the
    /// request is not valid.
    /// </summary>
    public ServerEvents CreateBcAndContent(List<WebDataStructure> resultList)
    {
      ServerEvents eventFlags = ServerEvents.updateView;

      Pelvitix.Util.Tracing.Trace(_Session.ID, Tracing.Keys.Info, "CreateActionLine", Navigation.Bc != null ? Navigation.Bc.PageNbr.ToString() : "BC?", Navigation.MustNavigate.ToString(), Navigation.MaxLevel.ToString());
      if (this.Navigation.IsValid)
      {
        if (this.Navigation.Bc != null)
        {
          // Drops every level after BcLevel so the written crumb becomes the last. Example: four
          // breadcrumbs and BcLevel 1 leave levels 0 and 1, then level 1 is overwritten. When this
          // cut removes anything, it also lowers Navigation.MaxLevel to BcLevel.
          if (this.BreadCrumbCount >= this.Navigation.BcLevel + 1)
          {
            CutLevel(this.Navigation.BcLevel);
          }
          SetLevelData(this.Navigation.BcLevel, this.Navigation.Bc);
        }

        if (this.Navigation.CurrentLevel >= 0)
        {
          int prevLevel = this.CurrentLevel;
          int newLevel = this.Navigation.CurrentLevel;
          // The page is shown when the level changes, when it is the level just written, or when
          // showing was forced, as Reload does for the current level.
          if (newLevel != prevLevel || newLevel == this.Navigation.BcLevel || this.Navigation.MustNavigate)
          {
            BreadCrumb newBc = this.GetBreadCrumb(newLevel);
            // Without a page or a result list the trail is still updated, but nothing is rendered.
            if (newBc != null && newBc.Page != null && resultList != null)
            {

              // The reset data area carries the page's deep link and the level shifted by the
              // application module's offset.
              WebDataStructure.AddResetDataArea(resultList, newBc.Page, _Session.AppMod.CreateDeepLink(newBc.Page.GetDeepLink(true)), _Session.AppMod.CurrentBrwPageLevelOffset + newLevel);

              ShowPage(resultList, newLevel, newBc);
            }
          }
        }
        // Final cut to the deepest level the request allows; Navigate relies on it to drop the
        // levels after the one shown.
        if (this.Navigation.MaxLevel >= 0)
        {
          CutLevel(this.Navigation.MaxLevel);
        }

        this._Session.TransferRequest |= Session.TransferRequestFlags.TransferBreadCrumbs;

        // Clearing here keeps the same request from being applied again on the next call.
        this.Navigation.Clear();
      }
      return eventFlags;
    }


    /// <summary>
    /// Calls the application hook, then the page's own BeforePageShow, then GetInitialData with a
    /// null query so no query is parsed, then footer data. bc.Page must not be null.
    /// </summary>
    public void ShowPage(List<WebDataStructure> resultList, int newLevel, BreadCrumb bc)
    {
      ObdelinPage newPage = bc.Page;
      _Session.AppMod.BeforePageShow(newLevel, bc);
      newPage.BeforePageShow(resultList);
      newPage.GetInitialData(null, resultList);
      _Session.AppMod.GetFooterData(resultList, newPage);
    }

    /// <summary>
    /// Builds the breadcrumb bar with one entry per breadcrumb that has a caption, identified by
    /// its level index. The current level is marked selected and has no action. Every other entry
    /// carries a Kernel Navigate action whose key is its level, so clicking it goes to that level.
    /// </summary>
    public WebDataStructure GetBreadCrumbWDS()
    {
      //Bc
      WebDataStructure wds = new WebDataStructure();
      int curLevel = CurrentLevel;
      for (int i = 0; i < this._BreadCrumbs.Count; i++)
      {
        BreadCrumb breadCrumb = this._BreadCrumbs[i];
        if (breadCrumb != null && breadCrumb.Caption != null)
        {
          DomainValue dv = new DomainValue();
          wds.Domain.Add(dv);
          dv.Ident = Convert.ToString(i);
          dv.Value = breadCrumb.Caption;
          if (i == curLevel)
          {
            dv.Selected = true;
          }
          else
          {
            dv.Auxiliaries["action"] = ClientAction.CreateActionString("Kernel", null, null, Convert.ToString(Actions.Navigate), i.ToString(), null, null);
          }
        }
      }

      wds.Type = DisplayType.ActionLinkList;
      wds.Ident = ControlIdents.Breadcrumb;
      wds.Sections["tools"] = true;
      return wds;
    }

    /// <summary>
    /// First item for the module, or null.
    /// </summary>
    public MenuItem GetMenuItem(string moduleName)
    {
      foreach (MenuItem mi in MenuItems)
      {
        if (mi.ModuleName == moduleName)
        {
          return mi;
        }
      }
      return null;
    }

    /// <summary>
    /// Looks the key up in the application-wide menu tree, independent of this menu's items, and
    /// returns the session's module for that node.
    /// </summary>
    public Module GetModuleByMenuKey(string menuKey)
    {
      foreach (WebApplication.MenuTreeNode item in WebApplication.MenuTree.ChildNodes)
      {
        if (item.Key == menuKey)
        {
          return _Session.GetModule(item.ModuleName);
        }
      }
      return null;
    }
    #region Main Menu

    /// <summary>
    /// Rebuilds the menu, and for the item matching the selected key resolves its start page and
    /// queues a Kernel MainMenuItemSelect follow-up. If a key was selected before the rebuild, the
    /// current breadcrumb is re-shown. Otherwise, when the rebuild itself marked an item, the trail
    /// is cut to its first level and the module's start page is pushed after it.
    /// </summary>
    public void Init(Queue queryQueue)
    {
      bool keyIsSelected;
      string modName = null;
      int page = 0;
      // Remembered before CreateMenu, which replaces the items and takes their Selected flags from
      // the menu tree.
      if (this.SelectedKey != null)
      {
        keyIsSelected = true;
      }
      else
      {
        keyIsSelected = false;
      }

      CreateMenu();
      string selKey = this.SelectedKey;
      if (selKey != null)
      {
        foreach (MenuItem menuItem in this.MenuItems)
        {
          if (menuItem.Ident == selKey)
          {
            modName = menuItem.ModuleName;
            Module selMod = _Session.GetModule(modName);
            if (selMod != null)
            {
              page = Module.GetEnumVal(selMod.Definition.PageType, menuItem.PageName);
            }
            Module.AddFollowUpQuery(queryQueue, "MODULE", "Kernel", "ACTION", Convert.ToString(Actions.MainMenuItemSelect), "KEY", selKey);
          }
        }
      }
      if (keyIsSelected)
      {
        this.Navigation.Reload();
      }
      else if (modName != null)
      {
        // With one or more breadcrumbs this keeps level 0, so the start page goes to level 1; with
        // an empty trail it goes to level 0.
        this.CutLevel(0);
        this.Navigation.Append(this._Session.GetModule(modName), page, null);
      }
    }
    /// <summary>
    /// When the module pool exists, the items are replaced with one per top-level menu-tree node
    /// whose module is available in this session and accepts the key. The caption comes from the
    /// translation key "menu_" + ident. Without a pool the current items stay.
    /// </summary>
    public void CreateMenu()
    {
      MenuItem mi = null;
      Pelvitix.Util.Tracing.Trace(_Session.ID, Tracing.Keys.Info, "MainMenu.CreateMenu", "start");
      if (WebApplication.ModulePool != null)
      {
        MenuItems.Clear();
        string ident;
        Module mod;
        foreach (WebApplication.MenuTreeNode node in WebApplication.MenuTree.ChildNodes)
        {
          ident = node.Key;
          mod = _Session.GetModule(node.ModuleName);

          if (mod != null && mod.HasMainMenuItem(ident))
          {
            mi = new MenuItem();
            MenuItems.Add(mi);
            mi.Ident = ident;
            mi.Caption = mod.Translation.Text("menu_" + ident);
            mi.ModuleName = node.ModuleName;
            mi.PageName = node.PageName;
            mi.Selected = node.Selected;
          }
        }
      }

      Pelvitix.Util.Tracing.Trace(_Session.ID, Tracing.Keys.Info, "LoadMainMenuData", "end");
    }

    /// <summary>
    /// Each item becomes an action link that sends a Kernel MainMenuItemSelect with the item's
    /// ident as key.
    /// </summary>
    public WebDataStructure GetMenuWds()
    {
      WebDataStructure wds = new WebDataStructure();
      wds.Ident = ControlIdents.MainMenu;
      wds.Sections["menu1"] = true;
      wds.Auxiliaries["top_section"] = "menu1";
      wds.Type = DisplayType.ActionLinkList;
      wds.Domain = new List<DomainValue>();

      DomainValue dv;
      foreach (MenuItem item in this.MenuItems)
      {
        dv = new DomainValue();
        wds.Domain.Add(dv);
        dv.Ident = item.Ident;
        dv.Value = item.Caption;
        dv.Auxiliaries["action"] = ClientAction.CreateActionString("Kernel", null, null, Convert.ToString(Actions.MainMenuItemSelect), item.Ident, null, null);
      }
      return wds;
    }

    /// <summary>
    /// Asks the current data-frame page, found through the session's main menu, whether it may be
    /// left, passing -1 as the target level. Returns true when there is no page.
    /// </summary>
    public bool RaiseBeforeLeavePage(List<WebDataStructure> resultList)
    {
      bool res = true;
      if (_Session != null)
      {
        ObdelinPage page = _Session.MainMenu.CurrentDataFramePage;
        if (page != null)
        {
          res = page.BeforeLeavePage(resultList, this.CurrentLevel, -1);
        }
      }

      return res;
    }

    /// <summary>
    /// Selection proceeds only if the current page can be left and the module, when given, accepts
    /// being entered. A refusal with a message shows it as an error box. The selection itself is
    /// done on the session's main menu with the data frame loaded.
    /// </summary>
    public bool SelectItem(Queue queryQueue, List<WebDataStructure> resultList, string menuKey, Module mod)
    {
      string msg = null;
      bool raised = RaiseBeforeLeavePage(null);
      if (raised)
      {
        raised = mod != null ? mod.BeforeEnterModule(menuKey, out msg) : true;
        if (raised)
        {
          _Session.MainMenu.SelectItem(queryQueue, resultList, menuKey, true);
        }
        else if (msg != null)
        {
          _Session.MsgBox(msg, MsgButtons.Ok, MsgIcons.Error, null);
        }
      }
      return raised;
    }

    /// <summary>
    /// Marks the item only; with null lists no breadcrumb, follow-up query or menu output is
    /// produced.
    /// </summary>
    public void SelectItem(string menuKey)
    {
      SelectItem(null, null, menuKey, false);
    }

    /// <summary>
    /// Marks the item whose ident equals menuKey. When the data frame is loaded, it also queues
    /// that item module's start page as a breadcrumb and a follow-up query for the module.
    /// Exceptions raised meanwhile are traced, and the loop goes on.
    /// </summary>
    public void SelectItem(Queue queryQueue, List<WebDataStructure> resultList, string menuKey, bool loadDataFrame)
    {
      Module mod;
      int page;
      foreach (MenuItem item in this.MenuItems)
      {
        item.Selected = (item.Ident.Equals(menuKey));

        if (loadDataFrame && resultList != null)
        {
          if (item.Selected)
          {
            try
            {
              mod = _Session.GetModule(item.ModuleName);
              if (mod != null)
              {
                page = Module.GetEnumVal(mod.Definition.PageType, item.PageName);
                BreadCrumb bc = mod.CreateBreadCrumb(page, null);
                // The start page chooses its level; the default BreadCrumbStartIndex of 0 replaces
                // the whole trail from the root once the request is applied.
                int idx = bc != null && bc.Page != null ? bc.Page.BreadCrumbStartIndex : 0;
                this.Navigation.Append(bc, idx);
              }

              Module.AddFollowUpQuery(queryQueue, "MODULE", item.ModuleName, "PAGE", item.PageName, "ACTION", Convert.ToString(Actions.MainMenuItemSelect), "KEY", menuKey);
            }
            catch (Exception ex)
            {
              Pelvitix.Util.Tracing.Trace(this._Session.ID, "MainMenu.SelectItem", ex);
            }
          }
        }
      }

      //exec results for resultList always last!
      if (resultList != null)
      {
        WebDataStructure wds = this.GetMenuWds();
        resultList.Add(wds);
      }
    }
    #endregion
  }
}
