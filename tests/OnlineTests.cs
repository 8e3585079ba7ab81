/*
 * Runs the site in online mode with its own MariaDB and a mail folder. It checks registration,
 * login and logout, forgotten and forced password changes, projects stored in the database and the
 * language kept per user. OnlineSiteFixture starts that site once for the "online" collection,
 * inserts accounts straight into the database and reads the mails the site drops as files. The
 * tests drive the UI through Client and compare messages with the module's resource texts and
 * passwords with the mail templates. Each test adds its own login, because the database and the
 * mail folder are shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;
using Pelvitix.Util;
using Pelvitix.Webframework.Modules;
using Xunit;

namespace RAC.Tests
{
    /// <summary>
    /// The online version (start.sh --online): its own MariaDB, mails dropped as files into MailDir.
    /// </summary>
    public class OnlineSiteFixture : SiteFixture, IDisposable
    {
        /// <summary>
        /// The process id modulo 1000 keeps the database port between 22000 and 22999, so runs in
        /// separate processes mostly get separate ports.
        /// </summary>
        private static readonly int Pid = System.Diagnostics.Process.GetCurrentProcess().Id % 1000;
        /// <summary>
        /// Static, so the constructor can hand the folder to the site and Mail and Dispose use the
        /// same path.
        /// </summary>
        public static readonly string MailDir = Path.Combine(Path.GetTempPath(), "rac-mail-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Uses the port handed to the site as RAC_DB_PORT, so the fixture works on the site's own
        /// database.
        /// </summary>
        private static readonly string Db = "Server=127.0.0.1;Port=" + (22000 + Pid) + ";Database=rac;User ID=rac;Password=rac";

        public OnlineSiteFixture() : base("--online", 20000, new Dictionary<string, string> { { "RAC_DB_PORT", (22000 + Pid).ToString() }, { "RAC_MAIL_DIR", MailDir } })
        {
        }

        /// <summary>
        /// IDisposable is listed again on this class, so disposing the fixture reaches this new
        /// method. It runs the base disposal first and then deletes the mail folder.
        /// </summary>
        public new void Dispose()
        {
            base.Dispose();
            Directory.Delete(MailDir, true);
        }

        /// <summary>
        /// A user account as a validated registration leaves it; mustChange: as a new or mailed password does.
        /// </summary>
        public void AddUser(string login, string pwd, bool mustChange = false)
        {
            // Each call opens its own connection. The password goes in as User.HashPwd makes it,
            // RC is always GB, and ValidationKey is "new" only when mustChange is set.
            using (MySqlConnection conn = new MySqlConnection(Db))
            {
                conn.Open();
                MySqlCommand cmd = new MySqlCommand("insert into rac_Users(Login, RC, Pwd, ValidationKey) values (@l, 'GB', @p, @k)", conn);
                cmd.Parameters.AddWithValue("@l", login);
                cmd.Parameters.AddWithValue("@p", User.HashPwd(pwd));
                cmd.Parameters.AddWithValue("@k", mustChange ? "new" : null);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The password as the database holds it.
        /// </summary>
        public string StoredPwd(string login)
        {
            using (MySqlConnection conn = new MySqlConnection(Db))
            {
                conn.Open();
                MySqlCommand cmd = new MySqlCommand("select Pwd from rac_Users where Login=@l", conn);
                cmd.Parameters.AddWithValue("@l", login);
                // ExecuteScalar gives null when no row matches, and the cast keeps that null.
                return (string)cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// The text of the last mail to this address.
        /// </summary>
        public string Mail(string to)
        {
            // Files are ordered by write time, so Last picks the newest mail whose To line equals
            // the address exactly; Last throws if none does.
            string mail = Directory.GetFiles(MailDir).OrderBy(File.GetLastWriteTimeUtc).Select(File.ReadAllText).Last(m => m.Contains("To: " + to + "\r\n"));
            // The body starts after the first blank line, which ends the headers.
            string body = mail.Substring(mail.IndexOf("\r\n\r\n") + 4);
            // The base64 test looks at the whole mail, headers included. Convert.FromBase64String
            // skips the line breaks inside the body.
            return mail.Contains("Content-Transfer-Encoding: base64") ? Encoding.UTF8.GetString(Convert.FromBase64String(body)) : body;
        }
    }

    /// <summary>
    /// Ties the "online" collection to one OnlineSiteFixture, created before its first test and
    /// disposed after its last.
    /// </summary>
    [CollectionDefinition("online")]
    public class OnlineCollection : ICollectionFixture<OnlineSiteFixture>
    {
    }

    /// <summary>
    /// The jobs of the online version: accounts, projects in the database, per-user settings.
    /// </summary>
    [Collection("online")]
    public class OnlineTests
    {
        private readonly OnlineSiteFixture _Site;

        public OnlineTests(OnlineSiteFixture site)
        {
            _Site = site;
        }

        /// <summary>
        /// What the program shows for a text of the RAC module's translations (English), "*key*" for a missing one.
        /// </summary>
        private static string Text(string key)
        {
            // RAC.en.txt is searched before RAC.txt. The first line starting with key and "="
            // gives the rest, so "abc=Def" yields "Def" for key abc.
            foreach (string file in new[] { "RAC.en.txt", "RAC.txt" })
            {
                string path = SiteFixture.SitePath("modules/RAC/resources/" + file);
                string line = File.Exists(path) ? File.ReadAllLines(path).FirstOrDefault(l => l.StartsWith(key + "=")) : null;
                if (line != null)
                    return line.Substring(key.Length + 1);
            }
            return "*" + key + "*";
        }

        /// <summary>
        /// The password a mail gives: the text at the template's placeholder.
        /// </summary>
        private string Password(string to, string template)
        {
            // The template line is split around the placeholder, and the mail is searched for the
            // same surrounding text with non-blank characters between. "Password:
            // <PARAMETER_INITIAL_PWD>" becomes "Password: (\S+)". Only the first two pieces are
            // used, so the placeholder must occur once on that line.
            string line = File.ReadAllLines(SiteFixture.SitePath("DB/GB/en/UI/" + template)).First(l => l.Contains("<PARAMETER_INITIAL_PWD>"));
            string[] around = line.Split(new[] { "<PARAMETER_INITIAL_PWD>" }, StringSplitOptions.None);
            return Regex.Match(_Site.Mail(to), Regex.Escape(around[0]) + "(\\S+)" + Regex.Escape(around[1])).Groups[1].Value;
        }

        private static string Menu(Reply r)
        {
            return r.Field("lnkLogInOut", "Value");
        }

        /// <summary>
        /// The login dialog's OK with these fields (Login, Pwd, inpPwd2, chkSendPwd, chkChgPwd).
        /// </summary>
        private static Reply Ok(Client c, string dlg, params string[] fields)
        {
            // fields holds names and values in turn; a repeated name keeps its last value, and an
            // odd count fails on the missing value.
            Dictionary<string, string> f = new Dictionary<string, string>();
            for (int i = 0; i < fields.Length; i += 2)
                f[fields[i]] = fields[i + 1];
            return c.Post("MODULE=RAC&DLGID=" + dlg + "&ACTION=GetDataChanges&KEY=btnOk", f);
        }

        private static Reply Answer(Client c, Reply msg, string button)
        {
            return c.Do("DLGID=" + msg.Dialog("msg") + "&ACTION=ButtonClick&KEY=" + button);
        }

        private static Reply Login(Client c, string login, string pwd)
        {
            // The reply to OK is returned as it is, so callers read a message or the menu from it.
            Reply dlg = c.Do("MODULE=RAC&ACTION=ServerEvent&KEY=lnkLogInOut");
            return Ok(c, dlg.Dialog("postBox"), "Login", login, "Pwd", pwd);
        }

        [Fact]
        public void RegistrationMailsTheInitialPassword()
        {
            _Site.AddUser("taken@example.com", "Secret1");
            Client c = new Client(_Site);
            c.Start("GB", "en");
            Reply login = c.Do("MODULE=RAC&ACTION=ServerEvent&KEY=lnkLogInOut");
            Reply reg = c.Do("MODULE=RAC&DLGID=" + login.Dialog("postBox") + "&ACTION=GetDataChanges&KEY=lnkRegister");
            string dlg = "DLGID=" + reg.Dialog("dlg") + "&ACTION=";
            // Three addresses are tried in turn: one without "@", one that differs from the
            // existing account only in case, and a valid one.
            c.Do(dlg + "ValueUpdate&KEY=optAgreement&VALUE=optYes");
            c.Do(dlg + "ValueUpdate&KEY=inpMail&VALUE=anna.example.com");
            Reply msg = c.Do(dlg + "ButtonClick&KEY=btnNext");
            Assert.Equal(Text("uregErr_WrongLogin"), msg.Field("itm0", "Value"));
            Answer(c, msg, "Ok");
            c.Do(dlg + "ValueUpdate&KEY=inpMail&VALUE=TAKEN@example.com");
            msg = c.Do(dlg + "ButtonClick&KEY=btnNext");
            // The upper-case address counts as taken, so the existing-login check ignores case.
            Assert.Equal(Text("uregErr_LoginExists"), msg.Field("itm0", "Value"));
            Answer(c, msg, "Ok");
            c.Do(dlg + "ValueUpdate&KEY=inpMail&VALUE=anna@example.com");
            Reply done = Answer(c, c.Do(dlg + "ButtonClick&KEY=btnNext"), "btnFinish");
            // After btnFinish the registration dialog's block is marked hidden.
            Assert.Contains("Visible=False", done.Block(reg.Dialog("dlg")));
            // The mailed password logs in, and has to be changed then.
            Reply change = Ok(c, login.Dialog("postBox"), "Login", "anna@example.com", "Pwd", Password("anna@example.com", "ValidationMail.txt"));
            // The second password input, pbInpinpPwd2, shows that the change dialog came up.
            Assert.True(change.Has("pbInpinpPwd2"));
        }

        [Fact]
        public void LoginRefusesAWrongPasswordAndLogoutLogsOut()
        {
            _Site.AddUser("lena@example.com", "Secret1");
            Client c = new Client(_Site);
            string loggedOut = Menu(c.Start("GB", "en"));
            string dlg = c.Do("MODULE=RAC&ACTION=ServerEvent&KEY=lnkLogInOut").Dialog("postBox");
            // A password that differs only in case is refused, while the login below differs only
            // in case and is accepted.
            Reply msg = Ok(c, dlg, "Login", "lena@example.com", "Pwd", "secret1");
            Assert.Equal(Text("msgAccessDenied"), msg.Field("itm0", "Value"));
            Answer(c, msg, "Ok");
            Assert.NotEqual(loggedOut, Menu(Ok(c, dlg, "Login", "LENA@example.com", "Pwd", "Secret1")));
            // The same link clicked while logged in logs out, so its text returns to the
            // logged-out value.
            Assert.Equal(loggedOut, Menu(c.Do("MODULE=RAC&ACTION=ServerEvent&KEY=lnkLogInOut")));
        }

        [Fact]
        public void ForgottenPasswordIsMailed()
        {
            _Site.AddUser("otto@example.com", "Secret1");
            Client c = new Client(_Site);
            c.Start("GB", "en");
            string dlg = c.Do("MODULE=RAC&ACTION=ServerEvent&KEY=lnkLogInOut").Dialog("postBox");
            // With chkSendPwd on and no Pwd, OK asks for a mailed password, and an unknown login
            // gets its own message.
            Reply msg = Ok(c, dlg, "Login", "nobody@example.com", "chkSendPwd", "on");
            Assert.Equal(Text("ldlgErr_WrongLogin"), msg.Field("itm0", "Value"));
            Answer(c, msg, "Ok");
            Answer(c, Ok(c, dlg, "Login", "otto@example.com", "chkSendPwd", "on"), "Ok");
            // The old password is gone; the mailed one logs in and has to be changed then.
            Answer(c, Ok(c, dlg, "Login", "otto@example.com", "Pwd", "Secret1"), "Ok");
            Reply change = Ok(c, dlg, "Login", "otto@example.com", "Pwd", Password("otto@example.com", "PasswordForgotten.txt"));
            Assert.True(change.Has("pbInpinpPwd2"));
        }

        [Fact]
        public void FirstLoginForcesAPasswordChange()
        {
            // mustChange stores ValidationKey "new", which makes a correct login open the change
            // dialog.
            _Site.AddUser("paul@example.com", "Start1", true);
            Client c = new Client(_Site);
            string loggedOut = Menu(c.Start("GB", "en"));
            string dlg = c.Do("MODULE=RAC&ACTION=ServerEvent&KEY=lnkLogInOut").Dialog("postBox");
            // Cancelled, the change leaves the user logged out.
            Reply change = Ok(c, dlg, "Login", "paul@example.com", "Pwd", "Start1");
            Reply cancel = c.Do(Reply.Query(change.Field("btnCancel", "action")));
            Assert.False(cancel.Has("lnkLogInOut"));
            change = Ok(c, dlg, "Login", "paul@example.com", "Pwd", "Start1");
            string pwdDlg = change.Dialog("postBox");
            // Differing entries in the two fields give the wrong-password message, and the same
            // dialog is used again below.
            Reply msg = Ok(c, pwdDlg, "Pwd", "Changed1", "inpPwd2", "Changed2");
            Assert.Equal(Text("ldlgErr_WrongPwd"), msg.Field("itm0", "Value"));
            Answer(c, msg, "Ok");
            Assert.NotEqual(loggedOut, Menu(Ok(c, pwdDlg, "Pwd", "Changed1", "inpPwd2", "Changed1")));
            c.Do("MODULE=RAC&ACTION=ServerEvent&KEY=lnkLogInOut");
            // The Login reply already shows the logged-in menu, so the change is not asked a
            // second time.
            Assert.NotEqual(loggedOut, Menu(Login(c, "paul@example.com", "Changed1")));
        }

        [Fact]
        public void PasswordIsChangedAtLogin()
        {
            _Site.AddUser("rita@example.com", "Old1");
            Client c = new Client(_Site);
            string loggedOut = Menu(c.Start("GB", "en"));
            string dlg = c.Do("MODULE=RAC&ACTION=ServerEvent&KEY=lnkLogInOut").Dialog("postBox");
            // chkChgPwd asks for a change at a login that does not require one.
            Reply change = Ok(c, dlg, "Login", "rita@example.com", "Pwd", "Old1", "chkChgPwd", "on");
            Assert.NotEqual(loggedOut, Menu(Ok(c, change.Dialog("postBox"), "Pwd", "New1", "inpPwd2", "New1")));
            // Stored as a salted hash, which gives no way back to the password.
            Assert.NotEqual("New1", Cryptography.Decrypt(_Site.StoredPwd("rita@example.com")));
            c.Do("MODULE=RAC&ACTION=ServerEvent&KEY=lnkLogInOut");
            Assert.Equal(Text("msgAccessDenied"), Login(c, "rita@example.com", "Old1").Field("itm0", "Value"));
            // A second Client is a new session, so this login rests only on the stored account.
            Client d = new Client(_Site);
            d.Start("GB", "en");
            Assert.NotEqual(loggedOut, Menu(Login(d, "rita@example.com", "New1")));
        }

        /// <summary>
        /// In the project list: the row key of the project with this name.
        /// </summary>
        private static string Row(Reply r, string name)
        {
            // Matches a row's Ident line, then lazily any tab-led lines up to a two-tab Value line
            // equal to the name; a failed match gives the empty string that Assert.Empty checks.
            return Regex.Match(r.Text, @"Ident=(ROWx\d+)\];\r\n(?:\t.*\r\n)*?\t\tValue=" + Regex.Escape(name) + ";").Groups[1].Value;
        }

        private static Reply SaveAs(Client c, Reply dlg, string name)
        {
            string d = "DLGID=" + dlg.Dialog("dlg") + "&ACTION=";
            // The name is percent-escaped, so "Harbour 2" is sent as "Harbour%202".
            c.Do(d + "Change&KEY=inpPrjName&VALUE=" + Uri.EscapeDataString(name));
            return c.Do(d + "ButtonClick&KEY=btnSave");
        }

        [Fact]
        public void ProjectsAreSavedToAndOpenedFromTheDatabase()
        {
            _Site.AddUser("sara@example.com", "Secret1");
            Client c = new Client(_Site);
            c.Start("GB", "en");
            c.Do("ACTION=Menu&KEY=lnkMenuNew");
            c.Do("PAGE=tabContentpInfPanel&ACTION=ModifyProperty&KEY=ROWx0&COL=val&VALUE=Harbour%20Office");
            // Closed unsaved while logged out: saving asks for the login, then for the name.
            Reply login = Answer(c, c.Do("ACTION=ButtonClick&KEY=btnCancel"), "Yes");
            Reply dlg = Ok(c, login.Dialog("postBox"), "Login", "sara@example.com", "Pwd", "Secret1");
            Assert.True(SaveAs(c, dlg, "Harbour").Has("lnkMenuOpen"));
            Reply list = c.Do("ACTION=Menu&KEY=lnkMenuOpen");
            Reply prj = c.Do("DLGID=" + list.Dialog("dlg") + "&ACTION=ButtonClick&KEY=btnOpen");
            Assert.Contains("Value=Harbour Office;", prj.Text);
            // Save as under a stored name asks before it overwrites.
            dlg = c.Do("ACTION=ButtonClick&KEY=btnSaveAs");
            // Save As shows the current project's name as its Description.
            Assert.Equal("Harbour", dlg.Field("inpPrjName", "Description"));
            Answer(c, c.Do("DLGID=" + dlg.Dialog("dlg") + "&ACTION=ButtonClick&KEY=btnSave"), "Yes");
            SaveAs(c, c.Do("ACTION=ButtonClick&KEY=btnSaveAs"), "Harbour 2");
            c.Do("ACTION=ButtonClick&KEY=btnSave");
            c.Do("ACTION=ButtonClick&KEY=btnCancel");
            list = c.Do("ACTION=Menu&KEY=lnkMenuOpen");
            // Only two rows after the overwrite and the later plain save show that both replaced a
            // stored project instead of adding one.
            Assert.Equal(2, Regex.Matches(list.Text, @"Ident=ROWx\d+\]").Count);
            Assert.NotEmpty(Row(list, "Harbour"));
            Assert.NotEmpty(Row(list, "Harbour 2"));
        }

        [Fact]
        public void StoredProjectsAreRenamedDownloadedUploadedAndDeleted()
        {
            _Site.AddUser("tom@example.com", "Secret1");
            Client c = new Client(_Site);
            c.Start("GB", "en");
            Login(c, "tom@example.com", "Secret1");
            c.Do("ACTION=Menu&KEY=lnkMenuNew");
            SaveAs(c, c.Do("ACTION=ButtonClick&KEY=btnSave"), "Plan A");
            c.Do("ACTION=ButtonClick&KEY=btnCancel");
            Reply list = c.Do("ACTION=Menu&KEY=lnkMenuOpen");
            string d = "DLGID=" + list.Dialog("dlg") + "&ACTION=";
            // Change on the name column renames the stored project.
            c.Do(d + "Change&KEY=" + Row(list, "Plan A") + "&COL=name&VALUE=Plan%20B");
            Download rap = c.Send("modules/kernel/ui/GetBinData.aspx?KEY=9", null);
            // "Plan.*B" allows for any encoding of the space in the file name.
            Assert.Matches("Plan.*B\\.rap", rap.Disposition);
            Assert.Contains("<RacProject", rap.Text);
            // Uploaded, the file is stored under its name.
            Reply upload = c.Do(d + "ButtonClick&KEY=btnUpload");
            // The Guid makes the boundary unlikely to occur in the uploaded text, which is the
            // downloaded file sent under the name "Plan C.rap".
            string b = "----rac" + Guid.NewGuid().ToString("N");
            string body = "--" + b + "\r\nContent-Disposition: form-data; name=\"pbInptxtFilename\"; filename=\"Plan C.rap\"\r\n\r\n" + rap.Text + "\r\n--" + b + "--\r\n";
            // The upload goes straight to the dialog controller with the upload dialog's id, and
            // its reply text is wrapped in a Reply to read the list.
            list = new Reply(c.Send("modules/kernel/ui/controller/dynCF.aspx?DLGID=" + upload.Dialog("postBox") + "&ACTION=ButtonClick&KEY=btnOk", body, "multipart/form-data; boundary=" + b).Text);
            Assert.NotEmpty(Row(list, "Plan C"));
            // Deleted after a question.
            list = Answer(c, c.Do(d + "CellButtonClick&KEY=" + Row(list, "Plan B") + "&COL=delete"), "Yes");
            Assert.NotEmpty(Row(list, "Plan C"));
            Assert.Empty(Row(list, "Plan B"));
        }

        [Fact]
        public void LanguageChosenOnlineIsBackAtTheNextLogin()
        {
            _Site.AddUser("vera@example.com", "Secret1");
            Client c = new Client(_Site);
            c.Start("GB", "en");
            Login(c, "vera@example.com", "Secret1");
            Reply country = c.Do("MODULE=RAC&ACTION=ServerEvent&KEY=lnkRc");
            // KeyPress "de" in the country dialog picks German, and the link text after it marks
            // that choice.
            string german = c.Do("DLGID=" + country.Dialog("dlg") + "&ACTION=KeyPress&KEY=de&VALUE=de").Field("lnkRc", "Value");
            c.Do("MODULE=RAC&ACTION=ServerEvent&KEY=lnkLogInOut");
            Client d = new Client(_Site);
            // A new session starts in English, and the login brings German back, so the choice is
            // stored with the account.
            Assert.NotEqual(german, d.Start("GB", "en").Field("lnkRc", "Value"));
            Assert.Equal(german, Login(d, "vera@example.com", "Secret1").Field("lnkRc", "Value"));
        }
    }
}
