namespace Pelvitix.Webframework {
	using System;
	using System.Text;
	using Pelvitix.Util;


	/// <summary>
	/// Ein einfachstes Grafikobjekt mit Verlinkung.
	/// </summary>
	public class GraphicObject {
		/// <summary>Karteikartenzuweisung</summary>
		private string index = null;

		/// <summary>Wird gesetzt von der Applikation</summary>
		private string _Src = null;
		private String x = null;
		private String y = null;
		private String z = null;
		private int width = 0;
		private int height = 0;
		private String borderWidth = null;
		private String borderColor = null;
		private String borderStyle = null;

		/// <summary>Basiskonstruktor für die geerbten Klassen, in denen die Source im konstruktor gesetzt wird.</summary>
		public GraphicObject() { }

		/// <summary>Dieser Konstruktor setzt die genaue lokalpfadige Quelle bereits im Constructor.</summary>
		/// <param name="src">pfadiger Dateiname.</param>
		public GraphicObject(String src) {
			_Src = src;
		}

		#region getter/setter
		public String Index {
			get {
				return index;
			}
			set {
				index = value;
			}
		}

		public String Src {
			get {
				return _Src;
			}
		}

		public String Left {
			get {
				return x;
			}
			set {
				x = value;
			}
		}

		public String Top {
			get {
				return y;
			}
			set {
				y = value;
			}
		}

		public String ZIndex {
			get {
				return z;
			}
			set {
				z = value;
			}
		}

		public int Height {
			get {
				return height;
			}
			set {
				height = value;
			}
		}

		public int Width {
			get {
				return width;
			}
			set {
				width = value;
			}
		}
		public String BorderWidth {
			get {
				return borderWidth;
			}
			set {
				borderWidth = value;
			}
		}
		public String BorderStyle {
			get {
				return borderStyle;
			}
			set {
				borderStyle = value;
			}
		}
		public String BorderColor {
			get {
				return borderColor;
			}
			set {
				borderColor = value;
			}
		}
		/// <summary>Liefert die 3 Formatangaben, absolute Positionierung,die dann synchronisiert werden.</summary>
		public String[] Position {
			get {
				// A new array is built on every read, so writing into the returned array does not
				// change Left, Top or ZIndex.
				return new String[] { x, y, z };
			}
			// The setter reads exactly three entries as left, top, z-index; a shorter array
			// throws, and any extra entries are ignored.
			set {
				x = value[0];
				y = value[1];
				z = value[2];
			}
		}

		/// <summary>Liefert die 3 Formatangaben für den Rahmen eines Dokumentenobjektmodells (DOM).</summary>
		public String[] Border {
			get {
				// Border is returned only when width, style and color are all set; if any one is
				// null the getter yields null, never a partly filled array.
				if ((borderWidth != null) && (borderStyle != null) && (borderColor != null)) {
					return new String[] { borderWidth, borderStyle, borderColor };
				}
				return null;
			}

			// The setter expects an array of at least three entries in the order width, style,
			// color; a shorter array throws IndexOutOfRangeException and null throws
			// NullReferenceException.
			set {
				borderWidth = value[0];
				borderStyle = value[1];
				borderColor = value[2];
			}
		}
		#endregion

		public void SetSource(String webRelPath) {
			// Src has no public setter, so it can only change through the constructor or these Set
			// methods.
			_Src = WebApplication.GetLocalPath(webRelPath, null);
		}
		public void SetDBSource(string relPath) {
			DefaultWebPage.BinDataModes mode = DefaultWebPage.BinDataModes.ReadFromDB;
			// The mode is passed as its integer value; GetBinData.aspx reads from the database
			// using relPath.
			string urlParams = ModuleDefinition.CreateURLParams(null, null, null, null, Convert.ToString((int)mode), relPath, true);
			_Src = WebApplication.GetLocalPath("modules/kernel/UI/GetBinData.aspx", null) + urlParams;
		}
		public void SetAbsSrc(Session session, string absFileName) {
			// The file name goes through the session environment under "BinDataFileName" rather
			// than the URL, so the resulting Src only works within the same session.
			session.Environment.SetValue("BinDataFileName", absFileName);
			DefaultWebPage.BinDataModes mode = DefaultWebPage.BinDataModes.FileNameOnEnv;
			string urlParams = ModuleDefinition.CreateURLParams(null, null, null, null, Convert.ToString((int)mode), null, true);
			_Src = WebApplication.GetLocalPath("modules/kernel/UI/GetBinData.aspx", null) + urlParams;
		}
		#region Debugging


		/// <summary>
		/// ToString-Methode überschrieben
		/// toString() achtet auf die Hierarchie, fügt noch eine Tabulatorebene an,<br />
		/// rekursiver Aufruf: toString(int level).
		/// </summary>
		/// <returns>String mit allen Eigenschaften (Textausgabe)</returns>
		public override String ToString() {
			return ToString(0);
		}


		/// <summary>
		/// Aufruf: graphicObject.ToString(0).<br />
		/// ToString(int level) achtet auf die Hierarchie, fügt noch eine Tabulatorebene an.
		/// </summary>
		/// <param name="level">Struktur-Ebene, sie dieses Objekt bekleidet.</param>
		/// <returns>String mit allen Eigenschaften (Textausgabe)</returns>
		public String ToString(int level) {
			StringBuilder tree = new StringBuilder();

			tree.Append(new String('\t', level));
			tree.Append("[GraphicObject Ident=");
			tree.Append(Index);
			// The header line ends in "\n" while every property line ends in "\r\n".
			tree.Append("];\n");
			// Properties are indented one tab deeper than the header; at level 0 the header has no
			// tab and each property has one.
			level++;

			tree.Append(new String('\t', level));
			tree.Append("Source=");
			tree.Append(Src);
			tree.Append(";\r\n");

			tree.Append(new String('\t', level));
			tree.Append("Left=");
			tree.Append(Left);
			tree.Append(";\r\n");

			tree.Append(new String('\t', level));
			tree.Append("Top=");
			tree.Append(Top);
			tree.Append(";\r\n");

			tree.Append(new String('\t', level));
			tree.Append("ZIndex=");
			tree.Append(ZIndex);
			tree.Append(";\r\n");

			tree.Append(new String('\t', level));
			tree.Append("Height=");
			// Height and Width are ints and always print a number, 0 when unset; null strings
			// print as empty after "=".
			tree.Append(Height);
			tree.Append(";\r\n");

			tree.Append(new String('\t', level));
			tree.Append("Width=");
			tree.Append(Width);
			tree.Append(";\r\n");

			tree.Append(new String('\t', level));
			tree.Append("BorderWidth=");
			tree.Append(BorderWidth);
			tree.Append(";\r\n");

			tree.Append(new String('\t', level));
			tree.Append("BorderStyle=");
			tree.Append(BorderStyle);
			tree.Append(";\r\n");

			tree.Append(new String('\t', level));
			tree.Append("BorderColor=");
			tree.Append(BorderColor);
			tree.Append(";\r\n");
			return tree.ToString();
		}

		#endregion
	}
}
