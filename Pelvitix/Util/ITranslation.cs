/*
 * Declares a contract for retrieving text by string identifier, optionally with arguments.
 */
namespace Pelvitix.Util
{
	public interface ITranslation
	{
		string Text(string ident, params object[] args);
		string TextNull(string ident);
	}
} // namespace Pelvitix.Util
