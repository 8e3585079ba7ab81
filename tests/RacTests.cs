/*
 * Exercises the planner's model directly, without the web site. Each test takes a fresh project
 * from the shared fixture, reads the components computed for its rooms and the calculation
 * controller's results, then edits parameters and checks that the figures follow. The fixture's
 * Rac module holds one current project and one calculation controller. A test that loads another
 * project therefore makes it current before running the controller. Tests in the "app" collection
 * share the fixture and xUnit runs them one after another.
 */
using System.Globalization;
using System.IO;
using System.Threading;
using Pelvitix.Util;
using Pelvitix.Webframework.Modules;
using Xunit;

namespace RAC.Tests
{
    /// <summary>
    /// Rules of the planner (Pelvitix.Webframework.Modules) on tests/data/data.xml: 10 rooms of one segment, 2 segments per distribution
    /// box, per segment 2 DALI lighting groups (2 connectors each) and one blind on 2 relay outputs.
    /// </summary>
    [Collection("app")]
    public class RacTests
    {
        /// <summary>
        /// Shared by every test of the collection, so each test starts from NewProject rather than
        /// from state left by another.
        /// </summary>
        private readonly AppFixture _App;

        public RacTests(AppFixture app)
        {
            _App = app;
        }

        /// <summary>
        /// Gives pairs such as "distr2=5 io8DO=3 conn=40 ctrl=5" in list order, so one string
        /// compares both the hardware chosen and its order.
        /// </summary>
        private static string Components(RapRoom room)
        {
            return string.Join(" ", room.Components.ConvertAll(h => h.HwId + "=" + h.Count));
        }

        [Fact]
        public void NewProjectIsCalculatedToHardwareAndCost()
        {
            RacProject prj = _App.NewProject();
            Assert.Equal("distr2=5 io8DO=3 conn=40 ctrl=5", Components(prj.CurrentVariant.CurrentRoom));
            ConfigController cc = _App.Rac.CalcCtrl;
            // 5 x 200 + 3 x 100 + 40 x 5 + 5 x 500, plus 10 % service.
            Assert.Equal(4400, cc.MainResult, 6);
            // The 4400 spread over the room's 10 rooms.
            Assert.Equal(440, cc.PerRoom, 6);
            RacProject.AttValue ctrlPrice = prj.CurrentVariant.Content.GetAttValObj("cost_hw_ctrl");
            // The price is the hardware's until edited in the cost parameters; an unticked price counts 0.
            Assert.Equal(500, ctrlPrice.Price);
            // Five controllers at 400 give 1000 + 300 + 200 + 2000 = 3500, plus 10 % gives 3850.
            ctrlPrice.Price = 400;
            cc.Run();
            Assert.Equal(3850, cc.MainResult, 6);
            // Unticked, the controllers drop out: 1500 plus 10 % gives 1650.
            ctrlPrice.Used = false;
            cc.Run();
            Assert.Equal(1650, cc.MainResult, 6);
        }

        [Fact]
        public void FormulaDefaultsAreCalculatedAndFollowTheirParameters()
        {
            RacProject prj = _App.NewProject();
            RacProject.AttValues room = prj.CurrentVariant.CurrentRoom.Content;
            Assert.Equal("Variant 1", prj.CurrentVariant.Name);
            Assert.Equal("Room type 1", room.GetValue("roomName", (string)null));
            Assert.Equal(@"Images\sgm_2.png", room.GetValue("sgmImage", (string)null));
            Assert.Equal(100, prj.Content.GetValue("bldgArea", 0.0), 6);
            // Each result value is calculated into the temporary values before it is read: 10
            // segments at 2 per box give 5 boxes.
            foreach (string id in new[] { "resSgmCount", "resDistrCount", "cortWiring" })
                prj.TempValues.CalculateDefaultAttValue(id);
            Assert.Equal(10, prj.TempValues.GetValue("resSgmCount", 0.0));
            Assert.Equal(5, prj.TempValues.GetValue("resDistrCount", 0.0));
            Assert.Equal(4400, prj.TempValues.GetValue("cortWiring", 0.0), 6);
            // A changed value recalculates the formulas that use it.
            room.SetValue(prj.Database.GetAttDef("sgmWidth"), 3.0);
            // Three segments per box changes the segment image's file name.
            room.SetValue(prj.Database.GetAttDef("sgmPerDistr"), 3);
            Assert.Equal(120, prj.Content.GetValue("bldgArea", 0.0), 6);
            Assert.Equal(@"Images\sgm_3.png", room.GetValue("sgmImage", (string)null));
        }

