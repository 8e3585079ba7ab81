/*
 * Abstract tab page that builds property tables from the rows of the table named by BaseTable and
 * shows them as collapsible sections. FillSections, run from the constructor, groups the rows into
 * sections. GetPageData renders each section, inside a toggle panel when it has a title.
 * GetDataChanges either records a panel being opened or closed, or passes the request on to the
 * table of the section it targets. Panel states are remembered per sub-page key in SubPageContent
 * objects.
 */
using System.Collections;
using System.Collections.Generic;

using Pelvitix.GARRITRO.Rac.DB;


namespace Pelvitix.Webframework.Modules
{
    internal abstract class PropertyPage : ObdelinPage, ISubPage
    {
        /// <summary>
        /// Request action code that GetDataChanges treats as a panel toggle, where a request value
        /// of "1" means open.
        /// </summary>
        private const int PanelToggleAction = 2;

        public abstract string TabCaption { get; }

        protected abstract string BaseTable { get; }

        protected RacModule _AppMod { get { return (RacModule)_Module; } }

        bool _stopp_webVersion;
        List<string> _stoppList;
        bool _stopp_einmal;

        /// <summary>
        /// Panel states per sub-page key, created on demand by GetSubPageData.
        /// </summary>
        readonly Dictionary<string, SubPageContent> _SubPageData = new Dictionary<string, SubPageContent>();
        protected readonly List<Section> _Sections = new List<Section>();

        protected virtual string SelectedPageKey { get; set; }

        protected virtual string ContentAreaControlId { get { return "pnlScroll"; } }

        public class SubPageContent
        {
            private readonly string _SubPageKey;
            private readonly Dictionary<string, bool> _PanelStates = new Dictionary<string, bool>();

            internal SubPageContent(string key)
            {
                _SubPageKey = key;
            }

            public string SubPageKey { get { return _SubPageKey; } }

            /// <summary>
            /// The first read of a panel stores the default, so later reads return the same value
            /// until SetPanelState changes it.
            /// </summary>
            public bool GetPanelState(string panelKey, bool defVal)
            {
                bool res;
                if (!_PanelStates.TryGetValue(panelKey, out res))
                {
                    res = defVal;
                    _PanelStates[panelKey] = res;
                }
                return res;
            }

            public void SetPanelState(string panelKey, bool val)
            {
                _PanelStates[panelKey] = val;
            }
        }

        /// <summary>
        /// Dictionary keys cannot be null, so a null key is stored under "null" and shares its
        /// state with a real key "null".
        /// </summary>
        protected SubPageContent GetSubPageData(string key)
        {
            if (key == null)
                key = "null"; // Funktioniert nicht mit null-keys.

            SubPageContent scd;
            if (!_SubPageData.TryGetValue(key, out scd))
            {
                scd = new SubPageContent(key);
                _SubPageData[key] = scd;
            }
            return scd;
        }

        /// <summary>
        /// FillSections runs inside this base constructor. Overrides of BaseTable and IsRowValid
        /// are therefore called before a derived constructor body and must not rely on its fields,
        /// while that body can already use _Sections.
        /// </summary>
        public PropertyPage(Session session, Module module)
            : base(session, module)
        {
            FillSections();
        }

        protected virtual void CreateTabControl(List<WebDataStructure> resultList)
        {
        }

        protected virtual bool IsRowValid(DbPropertyRecord rowDef, RapRoom room)
        {
            return true;
        }

        protected class Section
        {
            internal string Title;
            internal string Key;
            internal PropertyTable ContentTable;

            internal Section(string key)
            {
                Key = key;
            }
        }

