/*
 * Represents one account row in the prefixed Users table and wraps the SQL that reads and writes
 * it. Instances come from the static Load or Create methods: Load finds the UserId for a login,
 * then the private Load(int) fills the fields, and CheckPwd compares the given password with the
 * salted PBKDF2 string that HashPwd builds. Each Set method updates one or two columns for the
 * loaded UserId and changes the in-memory copy only when the statement reports no error. Queries
 * run with the ID of the held or passed Session, and SendMail delivers to the login as the mail
 * address, using web configuration settings.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;
using Pelvitix.Util;

namespace Pelvitix.Webframework.Modules
{
    public class User : IUser
    {
        /// <summary>
        /// Result codes of Create; it starts from UnknownError and reaches NoError only when the
        /// insert succeeds and the new row loads back with the same password.
        /// </summary>
        public enum CreateErrors
        {
            NoError,
            UnknownError,
            LoginOrPwdMissing
        }

        /// <summary>
        /// Bit flags so that further permissions can be combined; Load sets ShowDeepLinks from the
        /// PFlg_DeepLinks column.
        /// </summary>
        [Flags]
        public enum Permissions
        {
            None = 0,
            ShowDeepLinks = 0x01
        }

        private int _Id;
        private string _Login;
        private string _Pwd;
        private DateTime _ValidUntil;
        private string _ValidationKey;
        private string _RC;
        private Permissions _Permission;
        private DateTime _DateCreated;
        private DateTime _LastAccess;

        /// <summary>
        /// Supplies the session ID passed to every query and trace made by the instance methods.
        /// </summary>
        private Session _Session;

        #region Public properties

        public int Id
        {
            get { return _Id; }
        }

        public string Login
        {
            get { return _Login; }
        }

        public string Pwd
        {
            get { return _Pwd; }
        }

        /// <summary>
        /// Returns the login up to its first '@': a login with '@' at index 5 gives its first five
        /// characters, while one without '@' or starting with it is returned whole.
        /// </summary>
        public string Name
        {
            get
            {
                string txt = _Login;
                int ind = txt.IndexOf("@");
                if (ind > 0)
                {
                    txt = txt.Substring(0, ind);
                }
                return txt;
            }
        }

        public DateTime ValidUntil
        {
            get { return _ValidUntil; }
        }

        public string ValidationKey
        {
            get { return _ValidationKey; }
        }

        public string RC
        {
            get { return _RC; }
        }

        public Permissions Permission
        {
            get { return _Permission; }
        }

        #endregion

        #region Database access methods

        /// <summary>
        /// Every statement in this class targets this table, so the application's table prefix
        /// decides which Users table is used.
        /// </summary>
        private static string GetUsrTabname()
        {
            return WebApplication.AppMod.OnlineTabPrefix + "Users";
        }

        public User(Session session)
        {
            _Session = session;
        }

        /// <summary>
        /// Fills the fields from the row with this UserId and reports success through _Id, so a
        /// UserId of 0 can never count as loaded.
        /// </summary>
        private bool Load(int id)
        {
            // Resetting these first makes a missing row or failed query return false and keeps
            // flags from an earlier load from carrying over, since the flag is only ever ORed in.
            _Id = 0;
            _Permission = Permissions.None;
            string sqlCmd = "select Login, RC, DateCreated, LastAccess, ValidationKey, " +
                "ValidUntil, Pwd, PFlg_DeepLinks from " + GetUsrTabname() + " where UserId=" +
                SqlClient.MakeSqlString(SqlClient.DataTypeGroups.IntNumeric, id);
            SqlClient.Query qr = WebApplication.SqlClient.InitQuery(sqlCmd, null, _Session.ID);
            if (qr != null)
            {
                if (qr.Read())
                {
                    _Login = (string)qr.GetValue(0, null);
                    _RC = (string)qr.GetValue(1, null);
                    _DateCreated = (DateTime)qr.GetValue(2, DateTime.MinValue);
                    _LastAccess = (DateTime)qr.GetValue(3, DateTime.MinValue);
                    _ValidationKey = (string)qr.GetValue(4, null);
                    // A NULL ValidUntil is read as DateTime.MaxValue, the same value
                    // SetValidityDate writes back as NULL.
                    _ValidUntil = (DateTime)qr.GetValue(5, DateTime.MaxValue);
                    _Pwd = (string)qr.GetValue(6, null);
                    if ((bool)qr.GetValue(7, false))
                    {
                        _Permission |= Permissions.ShowDeepLinks;
                    }
                    // Set last so that _Id is non-zero only after every column of the row has been
                    // read.
                    _Id = id;
                }
                qr.Close();
            }
            return _Id != 0;
        }

        /// <summary>
        /// Returns null when login is null, when pwd is null while checkPwd is true, when SqlClient
        /// is not set, when no row has this login, or when the password does not match; with
        /// checkPwd false the password is not looked at.
        /// </summary>
        public static User Load(string login, string pwd, Session session, bool checkPwd)
        {
            User usr = null;
            if (login != null && ((pwd != null) || !checkPwd))
            {
                string sqlCmd = "select UserId from " + GetUsrTabname() + " where Login=" +
                    SqlClient.MakeSqlString(SqlClient.DataTypeGroups.Text, login);
                if (WebApplication.SqlClient != null)
                {
                    object val = WebApplication.SqlClient.GetValue(sqlCmd, session.ID);
                    if (val != null)
                    {
                        // The object is built before the check so that its loaded hash can be
                        // compared; on any failure the reference is dropped.
                        usr = new User(session);
                        // The password is checked against the stored salted hash.
                        if (!usr.Load((int)val) || (checkPwd && !CheckPwd(pwd, usr._Pwd)))
                        {
                            usr = null;
                        }
                    }
                }
            }
            return usr;
        }

        /// <summary>
        /// Removes the row only; the fields, including Id, keep their values, and nothing happens
        /// when Id is 0 or SqlClient is not set.
        /// </summary>
        public void Delete()
        {
            if (Id != 0 && WebApplication.SqlClient != null)
            {
                string cmd = "delete from " + GetUsrTabname() + " where UserId=" +
                    SqlClient.MakeSqlString(SqlClient.DataTypeGroups.IntNumeric, Id);
                WebApplication.SqlClient.Execute(cmd, _Session.ID);
            }
        }

        public static User Load(string login, string pwd, Session session)
        {
            return Load(login, pwd, session, true);
        }

        /// <summary>
        /// Inserts the row with a freshly salted hash of pwd, then loads it back through Load with
        /// the plain password, so the returned object carries the database's UserId and defaults.
        /// </summary>
        public static User Create(string login, string pwd, string rc, string validationKey,
            Session session, out CreateErrors errorCode)
        {
            User usr = null;
            errorCode = CreateErrors.UnknownError;
            if (login == null || pwd == null)
            {
                errorCode = CreateErrors.LoginOrPwdMissing;
            }
            else
            {
                // New accounts are valid through midnight at the start of the seventh day after
                // today, unless SetValidityDate changes it.
                DateTime validUntil = DateTime.Today.AddDays(7);
                string sqlCmd = "insert into " + GetUsrTabname() +
                    "(Login, RC, Pwd, DateCreated, LastAccess, ValidUntil, ValidationKey) values (" +
                    SqlClient.MakeSqlString(SqlClient.DataTypeGroups.Text, login) + ", " +
                    SqlClient.MakeSqlString(SqlClient.DataTypeGroups.Text, rc) + ", " +
                    SqlClient.MakeSqlString(SqlClient.DataTypeGroups.Text, HashPwd(pwd)) + ", " +
                    SqlClient.MakeSqlNow() + ", " + SqlClient.MakeSqlNow() + ", " +
                    SqlClient.MakeSqlString(SqlClient.DataTypeGroups.Date, validUntil) + ", " +
                    SqlClient.MakeSqlString(SqlClient.DataTypeGroups.Text, validationKey) + ")";
                string sqlError;
                WebApplication.SqlClient.Execute(sqlCmd, session.ID, out sqlError);
                // A failed insert, for example a duplicate login rejected by the database, leaves
                // usr null and errorCode at UnknownError.
                if (sqlError == null)
                {
                    usr = Load(login, pwd, session);
                    if (usr != null)
                    {
                        errorCode = CreateErrors.NoError;
                    }
                }
            }
            return usr;
        }

        /// <summary>
        /// True as soon as any UserId is found for the login; unlike Load, it does not check
        /// whether SqlClient is set.
        /// </summary>
        public static bool Exists(string login, Session session)
        {
            string sqlCmd = "select UserId from " + GetUsrTabname() + " where login=" +
                SqlClient.MakeSqlString(SqlClient.DataTypeGroups.Text, login);
            if (WebApplication.SqlClient.GetValue(sqlCmd, session.ID) != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true only after SmtpClient.Send completes; an empty MailServer setting or a
        /// login without '@' returns false without trying, and any exception is traced as an error
        /// and also gives false.
        /// </summary>
        public bool SendMail(Session session, string subject, string body)
        {
            bool mailSent = false;
            try
            {
                // get email server address
                string mailServer = WebApplication.ReadWebCfgAppSetting("MailServer");
                // Stays 0 when no port is given or it fails to parse, which leaves the
                // SmtpClient's default port in place.
                int mailPort = 0;
                if (mailServer != null && mailServer != string.Empty)
                {
                    if (mailServer.Contains(":"))
                    {
                        // For a setting such as "host:587" the host is "host" and the port 587;
                        // parts after a second ':' are ignored.
                        string[] serverParts = mailServer.Split(':');
                        if ((serverParts != null) && (serverParts.Length >= 2))
                        {
                            mailServer = serverParts[0].Trim();
                            int.TryParse(serverParts[1], out mailPort);
                        }
                    }
                    if (_Login != null && _Login != string.Empty && _Login.Contains("@"))
                    {
                        string mailFrom = WebApplication.ReadWebCfgAppSetting("MailReplyAddress");
                        MailMessage message = new MailMessage(mailFrom, _Login, subject, body);
                        SmtpClient smtpClient = new SmtpClient(mailServer);

                        if (mailPort != 0)
                        {
                            smtpClient.Port = mailPort;
                        }

                        Util.Tracing.Trace(_Session.ID, Util.Tracing.Keys.Debug,
                            "User.SendMail", "Thread is started by: " + System.Environment.UserName);

                        // A missing or unknown MailDeliveryMethod setting makes Enum.Parse throw,
                        // and the catch falls back to Network delivery.
                        SmtpDeliveryMethod smtpDel;
                        try
                        {
                            string smtpDelStr = WebApplication.ReadWebCfgAppSetting("MailDeliveryMethod");
                            smtpDel = (SmtpDeliveryMethod)Enum.Parse(typeof(SmtpDeliveryMethod), smtpDelStr);
                        }
                        catch (Exception)
                        {
                            smtpDel = SmtpDeliveryMethod.Network;
                        }
                        smtpClient.DeliveryMethod = smtpDel;
                        // Mono's SmtpClient does not read the pickup folder of <system.net><mailSettings> itself.
                        if (smtpDel == SmtpDeliveryMethod.SpecifiedPickupDirectory)
                            smtpClient.PickupDirectoryLocation = ((System.Net.Configuration.SmtpSection)System.Configuration.ConfigurationManager.GetSection("system.net/mailSettings/smtp")).SpecifiedPickupDirectory.PickupDirectoryLocation;

                        string mailLogin = WebApplication.ReadWebCfgAppSetting("MailLogin");
                        string mailPwdEnc = WebApplication.ReadWebCfgAppSetting("MailPwd");
                        string mailPwd = Cryptography.Decrypt(mailPwdEnc);

                        // Credentials are set only when a login is configured; otherwise the
                        // client sends without them, and the decrypted password goes unused.
                        if ( !string.IsNullOrEmpty(mailLogin) )
                        {
                            smtpClient.Credentials = new NetworkCredential(mailLogin, mailPwd);
                        }

                        Util.Tracing.Trace(session.ID, Util.Tracing.Keys.Debug,
                            "User.SendMail", mailServer, mailFrom, mailLogin);

                        smtpClient.Send(message);
                        mailSent = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Util.Tracing.Trace(session.ID, Util.Tracing.Keys.Error, 
                    "User.SendMail", ex.ToString() );
            }
            return mailSent;
        }

        /// <summary>
        /// DateTime.MaxValue stands for no limit and is passed on as null, so the column is cleared
        /// rather than set to the largest date.
        /// </summary>
        public bool SetValidityDate(DateTime validUntil)
        {
            object dbVal = null;
            if (validUntil != DateTime.MaxValue)
            {
                dbVal = validUntil;
            }
            string cmd = "update " + GetUsrTabname() + " set ValidUntil=" +
                SqlClient.MakeSqlString(SqlClient.DataTypeGroups.Date, dbVal) +
                " where UserId=" + SqlClient.MakeSqlString(SqlClient.DataTypeGroups.IntNumeric, _Id);
            string sqlError;
            WebApplication.SqlClient.Execute(cmd, _Session.ID, out sqlError);
            if (sqlError == null)
            {
                _ValidUntil = validUntil;
            }
            return sqlError == null;
        }

        /// <summary>
        /// Stamps LastAccess with the local time of the web server, not the database's NOW used by
        /// Create.
        /// </summary>
        public bool SetLoginDate()
        {
            DateTime now = DateTime.Now;
            string cmd = "update " + GetUsrTabname() + " set LastAccess=" +
                SqlClient.MakeSqlString(SqlClient.DataTypeGroups.Date, now) +
                " where UserId=" + SqlClient.MakeSqlString(SqlClient.DataTypeGroups.IntNumeric, _Id);
            string sqlError;
            WebApplication.SqlClient.Execute(cmd, _Session.ID, out sqlError);
            if (sqlError == null)
            {
                _LastAccess = now;
            }
            return sqlError == null;
        }

        /// <summary>
        /// A change by the user clears ValidationKey, while any other change stores the current
        /// session ID there, so the new key ties the account to this session.
        /// </summary>
        public bool SetPwd(string pwd, bool userChange)
        {
            string valKey = userChange ? null : _Session.ID;
            string valKeyStr = SqlClient.MakeSqlString(SqlClient.DataTypeGroups.Text, valKey);
            string pwdHash = HashPwd(pwd);
            string cmd = "update " + GetUsrTabname() + " set Pwd=" +
                SqlClient.MakeSqlString(SqlClient.DataTypeGroups.Text, pwdHash) +
                ", ValidationKey=" + valKeyStr +
                " where UserId=" + SqlClient.MakeSqlString(SqlClient.DataTypeGroups.IntNumeric, _Id);
            string sqlError;
            WebApplication.SqlClient.Execute(cmd, _Session.ID, out sqlError);
            if (sqlError == null)
            {
                _ValidationKey = valKey;
                _Pwd = pwdHash;
            }
            return sqlError == null;
        }

        /// <summary>
        /// The stored form of a password: a random salt and the PBKDF2 hash of the password with it
        /// (both Base64, joined by ':'); with a salt given, the hash with that salt.
        /// </summary>
        public static string HashPwd(string pwd, byte[] salt = null)
        {
            // A new 16-byte salt is drawn only for new hashes; CheckPwd passes the stored salt so
            // that the same password gives the same string.
            if (salt == null)
            {
                salt = new byte[16];
                using (RandomNumberGenerator gen = RandomNumberGenerator.Create())
                {
                    gen.GetBytes(salt);
                }
            }
            // PBKDF2 with 10000 iterations, giving a 32-byte key; the 16-byte salt is 24 Base64
            // characters and the key 44, so a stored value is 69 characters.
            using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(pwd, salt, 10000))
            {
                return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(kdf.GetBytes(32));
            }
        }

        /// <summary>
        /// Recomputes the hash with the salt found before ':' and compares the whole string; Base64
        /// never contains ':', so the first ':' always splits salt from hash.
        /// </summary>
        private static bool CheckPwd(string pwd, string stored)
        {
            // A null stored value or one without a salt before ':' yields -1 or 0 and fails the
            // check without hashing.
            int separatorPos = stored == null ? -1 : stored.IndexOf(':');
            return separatorPos > 0 && HashPwd(pwd, Convert.FromBase64String(stored.Substring(0, separatorPos))) == stored;
        }

        /// <summary>
        /// Changes only the RC column; the in-memory value follows only when the update reports no
        /// error.
        /// </summary>
        public bool SetChangedRegistration(string newRC)
        {
            string cmd = "update " + GetUsrTabname() + " set RC=" +
                SqlClient.MakeSqlString(SqlClient.DataTypeGroups.Text, newRC) +
                " where UserId=" + SqlClient.MakeSqlString(SqlClient.DataTypeGroups.IntNumeric, _Id);
            string sqlError;
            WebApplication.SqlClient.Execute(cmd, _Session.ID, out sqlError);
            if (sqlError == null)
            {
                _RC = newRC;
            }
            return sqlError == null;
        }

        /// <summary>
        /// Runs the procedure that deletes invalid users at most once per calendar day, using a
        /// marker row in the Environment table that has no UserId.
        /// </summary>
        public static void RunUserCheck(string sessionId)
        {
            string tabEnv = WebApplication.AppMod.OnlineTabPrefix + "Environment";

            string cmd = "select EVal from " + tabEnv + " where " +
                "UserId is null and EKey=" +
                SqlClient.MakeSqlString(SqlClient.DataTypeGroups.Char, 
                "UserValidationDate");
            string val = WebApplication.SqlClient.GetValue(cmd, sessionId) as string;
            DateTime now = DateTime.Now;
            // The marker holds the date as text, so this format must stay the same as the one
            // written below for the comparison to match.
            string nowstr = now.ToString("yyyy-MM-dd");
            // A null marker, as when the row is empty, counts as a new day as well, so the
            // procedure runs and the marker is then set to today.
            if (val != nowstr)
            {
                // a new day has been reached
                // delete all invalid users
                cmd = "exec " + WebApplication.AppMod.OnlineTabPrefix + 
                    "sp_DeleteInvalidUsers";
                WebApplication.SqlClient.Execute(cmd, sessionId);
                cmd = "update " + tabEnv + " set EVal=" +
                    SqlClient.MakeSqlString(SqlClient.DataTypeGroups.Char, 
                    nowstr) + " where " +
                    "UserId is null and EKey=" +
                    SqlClient.MakeSqlString(SqlClient.DataTypeGroups.Char, 
                    "UserValidationDate");
                WebApplication.SqlClient.Execute(cmd, sessionId);
            }
        }

        #endregion

    }
}
