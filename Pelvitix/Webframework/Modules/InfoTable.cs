/*
 * Shows info-group entries from database records as a client table with group-name, link and fill
 * columns. InfoTable defines the three columns and emits a hidden header plus one row for each
 * ITTabRowItem in _RowItems. Each row answers its column values and display types from its DbInfo
 * record. In FinalizeDV it gives the link cell either a module action that shows a database
 * document or an external link, chosen by the record's format. Rows reach the session's
 * application module through their owning table.
 */
using System;
using System.Collections.Generic;
using Pelvitix.GARRITRO.Rac.DB;

namespace Pelvitix.Webframework.Modules
{
    /// <summary>
    /// Tabelle, die die Inhalte von Info-Gruppen anzeigt. 
    /// </summary>
    public class InfoTable : TableDescription
    {
        public InfoTable(ObdelinPage page, string tabId, string format)
            : base(page, tabId, TabFlags.None)
        {
            // Cached so that rows and callers can reach the translation and session through the
            // properties below.
            _Transl = page.Module.Translation;
            _Session = page.Session;

            AddColDef (COL_PROP_GRPNAME, null, 260, DisplayType.Label, 0, 0, 1, -1);
            AddColDef (COL_PROP_LINK, null, 540, DisplayType.Link, 0, 1, 0, -1);
            AddColDef (COL_PROP_FILL, null, 1, DisplayType.Label, 0, 100, 100, -1);

            // Called after all three columns have been defined.
            FinalizeColPrio();
        }

        /// <summary>
        /// Erstellt die Datenstruktur, welche die Tabellenanzeige auf dem Client 
        /// beschreibt. 
        /// </summary>
        /// <param name="resultList">Ausgabestrom</param>
        public void CreateTable(List<WebDataStructure> resultList, string parentId)
        {
            WebDataStructure wds;

            wds = CreateTableHeader(_Session, resultList, parentId, CthFlags.NoDataStructure);
            // The header is emitted but marked invisible, so only the rows show.
            wds.Visible = false;
            // Without row items only the hidden header is produced.
            if (_RowItems == null)
                return;
    
            ITabRowItem item;
            // The foreach casts each item to ITTabRowItem, so any other ITabRowItem type in
            // _RowItems throws InvalidCastException.
            foreach(ITTabRowItem it in _RowItems)
            {
                item = it;
                wds = CreateTableRow(resultList, item, _Session);
            }
        }
        /// <summary>
        /// These names serve as column ids and as the switch keys in ITTabRowItem.
        /// </summary>
        public const string COL_PROP_GRPNAME = "grp";
        public const string COL_PROP_LINK = "lnk";
        public const string COL_PROP_FILL = "fill";
        private Translation _Transl;
        protected Session _Session;
    
        public RacProject CurrentProject
        {
            // Requires the session's AppMod to be a RacModule.
            get { return ((RacModule)_Session.AppMod).CurrentProject; }
        }
        public Translation Transl
        {
            get { return _Transl; }
        }

        public Session Session
        {
            get{  return _Session; }
        }
    }

    /// <summary>
    /// Abbildung einer Zeile in einer Info-Tabelle auf der Benutzeroberfläche.
    /// </summary>
    public class ITTabRowItem : TabRowItemBase
    {
        public string GrpName;
        public bool IsCaption;
        protected InfoTable _OwnerTable;
        private DbInfo _DbRec;

        public ITTabRowItem(InfoTable ownerTable, DbInfo dbRec, bool isCaption)
        {
            _OwnerTable = ownerTable;
            _DbRec = dbRec;
            IsCaption = isCaption;
        }

        /// <summary>
        /// Every column of a row reports the row key as its range name.
        /// </summary>
        public override string GetRangeName(string colName)
        {
            return _RowKey;
        }

        /// <summary>
        /// The group and link columns have values; the fill column and any other name give null.
        /// </summary>
        public override object GetValue(string colName)
        {
            switch(colName)
            {
            case InfoTable.COL_PROP_GRPNAME:
                return GrpName;
            case InfoTable.COL_PROP_LINK:
                return _DbRec.Name;
            }
    
            return null;
        }
    
        /// <summary>
        /// Only the group column stores the text; every column reports success.
        /// </summary>
        public override bool SetValue(string colName, Format fmt, string formattedValue)
        {
            switch(colName) {
            case InfoTable.COL_PROP_GRPNAME:
                GrpName = formattedValue;
                return true;
            }

            return true;
        }

        public override DisplayType GetDisplayType(string colName) 
        {
            // Any column name starting with "lnk" counts, and only Document and Video records
            // display as links.
            if (colName.StartsWith (InfoTable.COL_PROP_LINK)) {
                if (_DbRec.Format == DbInfo.TFormat.Document || _DbRec.Format == DbInfo.TFormat.Video)
                    return DisplayType.Link;
                else
                    return DisplayType.Label;
            }
            else
                return DisplayType.Label;
        }

        /// <summary>
        /// Schließen der Arbeit, nachdem der DomainValue mit Inhalt gefüllt wurde.
        /// Für die Link-Spalte wird hier die Verzeigerung gesetzt.
        /// </summary>
        public override void FinalizeDV(DomainValue dv)
        {
    
            // Unlike GetDisplayType, this needs the exact "lnk" ident.
            if (dv.Ident.Equals(InfoTable.COL_PROP_LINK))
                SetTabRowLink(_DbRec, dv, false);
        }

        private void SetTabRowLink(DbInfo dbRec, DomainValue dv, bool addImage)
        {
            addImage = false;

            if (dbRec.Format.Equals(DbInfo.TFormat.Document))
            {
                if (addImage)
                    dv.Auxiliaries["image"] = WebApplication.CreateIconUrlFromExt(dbRec.Link);
                // Documents get a module action for the path "Info/" + Link, for example
                // "Info/manual.pdf" for the Link "manual.pdf".
                dv.Auxiliaries["action"] = ((RacModule)_OwnerTable.Session.AppMod).CreateActionShowDbDoc("Info/" + dbRec.Link);
            }
            else if (dbRec.Format.Equals(DbInfo.TFormat.Video))
            {
                if (addImage)
                    dv.Auxiliaries["image"] = WebApplication.CreateIconUrl("button/www.gif");
                // Videos point straight at the stored Link; other formats leave the DomainValue
                // unchanged.
                dv.SetExternalLink(dbRec.Link);
            }
        }
    }
}
