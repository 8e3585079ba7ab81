/*
 * Checks the parts the project jobs rest on, using the shared application fixture of the "app"
 * collection: the formula Calculator, number formats that are culture-independent or follow the
 * language, the reading of query parameters, and lookups in the reference database. All tests
 * share one Session, so the test that switches the database to German switches it back to en in a
 * finally block.
 */
using System.Collections;
using System.Globalization;
using System.Threading;
using System.Web;
using Pelvitix.GARRITRO.Rac.DB;
using Pelvitix.Webframework;
using Xunit;

namespace RAC.Tests
{
    /// <summary>
    /// Rules of the framework (Pelvitix.Webframework) and the reference database (Pelvitix.GARRITRO.Rac.DB) the jobs rest on.
    /// </summary>
    [Collection("app")]
    public class FrameworkTests
    {
        /// <summary>
        /// xUnit creates one AppFixture for the whole "app" collection and passes that same
        /// instance into the constructor of each test class in it.
        /// </summary>
        private readonly AppFixture _App;

        public FrameworkTests(AppFixture app)
        {
            _App = app;
        }

        [Fact]
        public void CalculatorKeepsPrecedenceBracketsAndFunctions()
        {
            // The resolver gives w = 2.5 and d = 4, and it returns true only for those two names.
            Calculator calc = new Calculator("unit", (name, cv) => { cv.Value = name == "w" ? 2.5 : 4; return name == "w" || name == "d"; });
            string[] formulas = { "2 + 3 * 4 - 6 / 2", "(1 + 2*( 3 + 4)) / abs(5 - 7)", "RoundTo(127 + w * 8,10)", "Abs(w)+Abs(w*d)" };
            // Traced: 2 + 12 - 3 = 11; (1 + 14) / 2 = 7.5; 127 + 20 = 147, rounded to tens, is
            // 150; 2.5 + 2.5 * 4 = 12.5.
            double[] results = { 11, 7.5, 150, 12.5 };
            for (int i = 0; i < formulas.Length; i++)
            {
                // The same Calculator is parsed again for each formula, so each Parse must replace
                // the formula before it.
                calc.Parse(formulas[i]);
                Assert.Equal(results[i], calc.Calculate().Value);
            }
            // The names a formula depends on; a quoted text is none of them.
            calc.Parse("RoundTo(w * d, \"x\")");
            Assert.Equal(new[] { "w", "d" }, calc.GetParamNames());
            // An unclosed bracket makes Calculate return null, not throw, and FirstErrorMessage
            // holds the reason.
            calc.Parse("2 * (3 + 4");
            Assert.Null(calc.Calculate());
            Assert.NotNull(calc.FirstErrorMessage);
        }

        [Fact]
        public void FormatStoresCultureIndependentAndReadsInputInTheLanguage()
        {
            // The saved culture is put back in the finally block, so later tests on this thread
            // are not left on de-DE.
            CultureInfo saved = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // The thread culture is German at this point, so "2.5" and "1234.5" show that the
                // stored form ignores it.
                Assert.Equal("2.5", Format.ToCultIndepStr(2.5, Format.DataType.Float));
                Assert.Null(Format.ToCultIndepStr(double.NaN, Format.DataType.Float));
                Assert.Equal(1234.5, Format.FromCultIndepStr("1234.5", Format.DataType.Float));
                Assert.Equal(10, Format.FromCultIndepStr("10", Format.DataType.Integer));
                // A decimal text is not an integer, so the reading gives null and no rounded
                // value.
                Assert.Null(Format.FromCultIndepStr("2.5", Format.DataType.Integer));
                Assert.Equal(true, Format.FromCultIndepStr("1", Format.DataType.Bool));
                object v;
                // Session.Format follows the language of the current database, not the thread: it
                // still reads English grouping while the database is en.
                Assert.True(_App.Session.Format.TryParse("1,234.5", Format.DataType.Float, out v));
                Assert.Equal(1234.5, v);
                // Switching the current database to de makes the same value read with German
                // separators.
                _App.Rac.SetCurrentDB("T", "de", true);
                Assert.True(_App.Session.Format.TryParse("1.234,5", Format.DataType.Float, out v));
                Assert.Equal(1234.5, v);
                Assert.False(_App.Session.Format.TryParse("zwei", Format.DataType.Integer, out v));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = saved;
                // The fixture is shared, so the database goes back to en, which the other tests
                // expect.
                _App.Rac.SetCurrentDB("T", "en", true);
            }
        }

        [Fact]
        public void QueryParamsAreUpperCasedWithTheirFirstValue()
        {
            // A value holding "<script" never gets this far: ASP.NET's request validation refuses it first.
            HttpRequest req = new HttpRequest("dynCF.aspx", "http://127.0.0.1/RacUnit/dynCF.aspx",
                "action=ModifyProperty&Key=ROWx0&col=val&col=x&value=1%3C2");
            // Keys come back upper-cased, the repeated key col keeps its first value, and %3C
            // arrives decoded as <.
            Hashtable q = DefaultWebPage.GetQueryParams(req);
            Assert.Equal("ModifyProperty", Module.GetQueryParam(q, "ACTION"));
            Assert.Equal("ROWx0", Module.GetQueryParam(q, "KEY"));
            Assert.Equal("val", Module.GetQueryParam(q, "COL"));
            Assert.Equal("1<2", Module.GetQueryParam(q, "VALUE"));
        }

        [Fact]
        public void DatabaseIndexesConstraintsPropertiesAndReferences()
        {
            Database db = _App.Rac.DataBase;
            // Asked by function id alone, both constraints come back; narrowed to "connector",
            // only one comes back, and its Count is 2.
            Assert.Equal(new[] { "co1", "co2" }, db.GetConstraintsByFctId("LightingTypes.dali", null).ConvertAll(c => c.Id));
            DbConstraint conn = Assert.Single(db.GetConstraintsByFctId("LightingTypes.dali", "connector"));
            Assert.Equal(2, conn.Count);
            Assert.Equal(1, Assert.Single(db.GetConstraintsByHwId("io8DO")).Count);
            // A hardware id without constraints gives null, not an empty list.
            Assert.Null(db.GetConstraintsByHwId("distr2"));
            // lighting1Type is stored per room and bldgArea per project, and lighting1Type is the
            // only attribute that references the LightingTypes table.
            DbPropertyRecord light = db.GetAttDef("lighting1Type");
            Assert.Equal(DbPropertyRecord.StorageLocations.Room, light.StorageLocation);
            Assert.Equal("lighting", light.GroupId);
            Assert.Equal(DbPropertyRecord.StorageLocations.Project, db.GetAttDef("bldgArea").StorageLocation);
            Assert.Equal(new[] { "lighting1Type" }, db.GetTableReferences("LightingTypes"));
            Assert.Equal(2, db.GetRecord<DbHardware>("hardware", "distr2").GetConnectionCount(DbHardware.SignalTypes.LandK_KL147));
            Assert.Equal("EUR", db.LocalCurrency);
        }
    }
}
