/*
 * Declares a callback that receives a key with its old and new values.
 */
namespace Pelvitix.Webframework {
public delegate void ChangeEvnValEvent(string key, object oldValue, object newValue);
}
