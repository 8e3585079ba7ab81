/*
 * Holds four action names as string constants; compare ShortChannelActions, whose Matchbox casing
 * differs.
 */
namespace Pelvitix.Webframework
{
  public class LocActions
  {
    public const string MatchBox = "MatchBox";
    public const string CheckBusy = "CheckBusy";
    public const string Exit = "Exit";
    public const string Trace = "Trace";
  }
}
