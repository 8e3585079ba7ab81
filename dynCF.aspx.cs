/*
 * Serves the dynamic control frame. Each request is queued and handed to one of the session's
 * dialog threads, and the page waits for that thread before collecting result objects. With no
 * threads yet, a MainRequestThread is created, made the main thread and pushed on the stack;
 * otherwise the dialog named by DLGID or the top of the stack is used. Afterwards the server event
 * and results are read from the session's current result thread, with any pending results placed
 * first. A WINID different from the session's id blocks processing and returns only a
 * hide-busy-dialog command carrying a mismatch message.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Pelvitix.Webframework;
using Pelvitix.Util;
using Pelvitix.Webframework.Modules;
using System.Text;


public class DynCF : Pelvitix.Webframework.DefaultWebPage
{
    /// <summary>
    /// Starts as SE_EventLoop and is replaced by the result thread's event, with SE_None mapped
    /// back to SE_EventLoop; the markup reads it through ServerEvent.
    /// </summary>
    private ServerEvents _ServerEvent = ServerEvents.SE_EventLoop;

    protected ServerEvents ServerEvent
    {
        get { return _ServerEvent; }
    }

    protected override void PageLoad()
    {
    }

    #region "Helpers"

    class MainRequestThread : ObdelinDialog
    {
        public MainRequestThread(Session session)
            : base(session, null, false)
        {
        }

        /// <summary>
        /// Hands its query queue, result list and server event to PerformDataChangeLoop, the event
        /// by reference so the loop can change it.
        /// </summary>
        protected override void ThreadMain()
        {
            Tracing.Trace(_Session.ID, Tracing.Keys.Trace, "MainRequestThread.ThreadMain", null);
            _ServerEvent = ServerEvents.SE_EventLoop;

            _Session.PerformDataChangeLoop(_QueryQueue, _ResultList, ref _ServerEvent);
        }

        public override string PageName
        {
            get { return null; }
        }

        /// <summary>
        /// Both overrides return fixed values: no initial data, and SE_LoopResults for data
        /// changes, without touching the queue or list.
        /// </summary>
        public override bool GetInitialData(Hashtable query, List<WebDataStructure> webData)
        {
            return false;
        }

        public override ServerEvents GetDataChanges(Queue queryQueue, List<WebDataStructure> resultList)
        {
            return ServerEvents.SE_LoopResults;
        }
    }

    #endregion

    protected List<WebDataStructure> GetDataObjects()
    {
        // a queue is intended for future extension, only one element will be handled.
        Queue queryQueue = new Queue();
        List<WebDataStructure> result = new List<WebDataStructure>();
        Hashtable query = GetQueryParams(Request);
        // POST values are added to the same table, so form fields reach the thread along with
        // query-string values.
        AddPostParams(query, false);

        // Without a session nothing is processed and an empty list is returned.
        if (_Session == null)
        {
            Pelvitix.Util.Tracing.Trace(null, Tracing.Keys.Trace, "DynCF.GetDataObjects", "!!! Session not found !!!");
            return new List<WebDataStructure>();
        }
        else
        {
            string session_loc = (_Session.MainMenu == null) ? "MainMenu=null" : _Session.MainMenu.GetBreadCrumbDebugText();
            ObdelinDialog dialog = _Session.CurrentDialog;
            if (dialog != null && dialog.IsDialog)
            {
                session_loc += " [Dlg " + dialog.PageName + "]";
            }
            Pelvitix.Util.Tracing.Trace(_Session.ID, Tracing.Keys.Trace, "DynCF.GetDataObjects - Loc.", session_loc);

            // Verbose query tracing, try to reduce the amount of information
            StringBuilder qbuf = new StringBuilder();
            // Builds one line of key=value pairs, e.g. "MODULE=Kernel, WINID=3"; Hashtable order
            // is undefined, so pair order can vary between requests.
            foreach (DictionaryEntry d in query)
            {
                if (qbuf.Length > 0)
                    qbuf.Append(", ");
                qbuf.Append(d.Key);
                qbuf.Append("=");
                qbuf.Append(d.Value);
            }
            Pelvitix.Util.Tracing.Trace(_Session.ID, Tracing.Keys.Trace, "DynCF.GetDataObjects - Params", qbuf.ToString());

            // Check window ids. If they don't match, the request originates from a clone browser window.
            // This is unsupported and as such mapped to a forced window reload.
            string incomingWinId = Module.GetQueryParam(query, "WINID");
            // A request without WINID is processed normally; only a present value that differs, as
            // from a window opened before app.aspx issued a new id, is blocked.
            if (incomingWinId != null && incomingWinId != _Session.WinId)
            {
                result = new List<WebDataStructure>();
                WebDataStructure wds = WebDataStructure.AddCommand(result,
                                                                     WebDataStructure.CommandKeys.CKHideBusyDialog,
                                                                     null);
                wds.Description = _Session.KernelTranslation.Text("msgWinIdMismatch");

                Tracing.Trace(_Session.ID, Tracing.Keys.Trace, "Session.PerformDataChangeLoop", "Request blocked by WinId", incomingWinId, _Session.WinId.ToString());
            }
            else
            {
                queryQueue.Enqueue(query);

                // Select the thread to continue
                ObdelinDialog thread = null;
                // An empty thread stack gets a MainRequestThread, which becomes both MainThread
                // and the top of the stack.
                if (_Session.Threads.Count == 0)
                {
                    // Unless a new logically seperated thread is opened, we
                    // work in one and the same thread. Here it's initialized.
                    thread = new MainRequestThread(_Session);
                    _Session.MainThread = thread;
                    _Session.Threads.Push(thread);
                }
                else
                {
                    // When DLGID names no known dialog, FindDialog's null is replaced below by the
                    // top of the stack, as for a request without DLGID.
                    string dlgId = Module.GetQueryParam(query, "DLGID");
                    if (dlgId != null)
                        thread = _Session.FindDialog(dlgId);
                    else
                        thread = (ObdelinDialog)_Session.Threads.Peek();
                }
                if (thread == null)
                    thread = (ObdelinDialog)_Session.Threads.Peek();

                // Let the selected session thread process requests in query object
                // and ensure synchronization.
                // Note: On success, _ResultList collection of the called method was filled.
                _Session.ThreadSignalRed();
                thread.StartProcessRequest(queryQueue, result);
                _Session.ThreadSignalWait();

                // Event and results come from the session's CurrentResultThread, not from the
                // local thread variable.
                _ServerEvent = _Session.CurrentResultThread.ServerEvent;
                if (_ServerEvent == ServerEvents.SE_None)
                    _ServerEvent = ServerEvents.SE_EventLoop;

                // Output request result data objects
                if (_Session.PendingResults == null)
                {
                    result = _Session.CurrentResultThread.ResultList;
                }
                else
                {
                    result = _Session.PendingResults;
                    result.AddRange(_Session.CurrentResultThread.ResultList);
                    _Session.PendingResults = null;
                }
            }
        }

        // Return result
        Pelvitix.Util.Tracing.Trace(_Session.ID, Tracing.Keys.Request, "DynCF.GetDataObjects", Convert.ToString(_ServerEvent), Request.Url.ToString());
        TraceDataObjects(_Session.ID, "DynCF.GetDataObjects", result);
        TranferCookies();
        // Traces the result count, or null when no list came back.
        Pelvitix.Util.Tracing.Trace(_Session.ID, Tracing.Keys.Trace, "DynCF.GetDataObjects", "finished", (result == null) ? null : Convert.ToString(result.Count));
        return result;
    }
}
