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
    }
}
