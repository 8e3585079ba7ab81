/*
 * Collects client-side event handlers and a notify flag for each control id, then renders them as
 * JavaScript object-literal assignments. addAction, addClickAction and setNotifyAlways create a
 * control's entry on first use through getCntrlItem. getActions writes only controls that have at
 * least one action into actionHolder. getCntrlList writes every control into _cL with its actions
 * and its notifyAlways flag. Hashtable enumeration order is unspecified, so the order of controls
 * and handlers in the output is not fixed.
 */
using System;
using System.Collections;
using System.Text;

namespace Pelvitix.Webframework
{
	public class JSSupport
	{
		public static string ACTIONS		= "action";
		public static string NOTIFY_ALWAYS	= "notify";

		private Hashtable	cntrlList = new Hashtable();

		public JSSupport()
		{
		}

		//--- getCntrlItem ------------------------------------
		private Hashtable getCntrlItem(string id)
		{
			Hashtable tempController	= (Hashtable)cntrlList[id];
			if (tempController == null)
			{
				tempController	= new Hashtable();
				// The default is stored as the string "False", while setNotifyAlways later stores
				// a bool; getCntrlList lowercases either one.
				tempController.Add(NOTIFY_ALWAYS, Boolean.FalseString);
				tempController.Add(ACTIONS, new Hashtable());

				cntrlList.Add(id, tempController);
			}

			return tempController;
		}

		//--- addAction ---------------------------------------
		public void addAction(string type, string id, string action)
		{
			// An action already wrapped in braces or in double quotes is kept as it is, and
			// anything else is quoted, so go() becomes "go()". Adding the same type twice for one
			// id throws, because Hashtable.Add rejects duplicate keys.
			Hashtable controller	= getCntrlItem(id);

			// manche actions sind in geschweifte Klammern eingefasst.
			// diese actions nicht in Hochkommas einpacken, sonst wird
			// das alles zu String.
			if (!action.StartsWith("{") || !action.EndsWith("}"))
				if (!action.StartsWith("\"") || !action.EndsWith("\""))
					action	= "\"" + action + "\"";

			((Hashtable)controller[ACTIONS]).Add(type, action);
		}

		public void addClickAction(string id, string action)
		{
			addAction("click", id, action);
		}

		//--- setNotifyAlways ---------------------------------
		public void setNotifyAlways(string id, bool state)
		{
			Hashtable tempController = getCntrlItem(id);
			tempController[NOTIFY_ALWAYS] = state;
		}

		//--- getActions -------------------------------------
		public StringBuilder getActions()
		{
			StringBuilder	actionList	= new StringBuilder();
			Hashtable		theActions;
			bool			first;

			foreach(string id in cntrlList.Keys)
			{
				theActions	= (Hashtable)((Hashtable)cntrlList[id])[ACTIONS];

				if (theActions != null && theActions.Count > 0)
				{
					actionList.Append("actionHolder[\"");
					actionList.Append(id);
					actionList.Append("\"] = {");

					first	= true;
					foreach(string type in theActions.Keys)
					{
						// Commas go only between entries, for example {click:"a",change:"b"}.
						if (!first)
							actionList.Append(",");
						else
							first	= false;

						actionList.Append(type);
						actionList.Append(":");
						actionList.Append(theActions[type]);
					}

					actionList.Append("};\n");
				}
			}

			return actionList;
		}


		//--- getCntrlList -----------------------------------
		public StringBuilder getCntrlList()
		{
			StringBuilder	retval	= new StringBuilder();
			Hashtable		nextCntrl;
			Hashtable		actions;
			bool			first;

			foreach(string key in cntrlList.Keys)
			{
				nextCntrl	= (Hashtable)cntrlList[key];

				retval.Append("_cL[\"");
				retval.Append(key);
				retval.Append("\"] = {actions:{");

				actions	= (Hashtable)nextCntrl[ACTIONS];
				if (actions != null && actions.Count > 0)
				{
					first	= true;
					foreach(string type in actions.Keys)
					{
						if (!first)
							retval.Append(",");
						else
							first	= false;

						retval.Append(type);
						retval.Append(":");
						retval.Append(actions[type]);
					}
				}

				retval.Append("},notifyAlways:");
				// Either "False" or the bool false renders as false, which is a valid JavaScript
				// literal.
				retval.Append(nextCntrl[NOTIFY_ALWAYS].ToString().ToLower());
				retval.Append("};\n");
			}

			return retval;
		}
	}
}
