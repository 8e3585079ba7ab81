/*
 * Asks for report options (output format, sections and which project variants to print) through
 * the generic InputDialog and maps the answers back. Show builds an OptionList from each variant's
 * Print flag, and CreateControls turns it into three controls at the fixed IDX_ positions. After
 * base.Show fills _Content, Show reads the chosen format and section flags from it and writes
 * changed Print flags back to the project, setting DirtyFlag. OptionList pairs a list of strings
 * with a list of selected indexes, so position i in it matches the i-th project variant
 * throughout.
 */
using System.Collections.Generic;
using System.Drawing.Imaging;

namespace Pelvitix.Webframework.Modules
{
    /// <summary>
    /// Dialog mit Optionen für die Report-Generierung.
    /// </summary>
    public class DlgReports : InputDialog
    {
        /// <summary>
        /// Positions in the DlgData array built by CreateControls and in _Content after the dialog;
        /// the array order must match.
        /// </summary>
        private const int IDX_TARGETFORMAT = 0;
        private const int IDX_SECTIONS = 1;
        private const int IDX_VARIANTS = 2;

        // Control identifier constants
        public class ControlIdents
        {
            public const string PnlSelectTargetFormat = "pnlSelectTargetFormat";
            public const string PnlSelectSections = "pnlSelectSections";
            public const string PnlSelectVariants = "pnlSelectVariants";
        }

        public DlgReports(Session session, Module mod, int maxWidth) :
            base(session, maxWidth)
        {
            // Stored because the base constructor takes no module; CreateControls and Show read
            // translations from it.
            _Module = mod;
        }

        public bool Show(out string targetFormat, out RacReport.RangeNames sections, RacProject project)
        {
            DomainValue dv;
            OptionList varSelect = new OptionList();

            // Index i of varSelect matches the i-th variant here and in the write-back loop below,
            // because both walk project.Variants in the same order.
            foreach (RapVariant variant in project.Variants)
            {
                varSelect.Add(variant.Name, variant.Print);
            }

            // The out values are filled below whatever rc is, and rc is returned unchanged at the
            // end.
            bool rc = base.Show(_Module.Translation.Text("doc_Caption"), _Module.Translation.Text("DlgReportText"),
                CreateControls(varSelect));

            // Target format
            if (_Content != null && _Content.Length > 0)
            {
                // Finds the button whose Ident equals the control's Text, for example "btn3", and
                // returns its value, here "pdf".
                dv = _Content[IDX_TARGETFORMAT].DomainValues.Find(rec => rec.Ident == _Content[IDX_TARGETFORMAT].Text);
                targetFormat = dv.Value;
            }
            else
                targetFormat = "docx";

            // Sections
            sections = 0;
            if (_Content != null && _Content.Length > IDX_SECTIONS)
            {
                List<DomainValue> secCache = _Content[IDX_SECTIONS].DomainValues;
                // Entry 0 is definitions and entry 1 is simulation values, in the order
                // CreateControls adds them.
                if (secCache[0].Selected)
                    sections |= RacReport.RangeNames.definitions;
                if (secCache[1].Selected)
                    sections |= RacReport.RangeNames.simulationvalues;
            }

            // Variants
            if (_Content != null && _Content.Length > IDX_VARIANTS)
            {
                List<DomainValue> varCache = _Content[IDX_VARIANTS].DomainValues;
                // Copies the dialog's variant ticks into varSelect by position, so the project
                // loop can compare them with each Print flag.
                for (int i = 0; i < varCache.Count; i++) varSelect.SetState(i, varCache[i].Selected);
            }

            int idx = 0;
            bool varState;

            // Only variants whose tick differs from Print are changed, and DirtyFlag is raised
            // only when at least one differs.
            foreach (RapVariant variant in project.Variants)
            {
                varState = varSelect.IsSelected(idx);
                if (variant.Print != varState)
                {
                    variant.Print = varState;
                    project.DirtyFlag = true;
                }

                idx++;
            }

            return rc;
        }

        //----------------------------------------------------------------------

