/*
 * Drives the offline site through a Client that sends UI actions as query strings and reads each
 * Reply. It checks saving and reopening .rap files, the close and quit questions, the country and
 * language switch, the Info tab's download and the licence order mail. All tests share the "site"
 * collection's SiteFixture, so each test opens its own Client session. Tests that write files use
 * a fresh temp folder or restore what they change.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Pelvitix.GARRITRO.Eec;
using Pelvitix.Util;
using Xunit;

namespace RAC.Tests
{
    /// <summary>
    /// Offline files (.rap), close and quit, country and language, the Info tab and the licence order.
    /// </summary>
    [Collection("site")]
    public class FileJobTests
    {
        private readonly SiteFixture _Site;

        public FileJobTests(SiteFixture site)
        {
            _Site = site;
        }

        /// <summary>
        /// Returns the Ident of the tree node whose Description equals caption, with the caption
        /// escaped so "/" or "." match literally; with no match the failed Match gives an empty
        /// string.
        /// </summary>
        private static string NodeKey(Reply r, string caption)
        {
            return Regex.Match(r.Text, @"Ident=(\w+)\];\r\n\tDescription=" + Regex.Escape(caption) + ";\r\n\tDisplayType=Node").Groups[1].Value;
        }

        /// <summary>
        /// In the file dialog: expands the tree from the root folder along the path and selects its last node.
        /// </summary>
        private static void Pick(Client c, Reply dialog, string path)
        {
            // Every tree request goes to the dialog id taken from the reply that opened the file
            // dialog.
            string dlg = "DLGID=" + dialog.Dialog("dlg") + "&ACTION=";
            // The walk starts at the node captioned "/" and looks up each segment among the
            // previous node's children. Empty segments are dropped, so "/tmp/rac-files-1a" asks
            // for "tmp" and then "rac-files-1a". The path is split only on '/'.
            string key = NodeKey(dialog, "/");
            foreach (string name in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                key = NodeKey(c.Do(dlg + "GetChildNodes&KEY=" + key), name);
            c.Do(dlg + "NodeSelect&KEY=" + key);
        }

        [Fact]
        public void SavedProjectOpensAgainWithItsValues()
        {
            // A folder unique to this run, so the emptiness check below sees only what this test
            // writes.
            string dir = Path.Combine(Path.GetTempPath(), "rac-files-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Client c = new Client(_Site);
            c.Start("GB", "en");
            c.Do("ACTION=Menu&KEY=lnkMenuNew");
            // A second variant, to be reordered after the project is opened again.
            Reply sel = c.Do(Reply.Query(c.Do("ACTION=TabClick&KEY=tabsMain&VALUE=tabRooms").Field("menBarVarName", "action")));
            // The copy must be saved with the project for ROWx1 to exist after reopening.
            c.Do("DLGID=" + sel.Dialog() + "&ACTION=CellClick&KEY=ROWx0&COL=colCopy");
            c.Do("DLGID=" + sel.Dialog() + "&ACTION=ButtonClick&KEY=btnCancel");
            c.Do("ACTION=TabClick&KEY=tabsMain&VALUE=tabProject");
            c.Do("PAGE=tabContentpInfPanel&ACTION=ModifyProperty&KEY=ROWx0&COL=val&VALUE=Harbour%20Office");
            // The first save asks for the file: a folder picked in the tree, a name typed, OK.
            Reply dlg = c.Do("ACTION=ButtonClick&KEY=btnSave");
            Pick(c, dlg, dir);
            // An emptied name keeps the dialog open and writes nothing.
            c.Do("DLGID=" + dlg.Dialog("dlg") + "&ACTION=Change&KEY=txtFilename&VALUE=");
            c.Do("DLGID=" + dlg.Dialog("dlg") + "&ACTION=ButtonClick&KEY=btnOk");
            // OK with an empty name must leave the folder without any file.
            Assert.Empty(Directory.GetFiles(dir));
            c.Do("DLGID=" + dlg.Dialog("dlg") + "&ACTION=Change&KEY=txtFilename&VALUE=Harbour");
            c.Do("DLGID=" + dlg.Dialog("dlg") + "&ACTION=ButtonClick&KEY=btnOk");
            // The .rap extension is added to the typed name.
            Assert.True(File.Exists(Path.Combine(dir, "Harbour.rap")));
            // Saved: closing asks nothing and goes home.
            Assert.True(c.Do("ACTION=ButtonClick&KEY=btnCancel").Has("lnkMenuOpen"));
            dlg = c.Do("ACTION=Menu&KEY=lnkMenuOpen");
            Pick(c, dlg, Path.Combine(dir, "Harbour.rap"));
            Reply prj = c.Do("DLGID=" + dlg.Dialog("dlg") + "&ACTION=ButtonClick&KEY=btnOk");
            // The folder is deleted before the assertions, so a failing assertion below does not
            // leave it behind.
            Directory.Delete(dir, true);
            Assert.Contains("Value=Harbour Office;", prj.Text);
            Assert.True(prj.Has("txtMainResult"));
            // Moving a variant is a change that closing asks to save.
            sel = c.Do(Reply.Query(c.Do("ACTION=TabClick&KEY=tabsMain&VALUE=tabRooms").Field("menBarVarName", "action")));
            c.Do("DLGID=" + sel.Dialog() + "&ACTION=CellClick&KEY=ROWx1&COL=colUp");
            c.Do("DLGID=" + sel.Dialog() + "&ACTION=ButtonClick&KEY=btnCancel");
            Assert.True(c.Do("ACTION=ButtonClick&KEY=btnCancel").Has("Yes"));
        }

        [Fact]
        public void ChangedProjectAsksBeforeCloseAndQuit()
        {
            Client c = new Client(_Site);
            c.Start("GB", "en");
            c.Do("ACTION=Menu&KEY=lnkMenuNew");
            c.Do("PAGE=tabContentpInfPanel&ACTION=ModifyProperty&KEY=ROWx1&COL=val&VALUE=Ann");
            // The changed second property row makes the project unsaved, so closing shows a
            // three-button message instead of going home.
            Reply ask = c.Do("ACTION=ButtonClick&KEY=btnCancel");
            Assert.True(ask.Has("Yes") && ask.Has("No") && ask.Has("Cancel"));
            // Cancel keeps the project open.
            Assert.False(c.Do("DLGID=" + ask.Dialog("msg") + "&ACTION=ButtonClick&KEY=Cancel").Has("lnkMenu"));
            // Quit goes to the Kernel module and asks through the same message dialog; No quits
            // without saving.
            ask = c.Do("MODULE=Kernel&ACTION=Quit");
            Reply quit = c.Do("DLGID=" + ask.Dialog("msg") + "&ACTION=ButtonClick&KEY=No");
            Assert.Equal("{MODULE:\"CliWin\",ACTION:\"Quit\"}", quit.Field("CC", "action"));
        }

        [Fact]
        public void CountryDialogSwitchesTheDatabase()
        {
            Client c = new Client(_Site);
            // The lnkRc text right after start is the baseline for the country and language.
            string before = c.Start("GB", "en").Field("lnkRc", "Value");
            Reply dlg = c.Do("MODULE=RAC&ACTION=ServerEvent&KEY=lnkRc");
            // One entry per DB/<RC>/<lang> folder; its action picks it.
            Reply home = c.Do("DLGID=" + dlg.Dialog("dlg") + "&" + Reply.Query(dlg.Field("de_de", "action")));
            // After de_de is picked, the link text changes and a new project shows the German
            // label.
            Assert.NotEqual(before, home.Field("lnkRc", "Value"));
            Assert.Contains("Value=Projektname;", c.Do("ACTION=Menu&KEY=lnkMenuNew").Text);
        }

        [Fact]
        public void StartFallsBackToAnotherCountryWithTheLanguage()
        {
            Client c = new Client(_Site);
            // GB is asked with German and XX with English; both new projects come up in the asked
            // language.
            c.Start("GB", "de");
            Assert.Contains("Value=Projektname;", c.Do("ACTION=Menu&KEY=lnkMenuNew").Text);
            c = new Client(_Site);
            c.Start("XX", "en");
            Assert.Contains("Value=Project name;", c.Do("ACTION=Menu&KEY=lnkMenuNew").Text);
        }

        [Fact]
        public void InfoTabShowsVersionsAndDownloadsItsDocument()
        {
            Client c = new Client(_Site);
            c.Start("GB", "en");
            c.Do("ACTION=Menu&KEY=lnkMenuNew");
            Reply info = c.Do("ACTION=TabClick&KEY=tabsMain&VALUE=tabInfo");
            Assert.True(info.Has("tabInf"));
            Assert.DoesNotContain("{$", info.Text);
            // The download action carries the document's path as VALUE and a numeric KEY, both
            // passed to GetBinData.
            Match doc = Regex.Match(info.Text, "downloadDocument\", param:{VALUE:\"([^\"]*)\",KEY:\"(\\d+)\"");
            Assert.Contains("/DB/GB/en/Info/", doc.Groups[1].Value);
            Download d = c.Send("modules/kernel/ui/GetBinData.aspx?KEY=" + doc.Groups[2].Value + "&VALUE=" + WebUtility.UrlEncode(doc.Groups[1].Value), null);
            Assert.Contains(Path.GetFileName(doc.Groups[1].Value), d.Disposition);
            // The same path is read from disk, so the site's files must be on this machine and
            // match the download byte for byte.
            Assert.Equal(File.ReadAllBytes(doc.Groups[1].Value), d.Bytes);
        }

        [Fact]
        public void LicenceOrderMailsTheRequestAndTheCheckStaysInForce()
        {
            string outbox = Environment.GetEnvironmentVariable("RAC_OUTBOX");
            if (string.IsNullOrEmpty(outbox))
                outbox = Path.Combine(_Site.TempDir, "RacTool-Outbox");
            Directory.CreateDirectory(outbox);
            // Existing folders are recorded so the new mail folder is found by difference; Single
            // fails if the order wrote none or more than one.
            string[] before = Directory.GetDirectories(outbox);
            Client c = new Client(_Site);
            c.Start("GB", "en");
            Reply msg = c.Do("MODULE=RAC&ACTION=ServerEvent&KEY=btnLicenceCheck");
            // The order button: the request goes to the mail program, which says so first.
            Reply sent = c.Do("DLGID=" + msg.Dialog("msg") + "&ACTION=ButtonClick&KEY=btnOk");
            c.Do("DLGID=" + sent.Dialog("msg") + "&ACTION=ButtonClick&KEY=Ok");
            string mail = Directory.GetDirectories(outbox).Except(before).Single();
            LicenceRequest req = (LicenceRequest)BinFile.Load(Path.Combine(mail, "RAC_Key_Info.eki"), false);
            Directory.Delete(mail, true);
            Assert.Equal("GB", req.RC);
            Assert.Equal("RAC-Tool", req.ApplicationName);
            // Still no key: the next check shows the message with the order button again.
            msg = c.Do("MODULE=RAC&ACTION=ServerEvent&KEY=btnLicenceCheck");
            Assert.True(msg.Has("btnOk"));
            // Where the mail program fails (its outbox can't be written), the message links to the mail.
            Directory.Move(outbox, outbox + ".off");
            // A file in the outbox's place makes writing the mail fail; finally puts the folder
            // back for later tests.
            File.WriteAllText(outbox, "");
            try
            {
                sent = c.Do("DLGID=" + msg.Dialog("msg") + "&ACTION=ButtonClick&KEY=btnOk");
                Reply link = c.Do("DLGID=" + sent.Dialog("msg") + "&ACTION=ButtonClick&KEY=Ok");
                Assert.StartsWith("mailto:", link.Field("id1", "action"));
            }
            finally
            {
                File.Delete(outbox);
                Directory.Move(outbox + ".off", outbox);
            }
        }
    }
}
