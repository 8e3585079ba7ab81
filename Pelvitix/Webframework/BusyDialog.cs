namespace Pelvitix.Webframework {
using System;
using System.Collections;
using System.Collections.Generic;
using Pelvitix.Util;
using System.Threading;

public class BusyDialog : ObdelinDialog {

  /// <summary>
  /// Control identifiers
  /// </summary>
  public static class ControlIdents {
    public static string VsMain = "vsMain";
    public static string TxtMessage = "txtMessage";
    public static string ImgProgress = "imgProgress";
    public static string BtnCancel = "btnCancel";
    public static string BtnFinished = "btnFinished";
    public static string BtnClose = "btnClose";
  }

  /// <summary>
  /// Behavior flags
  /// </summary>
  public enum Flags {
    /// <summary>
    /// No flags
    /// </summary>
    None = 0,

    /// <summary>
    /// Show "progress" icon
    /// </summary>
    IconProgress = 0, 

    /// <summary>
    /// Show "clock" icon
    /// </summary>
    IconClock = 1,
  
    /// <summary>
    /// Show "diskette" icon
    /// </summary>
    IconDisk = 2,

    /// <summary>
    /// Show "smily" icon
    /// </summary>
    IconSmily = 0x04,

    /// <summary>
    /// Don't show any icon
    /// </summary>
    IconNone = 0x08,

    /// <summary>
    /// Hide cancel button
    /// </summary>
    HideCancelBtn = 0x10,

    /// <summary>
    /// Show close button after execution
    /// </summary>
    FinalButton = 0x20,

    /// <summary>
    /// Show close button only in case of an error
    /// </summary>
    ShowError = 0x40,

    /// <summary>
    /// Kinds of download the callers name: a document of the report engine, opened apart from the
    /// program through a download link.
    /// </summary>
    ApartViewer = 0x80,
    ReportEngine = 0x100,
    DownloadLink = 0x200
  };

  /// <summary>
  /// Runs the worker function separately from the dialog thread so the page can poll and cancel.
  /// </summary>
  private Thread _WorkerThread;

  /// <summary>
  /// This delegate function is used as a callback function to execute long running methods.
  /// </summary>
  /// <param name="parameters">Parameters</param>
  /// <param name="displayText">Target string</param>
  /// <returns>True=OK, false=error</returns>
  public delegate bool WorkerFunction(object[] parameters, ref string displayText);
  private WorkerFunction _WorkerFunction;

  protected enum States { Initial, Running, Finished, Aborted };
  protected States _CurrentState = States.Initial;

  private string _DisplayText;
  private object[] _Parameters;
  private string _Caption;
  private Flags _Flags;
  /// <summary>
  /// Written by the worker thread and read by Show after the dialog closes.
  /// </summary>
  private bool _Rc = false;
  /// <summary>
  /// Set after the first DisplayText read, so only later reads may carry the EOF prefix.
  /// </summary>
  private bool _Delayed = false;

  /// <summary>
  /// Prefix of the text returned once the worker has ended and the text was already delivered before.
  /// </summary>
  public static string EOF = "EOF::";
  public static string EofDelim = "::";
  public override string PageRenderer { get { return "dlgBusy"; } }

  public string DisplayText {
    // Once the worker is done and the text was delivered before, the text gets the prefix, e.g.
    // "EOF::Done".
    get { string rv; if (_Delayed && (_CurrentState == States.Finished || _CurrentState == States.Aborted)) {
                       rv = EOF + _DisplayText;
                     }
                     else {
                       rv = _DisplayText == null ? String.Empty : _DisplayText;
                     };
                     _Delayed = true;
                     return rv; }
  }

  /// <summary>
  /// Ctor only for DownloadDialog
  /// </summary>
  /// <param name="session">SessionContext</param>
  public BusyDialog(Session session) : base(session, null, "Kernel", true) {
  }

  public BusyDialog(Session session, Module module) : base(session, module, true) {
    _MaxWidth = 400;
  }

  public override string PageName { get { return null; } }

  public virtual bool Show(WorkerFunction workerFunction, object [] parameters, string caption, string initialText, Flags flags) {
    Pelvitix.Util.Tracing.Trace(_Session.ID, Util.Tracing.Keys.Session, "BusyDialog.Show", initialText);
    // Reset so a reused dialog does not return the result of an earlier run.
    _Rc = false;
    _DisplayText = initialText;
    _Caption = caption;
    _Flags = flags;
    _WorkerFunction = workerFunction;
    _Parameters = parameters;
    _WorkerThread = new Thread(Run);
    // The worker starts before the dialog so it runs while the page shows the busy display.
    _WorkerThread.Start();
    Show();
    // Show blocks until the dialog closes, so _Rc holds the worker result or the cancel value.
    return _Rc;
  }

  private enum ParamIdxDownload {Filename, DocProvider, NumParams};
  /// <summary>
  /// Creates a document and provides it as download
  /// </summary>
  /// <param name="docProvider">Function returning the document</param>
  /// <param name="flags">Behavior</param>
  /// <param name="resultList"></param>
  /// <returns>Comletion status</returns>
  public bool ShowDownload(IDocProvider docProvider, Flags flags, List<WebDataStructure> resultList) {
    // The array is sized by the enum's last member, here 2: slot 0 filename, slot 1 provider.
    object[] parameters = new object[Convert.ToInt32(ParamIdxDownload.NumParams)];
    // Filename is an out slot filled by DownloadWorkerFct; Show reads it after the dialog closes.
    parameters[Convert.ToInt32(ParamIdxDownload.Filename)] = null;
    parameters[Convert.ToInt32(ParamIdxDownload.DocProvider)] = docProvider;
    bool rv = Show(DownloadWorkerFct, parameters, docProvider.GetText(DocProviderText.Caption),
                   docProvider.GetText(DocProviderText.InitialText), flags);
    if (rv) {
      // With FinalButton the file is offered through the Ok button instead of being sent here.
      if ((flags & Flags.FinalButton) == 0) {         // Start download directly
        string filename = (string) parameters[Convert.ToInt32(ParamIdxDownload.Filename)];
        if (resultList != null) {
          _Session.DownloadFile(resultList, filename);
        } else {
          // Without a result list the download cannot be started, so the call reports failure.
          rv = false;
        }
      }
    }
    else {
      rv = false;
    }
    // Runs on every path, after success, failure or cancel.
    docProvider.ClearTempData();
    return rv;
  }

  /// <summary>
  /// The is the worker function for downloading. It calls the Generate function of the IDocProvider implementation.
  /// </summary>
  /// <param name="parameters">Passed parameters: (string) parameters[Filename], (IDocumentProvider) parameters[DocProvider]</param>
  /// <param name="displayText">In/out text</param>
  /// <returns>True = success, false = error</returns>
  private bool DownloadWorkerFct(object[] parameters, ref string displayText) {
    bool rv = false;
    string filename = null;
    IDocProvider docProvider = (IDocProvider) parameters[Convert.ToInt32(ParamIdxDownload.DocProvider)];
    if (docProvider != null) {
      filename = docProvider.CreateDocument(ref displayText);
      // A null filename from the provider counts as failure.
      rv = (filename != null);
      string resultText = rv ? docProvider.GetText(DocProviderText.Finished) : docProvider.GetText(DocProviderText.Error);
      // The provider's finished or error text replaces the progress text only when it supplies
      // one.
      if (resultText != null) {
        displayText = resultText;
      }
      parameters[Convert.ToInt32(ParamIdxDownload.Filename)] = filename;
    }
    return rv;
  }

  protected override void PrepareAbort() {
    if (_WorkerThread != null) {
      _WorkerThread.Abort();
    }
  }

  public override ServerEvents GetDataChanges(System.Collections.Queue queryQueue, List<WebDataStructure> resultList) {
    ServerEvents serverEvent = base.GetDataChanges(queryQueue, resultList);
    if (serverEvent == ServerEvents.unknown) {
      // Requests not handled by the base stay in the dialog; unmatched ones become inProgress
      // below.
      serverEvent = ServerEvents.updateDialog;
      Actions action = (Actions) _requestAction;
      switch (action) {
        case Actions.ButtonClick:
          if (_requestKey == ControlIdents.BtnCancel) {
            if (_WorkerThread != null && _WorkerThread.IsAlive) {
              // Cancel stops a running worker before closing, and the call then reports false.
              _WorkerThread.Abort();
            }
            _Rc = false;
            Close();
          } else if (_requestKey == ControlIdents.BtnFinished) {
            // BtnFinished is sent by the page timer; the result panel stays open with FinalButton,
            // or on failure when ShowError is set.
            if ((_Flags & Flags.FinalButton) != 0 || ((_Flags & Flags.ShowError) != 0 && !_Rc)) {
              WebDataStructure.AddResetSection(resultList, DialogIdent, PageRenderer);
              WebDataStructure wds = WebDataStructure.AddViewPanel(resultList, ControlIdents.VsMain, _Caption);
              WebDataStructure.AddText(resultList, ControlIdents.TxtMessage, _DisplayText, ControlIdents.VsMain);
              GetFinalButton(wds, true);
            } else {
              AutoCloseAction(resultList);
              Close();
            }
          } else if (_requestKey == ControlIdents.BtnClose) {
            Close();
          } else {
            serverEvent = ServerEvents.inProgress;
          }
          break;
        default:
          serverEvent = ServerEvents.inProgress;
          break;
      }
    }
    return serverEvent;
  }

  /// <summary>
  /// Closing action
  /// </summary>
  /// <param name="resultList">Display data</param>
  protected virtual void AutoCloseAction(List<WebDataStructure> resultList) {
  }

  /// <summary>
  /// Final button
  /// </summary>
  /// <param name="viewSection">View section</param>
  /// <param name="visible">false=hidden</param>
  protected virtual void GetFinalButton(WebDataStructure viewSection, bool visible) {
    // Delegates compare equal by target and method, so this detects a download run on this
    // instance.
    if (_WorkerFunction == new WorkerFunction(DownloadWorkerFct)) {
      DomainValue dv = viewSection.AddButton(ControlIdents.BtnClose, _Session.KernelTranslation.Text("btnOk"), AlignType.Right, visible);
      string filename = (string) _Parameters[Convert.ToInt32(ParamIdxDownload.Filename)];
      if (visible && filename != null) {
        // The file is delivered through the environment value; the same Ok click then closes the
        // dialog.
        _Session.Environment.SetValue("BinDataFileName", filename);
        ClientAction ca = new ClientAction();
        ca.AddActionShowDoc(_Session.ID, null, DefaultWebPage.BinDataModes.FileNameOnEnv, _Session.CurrentBrowser.OS);
        ca.Add("selectItem", null, null, null, Convert.ToString(Actions.ButtonClick), ControlIdents.BtnClose, null, null);
        dv.Auxiliaries["action"] = ca.ToString();
      }
    } else {
      viewSection.AddButton(ControlIdents.BtnClose, _Session.KernelTranslation.Text("btnClose"), AlignType.Right, visible);
    }
  }

  public override bool GetInitialData(Hashtable query, List<WebDataStructure> resultList) {

    /** Panel View **/
    WebDataStructure wds = WebDataStructure.AddViewPanel(resultList, ControlIdents.VsMain, _Caption);

    // Progress image
    wds = WebDataStructure.AddImageGO(resultList, ControlIdents.ImgProgress, GetImgPath());
    wds.ParentId = ControlIdents.VsMain;

    wds = WebDataStructure.AddText(resultList, ControlIdents.TxtMessage, _DisplayText, ControlIdents.VsMain);

    string action = ClientAction.CreateActionString(null, null, null, 
      Convert.ToString(Actions.ButtonClick), ControlIdents.BtnFinished, null, null);

    // The timer posts a BtnFinished click, which drives the result check in GetDataChanges.
    WebDataStructure.AddCommand(resultList, WebDataStructure.CommandKeys.Timer, action);

    return true;
  }

  private string GetImgPath() {
    string rv;

    // Checked in order, so the first matching icon flag wins; None and IconProgress are both 0 and
    // fall to the default image.
    if ((_Flags & Flags.IconClock) != 0) {
       rv = "modules/kernel/images/writing.gif";
    } else if ((_Flags & Flags.IconDisk) != 0) {
       rv = "modules/kernel/images/update.gif";
    } else if ((_Flags & Flags.IconSmily) != 0) {
       rv = "modules/kernel/images/busy.gif";
    } else if ((_Flags & Flags.IconNone) != 0) {
       rv = "modules/kernel/images/empty10.png";
    } else {
      rv = "modules/kernel/images/download.gif";
    }

    return rv;
  }

  private void Run() {
    _CurrentState = States.Running;
    try {
      _Rc = _WorkerFunction(_Parameters, ref _DisplayText);
      _CurrentState = States.Finished;
    } catch (ThreadAbortException abortExc) {
      Util.Tracing.Trace(_Session.ID, Util.Tracing.Keys.Error, "BusyDialog.Run - Canceled", abortExc.ToString());
      _CurrentState = States.Aborted;
    }
    catch (Exception e) {
      // Any other failure ends as Finished with a generic error text, so the page still shows a
      // result.
      _Rc = false;
      _DisplayText = _Session.KernelTranslation.Text("msgCommonError");
      _CurrentState = States.Finished;
      Util.Tracing.Trace(_Session.ID, Util.Tracing.Keys.Error, "BusyDialog.Run", e.ToString());
    }
  }
}
}
