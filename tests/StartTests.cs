using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace RAC.Tests
{
    [Collection("site")]
    public class StartTests
    {
        private readonly SiteFixture _Site;

        public StartTests(SiteFixture site)
        {
            _Site = site;
        }

        [Fact]
        public void StartShowsTheHomeScreen()
        {
            Client c = new Client(_Site);
            Reply home = c.Start("GB", "en");
            Assert.Contains("ACTION=DataRequest", c.ControlFrame);
            Assert.Equal("{ACTION:\"Menu\",KEY:\"lnkMenuNew\"}", home.Field("lnkMenuNew", "action"));
            Assert.True(home.Has("lnkMenuOpen"));
            Assert.True(home.Has("footerData"));
            // No licKey.bin: the client is told to repeat the licence check.
            Assert.Contains("btnLicenceCheck", home.Field("PeriodicAction", "action"));
        }
    
        [Fact]
        public void DataPageAnswersTheBusyPollAndEndsTheSession()
        {
            Client c = new Client(_Site);
            c.Start("GB", "en");
            Assert.Equal("", c.GetText("modules/kernel/ui/data.aspx?ACTION=CheckBusy").Trim());
            c.Do("ACTION=Menu&KEY=lnkMenuNew");
            c.Do("ACTION=ButtonClick&KEY=btnCreateDoc");
            // While the busy dialog is open the poll gives its text.
            Assert.NotEqual("", c.GetText("modules/kernel/ui/data.aspx?ACTION=CheckBusy").Trim());
            Assert.Equal("", c.GetText("modules/kernel/ui/data.aspx?ACTION=MatchBox&KEY=x&VALUE=a").Trim());
            Assert.Equal("", c.GetText("modules/kernel/ui/data.aspx?ACTION=Trace&KEY=Help").Trim());
            // The event is recorded (key C) for this session in the site's log.
            string recorded = "C:\t" + c.SessionId + @" *:\tHelp\.* :";
            Assert.Contains(Directory.GetFiles(SiteFixture.SitePath("log")), f => Regex.IsMatch(File.ReadAllText(f), recorded));
            c.GetText("modules/kernel/ui/data.aspx?ACTION=Exit");
            // The session is gone: the next request tells the window to restart.
            Assert.Contains("top.restart()", c.Do("ACTION=Menu&KEY=lnkMenuNew").Text);
        }
    }
}
