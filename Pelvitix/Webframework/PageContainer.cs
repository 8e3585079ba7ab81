using System;
using System.Collections;
using System.Collections.Generic;
using Pelvitix.Webframework;

namespace Pelvitix.Webframework
{
    /// <summary>
    /// PageContainer ist eine Basisklasse f³r alle Seiten, welche als Container fungieren. Container unterstŸtzen
    /// Reiter mit mehreren Seiten. PageContainer-Objekte erzeugen automatisch den Reiter, der Aufrufer muss sich
    /// nicht um Reiterverschaltung kŸmmern.
    /// Klassen, die von PageContainer abgeleitet werden, mŸssen abweichend von der Implementierung von ObdelinPage oder ObdelinDialog
    /// folgendes beachten:
    /// - Container-Klassen verwenden bei Seitenaufruf nicht die OnCreate*-Methoden, sondern passen die
    ///   GetDataChanges- und GetInitialData-Methoden an.
    /// </summary>
    public abstract class PageContainer : ObdelinDialog
    {
        /// <summary>
        /// Informationen zu einer SubPage werden intern verwaltet
        /// </summary>
        protected class SubPageInfo
        {
            /// <summary>
            /// Schl³ssel, ³ber den die Seite angesprochen werden kann.
            /// </summary>
            public string Key;

            /// <summary>
            /// Das ObdelinPage-Objekt, welches eine SubPage repr”sentiert.
            /// </summary>
            public ObdelinPage Page;
        }

        /// <summary>
        /// Verweist auf den Index der aktuell im Fokus liegenden SubPage.
        /// </summary>
        protected int _CurrentSubPageIndex;

        /// <summary>
        /// Der Name des Controls, welches das Tab-Strip prasentiert. Muss von abgeleiteten Klassen impelmentiert
        /// werden. (Im allgemeinen Report-spezifische Variablen verwenden)
        /// </summary>
        protected abstract string TabStripId
        {
            get;
        }

        /// <summary>
        /// Die aktuelle SubPage.
        /// </summary>
        protected SubPageInfo CurrentSubPageInfo
        {
            get
            {
                // An index outside the list, including -1 after the last page was removed, yields
                // null instead of throwing.
                if ((_CurrentSubPageIndex < 0) || (_CurrentSubPageIndex >= _SubPages.Count))
                    return null;
                return _SubPages[_CurrentSubPageIndex];
            }
        }

        /// <summary>
        /// Die aktuelle SubPage.
        /// </summary>
        protected ObdelinPage CurrentSubPage
        {
            get
            {
                // Null when no page is selected or the list is empty.
                SubPageInfo cur = CurrentSubPageInfo;
                if (cur != null)
                    return cur.Page;
                return null;
            }
        }

        /// <summary>
        /// Liste der Seiten.
        /// </summary>
        protected List<SubPageInfo> _SubPages = new List<SubPageInfo>();

        /// <summary>
        /// Initialisiert den PageContainer.
        /// </summary>
        /// <param name="session">Referenz auf die aktuelle Session</param>
        /// <param name="module">Das Module, zu dem der Dialog gehšrt. null, wenn das Default-Module gilt.</param>
        public PageContainer(Session session, Module module, bool isDialog) : base(session, module, isDialog)
        {
        }

        /// <summary>
        /// Š÷ffnet den Dialogcontainer und rendert das Tabstrip.
        /// </summary>
        /// <param name="resultList">Liste der zurŸckzuliefernden WebDataStructure-Objekte</param>
        protected override void OpenDialog(List<WebDataStructure> resultList)
        {
        }

        /// <summary>
        /// Zusätzliche Tabs / Unterseiten anhängen
        /// </summary>
        /// <param name="subPage"></param>
        /// <param name="key"></param>
        protected void AppendSubPage(ObdelinPage subPage, string key)
        {
            // Pages keep insertion order; that order is the tab order and the index kept in
            // _CurrentSubPageIndex.
            SubPageInfo inf = new SubPageInfo();
            inf.Key = key;
            inf.Page = subPage;
            // Duplicate keys are not rejected; FindSubPage and tab clicks then reach only the
            // first page with that key.
            _SubPages.Add(inf);
        }

        /// <summary>
        /// Entferene eine Unterseite an einer bestimmten Position. Per Default wird nur der Tab entfernt,
        /// die Seite bleibt repräsentiert - können aber überschreibend jede Funktionalität realisieren.
        /// </summary>
        /// <param name="index"></param>
        protected virtual void RemoveSubPage(int index)
        {
            // Out-of-range indexes are ignored.
            if ((index >= 0) && (index < _SubPages.Count))
            {
                _SubPages.RemoveAt(index);
                if (index < _CurrentSubPageIndex)
                    _CurrentSubPageIndex--;
                // Pulls the current index back onto the last page when the removed page was at or
                // past the end; removing the last remaining page leaves -1.
                if (_CurrentSubPageIndex >= _SubPages.Count)
                    _CurrentSubPageIndex = _SubPages.Count - 1;
            }
        }

        /// <summary>
        /// Abfrage einer bestimmten Unterseite nach SubPage-ID
        /// </summary>
        /// <param name="key">SubPage-ID</param>
        /// <returns>Die gesuchte Page, sonst Null.</returns>
        public ObdelinPage FindSubPage(string key)
        {
            // Returns the first page whose key matches; null when none matches.
            SubPageInfo inf = _SubPages.Find(rec => rec.Key == key);
            if (inf == null)
                return null;
            return inf.Page;
        }

