/// <summary>
/// Overrides PageLoad with an empty body, so this page adds no load-time work.
/// </summary>
public class CCResponseWebPage : Pelvitix.Webframework.DefaultWebPage
{
    protected override void PageLoad()
    {
    }
}
