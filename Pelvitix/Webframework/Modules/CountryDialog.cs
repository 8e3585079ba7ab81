/*
 * Lets the user pick a country and language pair from links grouped by country, built from the
 * module's supported database keys of the form "country.language". Show seeds the selection fields
 * from the caller's ref values, runs the base Show, then copies the fields back and reports Use
 * unless the return code was set to Cancel. GetDataChanges stores the clicked link's key and value
 * as country and language, or marks a cancel, and closes the dialog. A new group starts whenever
 * the country differs from the previous key, so keys are expected to arrive grouped by country.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Pelvitix.Webframework.Modules
{
    /// <summary>
    /// A dialog to choose a country and a language.
    /// </summary>
    public class CountryDialog : ObdelinDialog
    {
        public enum Results
        {
            Cancel, Use
        };

        public class ControlIdents
        {
            public const string BtnCancel = "btnCancel";
            public const string VsMain = "vsMain";
        }

        /// <summary>
        /// Both fields start out as the caller's values, so a cancel hands them back unchanged
        /// through Show's ref parameters.
        /// </summary>
        string _SelectedLang;
        string _SelectedRc;

        /// <summary>
        /// Requires the module given to the constructor to be a RacModule.
        /// </summary>
        private RacModule _AppMod { get { return (RacModule)_Module; } }

        public CountryDialog(Session session, Module module) :
            base(session, module, true) { _MaxWidth = 500; }

        public override string PageName { get { return "CountryDialog"; } }

        public Results Show(ref string rc, ref string lang)
        {
            // Reset first so that a cancel left over from an earlier Show doesn't make this one
            // return Cancel.
            _rc = ReturnCodes.Ok;
            _SelectedLang = lang;
            _SelectedRc = rc;
            base.Show();

            // Copied back in every case, before the return code is checked.
            lang = _SelectedLang;
            rc = _SelectedRc;
            if (_rc != ReturnCodes.Ok)
                return Results.Cancel;

            return Results.Use;
        }

        public override bool GetInitialData(Hashtable query, List<WebDataStructure> resultList)
        {
            /* Die Liste baut sich auf: Im Grunde eine zweistufige Liste.
            * Ebene 1 ist die Landesabkürzung (automatisch aus der LanguageList im Hauptprogramm übernommen).
            * Ebene 2 sind die zugeordneten Sprachen.
            */
            List<string> list = _AppMod.GetSupportedDatabaseKeys();
            WebDataStructure wds;
            string prevCountry = null;
            string [] categ;
            string countryKey, langKey;
            DomainValue dv;
            Translation Transl = _Session.KernelTranslation;
            Translation LocalTransl = _Module.Translation;

            wds = WebDataStructure.AddViewPanel(resultList, ControlIdents.VsMain, LocalTransl.Text("ChLang_Title"));
            // Counts every key, including any skipped below for lacking a dot.
            wds.Auxiliaries["count"] = list.Count;
            wds.AddButton(ControlIdents.BtnCancel, Transl.Text("btnClose"), AlignType.Right, true);

            foreach (string dbKey in list)
            {
                // For example "de.en" gives country "de" and language "en"; extra parts are
                // ignored and a key with no dot is skipped.
                categ = dbKey.Split('.');
                if (categ.Length >= 2)
                {
                    countryKey = categ[0];
                    langKey = categ[1];

                    // Compared only with the previous key, so "at.de", "de.de", "at.en" would
                    // produce two separate "at" groups.
                    if (prevCountry != countryKey)
                    {
                        // Neues Land, Gruppe anlegen
                        wds = WebDataStructure.AddActionLinkList(resultList, countryKey, null);
                        wds.Auxiliaries["parent_id"] = ControlIdents.VsMain;
                        prevCountry = countryKey;

                        // Gruppenlabel
                        dv = wds.AddDomVal(countryKey + "0", LocalTransl.Text("RC_" + countryKey));
                        // The label's action carries the group's first language, so clicking the
                        // country name picks that pair.
                        dv.Auxiliaries["action"] = ClientAction.CreateActionString(null, null, null, Convert.ToString(Actions.KeyPress), countryKey, langKey, null);
                        dv.Auxiliaries["css"] = countryKey + " c";
                    }

                    // Im Grunde Eintrag für eine Sprache
                    dv = wds.AddDomVal(countryKey + "_" + langKey, _AppMod.GetLangName(langKey));
                    // Same action shape as the label; GetDataChanges reads the country back as
                    // _requestKey and the language as _requestValue.
                    dv.Auxiliaries["action"] = ClientAction.CreateActionString(null, null, null, Convert.ToString(Actions.KeyPress), countryKey, langKey, null);
                }
            }

            return true;
        }

        public override ServerEvents GetDataChanges(Queue queryQueue, List<WebDataStructure> resultList)
        {
            ServerEvents se = base.GetDataChanges(queryQueue, resultList);
            Actions act;

            if (se == ServerEvents.None)
            {
                // Defaults to Refresh and falls back to None when the request isn't a key press.
                se = ServerEvents.Refresh;

                act = (Actions)_requestAction;
                if (act == Actions.KeyPress)
                {
                    // Only the close button cancels; any other key press is treated as a country
                    // and language choice.
                    if (_requestKey == ControlIdents.BtnCancel)
                        _rc = ReturnCodes.Cancel;
                    else
                    {
                        _SelectedLang = _requestValue;
                        _SelectedRc = _requestKey;
                    }
                    Close();
                } // if on ListItem
                else
                    se = ServerEvents.None;
            }

            return se;
        }
    }
}
