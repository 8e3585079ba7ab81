/*
 * Holds the CSS class name used to style error messages.
 */
using eecCommon;

namespace Pelvitix.Webframework.Modules
{
    public class CSSNames
    {
        public const string ErrMsg = "errMsg";
    }
}
