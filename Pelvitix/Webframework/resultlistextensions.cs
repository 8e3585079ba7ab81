/*
 * Turns a flat list of WebDataStructure entries into other shapes: the names of its toggle panels,
 * a DataTable built from its visible tab rows or headers (for one panel or for the whole list),
 * and fixed-width text lines that show how entries nest through ParentId. ConvertToDataTable first
 * finds the index range of the chosen panel. It then builds a decoder from the combobox domains in
 * that range and walks the range again, adding one row per entry; a row that carries an image is
 * folded into the previous row by Merge. TreeStrings reuses one StringBuilder and one level
 * dictionary across the TreeStringInsert overloads, so an entry shows as nested only when its
 * parent comes earlier in the list.
 */
using Pelvitix.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace Pelvitix.Webframework {
	/// <summary>Extensions: .net 3.0</summary>
	public static class ResultListExtensions {
		/// <summary>list of Names for Panel or null for the complete Entries</summary>
		/// <param name="webData"></param>
		public static List<string> GetNamensOfTogglePanel(this List<WebDataStructure> webData) {
			// The idents of all TogglePanel entries, in list order.
			var panelNames = new List<String>();
			foreach (WebDataStructure wds in webData) {
				if (wds.Type == DisplayType.TogglePanel) {
					panelNames.Add(wds.Ident);
				}
			}
			// The result is never empty: a single null means the list has no toggle panel, and
			// passed as panelName to ConvertToDataTable it selects the whole list.
			if (panelNames.Count == 0) {
				panelNames.Add(null);
			}
			return panelNames;
		}

		public static DataTable ConvertToDataTable(this List<WebDataStructure> webData, string tableName, string panelName, bool useDescription, List<string> substDecisions = null, bool useHeaderInstead = false) {
			#region Setup der Parameter
			List<object> values = null;
			DataTable dataTable = new DataTable(tableName);
			SortedDictionary<string, string> checkboxDecoder = new SortedDictionary<string, string>();
			WebDataStructure wds;
			// -1 in firstInTabRow means no restriction. Otherwise the range runs from the entry
			// after the named panel to the entry before the next toggle panel. Example: panels "A"
			// at 2 and "B" at 7 with panelName "A" give 3..6. If the panel is not found, the whole
			// list is used.
			int firstInTabRow = -1;
			int lastInTabRow = -1;
			// WARNING: This ignores possibly sub-panels, it extracts the whole set and skips invalid entries! (no check if localizer is within a panel)
			if (panelName != null) {
				for (var i = 0; i < webData.Count; i++) {
					wds = webData[i];
					if (wds.Type == DisplayType.TogglePanel) {
						if (wds.Ident == panelName) {
							firstInTabRow = i + 1;
						} else if (firstInTabRow >= 0 && lastInTabRow == -1) {
							lastInTabRow = i - 1; break;
						}
					}
				}
				if (firstInTabRow >= 0 && lastInTabRow == -1) {
					// The named panel is the last toggle panel, so its range runs to the end of
					// the list.
					lastInTabRow = webData.Count - 1;
				}
			}
			for (var i = 0; i < webData.Count; i++) {
				if (firstInTabRow == -1 || firstInTabRow <= i && i <= lastInTabRow) {
					wds = webData[i];
					if (wds.Type == DisplayType.Combobox) {
						// A key joins the text before the first underscore of the combobox ident
						// with a domain ident. For example, combobox "status_x" with domain Ident
						// "3" and Value "open" gives "status_3" → "open". A row entry with Ident
						// "status" and cell value "3" then shows "open", as checked at 572. When
						// keys repeat, the first one wins.
						string identPrefix = wds.Ident.Split('_')[0];
						// Default: Decoder basiert auf dem Array der Special-WebDataStructure.Domain[]
						foreach (DomainValue dv in wds.Domain) {
							// check id must be a primary key!
							if (!checkboxDecoder.ContainsKey(String.Join("_", identPrefix, dv.Ident))) {
								checkboxDecoder.Add(String.Join("_", identPrefix, dv.Ident), dv.Value);
							}
						}
					}
				}
			}
			#endregion

			#region add data to DataTable
			for (int i = 0; i < webData.Count; i++) {
				if (firstInTabRow == -1 || firstInTabRow <= i && i <= lastInTabRow) {
					wds = webData[i];
					if (wds.Visible) {
						// Taken with the next condition, useHeaderInstead selects only Tabheader
						// entries, and otherwise only Tabrow entries are used.
						if (useHeaderInstead || wds.Type == DisplayType.Tabrow) {
							if (!useHeaderInstead || wds.Type == DisplayType.Tabheader) {
								values = new List<object>();
								string image = null;
								if (useDescription) {
									DsrcHelper.AddStringValue(values, wds.Description);
								}
								bool bold = false;
								string css = wds.Auxiliaries["css"] as string;
								// Padding with spaces matches "bold" only as a whole class word:
								// "x bold" matches and "bolder" does not.
								if (!string.IsNullOrEmpty(css) && (" " + css + " ").Contains(" bold ")) {
									bold = true;
								}
								foreach (DomainValue dv in wds.Domain) {
									string displayType;
									displayType = dv.Auxiliaries.ContainsKey("displaytype")
										? (string)dv.Auxiliaries["displaytype"]
										: null;
									// substDecisions[0] and [1] replace the cell values "0" and
									// "1"; any other value is kept.
									if ((displayType == "Checkbox" || displayType == "EditableSwitch") && substDecisions != null) {
										if (dv.Value == "0") {
											DsrcHelper.AddStringValue(values, substDecisions[0]);
										} else if (dv.Value == "1") {
											DsrcHelper.AddStringValue(values, substDecisions[1]);
										} else {
											DsrcHelper.AddStringValue(values, dv.Value);
										}
									} else if (displayType == "Image" && dv.Auxiliaries.ContainsKey("image")) {
										image = (string)dv.Auxiliaries["image"];
										// Only paths under "/AppName/" are used. The prefix and
										// both slashes (length + 2) are removed, the rest is
										// mapped to a physical path, and a missing file drops the
										// image.
										if (image != null && image.StartsWith("/" + WebApplication.AppName + "/")) {
											image = image.Substring(WebApplication.AppName.Length + 2);
											image = WebApplication.GetPhysicalPath(image);
											if (!File.Exists(image)) {
												image = null;
											}
										} else {
											image = null;
										}
										// The image cell holds null; the picture itself is
										// appended as the last value at 585.
										DsrcHelper.AddStringValue(values, null);
									} else if (checkboxDecoder.ContainsKey(String.Join("_", wds.Ident, dv.Value))) {
										DsrcHelper.AddStringValue(values, checkboxDecoder[String.Join("_", wds.Ident, dv.Value)]);

									} else {
										DsrcHelper.AddStringValue(values, dv.Value);
									}
								}
								if (image != null) {
									try {
										using (Stream memoryStream = new MemoryStream()) {
											// Read through the file system (which takes the path's separators as they are), not by GDI+.
											Bitmap mybmp = new Bitmap(new MemoryStream(File.ReadAllBytes(image)));
											// The bitmap is stored as PNG in the stream, whatever
											// format the file had.
											mybmp.Save(memoryStream, ImageFormat.Png);
											DsrcHelper.AddImageValue(values, memoryStream);
											memoryStream.Close();
										}
									} catch (Exception exception) {
										Tracing.Trace(null, exception);
										throw;
									}
								}
								// A row with an image is merged into the previous row; without an
								// earlier row it is added as a new row.
								if (image != null) { // append to last tuple if exists
									// With the image value the list may be wider than the table.
									// In that case all new columns but the last are added by
									// AddColumns, and the last one is typed Image.
									if (values.Count > dataTable.Columns.Count) {
										DsrcHelper.AddColumns(dataTable, values.Count - 1);
										dataTable.Columns.Add("col:" + values.Count, typeof(Image));
									}
									if (dataTable.Rows.Count > 0) {
										// The row is merged into the previous row, and values is
										// cleared so the block below does not add it a second
										// time.
										Merge(dataTable.Rows[dataTable.Rows.Count - 1], values);
										values = null;
									}
								} else {
									DsrcHelper.AddColumns(dataTable, values.Count);
								}
								if (values != null) {
									try {
										if (bold) {
											for (int k = 0; k < values.Count; k++) {
												if (values[k] != null && values[k] is String) {
													// Bold markup is applied only to rows added here; a
													// merged image row gets none.
													values[k] = "<B>" + values[k] + "</B>";
												}
											}
										}
										dataTable.Rows.Add(values.ToArray());
									} catch (Exception ex) {
										Tracing.Trace(null, ex);
										throw;
									}
								}
							}
						}
					}
				}
			}
			return dataTable;
			#endregion // add
		}

		/// <summary>
		/// values must have at least as many entries as the row has columns, because it is indexed
		/// by column position.
		/// </summary>
		private static void Merge(DataRow dataRow, List<object> values) {
			dataRow.BeginEdit();
			object[] expArray = dataRow.ItemArray;
			for (int i = 0; i < expArray.Length; i++) {
				Type type = dataRow.Table.Columns[i].DataType;
				// A cell is replaced when it is null, has the wrong type, or when the new value is
				// an empty string; a non-empty new value always wins, and a null new value changes
				// nothing.
				if (expArray[i] == null || Convert.ToString(values[i]) == ""
					|| (!(expArray[i] is String) && expArray[i].GetType() != type)) {
					if (values[i] != null && values[i].ToString() != "") {
						expArray[i] = values[i];
					}
				}
			}
			dataRow.ItemArray = expArray;
			// Commits the edit begun by BeginEdit, so the merge leaves no pending change on the
			// row.
			dataRow.AcceptChanges();
		}

		/// <summary>
		/// Gives one line per entry, plus one line prefixed "d:" for each domain value of the
		/// panel, form and tab-control types listed below.
		/// </summary>
		public static List<string> TreeStrings(this List<WebDataStructure> resultList) {
			List<string> treeStrings = new List<string>();
			Dictionary<string, int> levels = new Dictionary<string, int>();
			StringBuilder toString = new StringBuilder();
			foreach (WebDataStructure wds in resultList) {
				TreeStringInsert(levels, toString, wds);
				treeStrings.Add(toString.ToString());
				switch (wds.Type) {
				case DisplayType.ViewPanel:
				case DisplayType.TogglePanel:
				case DisplayType.Form:
				case DisplayType.Panel:
				case DisplayType.TabControl:
					foreach (DomainValue dv in wds.Domain) {
						TreeStringInsert(levels, toString, dv, wds.Ident);
						treeStrings.Add(toString.ToString());
					}
					break;
				}
			}
			return treeStrings;
		}

		private static void TreeStringInsert(Dictionary<string, int> levels, StringBuilder toString, WebDataStructure wds) {
			// Calculates level only to see if items have a treelike structure in the sequence of the result list.
			string parentId = wds.ParentId;
			toString.Clear();
			int level = 0;
			// The level is one more than the parent's level only when the parent was seen earlier;
			// otherwise it is 0. A repeated Ident overwrites the stored level.
			if (parentId != null && levels.ContainsKey(parentId)) {
				level = levels[parentId] + 1;
			}
			levels[wds.Ident] = level;
			string txt = wds.Ident;
			string cap = wds.Description;
			toString.Clear();
			TreeStringInsert(toString, level, txt, cap, parentId);
		}

		private static void TreeStringInsert(Dictionary<string, int> levels, StringBuilder toString, DomainValue dv, String parentId) {
			// Calculates level only to see if items have a treelike structure in the sequence of the result list.
			int level = 0;
			if (parentId != null && levels.ContainsKey(parentId)) {
				level = levels[parentId] + 1;
			}
			levels[dv.Ident] = level;
			string txt = dv.Ident;
			string cap = dv.Value;
			toString.Clear();
			toString.Append("d:");
			TreeStringInsert(toString, level, txt, cap, parentId);
		}

		private static void TreeStringInsert(StringBuilder toString, int level, String technName, String caption, String parentId) {
			// Indents by two spaces per level. Text already in the builder, such as "d:", counts
			// toward this indent.
			toString.Append(' ', 2 * level - toString.Length);
			toString.Append(technName.PadRight(32));
			// Padding and then cutting the length places the caption at a fixed column. Example:
			// at level 2, 4 spaces plus a 32-wide name give 36 characters, which are cut to 32.
			// One space and 2 level spaces are then added, the caption is padded, and the line is
			// cut to 65.
			toString.Length = 32;
			toString.Append(' ');
			toString.Append(' ', level);
			toString.Append(caption.Default("<null>").PadRight(32));
			toString.Length = 65;
			if (level == 0 && parentId != null) {
				// A root entry whose parent was not seen earlier gets the parent id as a suffix.
				toString.Append(" (" + parentId + ")");
			}
		}
	}

	public static class StringExtensions {

		/// <summary>
		/// Only null is replaced; an empty string is returned unchanged.
		/// </summary>
		public static String Default(this String value, String defValue) {
			if (value != null) {
				return value;
			} else {
				return defValue;
			}
		}

	}

}
