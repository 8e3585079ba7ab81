/*
 * Base for module plugins: a subclass builds a Module for a session through CreateModule, and Init
 * stores the module directory that CreateFileURL later builds on. The static CreateURLParams
 * overloads build query strings from the WebApplication argument names. CreateFileURL joins the
 * directory, a subdirectory and a file name, then appends such a query, so Init should run before
 * it.
 */
using System;
using System.Collections;
using System.Reflection;
using Pelvitix.Util;

namespace Pelvitix.Webframework
{
	/// <summary>
	/// Base class for definition of a module plugin
	/// </summary>
	public abstract class ModuleDefinition
	{
		public enum Pages
		{
			Unknown = 0,
			ContextMenu
		};

		private string _Name;
		public string Name
		{
			get { return _Name; }
			set { _Name = value; }
		}

		private string _ModuleDirectory = null;
		public string ModuleDirectory 
		{
			get { return _ModuleDirectory; }
			}

		public static string CreateURLParams(string module, string dlgId, string page, string action, string key, string value, bool rt = false)
			{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
				
			// The query stays empty unless at least one of module, page, action, key or value is
			// non-null. Inside, count puts "&" before every argument after the first, and only key
			// and value are URL-encoded.
			if (module != null || page != null || action != null || key != null || value != null) {
				int count = 0;
				sb.Append("?");
				if (module != null) {
					if (count++ > 0) { sb.Append("&"); }
					sb.Append(WebApplication.ModArg);
					sb.Append("=");
					sb.Append(module);
					}
				if (dlgId != null) {
					if (count++ > 0) { sb.Append("&"); }
					sb.Append(WebApplication.DlgArg);
					sb.Append("=");
					sb.Append(dlgId);
					}
				if (page != null) {
					if (count++ > 0) { sb.Append("&"); }
					sb.Append(WebApplication.PageArg);
					sb.Append("=");
					sb.Append(page);
					}
				if (action != null) {
					if (count++ > 0) { sb.Append("&"); }
					sb.Append(WebApplication.ActionArg);
					sb.Append("=");
					sb.Append(action);
					}
				if (key != null) {
					if (count++ > 0) { sb.Append("&"); }
					sb.Append(WebApplication.KeyArg);
					sb.Append("=");
					sb.Append(WebApplication.UrlEncode(key, false));
				}
				if (value != null) {
					if (count++ > 0) { sb.Append("&"); }
					sb.Append(WebApplication.ValueArg);
					sb.Append("=");
					sb.Append(WebApplication.UrlEncode(value, false));

				}
				// With rt set, the current tick count is appended as RT, which makes each
				// generated URL differ from the last.
				if (rt) {
					if (count++ > 0) { sb.Append("&"); }
					sb.Append("RT=");
					sb.Append(System.DateTime.Now.Ticks);
				}
			}

			return sb.ToString();
		}
		public static string CreateURLParams(Hashtable query)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
				
			if (query != null) {
				foreach (System.Collections.DictionaryEntry entry in query) {
					// "?" goes before the first entry and "&" before the rest. Keys are appended
					// unencoded, and a value that is not a string reaches UrlEncode as null
					// because of the as cast.
					if (sb.Length == 0) { sb.Append("?"); } else { sb.Append("&"); }
					sb.Append(entry.Key);
					sb.Append("=");
					sb.Append(WebApplication.UrlEncode(entry.Value as string, false));
				}
			}
			return sb.ToString();
		}

		public abstract Module CreateModule(Session session);
		public virtual Type PageType
		{
			// By default the page set is the Pages enum; a subclass overrides this to expose its
			// own.
			get { return typeof(Pages); }
		}

        public virtual void Init(string callerSessionId, string moduleDirectory)
        {
            Tracing.Trace(callerSessionId, Tracing.Keys.WEBAPP, "ModuleDefinition.Init", moduleDirectory);
            _ModuleDirectory = moduleDirectory;
        }

		public string CreateFileURL(string subDir, string fileName)
		{
			return CreateFileURL(subDir, fileName, null, null, null, null, null, null);
		}			

		public string CreateFileURL(string subDir, string fileName, string module, string dlgId, string page, string action, string key, string value)		
			{
			System.Text.StringBuilder sb = new System.Text.StringBuilder(_ModuleDirectory);
			// Backslashes from a file-system path become slashes for the URL. If Init has not run,
			// the directory is null and the builder starts empty.
			sb = sb.Replace("\\", "/");
			sb.Append("/");
			sb.Append(subDir);
			sb.Append("/");
			sb.Append(fileName);
			
			sb.Append(CreateURLParams(module, dlgId, page, action, key, value));
			return sb.ToString();
			}
	}
}
