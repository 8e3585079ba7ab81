/*
 * Runs a registration dialog in which a visitor enters an e-mail address as login, reads the terms
 * of use and must accept them before the Next button is enabled. GetInitialData builds the panel,
 * the input, the terms text, an optional terms link and a yes/no radio group. GetDataChanges then
 * receives each edit, storing the address in _NewLogin and the agreement in _Agree, and re-sends
 * the button panel when the agreement changes. Pressing Next calls CreateUser, which checks the
 * address, asks for confirmation, creates the user with a random initial password and mails it the
 * validation text; the dialog closes only when that whole chain succeeds.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using Pelvitix.Util;
using eecCommon;

namespace Pelvitix.Webframework.Modules
{
    public class UserRegDialog: ObdelinDialog
    {
        #region control identifier
        /// <summary>
        /// Control ids double as the request keys GetDataChanges switches on, and BtnNext,
        /// BtnCancel and LnkTermsOfUse are also used as translation keys for their own labels.
        /// </summary>
        public class ControlIdents
        {
            public const string VsMain = "vsMain";
            public const string BtnCancel = "btnCancel";
            public const string BtnNext = "btnNext";
            public const string BtnFinish = "btnFinish";
            public const string InpMail = "inpMail";
            public const string TxtTermsOfUse = "txtTermsOfUse";
            public const string LnkTermsOfUse = "uregLnkTerms";
            public const string OptAgreement = "optAgreement";
            public const string OptAgreementYes = "optYes";
            public const string OptAgreementNo = "optNo";

        }
        #endregion control identifier

        /// <summary>
        /// Casts the generic module to RacModule, so the dialog must be built with a RacModule or
        /// the cast throws.
        /// </summary>
        private RacModule _AppMod { get { return (RacModule)_Module; } }

        /// <summary>
        /// Starts false, so Next starts disabled and the No option starts selected until the user
        /// picks Yes.
        /// </summary>
        private bool _Agree = false;
        /// <summary>
        /// Stays null until the mail input sends a value; CreateUser treats null as a wrong login.
        /// </summary>
        private string _NewLogin = null;

        //constructor
        public UserRegDialog(Session session) : base(session, (Module)session.AppMod, true) 
        { 
            _MaxWidth = 600;
        }

        public override string PageName
        {
            get
            {
                return "UserReg";
            }
        }

        /// <summary>
        /// Builds the content in order: the VsMain view panel with its buttons first, since every
        /// later control names VsMain as its parent, then the mail input, the terms text, the terms
        /// link and the agreement radio group.
        /// </summary>
        public override bool GetInitialData(Hashtable query, List<WebDataStructure> resultList)
        {
            base.GetInitialData(query, resultList);
            Translation transl = _Module.Translation;
            WebDataStructure wds;
            SetButtonsEnabled(resultList, true);

            wds = WebDataStructure.AddInput(resultList, ControlIdents.InpMail,
                transl.Text("uregEmail"), null, ControlIdents.VsMain);

            WebDataStructure.AddText(resultList, ControlIdents.TxtTermsOfUse,
                _Module.Translation.Text("uregLblTerms"), ControlIdents.VsMain);
            string linkTermsOfUse =
                ((RacModule)_Session.AppMod).GetLink("TermsOfUse");
            // With a null link the link control is left out and only the terms text is shown.
            if (linkTermsOfUse != null)
            {
                wds = WebDataStructure.AddActionLink(resultList, ControlIdents.LnkTermsOfUse,
                    _Module.Translation.Text(ControlIdents.LnkTermsOfUse),
                    linkTermsOfUse, ControlIdents.VsMain, true);
            }

            wds = WebDataStructure.AddRadioBtn(resultList, ControlIdents.OptAgreement, null,
                ControlIdents.VsMain);
            // Exactly one option is selected, Yes when _Agree is true and No otherwise, so
            // rebuilding the content keeps the user's earlier choice.
            DomainValue dv = wds.AddDomVal(ControlIdents.OptAgreementYes, 
                transl.Text("uregOptAccept"));
            dv.Selected = _Agree;
            dv = wds.AddDomVal(ControlIdents.OptAgreementNo, 
                transl.Text("uregOptAcceptNot"));
            dv.Selected = !_Agree;
            return true;
        }

        /// <summary>
        /// Adds the VsMain view panel with Next and Cancel to resultList; Next is enabled only
        /// while _Agree is true, Cancel always, and the panel is re-sent on each agreement change
        /// so the client gets the new state.
        /// </summary>
        private WebDataStructure SetButtonsEnabled(List<WebDataStructure> resultList, bool initial)
        {
            Translation transl = _Module.Translation;
            WebDataStructure wdsVP =
                WebDataStructure.AddViewPanel(resultList, ControlIdents.VsMain,
                    transl.Text("uregCaption"));
            wdsVP.AddButton(ControlIdents.BtnNext, transl.Text(ControlIdents.BtnNext),
                AlignType.Right, _Agree);
            wdsVP.AddButton(ControlIdents.BtnCancel, 
                _Session.KernelTranslation.Text(ControlIdents.BtnCancel),
                    AlignType.Right, true);
            return wdsVP;
        }

        public override ServerEvents GetDataChanges(Queue queryQueue, List<WebDataStructure> resultList)
        {
            ServerEvents rv = base.GetDataChanges(queryQueue, resultList);
            if (rv == ServerEvents.NoEvent) //window not closed
            {
                // Any request that gets here is reported as changing data, even one whose key
                // matches no case below.
                rv = ServerEvents.DataChanged;
                switch (_requestAction)
                {
                    case PlugInRequests.Actions.ActionLink:
                        switch (_requestKey) //requestKey = control ID
                        {
                            case ControlIdents.BtnNext:
                                // Close only after CreateUser succeeds; on failure, or when the
                                // confirmation is declined, the dialog stays open for another try.
                                if (CreateUser()) { Close(); }
                                break;
                            case ControlIdents.BtnCancel:
                                Close();
                                break;
                        }
                        break;
                    case PlugInRequests.Actions.ValueUpdate:
                        switch (_requestKey)
                        {
                            case ControlIdents.OptAgreement:
                                // Example: value "optYes" sets _Agree true and re-sends the panel
                                // with Next enabled; "optNo" disables Next again.
                                _Agree = (_requestValue == ControlIdents.OptAgreementYes);
                                SetButtonsEnabled(resultList, false);
                                break;
                            case ControlIdents.InpMail:
                                // Stored as typed; the address is checked only when Next is
                                // pressed.
                                _NewLogin = _requestValue;
                                break;
                        }
                        break;
                }
            }
            return rv;
        }

        /// <summary>
        /// Returns true only when the user was created and the validation mail was sent. Each
        /// failure sets errKey to a translation key, and a set errKey at the end deletes any user
        /// already created, traces the error and shows the translated text. Declining the
        /// confirmation leaves errKey null and returns false without a message.
        /// </summary>
        private bool CreateUser()
        {
            bool goodResult = false;
            string errKey = null;
            User.CreateErrors ue;
            User user = null;
            // The only format check is an '@': "a@b" passes, while "ab" and null fail.
            if (_NewLogin == null || _NewLogin.IndexOf('@') < 0)
            {
                errKey = "uregErr_WrongLogin";
            }
            else if (User.Exists(_NewLogin, _Session))
            {
                errKey = "uregErr_LoginExists";
            }
            else
            {
                string text = _Module.Translation.Text("uregMsg_AskCreate", _NewLogin);
                string caption = _Module.Translation.Text("uregCaption");
                MessageDialog diagMsg = new MessageDialog(_Session);
                MsgUserButton[] btns = new MsgUserButton[] 
                { new MsgUserButton("btnFinish",_Module.Translation.Text("btnFinish"), false),
                  new MsgUserButton("btnCancel",_Session.KernelTranslation.Text("btnCancel"), false)};

                // Only the btnFinish result goes on; any other result ends CreateUser with false.
                string result = diagMsg.Show(text, btns, MsgIcons.Question, null);
                if (result == "btnFinish")
                {
                    RacModule racMod = (RacModule)_Session.AppMod;
                    Pelvitix.GARRITRO.Rac.DB.Database dataBase = racMod.DataBase;

                    // The random password is both the new user's first password and a parameter of
                    // the validation mail text.
                    string initialPwd = LoginDialog.GetRandomPwd();
                    user = User.Create(_NewLogin, initialPwd, dataBase.ContextRC,
                        _Session.ID, _Session, out ue);
                    if (user == null)
                    {
                        // The CreateErrors member name is appended, so each create error maps to
                        // its own translation key.
                        errKey = "uregErr_" + Convert.ToString(ue);
                    }
                    else
                    {
                        // Copies the current session's Language into the new user's environment,
                        // flagged SaveValue.
                        SessionEnv userEnv = new SessionEnv(_Session);
                        userEnv.Init(user);
                        userEnv.SetValue("Language", _Session.Environment.GetValue("Language"),
                            SessionEnv.SvFlags.SaveValue);
                        // The mail template is read from UI\ValidationMail.txt under the database
                        // directory and filled with the password, validity date, reply address and
                        // session id.
                        string fileName = System.IO.Path.Combine(dataBase.DBDir,
                            @"UI\ValidationMail.txt");
                        string validateUntil = _Session.Format.GetValue(user.ValidUntil, "");
                        string mailReplyAddress = WebApplication.ReadWebCfgAppSetting("MailReplyAddress");
                        string mailBody = LoginDialog.ReadParametrizedFile(fileName, initialPwd, validateUntil, mailReplyAddress, _Session.ID);
                        // A null body means no mail text could be produced; nothing is sent and
                        // the cause is traced.
                        if (mailBody != null)
                        { //send mail
                            if (!user.SendMail(_Session, _Module.Translation.Text("ureg_VerfyMailSubject"), mailBody))
                            {
                                errKey = "uregErr_UnknownError";
                            }
                        }
                        else
                        {
                            errKey = "uregErr_UnknownError";
                            Tracing.Trace(_Session.ID, Tracing.Keys.ErrorInProgram, "Error CreateUser",
                                new string[] { "Mail body not found." });
                        }
                        if (errKey == null) { goodResult = true; }
                    }
                }
            }
            if (errKey != null)
            {
                // Deletes a user already created, so a failed mail step leaves no account behind.
                if (user != null) user.Delete();
                string errText = _Module.Translation.Text(errKey);
                Tracing.Trace(_Session.ID, Tracing.Keys.ErrorInProgram, "Error CreateUser",
                    new string[] { errKey, errText });
                _Session.MsgBox(errText);
            }
            return goodResult;
        }
    }
}
