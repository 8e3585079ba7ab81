/*
 * Reshapes the table of every project-info section. The value column gets a width range of 150 to
 * 300 and left alignment, and the unit and help columns are removed.
 */
using System.Collections.Generic;
using Pelvitix.GARRITRO.Rac.DB;

namespace Pelvitix.Webframework.Modules {
	class PagePrj : PropertyPage {
		protected override string BaseTable {
			get {
				return "ProjectInfo";
			}
		}
		public override string TabCaption {
			get {
				return _Module.Translation.Text("tabcap_ProjectInfo");
			}
		}

		public PagePrj (Session session, Module module) : base (session, module) {
			//	auf allen Table-Dimensions neue Vorgaben setzen.
			foreach (Section section in _Sections) {
				List<TableDescription.Column>	columns = section.ContentTable.Cols;
				
				// Every section's table must have a "val" column, because the result of Find is
				// used without a check.
				TableDescription.Column	colVal = columns.Find (r => r.Name == "val");
				colVal.MinWidth = 150;
				colVal.FlexGrow = 100;
				colVal.MaxWidth = 300;
				colVal.Align	=	AlignType.Left;
				
				// When no such column exists, Find returns null and Remove returns false, so the
				// list stays as it is.
				columns.Remove (columns.Find (r => r.Name == "unit"));
				columns.Remove (columns.Find (r => r.Name == "help"));
			}
		}
	}
}
