/*
 * Tests whether a string is null or whitespace-only using a regular expression, and runs that test
 * over sample inputs.
 */
namespace Pelvitix.Reporting
{
	public static class stringV2
	{
		public static bool IsNullOrWhiteSpace(string value)
		{
			if (value == null)
			{
				return true;
			}
			// Because \s* also matches nothing, "" and "  \t   " give true, while "AB CDE" gives
			// false.
			return System.Text.RegularExpressions.Regex.IsMatch(value, "^\\s*$");
		}

		public static void TestIsNullOrWhiteSpace()
		{
			string[] samples = new string[6]
			{
				null,
				string.Empty,
				"AB CDE",
				new string(' ', 20),
				"  \t   ",
				new string('\u2000', 10)
			};
			foreach (string value in samples)
			{
				IsNullOrWhiteSpace(value);
			}
		}
	}
}
