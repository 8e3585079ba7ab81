/*
 * Shows a form built from an array of DlgData entries, each drawn as a textbox, combobox, radio
 * group, checkbox group or panel, and copies the posted values back into those entries when OK is
 * pressed. Show stores caption, description and content and resets the return code. GetInitialData
 * gives each entry its array index as control id and renders it. GetDataChanges, on btnOk, reads
 * the first queued query through StorePostbackValues before closing. The results stay in the
 * DlgData objects passed to Show, in Text and in DomainValues.Selected.
 */
namespace Pelvitix.Webframework
{
    public class InputDialog : ObdelinDialog
    {
        public InputDialog(Session session, int maxWidth)
            : base(session, null, "Kernel", true)
        {
            _MaxWidth = maxWidth;
        }

        private string _Caption;

        private string _Description;

        /// <summary>
        /// Entries are rendered and then filled in place; their order sets the control ids.
        /// </summary>
        protected DlgData[] _Content;

        public class ControlIdents
        {
            public const string VsMain = "vsMain";
            public const string TxtDescription = "txtDescription";
        }

        public override string PageName
        {
            get { return "InputDialog"; }
        }

        protected override string DlgPrefix
        {
            get
            {
                return "postBox";
            }
        }

        /// <returns>false, if dialog was cancelled</returns>
        public bool Show(string caption, string description, DlgData[] content)
        {
            // Reset so the result is true only when the btnOk branch of GetDataChanges ran.
            _rc = ReturnCodes.Cancel;
            _Caption = caption;
            _Content = content;
            _Description = description;
            Show();
            return _rc == ReturnCodes.OK;
        }

        /// <summary>
        /// One input row: Title labels the control, Text holds the initial and the posted value,
        /// and DomainValues the choices for combo, radio and checkbox types.
        /// </summary>
        public class DlgData
        {
            public DisplayType DispTp;
            public string Title;
            public string Text;
            public System.Collections.Generic.List<DomainValue> DomainValues;

            /// <summary>
            /// Set to the entry's array index by GetInitialData; StorePostbackValues needs it, so
            /// it can only run after the form was rendered.
            /// </summary>
            internal string _ControlId;

            public DlgData(string title, string text) {
                Title = title;
                Text = text;
            }

            public DlgData(string title, string text, DisplayType dispTp)
                : this(title, text)
            {
                DispTp = dispTp;
            }

            public string ControlId 
            { 
                get { return _ControlId; } 
            }
        }

        public override ServerEvents GetDataChanges(System.Collections.Queue/*<System.Collections.Hashtable>*/ queryQueue, 
            System.Collections.Generic.List<WebDataStructure> resultList)
        {
            ServerEvents evnt = base.GetDataChanges(queryQueue, resultList);

            if (evnt == ServerEvents.noEvent)
            {
                switch ((Actions)_requestAction)
                {
                    case Actions.ButtonClick:
                        // Only btnOk and btnCancel are handled; both close and return
                        // updateDialog, and other keys leave the event unchanged.
                        switch(_requestKey)
                        {
                            case "btnOk":
                                // The first queued query holds the posted form; it is stored
                                // before closing, so Text and Selected are current when Show's
                                // result is checked.
                                StorePostbackValues(queryQueue.Peek() as System.Collections.Hashtable);
                                
                                _rc = ReturnCodes.OK;
                                Close();
                                evnt = ServerEvents.updateDialog;
                                break;

                            case "btnCancel":
                                Close();
                                evnt = ServerEvents.updateDialog;
                                break;
                        }
                        break;
                }
            }

            return evnt;
        }

        private void StorePostbackValues(System.Collections.Hashtable query)
        {
            // Values are read only when the query carries isPostback; otherwise the entries keep
            // their earlier content.
            bool isPostback = query.ContainsKey("isPostback");

            if (isPostback)
            {
                System.Collections.Generic.List<string> queryValues = new System.Collections.Generic.List<string>();

                // Parameters named "0", "1" and so on, up to the query's entry count, are split on
                // commas into one list, e.g. "pbInp1_0,pbInp1_2" adds two values.
                for (int n = 0; n < query.Count; n++)
                {
                    string interspersed = Module.GetQueryParam(query, n.ToString());

                    if (interspersed != null)
                    {
                        string[] splitted = interspersed.Split(',');
                        foreach (string split in splitted)
                        {
                            queryValues.Add(split);
                        }
                    }
                }

                for (int i = 0; i < _Content.Length; i++)
                {
                    DlgData dd = _Content[i];

                    if (dd.DispTp == DisplayType.Checkbox)
                    {
                        string id = "pbInp" + dd.ControlId;
                        int count = dd.DomainValues.Count;
                        for (int n = 0; n < count; n++)
                        {
                            // An option is selected when its generated ident is among the posted
                            // values, e.g. "pbInp1_2" selects DomainValues[2] of entry 1.
                            dd.DomainValues[n].Selected = queryValues.Contains(id + "_" + n.ToString());
                        }
                    }
                    else
                    {
                        // Other types read the parameter named by the entry's bare index, e.g.
                        // "1", into Text.
                        _Content[i].Text = Module.GetQueryParam(query, _Content[i].ControlId);
                    }
                }
            }
        }

