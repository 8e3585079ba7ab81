namespace Pelvitix.Webframework
{
  /// <summary>
  /// Options of a navigation request (MainMenu.NavRequest.Append).
  /// </summary>
  public class MenuNavigation
  {
    public enum NavOptions
    {
      /// <summary>Join the page to the current trail, one level below the current page.</summary>
      Join = -1
    }
  }

  /// <summary>
  /// Options of a table description (the fixLeft argument).
  /// </summary>
  public static class TabFlags
  {
    public const int None = 0;
  }
}
