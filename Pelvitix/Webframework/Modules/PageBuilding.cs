/*
 * Property page over the Building table. After the base constructor has built the sections, this
 * constructor makes the first section's auto refresh update the value and help cells of the
 * bldgArea row whenever the value of the bldgAreaInp row changes. Nothing is linked unless both
 * rows exist.
 */
using Pelvitix.GARRITRO.Rac.DB;



namespace Pelvitix.Webframework.Modules
{
    internal class PageBuilding : PropertyPage
    {
        protected override string BaseTable { get { return "Building"; } }
        public override string TabCaption { get { return _Module.Translation.Text("tabcap_Building"); } }

        /// <summary>
        /// _Sections is already filled here, because the base constructor runs FillSections.
        /// </summary>
        public PageBuilding(Session session, Module module) : base(session, module)
        {
            if (_Sections.Count > 0)
            {
                PropertyTable t0 = _Sections[0].ContentTable;
                PtTabRowItem rowAreaInp = t0.RowItems.Find(r => ((PtTabRowItem)r).Id == "bldgAreaInp") as PtTabRowItem,
                             rowArea = t0.RowItems.Find(r => ((PtTabRowItem)r).Id == "bldgArea") as PtTabRowItem;
                if (rowAreaInp != null && rowArea != null)
                {
                    t0.AutoRefresh.Dependencies.Add(rowAreaInp.GetRangeName("val"), rowArea.GetRangeName("val"));
                    t0.AutoRefresh.Dependencies.Add(rowAreaInp.GetRangeName("val"), rowArea.GetRangeName("help"));
                }
            }
        }
    }
}