        private InputDialog.DlgData[] CreateControls (OptionList variants)
        {
            RacReport.RangeNames sections = 0;
            Translation transl = _Module.Translation;

            // Only the definitions and simulationvalues bits of this mask are tested below, and
            // they decide which section entries start ticked.
            sections = (RacReport.RangeNames)16777215;

            // Sonstige Einstellung
            DlgData[] list = new DlgData[3] {
                new DlgData(transl.Text("DlgRepTargetFormat"), ControlIdents.PnlSelectTargetFormat, DisplayType.Button),
                new DlgData(transl.Text("DlgRepSections"), ControlIdents.PnlSelectSections, DisplayType.List),
                new DlgData(transl.Text("DlgRepVariants"), ControlIdents.PnlSelectVariants, DisplayType.List)
            };

            // Target format
            list [IDX_TARGETFORMAT].DomainValues = new List<DomainValue>(3);
            // Each button's Ident maps to a format value; Text "btn1" preselects "docx", and Show
            // maps the chosen Ident back to its value.
            list [IDX_TARGETFORMAT].DomainValues.Add(new DomainValue("btn1", "docx"));
            list [IDX_TARGETFORMAT].DomainValues.Add(new DomainValue("btn2", "doc"));
            list [IDX_TARGETFORMAT].DomainValues.Add(new DomainValue("btn3", "pdf"));
            list [IDX_TARGETFORMAT].Text = "btn1";

            // Sections
            list [IDX_SECTIONS].DomainValues = new List<DomainValue>(3);
            // Idents "pbInp1_0" and "pbInp1_1" keep these entries at positions 0 and 1, which Show
            // relies on.
            list [IDX_SECTIONS].DomainValues.Add(new DomainValue("pbInp1_0", transl.Text("DlgRepSecDefinitions")));
            list [IDX_SECTIONS].DomainValues.Add(new DomainValue("pbInp1_1", transl.Text("DlgRepSecSimulationvalues")));

            List<DomainValue> secCache = list[IDX_SECTIONS].DomainValues;
            secCache[0].Selected = ((sections & RacReport.RangeNames.definitions) != 0);
            secCache[1].Selected = ((sections & RacReport.RangeNames.simulationvalues) != 0);

            // Variants
            list [IDX_VARIANTS].DomainValues = new List<DomainValue>(variants.Count);
            bool someVariantIsSelected = false;
            for (int i = 0; i < variants.Count; i++)
            {
                string variant = variants[i];
                // Each entry's position and its "pbInp2_" + i ident equal the variant's position
                // in the OptionList.
                list [IDX_VARIANTS].DomainValues.Add(new DomainValue("pbInp2_" + i, variant));
                if (variants.IsSelected(i))
                {
                    list [IDX_VARIANTS].DomainValues[i].Selected = true;
                    someVariantIsSelected = true;
                }
            }
            // if no variant is selected, simply select the first...
            if ((!someVariantIsSelected) && (variants.Count > 0))
            {
                list [IDX_VARIANTS].DomainValues[0].Selected = true;
            }

            return list;
        }
    }

    /// <summary>
    /// A list of strings that also holds the selection state of each item.
    /// </summary>
    public class OptionList : List<string>
    {
        /// <summary>
        /// The indexes of the items that are selected.
        /// </summary>
        private List<int> SeletedIndexes = new List<int>();

        /// <summary>
        /// Adds an item to the list and sets its selection state.
        /// </summary>
        /// <param name="item">The item to add.</param>
        /// <param name="select">If true, the item is selected, otherwise not.</param>
        public void Add(string item, bool select)
        {
            // Read before base.Add, so it equals the position the new item gets.
            int index = this.Count;
            base.Add(item);
            SetState(index, select);
        }

        /// <summary>
        /// Tells whether an item, identified by its index, is selected. Complementary
        /// method to Add().
        /// </summary>
        /// <param name="index">The index of the item.</param>
        /// <returns>true, if the item is marked as selected, otherwise false.</returns>
        internal bool IsSelected(int index)
        {
            // A linear search of the stored indexes.
            return this.SeletedIndexes.Contains(index);
        }

        /// <summary>
        /// Selecting appends the index and deselecting removes its first stored occurrence; the
        /// items themselves are not touched.
        /// </summary>
        internal void SetState(int index, bool select)
        {
            if (select)
            {
                this.SeletedIndexes.Add(index);
            }
            else
            {
                this.SeletedIndexes.Remove(index);
            }
        }
    }
}
