/*
 * Runs each dialog's processing on its own thread and keeps the dialogs of a session on the stack
 * `_Session.Threads`. `Show` reads the entry on top, pushes this dialog, starts a worker thread
 * and then blocks the previous top dialog on its wait handle. The worker thread either builds the
 * opening display data or, when a query queue was given, applies the user's changes through
 * `GetDataChanges`. When the thread ends after `Close` has marked the dialog ready, it pops the
 * top entry, passes its results to the session and resumes the dialog now on top. Otherwise it
 * calls `ThreadSignalGreen` on the session.
 */
namespace Pelvitix.Webframework {
using System;
using System.Collections.Generic;
using System.Threading;

/**
 * Baseclass from which a Dialog can be derived.
 *
 */

public abstract class ObdelinDialog : ObdelinPage {
  private Thread _thread;
  /// <summary>
  /// An AutoResetEvent lets one `Wait` through for each `Resume`. A `Resume` that comes before the
  /// `Wait` stays signaled, so it is not lost.
  /// </summary>
  private AutoResetEvent _WaitHandle;
  /// <summary>
  /// Only `Close` sets this flag. `ThreadMain_` reads it to choose between unwinding the stack and
  /// just signaling the session.
  /// </summary>
  private bool _DialogReady = false;
  protected ServerEvents _ServerEvent;
  protected List<WebDataStructure> _ResultList = null;
  protected System.Collections.Queue _QueryQueue = null;
  public ServerEvents ServerEvent { get { return _ServerEvent; } }
  public List<WebDataStructure> ResultList { get { return _ResultList; } }
  public enum ReturnCodes : int {OK = 1, Cancel = 2, Back = 3, Ok = OK}
  protected ReturnCodes _rc = ReturnCodes.Cancel;
  protected int _MaxWidth;

  protected virtual string DlgPrefix { get { return "dlg"; } }

  public ObdelinDialog(Session session, Module module, string moduleName, bool isDialog) : base(session, module, moduleName) {
    _WaitHandle = new AutoResetEvent(false);
    if (isDialog) {
      // Non-dialog pages leave `_DialogIdent` as the base constructor set it.
      _DialogIdent = DlgPrefix + _Session.KeyCounter;
    }
  }

  public ObdelinDialog(Session session, Module module, bool isDialog) : this(session, module, null, isDialog) {
  }

  public virtual void StartProcessRequest() {
    // This is the default event. `ThreadMain` keeps it unless it finds a different result.
    _ServerEvent = ServerEvents.updateDialog;
    _thread = new Thread(ThreadMain_);
    _thread.Start();
  }

  public virtual void StartProcessRequest(System.Collections.Queue queryQueue, List<WebDataStructure> resultList) {
    // A non-null queue sends `ThreadMain` down the update path instead of the open path.
    _ResultList = resultList;
    _QueryQueue = queryQueue;
    StartProcessRequest();
  }

  /**
    * Abort current processing, kill thread
    */
  public void Abort() {
    PrepareAbort();
    // `Interrupt` raises ThreadInterruptedException once the thread blocks. `ThreadMain_` catches
    // it and calls `OnAbort`.
    if (_thread.ThreadState != ThreadState.Stopped) {
      _thread.Interrupt();
    }
  }

  /**
    * Starts the dialog thread and blocks the calling dialog until it is resumed
    */
  public void Show() {
    // The top entry is read before the push, so `current` is the dialog that stays blocked until
    // this dialog finishes and resumes it.
    ObdelinDialog current = (ObdelinDialog) _Session.Threads.Peek();
    _Session.Threads.Push(this);
    Pelvitix.Util.Tracing.Trace(_Session.ID, Util.Tracing.Keys.Session, "ObdelinDialog.Show - new Thread", _Session.Threads.Count.ToString());
    StartProcessRequest();
    current.Wait();
  }

  public void Wait() {
    _WaitHandle.WaitOne();
  }

  public void Resume() {
    _WaitHandle.Set();
  }

  private void ThreadMain_() {
    try {
      ThreadMain();
    }
    catch (ThreadAbortException abortExc) {
      Util.Tracing.Trace(_Session.ID, Util.Tracing.Keys.Session, "ObdelinDialog.ThreadMain_", "Thread has been canceled.", abortExc.Message);
      OnAbort();
    }
    catch (ThreadInterruptedException intr) {
      Util.Tracing.Trace(_Session.ID, Util.Tracing.Keys.Session, "ObdelinDialog.ThreadMain_", "Thread has been interrupted.", intr.Message);
      OnAbort();
    }
    catch (Exception e) {
      Util.Tracing.Trace(_Session.ID, Util.Tracing.Keys.Error, "ObdelinDialog.ThreadMain_", e.ToString());
    }
    try {
      // The count must be above one so that an entry is still left to peek and resume after the
      // pop.
      if (_DialogReady && _Session.Threads.Count > 1) {
        ObdelinDialog finished = (ObdelinDialog) _Session.Threads.Pop();
        Pelvitix.Util.Tracing.Trace(_Session.ID, Util.Tracing.Keys.Session, "ObdelinDialog.ThreadMain - Thread removed", _Session.Threads.Count.ToString());
        if (finished.ResultList != null && finished.ResultList.Count > 0) {
          // Results of the finished dialog are handed to the session as pending output, so they
          // are still delivered after it leaves the stack.
          _Session.InitPendingResults();
          _Session.PendingResults.AddRange(finished.ResultList);
        }
        ObdelinDialog current = (ObdelinDialog) _Session.Threads.Peek();
        current.Resume();
      }
      else {
        // This path is taken if `Close` was never called or if only one entry is on the stack.
        _Session.ThreadSignalGreen(this);
      }
    } catch (Exception e1) {
      Util.Tracing.Trace(_Session.ID, Util.Tracing.Keys.Error, "ObdelinDialog.ThreadMain_", e1.ToString());
    }
  }