        [Fact]
        public void AddedRoomsTakeRoomDefaultsAndUsageIsCountedPerRoom()
        {
            RacProject prj = _App.NewProject();
            RapVariant vrnt = prj.CurrentVariant;
            // With -1 a new room type with defaults is appended and made current.
            RapRoom added = vrnt.AddRoom(prj, -1);
            Assert.Same(added, vrnt.CurrentRoom);
            Assert.Equal("Room type 2", added.Name);
            Assert.Equal(10, added.Content.GetValue("roomCount", 0));
            added.Content.SetValue(prj.Database.GetAttDef("roomCount"), 4);
            // With 1 the new room takes roomCount 4, the value just set on the current room.
            RapRoom copy = vrnt.AddRoom(prj, 1);
            Assert.Equal(4, copy.Content.GetValue("roomCount", 0));
            _App.Rac.CalcCtrl.Run();
            // Four rooms of one segment at 2 per box need 2 boxes, and 16 connectors at 4 per
            // room.
            Assert.Equal("distr2=2 io8DO=1 conn=16 ctrl=2", Components(added));
            // Without a room the usage sums over all rooms of the variant; passing a room counts
            // only that room.
            Assert.Equal(40 + 16 + 16, vrnt.CountUsage("cost_hw_conn", prj.Database));
            Assert.Equal(16, vrnt.CountUsage("cost_hw_conn", prj.Database, added));
            // Lighting groups x rooms x segments per room.
            Assert.Equal(20 + 8 + 8, vrnt.CountUsage("cost_rf_LightingTypes", prj.Database));
        }

        [Fact]
        public void SavedProjectOpensWithItsValuesAndResult()
        {
            RacProject prj = _App.NewProject();
            prj.CurrentVariant.CurrentRoom.Content.SetValue(prj.Database.GetAttDef("sgmWidth"), 2.75);
            double result = _App.Rac.CalcCtrl.MainResult;
            // A temp file named by the thread id, removed in the finally block.
            string path = Path.Combine(Path.GetTempPath(), "unit-" + Thread.CurrentThread.ManagedThreadId + RacProject.FILE_EXTENSION);
            CultureInfo saved = Thread.CurrentThread.CurrentCulture;
            // de-DE writes a comma as the decimal separator, so reading 2.75 back checks that the
            // file does not depend on the current culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.True(prj.Save(path));
                RacProject back = XMLFile.CreateFromFile<RacProject>(path);
                // The loaded project is tied to the session and made current before the controller
                // recalculates it and matches the earlier result.
                back.InitAfterLoad(_App.Session);
                _App.Rac.CurrentProject = back;
                RacProject.AttValues room = back.CurrentVariant.CurrentRoom.Content;
                Assert.Equal(2.75, room.GetValue("sgmWidth"));
                Assert.Equal(10, room.GetValue("roomCount"));
                Assert.Equal("dali", room.GetValue("lighting1Type"));
                Assert.Equal(500, back.CurrentVariant.Content.GetAttValObj("cost_hw_ctrl").Price);
                Assert.Equal(110, back.Content.GetValue("bldgArea", 0.0), 6);
                Assert.Equal("Variant 1", back.CurrentVariant.Name);
                _App.Rac.CalcCtrl.Run();
                Assert.Equal(result, _App.Rac.CalcCtrl.MainResult, 6);
            }
            finally
            {
                // Restored even when an assertion fails, since the thread goes on to run other
                // tests.
                Thread.CurrentThread.CurrentCulture = saved;
                File.Delete(path);
            }
        }

        [Fact]
        public void CountrySettingsGiveTheLinkOfTheLanguageOrOfAll()
        {
            RacModule rac = _App.Rac;
            Assert.Equal("http://www.example.com/terms", rac.GetLink("termsofuse"));
            Assert.Equal("http://www.example.com/privacy", rac.GetLink("PrivacyPolicy"));
        }
    }
}
