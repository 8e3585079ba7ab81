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
            Reply busy = c.Do("ACTION=ButtonClick&KEY=btnCreateDoc");
            string dlg = busy.Dialog();
            // The busy dialog's timer asks until the document is ready; the reply then loads the download.
            string url = null;
            for (int i = 0; i < 60 && url == null; i++)
            {
                Thread.Sleep(500);
                url = new Reply(c.GetText("modules/kernel/ui/controller/dynCF.aspx?DLGID=" + dlg + "&ACTION=ButtonClick&KEY=btnFinished")).Field("LoadCC", "action");
            }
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
