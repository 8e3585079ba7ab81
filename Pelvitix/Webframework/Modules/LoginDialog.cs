/*
 * Builds and handles a dialog with three modes: logging a user in, changing a password by choice,
 * and a forced password change. Show(mode, user) stores the mode and user. GetInitialData then
 * lays out the controls for that mode, and GetDataChanges reads the posted fields back and acts on
 * the OK, Cancel and register keys. A login attempt goes through LoadUser, which may open further
 * instances of this dialog in a password mode for the same user before the login counts. A
 * forgotten password is replaced by one from GetRandomPwd and mailed using a template filled in by
 * ReadParametrizedFile.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;

using Pelvitix.GARRITRO;
using Pelvitix.Webframework;

using Pelvitix.Util;

using Pelvitix.GARRITRO.Rac.DB;


namespace Pelvitix.Webframework.Modules
{
    public class LoginDialog : ObdelinDialog
    {

        /// <summary>
        /// The user that the password modes act on, and after a successful login the user that was
        /// loaded; Show(mode, user) returns this value.
        /// </summary>
        private User _User;
        /// <summary>
        /// Selects the layout in GetInitialData and the OK handling in GetDataChanges; it is
        /// assigned only in Show(mode, user).
        /// </summary>
        private Mode _Mode;

        /// <summary>
        /// Uses the session's application module as the dialog's module, so _Module.Translation
        /// supplies the dialog texts; the width limit is set to 400.
        /// </summary>
        public LoginDialog(Session session) : base(session, (Module)session.AppMod, true)
        {
            this._MaxWidth = 400;
        }

        /// <summary>
        /// The input and checkbox controls built in GetInitialData are named "pbInp" followed by
        /// one of these values, and GetDataChanges reads them back from the query by the bare
        /// value.
        /// </summary>
        public class ControlIdents
        {
            public const string VsMain = "vsMain",
                                TxtInfo = "txtInfo",
                                BtnOk = "btnOk",
                                BtnCancel = "btnCancel",
                                InpLogin = "Login",
                                InpPwd = "Pwd",
                                InpPwd2 = "inpPwd2",
                                ChkChgPwd = "chkChgPwd",
                                ChkSendPwd = "chkSendPwd",
                                LnkRegister = "lnkRegister";
        }

        public override string PageName { get { return "Login"; } }
        protected override string DlgPrefix { get { return "postBox"; } }

        public override string PageRenderer { get { return "dlgLogin"; } }

        /// <summary>
        /// Adds the controls for the current mode after those from the base class and always
        /// returns true.
        /// </summary>
        public override bool GetInitialData(Hashtable query, List<WebDataStructure> resultList)
        {
            base.GetInitialData(query, resultList);

            Translation transl = _Module.Translation;
            string infotext = null;
            string caption;

            // Both password modes share one caption and differ only in the hint text; login mode
            // shows no hint.
            if (_Mode == Mode.ChangePwd)
            {
                caption = transl.Text("pwdlgCaption");
                infotext = transl.Text("pwdlgHint");
            }
            else if (_Mode == Mode.MustChangePwd)
            {
                caption = transl.Text("pwdlgCaption");
                infotext = transl.Text("pwdlgHintNew");
            }
            else
            {
                caption = transl.Text("ldlgCaption");
            }

            WebDataStructure wdsViewpanel = WebDataStructure.AddViewPanel(resultList, ControlIdents.VsMain, caption);
            wdsViewpanel.Type = DisplayType.Panel1C;
            if (infotext != null)
                WebDataStructure.AddText(resultList, ControlIdents.TxtInfo, infotext, ControlIdents.VsMain);

            WebDataStructure wds;

            // The password modes show the user's login read-only, plus two password fields for the
            // new password and its repetition.
            if (_Mode == Mode.ChangePwd || _Mode == Mode.MustChangePwd)
            {

                DomainValue okButton = wdsViewpanel.AddButton(ControlIdents.BtnOk, _Session.KernelTranslation.Text("btnAccept"), AlignType.Right, true);
                okButton.Auxiliaries["defaultButton"] = "true";
                wdsViewpanel.AddButton(ControlIdents.BtnCancel, _Session.KernelTranslation.Text("btnCancel"), AlignType.Right, true);

                wds = new WebDataStructure(resultList, DisplayType.PbInpLogin, "pbInpLogin");
                wds.Auxiliaries["title"] = transl.Text("ldlgMail");
                wds.Auxiliaries["parent_id"] = ControlIdents.VsMain;
                wds.Editable = false;
                // With no user set, the read-only login field stays empty.
                if (_User != null)
                {
                    wds.Description = _User.Login;
                }

                wds = new WebDataStructure(resultList, DisplayType.Password, "pbInpPwd");
                wds.Auxiliaries["title"] = transl.Text("ldlgPwd");
                wds.Auxiliaries["parent_id"] = ControlIdents.VsMain;

                wds = new WebDataStructure(resultList, DisplayType.Password, "pbInpinpPwd2");
                wds.Auxiliaries["title"] = transl.Text("ldlgPwd2");
                wds.Auxiliaries["parent_id"] = ControlIdents.VsMain;
            }
            else
            {
                // Login mode offers login and password fields, checkboxes for changing and for
                // mailing the password, and a register link.
                DomainValue okButton = wdsViewpanel.AddButton(ControlIdents.BtnOk, transl.Text("btnLogin"), AlignType.Right, true);
                okButton.Auxiliaries["defaultButton"] = "true";
                wdsViewpanel.AddButton(ControlIdents.BtnCancel, _Session.KernelTranslation.Text("btnCancel"), AlignType.Right, true);

                wds = new WebDataStructure(resultList, DisplayType.PbInpLogin, "pbInpLogin");
                wds.Auxiliaries["title"] = transl.Text("ldlgMail");
                wds.Auxiliaries["parent_id"] = ControlIdents.VsMain;

                wds = new WebDataStructure(resultList, DisplayType.Password, "pbInpPwd");
                wds.Auxiliaries["title"] = transl.Text("ldlgPwd");
                wds.Auxiliaries["parent_id"] = ControlIdents.VsMain;

                CreateLnkChgPwd(resultList);
                CreateLnkSendPwd(resultList);
                // The link posts the GetDataChanges action with key lnkRegister, which
                // GetDataChanges answers by opening the registration dialog.
                string registerAction = ClientAction.CreateActionString(this.ModuleName, null, this.DialogIdent, Convert.ToString(Actions.GetDataChanges),
                                                            ControlIdents.LnkRegister, null, null);
                wds = WebDataStructure.AddActionLink(resultList, ControlIdents.LnkRegister, transl.Text("ldlgRegister"), registerAction, ControlIdents.VsMain, false);
            }

            // These parameters carry the same action and key that GetDataChanges dispatches to its
            // OK branch.
            WebDataStructure.AddPostbackParam(resultList, "ACTION", Convert.ToString(Actions.GetDataChanges), ControlIdents.VsMain);
            WebDataStructure.AddPostbackParam(resultList, "KEY", ControlIdents.BtnOk, ControlIdents.VsMain);

            return true;
        }

        /// <summary>
        /// Adds the forgot-password checkbox unchecked; GetDataChanges calls this again after a
        /// request so the box is shown cleared.
        /// </summary>
        void CreateLnkSendPwd(List<WebDataStructure> resultList)
        {
            WebDataStructure.AddCheckBoxSingle(resultList, "pbInpchkSendPwd", _Module.Translation.Text("ldlgPwdForgotten"), false, ControlIdents.VsMain);
        }

        /// <summary>
        /// Adds the change-password checkbox unchecked; it is re-added after a failed login that
        /// asked for a change, which clears the box.
        /// </summary>
        void CreateLnkChgPwd(List<WebDataStructure> resultList)
        {
            WebDataStructure.AddCheckBoxSingle(resultList, "pbInpchkChgPwd", _Module.Translation.Text("lnkChgPasswd"), false, ControlIdents.VsMain);
        }


        /// <summary>
        /// Acts only when the base class raised no event. Any request with the GetDataChanges
        /// action then reports ToBeUpdatedDatabase, even for an unknown key, while every other
        /// action reports NoEvent.
        /// </summary>
        public override ServerEvents GetDataChanges(Queue queryQueue, List<WebDataStructure> resultList)
        {
            ServerEvents se = base.GetDataChanges(queryQueue, resultList);

            if (se == ServerEvents.NoEvent)
            {
                se = ServerEvents.ToBeUpdatedDatabase;

                // Peek leaves the query in the queue.
                Hashtable query = (Hashtable) queryQueue.Peek();
                string loginParam;
                string pwdParam;
                string pwd2Param;
                string sendPwdParam;
                string chgPwdParam;
                Actions actions = (Actions)_requestAction;
                switch (actions)
                {
                    case Actions.GetDataChanges:
                        switch (_requestKey)
                        {
                            case ControlIdents.BtnOk:
                                loginParam = Webframework.Module.GetQueryParam(query, ControlIdents.InpLogin);
                                pwdParam = Webframework.Module.GetQueryParam(query, ControlIdents.InpPwd);
                                pwd2Param = Webframework.Module.GetQueryParam(query, ControlIdents.InpPwd2);
                                sendPwdParam = Webframework.Module.GetQueryParam(query, ControlIdents.ChkSendPwd);
                                chgPwdParam = Webframework.Module.GetQueryParam(query, ControlIdents.ChkChgPwd);
                                // In login mode a checked forgot-password box takes priority over
                                // the login attempt, so the password field is not used in that
                                // case.
                                if (_Mode == Mode.Login)
                                {
                                    if (!string.IsNullOrEmpty(sendPwdParam))
                                    {
                                        // send password by mail
                                        SendPwd(loginParam);
                                        // uncheck checkbox "send mail" again
                                        CreateLnkSendPwd(resultList);
                                    }
                                    else
                                    {
                                        // LoadUser returns null for wrong credentials, or when a
                                        // required password change was not completed; the dialog
                                        // then stays open.
                                        _User = LoadUser(loginParam, pwdParam, !string.IsNullOrEmpty(chgPwdParam));
                                        if (_User != null)
                                        {
                                            _User.SetLoginDate();
                                            Pelvitix.Util.Tracing.Trace(_Session.ID, Pelvitix.Util.Tracing.Keys.Login, "Login", _User.Login);
                                            Close();
                                        }
                                        else if (!string.IsNullOrEmpty(chgPwdParam))
                                        {
                                            // changing of pwd canceled, so uncheck checkbox
                                            CreateLnkChgPwd(resultList);
                                        }
                                    }
                                }
                                else
                                {
                                    // In the password modes the dialog stays open after a failed
                                    // change so the user can try again; ChangePwd has already
                                    // shown the reason.
                                    if (ChangePwd(pwdParam, pwd2Param))
                                    {
                                        Close();
                                    }
                                }
                                break;

                            case ControlIdents.BtnCancel:
                                Close();
                                break;

                            case ControlIdents.LnkRegister:
                                UserRegDialog regDlg = new UserRegDialog(_Session);
                                regDlg.Show();
                                break;

                            default:
                                break;
                        }
                        break;

                    default:
                        se = ServerEvents.NoEvent;
                        break;
                }
            }
            return se;
        }

        /// <summary>
        /// Checks run in order: mismatch first, then emptiness, so two empty fields get the
        /// empty-password message. With no _User it returns false without a message. Example: "abc"
        /// and "abd" give ldlgErr_WrongPwd; "" and "" give ldlgErr_WrongPwd2.
        /// </summary>
        bool ChangePwd(string pwd, string pwd2)
        {
            bool result = false;

            if (_User != null)
            {
                if (pwd != pwd2)
                {
                    _Session.MsgBox(_Module.Translation.Text("ldlgErr_WrongPwd"));
                }
                else if (pwd == null || pwd == string.Empty)
                {
                    _Session.MsgBox(_Module.Translation.Text("ldlgErr_WrongPwd2"));
                }
                else
                {
                    result = _User.SetPwd(pwd, true);
                    if (!result)
                    {
                        _Session.MsgBox(_Module.Translation.Text("ldlgErr_Write"));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Replaces the named user's password with a random one and mails it, but only after the
        /// user confirms. Errors end in a single message chosen by mssgKey, while Cancel shows
        /// nothing and changes nothing. Any exception is traced and reported as ldlgErr_ChangePwd.
        /// </summary>
        void SendPwd(string login)
        {
            try
            {
                Translation transl = _Module.Translation;
                string mssgKey = null;

                // check if the given user is registered
                User user = User.Load(login, null, _Session, false);
                // Loading without a password only checks that the login exists.
                if (user == null)
                {
                    mssgKey = "ldlgErr_WrongLogin";
                }
                else
                {
                    string mssg = null;

                    // let the user decide if he wants to get a new random pwd by email
                    string cap = null;
                    mssg = transl.Text("ldlg_AskChangePwd");
                    if (_Session.MsgBox(mssg, MsgButtons.OKCancel, MsgIcons.Exclamation, cap) == MsgButtons.OK)
                    {
                        string newPwd = GetRandomPwd();

                        string mailText = null;
                        // The mail template is UI\PasswordForgotten.txt below the database
                        // directory, and the sender comes from the MailReplyAddress web config
                        // setting.
                        string fileName = System.IO.Path.Combine(((RacModule)_Session.AppMod).DataBase.DBDir, "UI\\PasswordForgotten.txt");
                        string mailAdress = WebApplication.ReadWebCfgAppSetting("MailReplyAddress");
                        mailText = ReadParametrizedFile(fileName, newPwd, null, mailAdress, _Session.ID);

                        // The new password is stored only after the template was read, so an
                        // unreadable template leaves the old password in place. A failed mail,
                        // however, happens after the new password was already stored.
                        if (mailText != null)
                        {
                            bool pwdSet = user.SetPwd(newPwd, false);
                            if (!pwdSet)
                            {
                                mssgKey = "ldlgErr_Write";
                            }
                            else if (!user.SendMail(_Session, transl.Text("ldlg_PwdForgottenMailSubject"), mailText))
                            {
                                mssgKey = "ldlgErr_ChangePwd";
                            }
                        }
                        else
                        {
                            mssgKey = "ldlgErr_Write";
                        }
                    }
                }
                if (mssgKey != null)
                {
                    _Session.MsgBox(transl.Text(mssgKey));
                }
            }
            catch (Exception ex)
            {
                Pelvitix.Util.Tracing.Trace(_Session.ID, Pelvitix.Util.Tracing.Keys.Error, "LoginDialog.SendPwd", ex.ToString());
                _Session.MsgBox(_Module.Translation.Text("ldlgErr_ChangePwd"));
            }
        }

        /// <summary>
        /// Builds a 10-character password with exactly one digit, one character from the special
        /// set and eight letters, each drawn from a cryptographic generator.
        /// </summary>
        public static string GetRandomPwd()
        {
            DateTime tod = DateTime.Now;
            RandomNumberGenerator gen = RandomNumberGenerator.Create();

            string str = null;
            int i1 = NextInt(gen, 10), i2 = NextInt(gen, 10);
            // The two positions must differ. On a clash one is moved to the next position,
            // wrapping at 10, and the current millisecond chooses which one. Example: i1 = i2 = 9
            // at millisecond 200 gives i2 = 0.
            if (i1 == i2)
            {
                if (tod.Millisecond < 500)
                {
                    i2 = (i1 + 1) % 10;
                }
                else
                {
                    i1 = (i2 + 1) % 10;
                }
            }

            // Position i1 gets the digit, position i2 the special character, and every other
            // position a letter.
            for (int i = 0; i < 10; i++)
            {
                if (i == i1)
                {
                    str = str + GetRandomChar(gen, 1);
                }
                else if (i == i2)
                {
                    str = str + GetRandomChar(gen, 0);
                }
                else
                {
                    str = str + GetRandomChar(gen, 2);
                }
            }
            return str;
        }

        /// <summary>
        /// Reads four random bytes as an unsigned 32-bit integer and reduces it by remainder to
        /// 0..maxValue-1; maxValue must be positive, since zero throws a division by zero.
        /// </summary>
        static int NextInt(RandomNumberGenerator gen, int maxValue)
        {
            byte[] buf = new byte[4];
            gen.GetBytes(buf);
            return (int)(BitConverter.ToUInt32(buf, 0) % (uint)maxValue);
        }

        /// <summary>
        /// Erzeuge ein zufälliges ASCII-Zeichen
        /// </summary>
        /// <param name="gen">Zufallszahlengenerator</param>
        /// <param name="grp">Zeichengruppe (0..Sonderzeichen, 1..Ziffer, 2..Buchstaben)</param>
        /// <returns></returns>
        static char GetRandomChar(RandomNumberGenerator gen, int grp)
        {
            // 'p' is returned when none of the seven draws hits an acceptable character.
            char c = 'p';
            int zahl;
            char zchn;
            char[] spez;

            switch (grp)
            {
                case -1: // alle druckbaren Zeichen
                    // Draws codes 33..126, since NextInt yields 0..93 and 33 is added, with up to
                    // seven tries for a letter, digit, punctuation or symbol.
                    for (int x = 0; x < 7; x++)
                    {
                        zahl = NextInt(gen, 126 - 32);
                        zchn = Convert.ToChar(32 + 1 + zahl);
                        if (char.IsLetterOrDigit(zchn) || char.IsPunctuation(zchn) || char.IsSymbol(zchn))
                        {
                            c = zchn;
                            break;
                        }
                    }
                    break;
                case 0: // Sonderzeichen
                    spez = new char[] {'!', '+', '$', '%', '*', '/', '(', ')', '=', '?'};
                    zahl = NextInt(gen, spez.Length);
                    c = spez[zahl];
                    break;
                case 1:
                    zahl = NextInt(gen, 10);
                    // Codes 48..57 are the digits '0' to '9'.
                    zchn = Convert.ToChar(48 + zahl);
                    c = zchn;
                    break;
                // Group 2 and any value not listed draw from the same 33..126 range and accept
                // only letters, so only 'A'-'Z' or 'a'-'z' can be taken.
                default:
                    for (int x = 0; x < 7; x++)
                    {
                        zahl = NextInt(gen, 126 - 32);
                        zchn = Convert.ToChar(32 + 1 + zahl);
                        if (char.IsLetter(zchn))
                        {
                            c = zchn;
                            break;
                        }
                    }
                    break;
            }
            return c;
        }

        /// <summary>
        /// Placeholders that ReadParametrizedFile replaces in the mail template.
        /// </summary>
        const string MAILPARAM_INITIAL_PWD = "<PARAMETER_INITIAL_PWD>";
        const string MAILPARAM_VALID_UNTIL = "<PARAMETER_VALID_UNTIL>";
        const string MAILPARAM_SENDER = "<PARAMETER_SENDER>";

        /// <summary>
        /// Reads the whole file as UTF-8 and fills in the placeholders. On any read error it traces
        /// the exception and returns null, which SendPwd treats as a failure. The valid-until
        /// placeholder is left as is when validUntil is null, while the password and sender
        /// placeholders are always replaced, and a null replacement removes them.
        /// </summary>
        public static string ReadParametrizedFile(string filename, string pwd, string validUntil, string sender, string sessionID)
        {
            string txt = null;
            try
            {
                TextReader reader = new StreamReader(filename, new UTF8Encoding());
                txt = reader.ReadToEnd();
                reader.Close();
            }
            catch (Exception ex)
            {
                Pelvitix.Util.Tracing.Trace(sessionID, Pelvitix.Util.Tracing.Keys.Error, "LoginDialog.ReadParametrizedFile", ex.ToString());
                return null;
            }

            if (validUntil != null)
            {
                txt = txt.Replace(MAILPARAM_VALID_UNTIL, validUntil);
            }
            txt = txt.Replace(MAILPARAM_INITIAL_PWD, pwd);
            txt = txt.Replace(MAILPARAM_SENDER, sender);

            return txt;
        }

        /// <summary>
        /// Logs in with login and password and shows access denied on failure. An expiry date is
        /// cleared by setting it to DateTime.MaxValue. A requested change opens a second instance
        /// of this dialog in ChangePwd mode. A pending ValidationKey opens one in MustChangePwd
        /// mode, and the key is checked again after that dialog returns.
        /// </summary>
        User LoadUser(string login, string pwd, bool pwdChanging)
        {
            User user = null;

            user = User.Load(login, pwd, _Session);

            if (user == null)
            {
                _Session.MsgBox(_Module.Translation.Text("msgAccessDenied"));
            }
            else
            {
                if (user.ValidUntil != DateTime.MaxValue)
                {
                    user.SetValidityDate(DateTime.MaxValue);
                }
                if (pwdChanging)
                {
                    LoginDialog pwdDlg = new LoginDialog(_Session);
                    pwdDlg.Show(Mode.ChangePwd, user);
                }
                if (user.ValidationKey != null)
                {
                    LoginDialog newPwdDlg = new LoginDialog(_Session);
                    newPwdDlg.Show(Mode.MustChangePwd, user);
                    // cancelled: the password must still be changed, so there is no login
                    if (user.ValidationKey != null)
                        user = null;
                }
            }

            return user;
        }

        public enum Mode
        {
            Login = 1,
            ChangePwd = 2,
            MustChangePwd = 3
        }

        /// <summary>
        /// Mode and user are stored before showing, since GetInitialData and GetDataChanges read
        /// them; the return value is _User as the dialog left it.
        /// </summary>
        public User Show(Mode mode, User user)
        {
            _Mode = mode;
            _User = user;
            Show();
            return _User;
        }
    }
}