  protected virtual void OnAbort() {}

  protected virtual void PrepareAbort() {
  }

  /// <summary>
  /// `Close` only queues a hidden Dialog entry and marks the dialog ready. The stack unwinds later,
  /// when the worker thread returns.
  /// </summary>
  public void Close() {
    if (_ResultList == null) {
      _ResultList = new List<WebDataStructure>();
    }

    WebDataStructure wds = new WebDataStructure();

    wds.Type = DisplayType.Dialog;
    wds.Ident = _DialogIdent;
    wds.Visible = false;

    _ResultList.Add(wds);
    _DialogReady = true;
  }

  public override void Reload(List<WebDataStructure> resultList) {
    if (IsDialog) {
      WebDataStructure.AddResetSection(resultList, _DialogIdent, PageRenderer);
      GetInitialData(null, resultList);
    }
    else {
      base.Reload(resultList);
    }
  }

  public void NavigateBack() {
    if (IsDialog) {
      Close();
    }
    else {
      _Session.MainMenu.Navigation.Back();
    }
  }

  public override void NavigateBack(System.Collections.Queue queryQueue) {
    if (IsDialog) {
      Close();
    }
    else {
      base.NavigateBack(queryQueue);
    }
  }

  protected WebDataStructure AddOpenWDS(List<WebDataStructure> resultList, int maxWidth, string cssName) {
    WebDataStructure wds = new WebDataStructure();
    resultList.Add(wds);
    wds.Type = DisplayType.Dialog;
    wds.Ident = _DialogIdent;
    wds.Description = cssName;
    if (cssName != null) wds.Auxiliaries["css"] = cssName;
    if (maxWidth > 0) wds.Auxiliaries["width"] = maxWidth;

    return wds;
  }

  protected virtual void ThreadMain() {
    // A null queue means the dialog is being opened for the first time. Opening data then starts
    // with the Dialog entry from `OpenDialog`.
    if (_QueryQueue == null) {      // Open
      _ResultList = new List<WebDataStructure>();
      OpenDialog(_ResultList);

      try {
        GetInitialData(null, _ResultList);
      }
      catch (Exception e) {
        Util.Tracing.Trace(_Session.ID, Util.Tracing.Keys.Error, "GetInitialData", e.ToString());
      }

      if (_ResultList.Count > 0) {
        SetSectionDefault(_ResultList);
      }

      // With more than two stack entries the result is shown as a dialog update. Otherwise it is
      // shown as a view update.
      if (_Session.Threads.Count > 2) {
        _ServerEvent = ServerEvents.updateDialog;
      }
      else {
        _ServerEvent = ServerEvents.updateView;
      }
    }
    else {
      ServerEvents dataChanged = GetDataChanges(_QueryQueue, _ResultList);
      _Session.AppMod.ProcessSessionStateChanges(_ResultList);
      SetSectionDefault(_ResultList);

      Util.Tracing.Trace(_Session.ID, Util.Tracing.Keys.Session, "ObdelinDialog.ThreadMain", _DialogIdent + " update", dataChanged.ToString());

      // An `updateView` result leaves `_ServerEvent` as it was before, normally `updateDialog` as
      // set in `StartProcessRequest`.
      if (dataChanged != ServerEvents.updateView) {
        _ServerEvent = dataChanged;
      }
    }
  }

  /// <summary>
  /// Existing `top_section` values and existing sections are kept. Only entries without a section
  /// that are not Dialog entries get the top section.
  /// </summary>
  public void SetSectionDefault(List<WebDataStructure> resultList) {
    string sectKey = TopSection;
    foreach (var wds in resultList) {
      if (!wds.Auxiliaries.ContainsKey("top_section")) {
        wds.Auxiliaries["top_section"] = sectKey;
      }
      if (wds.Type != DisplayType.Dialog && wds.Sections.Count == 0) {
        wds.Sections[sectKey] = true;
      }
    }
  }

  protected virtual void OpenDialog(List<WebDataStructure> resultList) {
    AddOpenWDS(resultList, _MaxWidth, PageRenderer);
  }
}
}