        /// <summary>
        /// Daten der Subpage abfragen.
        /// </summary>
        /// <param name="query">Datenabfrage-Hashtable</param>
        /// <param name="resultList">Liste der Ergebnisrückgabe</param>
        public void GetSubPageData(Hashtable query, List<WebDataStructure> resultList)
        {
            // Only the current page supplies data; an invalid index or a page without object adds
            // nothing.
            if ((_CurrentSubPageIndex >= 0) && (_CurrentSubPageIndex < _SubPages.Count) && (_SubPages[_CurrentSubPageIndex].Page != null))
                _SubPages[_CurrentSubPageIndex].Page.GetInitialData(query, resultList);
        }

        /// <summary>
        /// Passes BeforePageShow only to the current page, with the same guards as GetSubPageData.
        /// </summary>
        public override void BeforePageShow(List<WebDataStructure> resultList)
        {
            if ((_CurrentSubPageIndex >= 0) && (_CurrentSubPageIndex < _SubPages.Count) && (_SubPages[_CurrentSubPageIndex].Page != null))
                _SubPages[_CurrentSubPageIndex].Page.BeforePageShow(resultList);
        }

        /// <summary>
        /// Wird beim Wechsel der Unterseite aufgerufen und lädt per Default die Navigation neu.
        /// Kann überschrieben werden.
        /// </summary>
        protected virtual void QueryReloadSubData()
        {
            _Session.MainMenu.Navigation.Reload();
        }

        /// <summary>
        /// Erzeugt die Daten des Containers (Reiter).
        /// </summary>
        protected virtual void GetContainerPageData(List<WebDataStructure> resultList)
        {
            CreateTabControl(resultList);
        }

        /// <summary>
        /// Creates no tab strip, and returns null, when there are no pages.
        /// </summary>
        public WebDataStructure CreateTabControl(List<WebDataStructure> resultList)
        {
            WebDataStructure tabCtrl = null;
            if (_SubPages.Count > 0)
            {
                tabCtrl = WebDataStructure.AddActionLinkList(resultList, TabStripId, null);
                tabCtrl.AppendCSS("tabControl");
                tabCtrl.Auxiliaries["level"] = 1;
                tabCtrl.Domain = new List<DomainValue>();
                foreach (SubPageInfo spi in _SubPages)
                {
                    // Pages not implementing ISubPage get no tab, so tab positions can differ from
                    // _SubPages indexes.
                    var tempPage = spi.Page as ISubPage;
                    if (tempPage != null)
                    {
                        DomainValue reg = new DomainValue();
                        tabCtrl.Domain.Add(reg);
                        reg.Ident = spi.Key;
                        reg.Value = tempPage.TabCaption;
                        // Selection compares the current page index with the tab position; both
                        // match only while every page before it has a tab. Example: with page 0
                        // tab-less and index 1 current, the first tab (position 0) is not marked.
                        reg.Selected = (_CurrentSubPageIndex == tabCtrl.Domain.Count - 1);
                        // The tab's key is sent back as _requestValue, which GetDataChanges looks
                        // up among the page keys.
                        reg.Auxiliaries["action"] = ClientAction.CreateActionString(Convert.ToString(Actions.TabClick), TabStripId, spi.Key, null);
                    }
                }
            }
            return tabCtrl;
        }

        /// <summary>
        /// Laedt die Seitendaten in das ResultObject.
        /// </summary>
        /// <param name="resultList">Liste der zurŸckzuliefernden WebDataStructure-Objekte</param>
        public override bool GetInitialData(Hashtable query, List<WebDataStructure> resultList)
        {
            // Container and page data are built only when the base does not report having handled
            // the request itself; true is returned in either case.
            if (!(base.GetInitialData(query, resultList)))
            {
                // Tab strip first, then the current page's data, so the tabs precede the page
                // content in the result list.
                GetContainerPageData(resultList);
                GetSubPageData(query, resultList);
            };
            return true;
        }

        /// <summary>
        /// Ver‰nderungen der Datenstruktur verarbeiten.
        /// </summary>
        /// <param name="queryQueue">Relevante Daten der Vorabfrage</param>
        /// <param name="resultList">Liste der zurŸckzuliefernden WebDataStructure-Objekte</param>
        /// <returns>Welche Serveraktion nach der Verarbeitung ausgefŸhrt werden soll.</returns>
        public override ServerEvents GetDataChanges(Queue queryQueue, List<WebDataStructure> resultList)
        {
            // Only requests the base leaves in progress are handled here.
            ServerEvents result = base.GetDataChanges(queryQueue, resultList);
            if (result == ServerEvents.inProgress)
            {
                if (((Actions)_requestAction == Actions.TabClick) && (_requestKey == TabStripId))
                {
                    // Pr³fen, ob auf einen Tab geklickt wurde...
                    int index = _SubPages.FindIndex(r => r.Key == _requestValue);
                    if (index >= 0)
                    {
                        if (_SubPages[index].Page != null)
                        {
                            // The index is switched before the reload and the page calls, so those
                            // work on the newly selected page.
                            _CurrentSubPageIndex = index;
                            QueryReloadSubData();
                            _SubPages[_CurrentSubPageIndex].Page.GetDataChanges(queryQueue, resultList);
                            result = ServerEvents.updateView;
                            _SubPages[_CurrentSubPageIndex].Page.BeforePageShow(resultList);
                        }
                        // Any known key refreshes the view, even when its page object is null.
                        result = ServerEvents.updateView;
                    }
                }
                else if (CurrentSubPage != null)
                {
                    // Other actions go to the current page, whose result is returned.
                    // Without a valid current page with a page object, nothing is forwarded.
                    result = CurrentSubPage.GetDataChanges(queryQueue, resultList);
                }
            }
            return result;
        }
    }
}