        public override bool GetInitialData(System.Collections.Hashtable query, System.Collections.Generic.List<WebDataStructure> resultList)
        {
            Translation trans = _Session.KernelTranslation;

            WebDataStructure wds = WebDataStructure.AddViewPanel(resultList, "vsMain", _Caption);

            wds.Type = DisplayType.Form;

            if (_Description != null)
            {
                WebDataStructure.AddText(resultList, "txtDescription", _Description, "vsMain");
            }

            wds.AddButton("btnOk", trans.Text("btnOk"), AlignType.Default, true);
            wds.AddButton("btnCancel", trans.Text("btnCancel"), AlignType.Default, true);

            // Subclasses may change the main panel's buttons here, after OK and Cancel are added
            // and before the inputs.
            ModifyButtons(wds);

            if (_Content != null)
            {
                for (int i = 0; i < _Content.Length; i++)
                {
                    DisplayType tp = _Content[i].DispTp;
                    // inner control Id's correspond to indexes of given DlgData array
                    _Content[i]._ControlId = i.ToString();

                    if (tp == DisplayType.Unknown)
                    {
                        // DisplayType wasn't set
                        // - Combobox for domain values
                        // - textbox otherwise
                        tp = _Content[i].DomainValues == null ? DisplayType.Textbox : DisplayType.Combobox;
                    }

                    switch (tp)
                    {
                        case DisplayType.Radiobutton:
                        case DisplayType.Combobox:
                            // Combo and radio entries preselect the domain value whose Ident
                            // equals Text.
                            wds = WebDataStructure.AddComboBox(resultList, "pbInp" + _Content[i].ControlId, _Content[i].Title, ControlIdents.VsMain);
                            wds.Type = tp;
                            wds.Domain = _Content[i].DomainValues;
                            foreach (DomainValue dv in wds.Domain)
                                dv.Selected = (_Content[i].Text == dv.Ident);
                            break;

                        case DisplayType.Checkbox:
                            string id = "pbInp" + _Content[i].ControlId;
                            wds = WebDataStructure.AddComboBox(resultList, id, _Content[i].Title, ControlIdents.VsMain);

                            wds.Type = tp;
                            wds.Domain = _Content[i].DomainValues;

                            // Option idents are replaced by the control id plus the option index,
                            // e.g. "pbInp1_0", the same form that StorePostbackValues looks for.
                            if (wds.Domain != null)
                                for (int n = 0; n < wds.Domain.Count; n++)
                                    wds.Domain[n].Ident = id + "_" + n.ToString();

                            break;

                        case DisplayType.Panel:
                            // Panels are named "pnl" plus the index instead of the pbInp prefix,
                            // and show no value.
                            string pnlName = "pnl" + i.ToString();
                            wds = WebDataStructure.AddPanel(resultList, pnlName, _Content[i].Title, ControlIdents.VsMain);
                            break;

                        default:
                            // Every other type, Textbox included, becomes a textbox prefilled with
                            // Text.
                            wds = WebDataStructure.AddInput(resultList, "pbInp" + _Content[i].ControlId, _Content[i].Title,
                                _Content[i].Text, ControlIdents.VsMain);
                            wds.Type = DisplayType.Textbox;
                            break;
                    }
                }
            }

            // Adds ACTION and KEY parameters that name a ButtonClick on btnOk to the main panel's
            // postback, matching the branch GetDataChanges handles.
            WebDataStructure.AddPostbackParam(resultList, "ACTION", System.Convert.ToString(Actions.ButtonClick), ControlIdents.VsMain);
            WebDataStructure.AddPostbackParam(resultList, "KEY", "btnOk", ControlIdents.VsMain);

            return true;
        }

        /// <summary>
        /// Do this in case you need custom buttons for this dialog
        /// </summary>
        protected virtual void ModifyButtons(WebDataStructure buttonWds)
        { }
    }
}
