/*
 * Checks utility classes against the local machine, the temp folder and fixed inputs. It covers
 * licence key validity, saving and loading a request file, and string encryption. It also covers
 * JavaScript escaping, SQL literal formatting per type group, trace output filtered by flags from
 * a trace.xml, and directory clearing with file name checks. Tests that write to disk use fresh
 * GUID-named paths under the temp folder.
 */
using System;
using System.IO;
using Pelvitix.GARRITRO.Eec;
using Pelvitix.Util;
using Xunit;

namespace RAC.Tests
{
    /// <summary>
    /// xUnit does not run tests of one collection in parallel with each other, which matters for
    /// the static Tracing state used here.
    /// </summary>
    [Collection("app")]
    public class UtilTests
    {
        [Fact]
        public void LicenceKeyValidityFollowsDatesAndNames()
        {
            LicenceRequest req = new LicenceRequest();
            req.ReadFromLocalMachine("RAC-Tool");
            LicenceKey key = new LicenceKey(req);
            // A duration of 30 is Valid for the application name the request was read for, and
            // Invalid for any other name.
            key.SetDuration(30);
            Assert.Equal(LicenceKey.ValidityStates.Valid, key.CheckValidity(false, "RAC-Tool"));
            Assert.Equal(LicenceKey.ValidityStates.Invalid, key.CheckValidity(false, "EEC-Tool"));
            // A shorter duration of 5 gives BecomingInvalid, and 0 gives Invalid.
            key.SetDuration(5);
            Assert.Equal(LicenceKey.ValidityStates.BecomingInvalid, key.CheckValidity(false, "RAC-Tool"));
            key.SetDuration(0);
            Assert.Equal(LicenceKey.ValidityStates.Invalid, key.CheckValidity(false, "RAC-Tool"));
            key.VU = key.VU.AddDays(100);   // tampered date: the hash no longer fits
            Assert.Equal(LicenceKey.ValidityStates.Invalid, key.CheckValidity(false, "RAC-Tool"));
        }

        [Fact]
        public void BinFileRoundTripAndMissingFile()
        {
            // A GUID file name under the temp folder keeps parallel or repeated runs from
            // colliding.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".eki");
            LicenceRequest req = new LicenceRequest();
            req.ReadFromLocalMachine("RAC-Tool");
            req.RC = "GB";
            req.Save(path);
            LicenceRequest back = (LicenceRequest)BinFile.Load(path, false);
            // The file is deleted before the asserts, so it is removed even when one of them
            // fails.
            File.Delete(path);
            Assert.Equal("GB", back.RC);
            Assert.Equal(Environment.MachineName, back.MachineName);
            Assert.Equal("RAC-Tool", back.ApplicationName);
            // After deletion, Load returns null rather than throwing.
            Assert.Null(BinFile.Load(path, false));
        }

        [Fact]
        public void CryptographyIsDeterministicAndReversible()
        {
            // Equal inputs give equal encrypted text, and that text differs from the input.
            Assert.Equal(Cryptography.Encrypt("secret"), Cryptography.Encrypt("secret"));
            Assert.NotEqual("secret", Cryptography.Encrypt("secret"));
            // Non-ASCII characters survive the round trip, and text that Encrypt did not produce
            // decrypts to null instead of throwing.
            Assert.Equal("pässwört", Cryptography.Decrypt(Cryptography.Encrypt("pässwört")));
            Assert.Null(Cryptography.Decrypt("not encrypted"));
        }

        [Fact]
        public void JavascriptEscapingKeepsBackslashesAndQuotes()
        {
            // The input is C:\dir "x". Each backslash is doubled and each quote gets a backslash
            // in front.
            Assert.Equal("C:\\\\dir \\\"x\\\"", new OString().ProcessString("C:\\dir \"x\"", OString.convertTypes.javascript));
        }

