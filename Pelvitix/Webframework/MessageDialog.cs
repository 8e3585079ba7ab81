/*
 * Holds a message with its buttons and extras, renders them as a view panel with buttons plus a
 * text list, and turns the clicked button back into a result. Each Show overload stores its
 * arguments in fields and then calls the base Show. GetInitialData reads those fields to build the
 * panel. GetDataChanges writes _Result or _UserdefResult from the click and closes the dialog, and
 * the overloads return those fields after Show. Standard buttons use MsgButtons names as their
 * ids, so the click key parses straight back into the enum; user buttons are matched by their own
 * ids.
 */
using System;
using System.Web;
using System.Collections;
using System.Collections.Generic;

using ControlIdent = Pelvitix.Webframework.WebDataStructure;

namespace Pelvitix.Webframework
{
    /// <summary>
    /// User defined Buttons that a message dialog will display.
    /// </summary>
    public class MsgUserButton
    {
        public MsgUserButton() {}

        /// <summary>
        /// The fields are internal, so code outside this assembly can only fill a button through
        /// this constructor.
        /// </summary>
        public MsgUserButton(string id, string caption, bool isDefaultBtn)
        {
            this.ID = id;
            this.Caption = caption;
            this.IsDefaultBtn = isDefaultBtn;
        }

        /// <summary>
        /// ID is both the control id sent to the client and the string that MessageDialog returns
        /// when this button is clicked.
        /// </summary>
        internal string ID;
        internal string Caption;
        internal bool IsDefaultBtn;
    }

    /// <summary>
    /// Link to an external URL to be shown on a message dialog.
    /// </summary>
    public class MsgLink
    {
        public MsgLink() {}

        /// <summary>
        /// All three values are passed unchanged to AddExternalLink when the dialog renders its
        /// text list.
        /// </summary>
        public MsgLink(string id, string caption, string url)
        {
            this.ID = id;
            this.Caption = caption;
            this.Url = url;
        }

        internal string ID;
        internal string Caption;
        internal string Url;
    }

    /// <summary>
    /// Summary description for MessageDialog.
    /// </summary>
    public class MessageDialog : ObdelinDialog
    {
        #region Attributes

        private string _Text;
        private string _Caption;
        /// <summary>
        /// GetInitialData tests this value one flag at a time, so several standard buttons can be
        /// combined in it.
        /// </summary>
        private MsgButtons _Buttons;
        private MsgIcons _Icon;
        /// <summary>
        /// _Result and _UserdefResult are written only by GetDataChanges on a button click and are
        /// read back by the Show overloads.
        /// </summary>
        private MsgButtons _Result;
        private string[] _BulletList;
        private MsgUserButton[] _UserButtons;
        private MsgLink _Link;
        private string _UserdefResult;
        private int _Width;
        private int _Height;
        #endregion

        #region ObdelinDialog overrides
        protected override string DlgPrefix
        {
            get { return "msg";}
        }
        #endregion

        public MessageDialog(Session session)
            : base(session, null, "Kernel", true)
        {
        }

        public MessageDialog(Session session, int width, int height)
            : base(session, null, "Kernel", true)
        {
            _Width = width;
            _Height = height;
        }
    
        public override string PageName
        {
            get { return null; }
        }

        /// <summary>
        /// This overload leaves the icon, caption and link as an earlier call on this instance set
        /// them, and it does not replace a null text.
        /// </summary>
        public MsgButtons Show(string text, MsgButtons buttons, string[] bulletList)
        {
            this._Text = text;
            this._Buttons = buttons;
            this._BulletList = bulletList;
            this._UserButtons = null;
            this.Show();

            return this._Result;
        }

        public MsgButtons Show(string text, MsgButtons buttons, MsgIcons icon, string caption)
        {
            _Text = text;
            // Only this overload turns a null text into an empty string before it becomes the
            // first text list item.
            if (_Text == null)
                _Text = String.Empty;
            _Buttons = buttons;
            _Icon = icon;
            _BulletList = null;
            _UserButtons = null;
            _Caption = caption;
            this.Show();

            return _Result;
        }

        /// <summary>
        /// Setting _Buttons to Unknown keeps every standard button out of GetInitialData, and a
        /// non-null _UserButtons makes GetDataChanges match the click against the user ids. The
        /// result is the matched ID, or whatever _UserdefResult already held if no id matched.
        /// </summary>
        public string Show(string text, MsgUserButton[] userButtons, MsgIcons icon, string caption)
        {
            _Text = text;
            _UserButtons = userButtons;
            _Buttons = MsgButtons.Unknown;
            _BulletList = null;
            _Caption = caption;
            this.Show();

            return _UserdefResult;
        }

