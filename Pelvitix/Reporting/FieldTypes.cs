/*
 * Names the field type tags used in merge field names, such as the rBegin and rEnd prefixes that
 * InsertDocument writes.
 */
using System.Collections.Generic;

namespace Pelvitix.Reporting
{
	public static class FieldTypes
	{
		public const string TableColumn = "col";

		public const string EventField = "event";

		public const string ExtendedTranslation = "extr";

		public const string Image = "img";

		public const string Table = "table";

		public const string TableTransposed = "tableT";

		public const string Translation = "tr";

		public const string RangeBegin = "rBegin";

		public const string RangeEnd = "rEnd";

		public const string Resource = "resource";

		public const string TableRow = "row";

		public const string Unknown = "unknown";

		/// <summary>
		/// Equals the twelve entries of the map below and serves as its initial capacity.
		/// </summary>
		private const int CountFieldTypes = 12;

		/// <summary>
		/// Maps each tag to itself; the dictionary is public and static, so its entries can be
		/// changed at runtime.
		/// </summary>
		public static Dictionary<string, string> MappingForFieldTypes = new Dictionary<string, string>(CountFieldTypes)
		{
			{ "unknown", "unknown" },
			{ "tr", "tr" },
			{ "event", "event" },
			{ "extr", "extr" },
			{ "rBegin", "rBegin" },
			{ "rEnd", "rEnd" },
			{ "resource", "resource" },
			{ "img", "img" },
			{ "table", "table" },
			{ "row", "row" },
			{ "col", "col" },
			{ "tableT", "tableT" }
		};
	}
}
