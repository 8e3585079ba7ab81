using Pelvitix.Webframework;

namespace eecCommon
{
	/// <summary>
	/// Request actions of the dialogs, as values of Actions for switches on the request's action number.
	/// </summary>
	public class PlugInRequests
	{
		public class Actions
		{
			public const int CellClick = (int)Pelvitix.Webframework.Actions.CellClick;
			public const int ValueUpdate = (int)Pelvitix.Webframework.Actions.ValueUpdate;
			public const int ActionLink = (int)Pelvitix.Webframework.Actions.ActionLink;
		}
	}
}