        [Fact]
        public void MakeSqlStringPerTypeGroup()
        {
            // Single quotes are doubled inside the quoted literal.
            Assert.Equal("'O''Brien'", SqlClient.MakeSqlString(SqlClient.DataTypeGroups.String, "O'Brien"));
            Assert.Equal("N'x'", SqlClient.MakeSqlString(SqlClient.DataTypeGroups.NTATYP, "x"));
            // For IDATYP, 0 becomes null, while other numbers are written bare.
            Assert.Equal("null", SqlClient.MakeSqlString(SqlClient.DataTypeGroups.IDATYP, 0));
            Assert.Equal("7", SqlClient.MakeSqlString(SqlClient.DataTypeGroups.IDATYP, 7));
            // Dates are written quoted, as year-month-day then hours:minutes:seconds.
            Assert.Equal("'2024-03-05 14:30:00'", SqlClient.MakeSqlString(SqlClient.DataTypeGroups.Date, new DateTime(2024, 3, 5, 14, 30, 0)));
            // DateTime.MinValue becomes null only with the DateMinToNull flag.
            Assert.Equal("null", SqlClient.MakeSqlString(SqlClient.DataTypeGroups.Date, DateTime.MinValue, SqlClient.MakeSQLFlags.DateMinToNull));
            // A dot is used as the decimal separator.
            Assert.Equal("1.5", SqlClient.MakeSqlString(SqlClient.DataTypeGroups.Float, 1.5));
            Assert.Equal("null", SqlClient.MakeSqlString(SqlClient.DataTypeGroups.Int, null));
        }

        [Fact]
        public void TracingWritesOnlyTheEnabledFlags()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            // The trace element gives the log folder relative to dir and the file name prefix. The
            // flags switch exception and trace output on and debug output off.
            File.WriteAllText(Path.Combine(dir, "trace.xml"),
                "<tracing><trace path=\"log\" name=\"T\"/><flags exception=\"1\" trace=\"1\" debug=\"0\"/></tracing>");
            Assert.True(Tracing.Init(dir, "test", "X"));
            Tracing.Trace("s1", Tracing.Keys.Info, "visible-info");
            Tracing.Trace("s1", Tracing.Keys.Error, "visible-error");
            // Nothing at Debug level is written, matching debug="0".
            Tracing.Trace("s1", Tracing.Keys.Debug, "hidden-debug");
            // The log path is saved before Init is called again with nulls, and only then is the
            // file read.
            string log = Tracing.TraceName;
            Tracing.Init(null, null, null);
            string text = File.ReadAllText(log);
            Assert.Contains("visible-info", text);
            Assert.Contains("visible-error", text);
            Assert.DoesNotContain("hidden-debug", text);
            // The log file lies in the log folder under dir, and its name starts with T_.
            Assert.StartsWith(Path.Combine(dir, "log", "T_"), log);
        }

        [Fact]
        public void OFileClearsKeepsAndCreates()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // With these arguments, a missing directory is created and the call reports success.
            Assert.True(OFile.ClearDirectory(dir, true, true));
            Assert.True(Directory.Exists(dir));
            Directory.CreateDirectory(Path.Combine(dir, "resources"));
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "sub", "a.txt"), "a");
            File.WriteAllText(Path.Combine(dir, "b.txt"), "b");
            int num;
            OFile.ClearDirectory(dir, true, true, out num, new string[] { "resources" });
            Assert.Equal(2, num);
            Assert.Equal(new[] { Path.Combine(dir, "resources") }, Directory.GetFileSystemEntries(dir));
            // With false as the second argument, the directory itself is removed.
            Assert.True(OFile.ClearDirectory(dir, false, true));
            Assert.False(Directory.Exists(dir));
            // All mode replaces the space and the slash with underscores, while oneWay replaces
            // the colon but keeps the space.
            Assert.Equal("a_b_c.rap", OFile.CheckFileName(OFile.CheckMode.All, "a b/c.rap"));
            Assert.Equal("a b_c", OFile.CheckFileName(OFile.CheckMode.oneWay, "a b:c"));
        }
    }
}
