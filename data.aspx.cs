/*
 * Answers small asynchronous requests chosen by ACTION. MatchBox builds an HTML list of
 * quick-search matches, CheckBusy reports a busy dialog's text, Exit abandons the ASP.NET session
 * and Trace records a statistics event. Answers go into the protected result field. Exit, Trace
 * and any unknown ACTION leave it null.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Collections.Generic;
using Pelvitix.Util;
using System.Text;
using Pelvitix.Webframework;

public class modules_kernel_ui_data : Pelvitix.Webframework.DefaultWebPage
{
    protected string result;

    /// <summary>
    /// Kind of action is distinguished by query string.
    /// </summary>
    protected override void PageLoad()
    {
        // get parameters
        string action = GetRequestParam("ACTION");
        // A missing or unknown ACTION matches no case, so nothing happens and result stays null.
        switch (action)
        {
            case "MatchBox":
                // Pre-JSON usage
                result = GetQuickSearchData(GetRequestParam("KEY"), GetRequestParam("VALUE"));
                break;
            case "CheckBusy":
                result = GetBusyString();
                break;
            case "Exit":
                // Abandons the ASP.NET session state; no result text is produced.
                Session.Abandon();
                break;
            case "Trace":
                TraceRecording(GetRequestParam("KEY"));
                break;
        }
    }


    private string GetRequestParam(string name)
    {
        // Request.Params merges query string, form, cookies and server variables; when a name
        // repeats, only the first value counts, so KEY=a&KEY=b gives "a".
        string[] val = this.Request.Params.GetValues(name);
        if (val != null && val.Length > 0)
            return val[0];
        else
            return null;
    }

    private string GetQuickSearchData(string ctrlId, string searchString)
    {
        Pelvitix.Util.Tracing.Trace(_Session.ID, Pelvitix.Util.Tracing.Keys.Trace, "data.aspx.cs, GetQuickSearchData", searchString);

        // A null list yields an empty string; an empty list still yields markup with the
        // qslInfoMatchNo footer.
        List<string> strlist = _Session.AppMod.GetMatchboxData(ctrlId, searchString);
        if (strlist != null)
        {
            StringBuilder  sb = new StringBuilder();
            string         footer = null;
            int            lastIndex;

            sb.Append("<div>");
            if (strlist.Count > 0)
            {
                // At most ten links are written: with 25 matches lastIndex is 9 and the
                // qslInfoMatchF10 footer is used; with exactly 10 all are shown with
                // qslInfoMatchAll.
                if (strlist.Count > 10)
                {
                    lastIndex = 9;
                    footer = _Session.AppModTranslation.Text("qslInfoMatchF10");
                }
                else
                {
                    lastIndex = strlist.Count - 1;
                    footer = _Session.AppModTranslation.Text("qslInfoMatchAll");
                }

                for (int i = 0; i <= lastIndex; i++)
                {
                    searchString = strlist[i];
                    sb.Append("<a href=\"javascript:void 0\" data-ident=\"");
                    // Each match is attribute-encoded into data-ident and HTML-encoded as link
                    // text, so characters such as < or quotes are emitted as entities.
                    sb.Append(HttpUtility.HtmlAttributeEncode(searchString));
                    sb.Append("\">");
                    sb.Append(HttpUtility.HtmlEncode(searchString));
                    sb.Append("</a>");
                }
            }
            else
            {
                footer = _Session.AppModTranslation.Text("qslInfoMatchNo");
            }
            sb.Append("</div><p>");
            sb.Append(footer);
            sb.Append("</p>");

            return sb.ToString();
        }
        else
        {
            Tracing.Trace(_Session.ID, Tracing.Keys.Trace, "data.aspx.cs, GetQuickSearchData",
                          "no index or value found.");
            return string.Empty;
        }
    }

    private string GetBusyString()
    {
        // Only the first entry of _Session.Threads is examined, because the loop returns on its
        // first pass. That entry's text is returned when it is a BusyDialog, otherwise null, and
        // an empty collection also gives null.
        foreach (object obj in _Session.Threads)
        {
            try
            {
                BusyDialog dialog = obj as BusyDialog;
                string text = null;
                if (dialog != null)
                {
                    text = dialog.DisplayText;
                    Pelvitix.Util.Tracing.Trace(_Session.ID, Pelvitix.Util.Tracing.Keys.Trace, "BusyString", text);
                }
                return text;
            }
            catch // System.InvalidCastException
            {
            }
        }
        return null;
    }


    #region Tracing event recording for site statistics

    public class TraceIdents
    {
        public const string Contact      = "Contact";
        public const string Help         = "Help";
        public const string Download     = "Download";
        public const string eMail        = "eMail";
        public const string FaceBook     = "facebook";
        public const string Xing         = "xing";
        public const string Google       = "google";
        public const string Twitter      = "twitter";
    }

    /// <summary>
    /// The KEY value is traced under RECORDING exactly as received; TraceIdents names such
    /// identifiers.
    /// </summary>
    private void TraceRecording(string traceIdent)
    {
        Tracing.Trace(_Session.ID, Tracing.Keys.RECORDING, traceIdent);
    }
#endregion

    #region Tracing of Application via Omniture
    private void TraceOmniture(string name, string technicalName)
    {
    }
    #endregion
}
