namespace Pelvitix.Webframework {
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;

/// <summary>
/// Prototype for a context menu
/// </summary>
public class ContextMenu : ObdelinDialog {

  /// <summary>
  /// Contains identifiers
  /// </summary>
  public class ControlIdents {
    internal const string VsMain = "vsMain";
    internal const string BlockPrefix = "items";
  }

  /// <summary>
  /// Renderer used for the context menu
  /// </summary>
  public override string PageRenderer { get { return "contextMenu"; } }


  public const string DLG_PREFIX = "CtxMenu_";
  private List<WebDataStructure> _ItemBlocks = new List<WebDataStructure>();
  private String _SelectedKey = null;

  public ContextMenu(Session session, Module mod, string parentId) : base(session, mod, true) {
    // The ident comes from the parent control, so every menu for the same parent has the same
    // ident.
    _DialogIdent = DLG_PREFIX + parentId;
    // Starts with one block so AddItem always has a last block to fill.
    AddBlock();
  }

  /// <summary>
  /// Adds another block in the list to create a new bulleted list within the control
  /// </summary>
  public void AddBlock() {
    // Block idents are numbered by creation order, e.g. "items0", "items1".
    WebDataStructure wds = WebDataStructure.AddActionLinkList(null, ControlIdents.BlockPrefix + _ItemBlocks.Count, null);
    wds.ParentId = ControlIdents.VsMain;
    _ItemBlocks.Add(wds);
  }

  /// <summary>
  /// Adds one entry to the list
  /// </summary>
  /// <param name="id">Identifier for event</param>
  /// <param name="text">Menu text</param>
  /// <param name="enabled">true=klickable</param>
  /// <param name="image">Path to icon</param>
  public void AddItem(string id, string text, bool enabled = true, string image = null) {
    // Items always go into the most recently added block.
    WebDataStructure cmdblock = _ItemBlocks[_ItemBlocks.Count-1];
    DomainValue dv = cmdblock.AddDomVal(id, text);
    if (!enabled) {
      dv.Auxiliaries["disabled"] = "true";
    }
    dv.Auxiliaries["action"] = ClientAction.CreateActionString(null, null, null, Convert.ToString(Actions.ButtonClick), id, null, null);
  }

  /// <summary>
  /// Update required after action submitted from web page
  /// </summary>
  /// <param name="resultList">Target</param>
  /// <returns></returns>
  public override ServerEvents GetDataChanges(System.Collections.Queue queryQueue, List<WebDataStructure> resultList) {
    base.GetDataChanges(queryQueue, resultList);
    if (_requestAction == (int) Actions.ButtonClick) {
      // The cancel button closes the menu without a selection, so ShowMenu returns null.
      if (_requestKey != "btnCancel") {
        _SelectedKey = _requestKey;
      }
    }
    // Any request closes the menu, including a click outside the items.
    Close();
    return ServerEvents.updateView;
  }

  override public bool GetInitialData(Hashtable query, List<WebDataStructure> resultList) {
    base.GetInitialData(query, resultList);
    WebDataStructure wds = WebDataStructure.AddViewPanel(resultList, ControlIdents.VsMain, null);
    wds.AddButton("btnCancel", null, AlignType.Right, true);
    resultList.AddRange(_ItemBlocks);
    return true;
  }

  /// <summary>
  /// Shows the context menu, blocks the web page, waits for event
  /// </summary>
  /// <returns></returns>
  public string ShowMenu() {
    _SelectedKey = null;
    int numItems = 0;
    foreach (WebDataStructure wds in _ItemBlocks) {
      numItems += wds.Domain.Count;
    }
    // A menu with no items is never shown, and ShowMenu returns null right away.
    if (numItems > 0) {
      Show();
    }
    return _SelectedKey;
  }
}
}
