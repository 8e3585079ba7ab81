/*
 * Info page that lists the records of the Info table in one InfoTable. The constructor turns each
 * record into a row: it replaces version placeholders in the name, switches backslashes in links
 * to slashes, and gives the name of a directly preceding heading record to the next row as its
 * group. GetInitialData renders the table into pnlScroll unless the base class already handled the
 * request.
 */
using System;

using System.Collections;
using System.Collections.Generic;
using System.Linq;

using System.IO;

using Pelvitix.GARRITRO;
using Pelvitix.GARRITRO.Rac.DB;

namespace Pelvitix.Webframework.Modules
{
    public class PageInfo : ObdelinPage, ISubPage
    {
        public class ControlIdents
        {
            public const string TabInfos = "tabInf";
        }

        protected InfoTable       _InfoTable;

        protected string BaseTable { get { return "Info"; } }
        public string TabCaption { get { return _Module.Translation.Text("tabcap_Info"); } }

        protected RacModule _AppMod { get { return (RacModule)_Module; } }

        public PageInfo(Session session, Module module)
            : base(session, module)
        {
            String grp = null;
            Database dbSource = _AppMod.DataBase;
            List<DbInfo> infos = dbSource.GetRecords<DbInfo>(BaseTable);

            if (infos != null)
            {
                _InfoTable = new InfoTable(this, "tabInf", null);
            }
            if (infos != null)
            {
                foreach (DbInfo Info in infos)
                {
                    Info.Name = ReplaceVar(Info.Name);
                    if (Info.Link != null && Info.Link.Contains('\\'))
                    {
                        Info.Link = Info.Link.Replace('\\', '/');
                    }
                    // A heading record yields no row. Its name reaches only the next row, because
                    // grp is reset after every row.
                    if (Info.Format == DbInfo.TFormat.Heading)
                    {
                        grp = Info.Name;
                    }
                    else
                    {
                        // The third argument tells the row whether a heading came directly before
                        // it.
                        TabRowItemBase tabRow = new ITTabRowItem(_InfoTable, Info, grp != null);
                        tabRow.SetValue("grp", null, grp);
                        _InfoTable.AddRowItem(tabRow);
                        grp = null;
                    }
                }
            }
        }


        public override bool GetInitialData(Hashtable query, List<WebDataStructure> resultList)
        {
            bool res = base.GetInitialData(query, resultList);
            if (!res)
            {
                GetPageData(resultList, null);
                res = true;
            }

            return res;
        }

        /// <summary>
        /// pageKey and webVersion are not used; the table always goes into pnlScroll.
        /// </summary>
        public void GetPageData(List<WebDataStructure> resultList, string pageKey = null, bool webVersion = true) // webVersion deprecated
        {
            _InfoTable.CreateTable(resultList, "pnlScroll");
        }

        /// <summary>
        /// Replaces {$DbVersion} with the database version, and {$BinVersion} with the
        /// session-formatted last write time of bin\RAC.dll below the application directory, or
        /// "???" if that file is missing; a null input stays null.
        /// </summary>
        string ReplaceVar(string src)
        {
            if (src != null)
            {
                src = src.Replace("{$DbVersion}", _AppMod.DataBase.Version);
                if (src.IndexOf("{$BinVersion}") >= 0)
                {
                    string version;
                    string filePath = Path.Combine(WebApplication.ApplicationDirectory, @"bin\RAC.dll");
                    FileInfo fi = new FileInfo(filePath);
                    if (fi.Exists)
                    {
                        version = _Session.Format.GetValue(fi.LastWriteTime);
                    }
                    else
                    {
                        version = "???";
                    }
                    src = src.Replace("{$BinVersion}", version);
                }
            }
            return src;
        }
    }
}
