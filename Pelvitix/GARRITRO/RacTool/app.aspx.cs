/*
 * Starts a fresh RacTool application window. Any existing OWFSESSION session is cleared and
 * pointed at the database and language from RC and LANG, then the base page load runs and a new
 * window id is created. The incoming query is stored on the kernel module as the start query, and
 * as the deep-link query only when CheckDeepLink accepts it. A dynCF control-frame URL carrying
 * the Kernel module, a DataRequest action and the new WinId is placed in an ifDynCF FnDefine
 * entry, and the url of any FnDefine entry in _WebData is copied into pDeepLink.
 */
using System;
using System.Web.UI;
using System.Collections;
using Pelvitix.Webframework;
using Pelvitix.Webframework.Modules;
using Pelvitix.Util;
using System.Text;
using System.Collections.Generic;

namespace Pelvitix.GARRITRO.RacTool
{
    public class RacToolPage : Pelvitix.Webframework.DefaultWebPage
    {
        // Internal deep link types
        private enum DeepLinkTypes
        {
            ProductById,
            ProductByASN,
            Valid,
            InValid
        }

        private Dictionary<string, DeepLinkTypes> _ValidDeepLinks = new Dictionary<string,DeepLinkTypes>();

        /// <summary>
        /// Holds the url of the last FnDefine entry found in _WebData; stays null if none is found
        /// or loading fails first.
        /// </summary>
        protected StringBuilder pDeepLink;
        protected string traceLevel;
        protected string appHdl;
        protected string subHdl;
        protected string logoSrc;

        protected string WinId {
            get { return _Session.WinId.ToString(); }
        }

        /// <summary>
        /// Loading is done in Page_Load instead, which calls the base Page_Load itself.
        /// </summary>
        protected override void PageLoad()
        {
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                Hashtable query = GetQueryParams(Request);
                traceLevel = (string)query["TRACING"];

                DeepLinkTypes deepLinkType = DeepLinkTypes.InValid;

                // Runs before base.Page_Load: an existing session is cleared and, if its module is
                // a RacModule, set to the RC database and LANG language.
                WebApplication.Init(System.Web.HttpContext.Current.Session.SessionID, Request);
                Session s = (Session)System.Web.HttpContext.Current.Session["OWFSESSION"];
                if (s != null)
                {
                    s.Clear();
                    RacModule racmod = s.AppMod as RacModule;
                    if (racmod != null)
                        racmod.SetCurrentDB(Module.GetQueryParam(query, "RC"),
                                            Module.GetQueryParam(query, "LANG"), false);
                }
                base.Page_Load();

                // Every load issues a new window id; DynCF blocks requests whose WINID differs
                // from it, so an older window's requests stop being served.
                _Session.CreateNewWinId();

                _Session.KernelModule.StartQuery = query;

                // If a valid deep link is found, pass it to the new session and
                // continue loading.
                Hashtable deepLink = null;
                deepLinkType = CheckDeepLink(query);
                if (deepLinkType != DeepLinkTypes.InValid)
                    deepLink = query;
                 // Set on every load, so an earlier deep-link query is replaced, with null when
                 // the link is not accepted.
                 _Session.KernelModule.DeepLinkQuery = deepLink;
                
                // Create "dynamic control frame" URL
                Hashtable cfquery = new Hashtable(3);
                cfquery["MODULE"] = "Kernel";
                cfquery["ACTION"] = Convert.ToString(Actions.DataRequest);
                cfquery["WINID"] = _Session.WinId;
                // Yields dynCF.aspx followed by parameters such as MODULE=Kernel, the DataRequest
                // action value and the current WINID.
                string cfSrc = WebApplication.GetLocalPath("modules\\kernel\\ui\\controller\\dynCF.aspx", null) 
                             + ModuleDefinition.CreateURLParams(cfquery);

                // Send iframe with "DynCF" dynamic control frame URL
                WebDataStructure wdsOut = new WebDataStructure(_WebData,
                                                               DisplayType.FnDefine,
                                                               "ifDynCF");
                wdsOut.Auxiliaries["url"] = cfSrc;

                // Extract and provide dynamic URL of deep link query
                foreach (WebDataStructure wds in _WebData)
                {
                    switch (wds.Type)
                    {
                        case DisplayType.FnDefine:
                            // With several FnDefine entries, the last one wins because each
                            // overwrites pDeepLink.
                            pDeepLink = new StringBuilder((string)wds.Auxiliaries["url"]);
                            break;
                    }
                }
            }
            catch (System.Threading.ThreadAbortException err)
            {
                // _Session can still be null if the failure came before base.Page_Load, hence the
                // "null" id.
                Tracing.Trace((_Session == null) ? "null" : _Session.ID,
                               Tracing.Keys.Trace, "app.aspx", err.Message);
            }
            catch (Exception err)
            {
                Tracing.Trace((_Session == null) ? "null" : _Session.ID, "app.aspx", err);
            }
        }

        private DeepLinkTypes CheckDeepLink(Hashtable query)
        {
            return DeepLinkTypes.InValid;            
        }
    }
}
