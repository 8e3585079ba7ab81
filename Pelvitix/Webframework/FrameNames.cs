/*
 * Holds four frame names as string constants that callers can share.
 */
namespace Pelvitix.Webframework
{
  public class FrameNames
  {
    public const string F_app = "f_app";
    public const string CC = "cCom";
    public const string F_stat = "f_stat";
    public const string F_dyn = "ifDynCF";
  }
}