        public MsgButtons Show(string text, MsgLink link, MsgButtons buttons, MsgIcons icon, string caption)
        {
            _Text = text;
            _Buttons = buttons;
            _Icon = icon;
            this._BulletList = null;
            _UserButtons = null;
            _Caption = caption;

            _Link = link;

            this.Show();
            return this._Result;
        }
        /// <summary>
        /// retrieves the changes prior to the dialog's close
        /// </summary>
        /// <param name="queryQueue"></param>
        /// <param name="resultList"></param>
        public override ServerEvents GetDataChanges(Queue queryQueue, List<WebDataStructure> resultList)
        {
            ServerEvents retVal = base.GetDataChanges(queryQueue, resultList);
            // The dialog reacts only when the base class handled nothing. In that case any action,
            // not only a button click, ends with the dialog closing.
            if (retVal == ServerEvents.NoChange)
            {
                Actions action = (Actions)this._requestAction;

                if (action == Actions.ButtonClick)
                {
                    if (this._UserButtons == null)
                    {
                        try
                        {
                            // The key is the button id that GetInitialData built from
                            // MsgButtons.X.ToString(), so key "Yes" gives MsgButtons.Yes. A key
                            // that is not an enum name throws and yields Unknown.
                            this._Result = (MsgButtons)Enum.Parse(typeof(MsgButtons), _requestKey);
                        }
                        catch
                        {
                            this._Result = MsgButtons.Unknown;
                        }
                    }
                    else
                    {
                        for (int i = 0; i < this._UserButtons.Length; i++)
                        {
                            // The match ignores case, and the stored ID is returned rather than
                            // the raw key: a key "SAVE" on a button with ID "Save" yields "Save".
                            if (this._UserButtons[i].ID.Equals(this._requestKey, StringComparison.OrdinalIgnoreCase))
                            {
                                this._UserdefResult = this._UserButtons[i].ID;
                                break;
                            }
                        }
                    }
                }

                // do nothing but let the dialog close
                retVal = ServerEvents.updateDialog;
                this.Close();
            }

            return retVal;
        }

        /// <summary>
        /// VsMain is the view panel id; the text list names it in its parent_id auxiliary so it is
        /// placed inside the panel.
        /// </summary>
        private class ControlIdents
        {
            // the control identifiers
            internal const string VsMain = "vsMain";

        }


        public override bool GetInitialData(Hashtable query, List<WebDataStructure> resultList)
        {
            DomainValue domval;
            Translation trans = this._Session.KernelTranslation;
            ControlIdent wds = WebDataStructure.AddViewPanel(resultList, ControlIdents.VsMain, this._Caption);

            // Each test masks one flag, and the button is added when the masked value differs from
            // Unknown. The buttons appear in the fixed order Ok, Yes, No, Cancel, Close, so Yes|No
            // shows Yes and then No.
            if ((this._Buttons & MsgButtons.Ok) != MsgButtons.Unknown)
                wds.AddButton(MsgButtons.Ok.ToString(), trans.Text("btnOk"));

            if ((this._Buttons & MsgButtons.Yes) != MsgButtons.Unknown)
                wds.AddButton(MsgButtons.Yes.ToString(), trans.Text("btnYes"));

            if ((this._Buttons & MsgButtons.No) != MsgButtons.Unknown)
                wds.AddButton(MsgButtons.No.ToString(), trans.Text("btnNo"));

            if ((this._Buttons & MsgButtons.Cancel) != MsgButtons.Unknown)
                wds.AddButton(MsgButtons.Cancel.ToString(), trans.Text("btnCancel"));

            if ((this._Buttons & MsgButtons.Close) != MsgButtons.Unknown)
                wds.AddButton(MsgButtons.Close.ToString(), trans.Text("btnClose"));

            // User buttons come after any standard ones. A button flagged as default gets the
            // defaultButton auxiliary set to "true".
            if (this._UserButtons != null)
            {
                for (int i = 0; i < this._UserButtons.Length; i++)
                {
                    domval = wds.AddButton(this._UserButtons[i].ID, this._UserButtons[i].Caption);
                    if (this._UserButtons[i].IsDefaultBtn == true)
                        domval.Auxiliaries["defaultButton"] = "true";
                }
            }

            // Additonal Messages
            wds = new WebDataStructure();
            // The text goes into a second structure whose items are numbered. The main text is
            // itm0 and bullet i becomes itm(i+1), so two bullets become itm1 and itm2.
            resultList.Add(wds);
            wds.Type = DisplayType.Textlist;
            wds.Auxiliaries["parent_id"] = ControlIdents.VsMain;
            
            wds.AddDomVal("itm0", this._Text);
            if (this._BulletList != null)
            {
                for (int i = 0; i < this._BulletList.Length; i++)
                    wds.AddDomVal("itm" + (i + 1), this._BulletList[i]);
            }
            // The link is added only when the last Show call passed one or an earlier call left
            // one in _Link.
            if (this._Link != null)
                wds.AddExternalLink(this._Link.ID, this._Link.Caption, this._Link.Url);

            return false;
        }
    }
}
