/*
 * Sets up the installation property page after the base constructor has built its sections. It
 * registers every value row of the sensors panel as dependent on the includeWire2Calc row of the
 * wire cost panel, then renames the sensors panel's value column.
 */
using Pelvitix.GARRITRO.Rac.DB;

namespace Pelvitix.Webframework.Modules {
	class PageInstallation : PropertyPage {
		protected override string			BaseTable					{	get { return "Installation"; }		}
		public override string				TabCaption					{	get { return _Module.Translation.Text("tabcap_Installation"); }	}

		public PageInstallation (Session session, Module module) : base (session, module) {
			//	Diese Section enthält die entscheidende Auswahl des Verkabelung-Typs.
			Section				costSection					=	_Sections.Find (r => r.Key == "wireCostPanel");

			//	Und eine Section mit änderbarem Wertebereich enthalten.
			Section				rangeSection				=	_Sections.Find (r => r.Key == "sensorsPanel");
			
			// Both sections must exist. If either is missing, no dependency is added.
			if (costSection != null  &&  rangeSection != null) {
				PropertyTable	propTable					=	costSection.ContentTable;
				PtTabRowItem	rangeStarter				=	propTable.RowItems.Find (r => ((PtTabRowItem) r).Id == "includeWire2Calc") as PtTabRowItem;
				
				if (rangeStarter != null) {
					//	jetzt den Wertebereich änderbar machen.
					foreach (PtTabRowItem rowItem in rangeSection.ContentTable.RowItems) {
						// The key is the includeWire2Calc value range and the target is this
						// sensor row's value range, recorded in the cost table's auto-refresh
						// list.
						propTable.AutoRefresh.Dependencies.Add (rangeStarter.GetRangeName ("val"), rowItem.GetRangeName ("val"));
					}
				}
			}
			{
				{
					// This does not depend on the cost section, so the caption is set whenever the
					// sensors panel exists.
					if (rangeSection != null) {
						PropertyTable		propTable					=	rangeSection.ContentTable;
						TableDescription.Column	colVal				=	propTable.Cols.Find (r => r.Name == "val");
						
						if (colVal != null) {
							colVal.Caption		=	_Module.Translation.Text ("col_WireType");
						}
					}
				}
			}
		}
	}
}