        /// <summary>
        /// Builds _Sections from the records of BaseTable in order, skipping rows that IsRowValid
        /// rejects with no room. A Panel2C row opens a titled section keyed by its Id, and every
        /// other row joins the current section's table. Rows before the first panel row go into one
        /// untitled section keyed "0". All tables except the costOvRoomTypePanel one share a single
        /// auto refresh built on the project's attribute dependencies.
        /// </summary>
        protected void FillSections()
        {
            int sectionOrdinal = 0;
            string theSectionKey = null;
            PropertyTable pTable = null;
            PropertyTable.PtAutoRefresh autoRefresh = new PropertyTable.PtAutoRefresh(_AppMod.CurrentProject.AttValDep);
            
            _Sections.Clear();
            List<DbPropertyRecord> dbRows = _AppMod.DataBase.GetRecords<DbPropertyRecord>(BaseTable);
            if (dbRows != null)
            {
                foreach (DbPropertyRecord rowDef in dbRows)
                {
                    if (IsRowValid(rowDef, null))
                    {
                        if (rowDef.DisplayTp == Pelvitix.Webframework.DisplayType.Panel2C)
                        {
                            theSectionKey = rowDef.Id;
                            Section se = new Section(theSectionKey);
                            _Sections.Add(se);

                            se.Title = rowDef.Name;
                            if (rowDef.Id == "costOvRoomTypePanel") // Einzelne-sections nicht im autorefresh
                                pTable = new PropertyTable(this, ControlIdentsPP.TabContent + se.Key, null, rowDef.Style);
                            else
                            {
                                pTable = new PropertyTable(this, ControlIdentsPP.TabContent + se.Key, autoRefresh, rowDef.Style);
                                autoRefresh.AddTabDesc(pTable);
                            }
                            se.ContentTable = pTable;
                        }
                        else
                        {
                            // pTable is never reset to null, so this runs at most once.
                            if (pTable == null)
                            {
                                theSectionKey = (sectionOrdinal++).ToString();

                                Section se = new Section(theSectionKey);
                                _Sections.Add(se);

                                pTable = new PropertyTable(this, ControlIdentsPP.TabContent + se.Key, autoRefresh);
                                autoRefresh.AddTabDesc(pTable);
                                se.ContentTable = pTable;
                            }
                            PtTabRowItem tabRow = new PtTabRowItem(pTable, rowDef, theSectionKey);
                            pTable.AddRowItem(tabRow);
                        }
                    }
                }
            }

            // Richte Raumweise Sektionen an

            int i = _Sections.FindIndex(r => r.Key == "costOvRoomTypePanel");
            // Sektion[i] ist raumweise zu sektionieren
            if (i >= 0)
            {
                // The costOvRoomTypePanel section is replaced, at the same place, by one section
                // per room of the current variant, keyed with the room index and titled with the
                // room name. Each copy keeps the template rows that are valid for that room.
                // Example: three rooms give keys costOvRoomTypePanel_0 to costOvRoomTypePanel_2.
                // With no rooms the section disappears.
                Section se = _Sections[i];
                _Sections.RemoveAt(i);
                RapVariant v = _AppMod.CurrentProject.CurrentVariant;
                for (int j = 0; j < v.Rooms.Count; j++)
                {
                    RapRoom room = v.Rooms[j];
                    Section seNew = new Section(se.Key + "_" + (j).ToString());
                    _Sections.Insert(i++, seNew);
                    seNew.Title = room.Name;
                    pTable = new PropertyTable(this, ControlIdentsPP.TabContent + seNew.Key, autoRefresh, se.ContentTable.Style);
                    autoRefresh.AddTabDesc(pTable);
                    seNew.ContentTable = pTable;
                    foreach (PtTabRowItem tabRow1 in se.ContentTable.RowItems)
                    {
                        if (IsRowValid(tabRow1.AttDef, room))
                        {
                            // Copied rows keep the template section's key, not the room section's
                            // key.
                            PtTabRowItem tabRow = new PtTabRowItem(pTable, tabRow1.AttDef, se.Key);
                            pTable.AddRowItem(tabRow);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the page only when the base class did not already handle the request.
        /// </summary>
        public override bool GetInitialData(Hashtable query, List<WebDataStructure> resultList)
        {
            bool res = base.GetInitialData(query, resultList);
            if (!res)
            {
                CreateTabControl(resultList);
                GetPageData(resultList, SelectedPageKey);
            }

            return res;
        }

        /// <summary>
        /// Titled sections get a toggle panel with their table inside it. An untitled section's
        /// table goes into the last panel created, or into the content area if no panel came
        /// before. Without a stored state, only the first titled panel opens.
        /// </summary>
        public virtual void GetPageData(List<WebDataStructure> resultList, string pageKey = null, bool webVersion = true)
        {
            string controlIdent = ContentAreaControlId;
            bool first = true;
            foreach (Section se in _Sections)
            {
                if (se.Title != null)
                {
                    WebDataStructure toggleWds =
                        CreateSectionPanel(resultList, se, GetSubPageData(pageKey).GetPanelState(se.Key, first));
                    controlIdent = toggleWds.Ident;
                    first = false;
                }

                se.ContentTable.CreateTable(resultList, controlIdent, webVersion);
                
                _stoppList = null;
            }
         }

        WebDataStructure CreateSectionPanel(List<WebDataStructure> resultList, Section se, bool isOpen)
        {
            WebDataStructure wds;
            // StorePanelState later finds the section by comparing the toggle request's key with
            // the section keys.
            wds = WebDataStructure.AddTogglePanel(resultList, se.Key, se.Title, ContentAreaControlId, "pnlgrp_" + se.Key);
            wds.EnablePanelOpenAction(true);
            wds.Selected = isOpen;

            return wds;
        }

        public class ControlIdentsPP
        {
            public const string TabContent = "tabContent";
        }

        // gibt actions in einen TabContainer zurück.
        public override ServerEvents GetDataChanges(System.Collections.Queue queryQueue, List<WebDataStructure> resultList)
        {
            ServerEvents se = base.GetDataChanges(queryQueue, resultList);

            // Runs only if the base raised no event. A toggle for a known section is stored and
            // reports IsUpdating. Any other request goes to the first section whose table id,
            // "tabContent" plus its key, equals the requested page, and still reports NoEvent.
            if (se == ServerEvents.NoEvent)
            {
                if (_requestAction == PanelToggleAction)
                {
                    if (StorePanelState(_requestKey, _requestValue == "1"))
                    {
                        se = ServerEvents.IsUpdating;
                    }
                }

                if (se == ServerEvents.NoEvent)
                {
                    foreach (Section section in _Sections)
                    {
                        if (_requestPageStr == ControlIdentsPP.TabContent + section.Key)
                        {
                            section.ContentTable.GetDataChanges(resultList, (Actions)_requestAction, _requestKey, _requestValue, _requestCol);
                            break;
                        }
                    }
                }
            }
            return se;
        }

        /// <summary>
        /// Stores the state under SelectedPageKey, the key GetInitialData renders with; returns
        /// false for an unknown section key.
        /// </summary>
        protected bool StorePanelState(string sectionKey, bool isOpen)
        {
            Section section = _Sections.Find(r => r.Key == sectionKey);
            if (section != null)
            {
                GetSubPageData(SelectedPageKey).SetPanelState(section.Key, isOpen);
                return true;
            }
            return false;
        }
    }
}
