namespace Pelvitix.Webframework {
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Text;
	using Pelvitix.Util;

	/// <summary>Ein Datenelement mit Bezeichner, Wert, Selektion und zusätzlichen Attributen.</summary>
	public class DomainValue {
		/// <summary>Dreiwertige Selektion des Datenelements.</summary>
		private Bool3 _Selected3;
		/// <summary>
		/// Die Selektion als einfache Ja/Nein-Entscheidung.
		/// </summary>
		public Boolean Selected {
			get {
				// Only Bool3.True counts as selected; every other Bool3 value reads as false.
				if (_Selected3 != Bool3.True) {
					return false;
				} else {
					return true;
				}
			}
			set {
				// Writing Selected only ever stores True or False, so any third state held in
				// Selected3 is lost.
				_Selected3 = value ? Bool3.True : Bool3.False;
			}
		}
		/// <summary>
		/// Die dreiwertige Selektion des Datenelements.
		/// </summary>
		public Bool3 Selected3 {
			get {
				return _Selected3;
			}
			set {
				_Selected3 = value;
			}
		}


		/// <summary>Wert des Eintrags der Eingabemaske sowie Name des Attributes in der eindeutigen
		/// Liste.</summary>
		private String _ident = "";

		/// <summary>Wert des Eintrags der Eingabemaske sowie der Ini-Datei.</summary>
		private String _value = "";

		/// <summary>Benutzerspezifisch zusätzlichen Attribute</summary>
		private System.Collections.Hashtable _auxiliaries = new System.Collections.Hashtable();

		#region Konstruktoren
		/// <summary>
		/// Standard-Konstruktor zum erzeugen eines Datenelementes.
		/// </summary>
		public DomainValue() {
		}

		/// <summary>
		/// Clone-Konstruktor zum klonen eines Datenelementes.
		/// </summary>
		/// <param name="dv">Datenelement, das geklont werden soll.</param>
		public DomainValue(DomainValue dv) {
			_ident = dv.Ident;
			_value = dv.Value;
			_Selected3 = dv.Selected3;
			// The clone gets its own Hashtable, so adding or removing keys does not affect the
			// source, but the keys and values are shared; a source with null Auxiliaries throws
			// here.
			_auxiliaries = new System.Collections.Hashtable(dv.Auxiliaries);
		}

		/// <summary>
		/// Konstruktor zum erzeugen eines Datenelementes mit Wertinformation.
		/// </summary>
		/// <param name="value">Der String, dessen Wert gesetzt werden soll.</param>

		public DomainValue(string value) {
			_value = value;
		}

		/// <summary>Konstruktor zum erzeugen eines Datenelements mit Wert und Bezeichnerinformation.
		/// </summary>
		/// <param name="ident">Identifikator für dieses Datenelement.</param>
		/// <param name="value">Setzt den Wert des Datenelements</param>
		public DomainValue(string ident, string value) {
			_ident = ident;
			_value = value;
		}

		#endregion

		#region Properties

		/// <summary>Wert des Eintrags der Eingabemaske.</summary>
		public String Ident {
			get {
				return _ident;
			}
			set {
				_ident = value;
			}
		}

		/// <summary>Wert des Eintrags der Eingabemaske.</summary>
		public String Value {
			get {
				return _value;
			}
			set {
				_value = value;
			}
		}

		/// <summary>Benutzerspezifisch zusätzlichen Attribute.
		/// </summary>
		public Hashtable Auxiliaries {
			get {
				return _auxiliaries;
			}
			set {
				// Auxiliaries may be set to null, and then ToString(level), SetExternalLink and
				// the cloning constructor will throw.
				_auxiliaries = value;
			}
		}

		/// <summary>Methode, die angibt ob der Wert des Datenelements selektiert ist.
		/// </summary>
		/// <returns>Selection als String, z.B 0 für nicht selektiert, 1 für selektiert.
		/// </returns>
		public String isSelected() {
			// This returns the numeric value of the enum as text, not "true"/"false".
			return ((int)_Selected3).ToString();
		}

		#endregion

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
		public void SetExternalLink(string url) {
			WebDataStructure.SetExternalLink(Auxiliaries, url);
		}

		/// <summary>
		/// Aufruf: domainValue.ToString(0).<br />
		/// ToString(int level) achtet auf die Hierarchie, fügt noch eine Tabulatorebene an.
		/// </summary>
		/// <param name="level">Struktur-Ebene, sie dieses Objekt bekleidet.</param>
		/// <returns>String mit allen Eigenschaften (Textausgabe)</returns>
		public String ToString(int level) {
			StringBuilder tree = new StringBuilder();

			tree.Append(new string('\t', level));
			tree.Append("[DomainValue Ident=");
			tree.Append(Ident);
			tree.Append("];\r\n");
			// Selected and Value are indented one tab deeper than the header, and each auxiliary
			// entry one tab deeper again.
			level++;

			tree.Append(new String('\t', level));
			tree.Append("Selected=");
			tree.Append(Selected);
			tree.Append(";\r\n");

			tree.Append(new String('\t', level));
			tree.Append("Value=");
			tree.Append(Value);
			tree.Append(";\r\n");


			tree.Append(new String('\t', level));
			tree.Append("[Auxiliaries]");
			tree.Append(";\r\n");
			level++;
			// Hashtable order is not defined, so the order of the auxiliary lines can differ from
			// run to run.
			foreach (DictionaryEntry dictionaryEntry in Auxiliaries) {
				tree.Append(new String('\t', level));
				tree.Append(dictionaryEntry.Key);
				tree.Append('=');
				tree.Append(dictionaryEntry.Value);
				tree.Append(";\r\n");
			}
			return tree.ToString();
		}
		#endregion
		/// <summary>Comparer nach double, die Strings kommen mit Quotes ungeparsed.</summary>
		public class DoubleCompareHelper : IComparer<DomainValue> {

			#region IComparer<DomainValue> Members

			public int Compare(DomainValue a, DomainValue b) {
				// A null argument throws at its Value.
				DomainValue dv1 = a, dv2 = b;
				double d1, d2;
				// A value that does not parse, such as a quoted number, sorts as Double.MaxValue,
				// after every number and equal to other values that do not parse.
				if (!double.TryParse(dv1.Value, out d1)) {
					d1 = Double.MaxValue;
				}
				if (!double.TryParse(dv2.Value, out d2)) {
					d2 = Double.MaxValue;
				}
				// A NaN value is neither less nor greater, so it compares equal to everything.
				if (d1 < d2) {
					return -1;
				} else if (d1 > d2) {
					return +1;
				}
				return 0;
			}

			#endregion
		}

		/// <summary>Aktueller zu verwendender Vergleichsschlüssel</summary>
		public object SortKey;

	}
}
