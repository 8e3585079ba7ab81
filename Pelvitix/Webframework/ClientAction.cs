/*
 * Builds the action descriptions the server sends to browser scripts, as JavaScript object-literal
 * text with unquoted keys and double-quoted values. ActionItem holds one client event name and its
 * parameters. ClientAction collects items through Add and serialises them all as one "eventList"
 * event whose param is a JavaScript array of the item literals. The static CreateActionString and
 * CreateUserActionString methods build a single parameter object directly without an ActionItem.
 * Most values pass through OString.ProcessString with the quote and backslash options before being
 * placed between quotes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections;
using Pelvitix.Util;

namespace Pelvitix.Webframework
{
    public class ClientAction
    {
        /// <summary>
        /// Actions of the property tables, sent to the client and parsed back against Actions.
        /// </summary>
        public static class Actions
        {
            public const Pelvitix.Webframework.Actions ModifyProperty = Pelvitix.Webframework.Actions.ModifyProperty;
            public const Pelvitix.Webframework.Actions ModifyPtStrct = Pelvitix.Webframework.Actions.ModifyPtStrct;
        }

        /// <summary>
        /// Items kept in insertion order, which is the order ToString emits them.
        /// </summary>
        private List<ActionItem> _Items = new List<ActionItem>();

        /// <summary>
        /// Names written into the clientEvent field of the output.
        /// </summary>
        public class EventNames
        {
            public const string SelectItem = "selectItem";
            public const string DownloadDocument = "downloadDocument";
            public const string EventList = "eventList";
            public const string ShowExternalWindow = "showExternalWindow";
        }

        public class ActionItem
        {
            public string ClientEvent;
            /// <summary>
            /// Keys and values must be strings, since ToString casts both.
            /// </summary>
            public Hashtable Parameters = new Hashtable();

            public ActionItem() { }

            /// <summary>
            /// Only non-null arguments become parameters, under the upper-case keys the output
            /// uses.
            /// </summary>
            public ActionItem(string module, string page, string dlgid, string action, string key, string value, string col=null)
            {
                if (module != null)
                    Parameters["MODULE"] = module;
                if (page != null)
                    Parameters["PAGE"] = page;
                if (action != null)
                    Parameters["ACTION"] = action;
                if (key != null)
                    Parameters["KEY"] = key;
                if (value != null)
                    Parameters["VALUE"] = value;
                if (dlgid != null)
                    Parameters["DLGID"] = dlgid;
                if (col != null)
                    Parameters["COL"] = col;

            }

            /// <summary>
            /// For example, ClientEvent "selectItem" with KEY "5" gives {clientEvent:"selectItem",
            /// param:{KEY:"5"}}. Each entry after the first closes the previous value with a quote
            /// and a comma. Hashtable order is not fixed, so parameter order may vary.
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb=new StringBuilder();
                OString expStr = new OString();
                if (ClientEvent != null)
                {
                    sb.Append("{clientEvent:\"");
                    sb.Append(ClientEvent);
                    sb.Append("\"");
                }

                if (Parameters != null)
                {
                    int i = 0;
                    foreach (DictionaryEntry e in Parameters)
                    {
                        if (i == 0)
                            sb.Append(", param:{");
                        else
                            sb.Append("\",");

                        sb.Append((string)e.Key);
                        sb.Append(":\"");
                        sb.Append(expStr.ProcessString((string)e.Value, OString.convertTypes.ctQuotes | OString.convertTypes.ctBackslash));
                        i++;
                    }
                    if (i>0)
                        sb.Append("\"}");
                }
                if(ClientEvent!=null)
                    sb.Append("}");

                return sb.ToString();
            }
        }

        /// <summary>
        /// Items are only serialised in ToString, so parameters added later to the returned item
        /// still appear in the output. Any ClientEvent already on ai is overwritten.
        /// </summary>
        public ActionItem Add(string clientEvent, ActionItem ai)
        {
            _Items.Add(ai);
            ai.ClientEvent = clientEvent;
            return ai;
        }

        public ActionItem Add(string clientEvent, string module, string page, string dlgid, string action, string key, string value, string col=null)
        {
            return Add(clientEvent, new ActionItem(module, page, dlgid, action, key, value, col));
        }

        public ActionItem AddActionShowDoc(string sessionId, string filename, DefaultWebPage.BinDataModes mode, BrowserDescription.OSNames os)
        {
            // Outside iOS the DownloadDialog flag is always added. The mode travels as its integer
            // value in ACTION, and the filename in KEY.
            if (os != BrowserDescription.OSNames.IOS)
                mode |= DefaultWebPage.BinDataModes.DownloadDialog;
            ActionItem ai = new ActionItem(null, null, null, null, Convert.ToString((int)mode), filename, null);
            // TARGET "_blank" is only set when the final mode lacks DownloadDialog, which can only
            // happen for iOS.
            if((mode & DefaultWebPage.BinDataModes.DownloadDialog)==0)
                ai.Parameters["TARGET"] = "_blank";
            Add(EventNames.DownloadDocument, ai);
            return ai;
        }

        public static string CreateActionString(string module, string page, string dlgid, string action, string key, string value, string col=null)
        {
            StringBuilder sb = new StringBuilder("{");
            OString expStr = new OString();

            // A length above 1 means something follows the opening brace, so a previous value is
            // still open and is closed with a quote and a comma. MODULE, PAGE and DLGID are copied
            // as given, while ACTION, KEY, VALUE and COL are escaped.
            if (module != null)
            {
                if (sb.Length > 1)
                    sb.Append("\",");
                sb.Append("MODULE");
                sb.Append(":\"");
                sb.Append(module);
            }
            if (page != null)
            {
                if (sb.Length > 1)
                    sb.Append("\",");
                sb.Append("PAGE");
                sb.Append(":\"");
                sb.Append(page);
            }
            if (dlgid != null)
            {
                if (sb.Length > 1)
                    sb.Append("\",");
                sb.Append("DLGID");
                sb.Append(":\"");
                sb.Append(dlgid);
            }

            if (action != null)
            {
                if (sb.Length > 1)
                    sb.Append("\",");
                sb.Append("ACTION");
                sb.Append(":\"");
                sb.Append(expStr.ProcessString(action, OString.convertTypes.ctQuotes | OString.convertTypes.ctBackslash));
            }
            if (key != null)
            {
                if (sb.Length > 1)
                    sb.Append("\",");
                sb.Append("KEY");
                sb.Append(":\"");
                sb.Append(expStr.ProcessString(key, OString.convertTypes.ctQuotes | OString.convertTypes.ctBackslash));
            }
            if (value != null)
            {
                if (sb.Length > 1)
                    sb.Append("\",");
                sb.Append("VALUE");
                sb.Append(":\"");
                sb.Append(expStr.ProcessString(value, OString.convertTypes.ctQuotes | OString.convertTypes.ctBackslash));
            }
            if (col != null)
            {
                if (sb.Length > 1)
                    sb.Append("\",");
                sb.Append("COL");
                sb.Append(":\"");
                sb.Append(expStr.ProcessString(col, OString.convertTypes.ctQuotes | OString.convertTypes.ctBackslash));
            }
            // With all arguments null the result is "{}". For example, action "5" and key "7" give
            // {ACTION:"5",KEY:"7"}.
            if (sb.Length > 1)
            {
                sb.Append("\"}");
                return sb.ToString();
            }
            else
                return "{}";
        }

        public static string CreateActionString(string action, string key, string value=null, string col=null)
        {
            return CreateActionString(null, null, null, action, key, value, col);
        }

        /// <summary>
        /// Arguments are name, value pairs. Names are written unescaped, and a trailing unpaired
        /// name is ignored, so three arguments give one entry.
        /// </summary>
        public static string CreateUserActionString(params string[] param)
        {
            StringBuilder sb = new StringBuilder("{");
            OString expStr = new OString();

            for(int i=1;i<param.Length;i+=2)
            {
                if (sb.Length > 1)
                    sb.Append("\",");
                sb.Append(param[i-1]);
                sb.Append(":\"");
                sb.Append(expStr.ProcessString(param[i], OString.convertTypes.ctQuotes | OString.convertTypes.ctBackslash));
            }
            if (sb.Length > 1)
            {
                sb.Append("\"}");
                return sb.ToString();
            }
            else
                return "{}";
        }

        public static string CreateActionOwfcDoc(string resKey, string url)
        {
            // Convert.ToString of the enum member writes its name, not its number, into ACTION.
            return CreateUserActionString("MODULE", "Kernel", 
                "ACTION", Convert.ToString(Pelvitix.Webframework.Actions.PrepareOwfcShowExtWin),
                "KEY", resKey,
                "VALUE", url);
        }

        /// <summary>
        /// All items are wrapped in one eventList event whose param is a JavaScript new Array(...)
        /// expression, so the output is script rather than JSON. With no items it still emits an
        /// empty array.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            if (_Items != null)
            {
                sb.Append("{clientEvent:\"");
                sb.Append(EventNames.EventList);
                sb.Append("\", param:new Array(");
                int i = 0;
                foreach (ActionItem ai in _Items)
                {
                    if (i > 0)
                        sb.Append(",");
                    i++;
                    sb.Append(ai.ToString());
                }
                sb.Append(")}");
            }
            return sb.ToString();
        }
    }
}
