using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace RAC.Tests
{
    [Collection("site")]
    public class ReportTests
    {
        private readonly SiteFixture _Site;

        public ReportTests(SiteFixture site)
        {
            _Site = site;
        }

        [Fact]
        public void CreateDocumentDownloadsADocxWithTheProjectsData()
        {
            Client c = new Client(_Site);
            c.Start("GB", "en");
            c.Do("ACTION=Menu&KEY=lnkMenuNew");
            c.Do("PAGE=tabContentpInfPanel&ACTION=ModifyProperty&KEY=ROWx0&COL=val&VALUE=Harbour%20Office");
            // A copy of the variant made current: the report prints the first, the copy stays current.
            Reply rooms = c.Do("ACTION=TabClick&KEY=tabsMain&VALUE=tabRooms");
            string dlg = "DLGID=" + c.Do(Reply.Query(rooms.Field("menBarVarName", "action"))).Dialog() + "&ACTION=";
            c.Do(dlg + "CellClick&KEY=ROWx0&COL=colCopy");
            string copy = c.Do(dlg + "ButtonClick&KEY=btnCancel").Field("menBarVarName", "Value");
            Assert.NotEqual(rooms.Field("menBarVarName", "Value"), copy);
            // The copy gets a second room type, so its figures differ from the first variant's.
            Reply ask = c.Do(Reply.Query(rooms.Field("btnAddRoom", "action")));
            c.Post("DLGID=" + ask.Dialog() + "&ACTION=ButtonClick&KEY=btnOk", new Dictionary<string, string> { { "0", "ID_NEW" } });
            string busy = c.Do("ACTION=ButtonClick&KEY=btnCreateDoc").Dialog();
            // As the client does: poll until the worker has ended, then the busy dialog's btnFinished loads the download.
            for (int i = 0; i < 120 && !c.GetText("modules/kernel/ui/data.aspx?ACTION=CheckBusy").StartsWith("EOF::"); i++)
                Thread.Sleep(500);
            string url = c.Do("DLGID=" + busy + "&ACTION=ButtonClick&KEY=btnFinished").Field("LoadCC", "action");
            Reply after = c.Do("ACTION=TabClick&KEY=tabsMain&VALUE=tabRooms");
            Assert.Equal(copy, after.Field("menBarVarName", "Value"));
            Assert.True(after.Has("tabRoom_1"));
            Download doc = c.Send(url.Substring("/RacTool/".Length), null);
            Assert.Equal("application/vnd.openxmlformats-officedocument.wordprocessingml.document", doc.ContentType);
            using (ZipArchive zip = new ZipArchive(new MemoryStream(doc.Bytes)))
            {
                string text = Regex.Replace(new StreamReader(zip.GetEntry("word/document.xml").Open()).ReadToEnd(), "<[^>]+>", " ");
                Assert.Contains("Harbour Office", text);
                Assert.DoesNotContain("MERGEFIELD", text);
                // The results: the project's total cost as the calculation gives it.
                Assert.Matches(@"Total \d+\.\d\d", Regex.Replace(text, @"\s+", " "));
            }
        }
    }
}
