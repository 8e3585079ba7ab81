/*
 * Declares the Colors class, which has no members or state.
 */
namespace Pelvitix.Webframework {
    public class Colors {
    } // class
}
