/*
 * Holds header names as constants; Content-Disposition and Content-Length are standard HTTP
 * headers, while the other three are not.
 */
namespace Pelvitix.Webframework
{
  public class ObdelinHeader
  {
    public const string CacheFilename = "Cache-Filename";
    public const string CacheFileStream = "useFileStream";
    public const string ContentDisposition = "Content-Disposition";
    public const string ContentLength = "Content-Length";
    public const string DoEvents = "DoEvents";
  }
}
