using System;
using System.Collections;
using System.Web;
using System.Web.UI;
using System.IO;
using System.Collections.Generic;

namespace Pelvitix.Webframework {
public interface IRangeListItem
{
  string Content
  {
    get;
  }

  string Key
  {
    get;
  }
}

public interface ILinkInfo
{
  string LnkId
  {
    get;
  }

  string LnkUrl
  {
    get;
  }
}

/// <summary>
/// Implementers read and write their state through a cookie named by CookieName.
/// </summary>
public interface ICookieable {
  string CookieName { get; }
  void ReadCookie(HttpCookie cookie);
  void WriteCookie(HttpCookie cookie);
}

public interface IDocProvider
{
  /// <summary>
  /// The display text is passed by reference so the provider can replace it.
  /// </summary>
  string CreateDocument(ref string displayText);
  void ClearTempData();
  string GetText(DocProviderText txtId);
}

public interface IUser
{
  int Id
  {
    get;
  }

  string Login
  {
    get;
  }
}

public interface ISubPage
{
  string TabCaption
  {
    get;
  }

  /// <summary>
  /// Results are appended to the caller's list rather than returned.
  /// </summary>
  void GetPageData(List<WebDataStructure> resultList, string pageKey, bool webVersion);
}

/// <summary>
/// A table row that can be edited cell by cell; cells are addressed by column name.
/// </summary>
public interface ITabRowItem
{
  string RowKey { get; set; }                   // a row key (unique identifier)
  TabEditStates EditState { get; set; }         // state must be setable from outside

  string GetFormatedValue(string colName, Format fmt);       // get the current cell value formated as a string
  object GetValue(string colName);              // get the current cell value as the corresponding type (decimal, long, bool, DateTime or string)
  bool   SetValue(string colName, Format fmt, string valueFormated); // update the cell

  string GetRangeName(string colName);          // e.g. needed to associate a certain cell with certain quick search results
  DisplayType GetDisplayType(string colName);   // input, checkbox or combobox (button should be derived from the the value of the first column acting as unique identifier?!)
  string GetCbxId(string colName);              // needed to merge combobox entries if onescreen

  void FillCbx(WebDataStructure wds, string colName, bool isInitial); // return a initial copy of the original content of the combo box (for usability reasons: reduce network traffic)
  void FinalizeDV(DomainValue dv);              // final touches on the data view, e.g. mark error cells
  void FinalizeUpdateWds(WebDataStructure wds, string colName); // hide the combobox during update queries (depending on current editState)
}

public interface IAppModule
{
  bool Dirtyflag { get; }   // true, if the Session or DefaultPage has changed during the request -> cache or session persists -> use for optimization
  void InitSession(Session session, HttpRequest request, Hashtable query);
  void ProcessSessionStateChanges(List<WebDataStructure> resultList);
  Stream GetBindataStream(string relFileName);
  void InvokeQuickSearch(Queue queryQueue, List<WebDataStructure> resultList, string reqVal);
  List<string> GetMatchboxData(string ctrlId, string searchString);
  void GetFooterData(List<WebDataStructure> resultList, ObdelinPage page);
  string CreateDeepLink(DeepLink dl);
  int CurrentBrwPageLevelOffset { get; }
  void BeforePageShow(int newLevel, MainMenu.BreadCrumb bc);
}

public interface IAppModuleDef
{
  string Name { get; }
  bool FmtAllowThousands { get; }
  string OnlineTabPrefix { get; }
  /// <summary>
  /// Called once per pass, with pass 0 then 1.
  /// </summary>
  void InitApplication(string callerSessionId, int pass);  //pass equals 0...1
}

public interface ITabAutoRefresh {
  Dependencies Dependencies { get; }
  List<RangeRef> ResolveRangeName(string rangeName);
  List<string> GetTagetRangeNames(string srcRangeName);
}

 /// <summary>
 /// A named function with a fixed parameter count, called with that many values.
 /// </summary>
 public interface ICalculatorFunction
 {
   string Name { get; }
   Calculator.CalcValue Calulate(Calculator.CalcValue[] param);
   int ParamCount { get; }
 }
}
