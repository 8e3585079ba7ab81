namespace Pelvitix.Webframework.Modules
{
	/// <summary>
	/// Definition of a dummy module for the core webframework
	/// </summary>
	public class KernelDefinition : ModuleDefinition
	{
		/// <summary>
		/// Each call creates a new module for the given session.
		/// </summary>
		public override Module CreateModule(Session session)
		{
			return new KernelModule(this, session);
		}
	}
}
