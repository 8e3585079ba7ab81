using System;
using System.Collections;
using System.Web;
using System.Collections.Generic;

namespace Pelvitix.Webframework
{
	/// <summary>
	/// Abstract Module class
	/// </summary>
	public class Module
	{
		#region *** Member variables ***

		/// <summary>
		/// last requested page (filled with translated value of Params("PAGE")) - helper attribute for function GetData
		/// </summary>
		protected		int			_requestPage;
		protected 		int			_requestAction;
		protected		string		_requestKey;
		protected		string		_requestValue;

		/// <summary>Stateful reference to actual Session object</summary>
		protected		Session		_Session;
		private			Translation	_Translation;
		/// <summary>Reference to the ModuleDefinition which defines the specialised behaviour of this Module</summary>
		private			ModuleDefinition	_mDef;
		/// <summary>List of existing instances of content pages keyed by their pageNbr values.</summary>
		protected		Dictionary<string, ObdelinPage> _Pages = new Dictionary<string, ObdelinPage>(5);

		#endregion //Member variables


		#region ***   Properties Get   ***

		/// <summary>
		/// Translation object in the actual language
		/// </summary>
		/// <returns>Translation object of the Module</returns>
		public Translation Translation
		{
			get
			{
				if (_Translation == null)
				{
					// Built lazily on first access, reading "Language" from the session
					// environment at that moment; until then language change events skip this
					// module because the field is still null.
					_Translation = new Translation(_Session, _mDef.Name, ((string)_Session.Environment.GetValue("Language")));
				}
				return _Translation;
			}
		}

		/// <summary>
		/// Module definition of the module
		/// </summary>
		/// <returns>Requested module definition</returns>
		public ModuleDefinition Definition
		{
			get
			{
				return _mDef;
			}
		}

		/// <summary>
		/// Provides access to the list of the pages loaded so far
		/// </summary>
		/// <returns>List of pages</returns>
		public Dictionary <string, ObdelinPage> Pages
		{
			get
			{
				return _Pages;
			}
		}


		/// <summary>
		/// Query wether the actual module object implements a main menu item for a certain key.
		/// This function should be overridden in cases when any module instance may contain differing main menu items.
		/// This way only those modules are shown in the main menu which are applicable for the actual data state of the 
		/// module.
		/// <remarks>
		/// The function is called in the process of the main menu's generation. Therefore it should perform
		/// well and do only minimum of processing. A big part of the processing expense of implementing this function
		/// can be avoided if the module implements a lazy loading concept, so executing this function during the first
		/// access to the module rather than during the creation of the module object of its session.
		/// </remarks>
		/// </summary>
		/// <param name="menuItemKey">Main menu item key for which to query the existence of the main menu item.</param>
		/// <returns></returns>
		public virtual bool HasMainMenuItem(string menuItemKey)
		{
			return true;
		}


		/// <summary>
		/// ModuleTitle property. This is a readonly property that is valued from the file according  to the 
		/// language saved in the Global Environment object.
		/// It holds the literal of the module.
		/// </summary>
		/// <returns>Literal of the Module according to the language of the environment</returns>
		public string ModuleTitle
		{
			get
			{
				string t;
				// TextNull yields null when the text is missing, so a module without a
				// "moduleTitle" entry shows its definition name instead.
				t = Translation.TextNull("moduleTitle");
				if (t == null)
				{
					t = Definition.Name;
				}
				return t;
			}
		}
		#endregion //Properties



		#region *** Constructors ***

		/// <summary>
		/// Constructor of the Module
		/// </summary>
		/// <param name="mDef">Definition of the module</param>
		/// <param name="session">Session the module belongs to</param>
		public Module(ModuleDefinition mDef, Session session)
		{
			_mDef = mDef;
			_Session = session;
			// The handler is attached to the session environment and never detached here, so the
			// environment holds a reference to this module for as long as it lives.
			_Session.Environment.OnChange += new ChangeEvnValEvent(this.ChangeEvnVal);
		}


		#endregion // *** Constructors ***



		#region *** Query & Parameter helper methods ***
		/// <summary>
		/// Helper function to enhance the process of querying
		/// </summary>
		/// <param name="Params">Array of strings for key-value pairs (even indexed number is the Key, followed by Value which is odd)</param>
		/// <returns>A Dictionary of key and value pairs</returns>
		public static Hashtable AddFollowUpQuery(Queue queryQueue, params string[] Params)
		{
			Hashtable query = null;

			if (queryQueue != null) 
			{
				// Only created and queued when a queue is given; with a null queue nothing is
				// built and null is returned.
				query = CreateQuery(Params);
				queryQueue.Enqueue(query);
			}
			return query;
		}

		/// <summary>
		/// Helper function to enhance the process of querying, based on an existing query template
		/// </summary>
		/// <param name="template">Query template</param>
		/// <param name="Params">Array of strings for key-value pairs (even indexed number is the Key, followed by Value which is odd)</param>
		/// <returns>A Dictionary of key and value pairs</returns>
		public Hashtable AddFollowUpQuery(Queue queryQueue, Hashtable template, params string[] Params)
		{
			Hashtable query = null;

			if (queryQueue != null) 
			{
				// The template is copied first, so the caller's template stays unchanged and later
				// edits to the queued query do not reach it.
				query = CreateQuery(template, Params);
				queryQueue.Enqueue(query);
			}
			return query;
		}

		/// <summary>
		/// Add a query parameter [key-value] to the query
		/// </summary>
		/// <param name="query"></param>
		/// <param name="key"></param>
		/// <param name="value"></param>
		public static void AddQueryParam(Hashtable query, string key, string value)
		{
			query[key] = value;
		}
		
		/// <summary>
		/// Helper function to enhance the process of querying
		/// </summary>
		/// <param name="Params">Array of strings for key-value pairs (even indexed number is the Key, followed by Value which is odd)</param>
		/// <returns>A Dictionary of key and value pairs</returns>
		protected static Hashtable CreateQuery(string[] Params)
		{
			// the returned dictionary
            Hashtable query = null;
			if (Params != null)
			{
				query = new Hashtable();
				// Stepping by two over Length-1 drops a trailing key without a value;
				// {"PAGE","2","KEY"} yields only PAGE. Pairs with a null value are skipped.
				for (int i=0; i < Params.Length-1; i+=2)
				{
					if (Params[i+1] != null)
					{
						// Values are wrapped in a one-element string array, unlike
						// ChangeQueryParams and SetQueryParam which store plain strings;
						// GetQueryParam reads both forms.
						string[] valueArray = { Params[i+1] };
						// Add throws on a repeated key, so a Params array naming the same key
						// twice fails instead of keeping the last value.
						query.Add(Params[i], valueArray);
					}
				}
			}
			return query;
		}



		/// <summary>
		/// Helper function to enhance the process of querying
		/// </summary>
		/// <param name="template">Query template</param>
		/// <param name="newParams">Array of strings for key-value pairs (even indexed number is the Key, followed by Value which is odd)</param>
		/// <returns>A Dictionary of key and value pairs</returns>
		protected Hashtable CreateQuery(Hashtable template, string[] newParams)
		{
			// A shallow copy: keys and value references are shared with the template, while adding
			// or replacing entries affects only the copy.
			Hashtable result = new Hashtable(template);
			ChangeQueryParams(result, newParams);
			return result;
		}

		/// <summary>
		/// Set the query parameters given as key-value pairs in the query
		/// </summary>
		/// <param name="query"></param>
		/// <param name="newParams">Array of strings for key-value pairs (even indexed number is the Key, followed by Value which is odd)</param>
		public static void ChangeQueryParams(Hashtable query, string[] newParams)
		{
			if (newParams != null)
			{
				for (int i = 0; i < newParams.Length - 1; i += 2)
				{
					if (newParams[i + 1] != null)
					{
						// Indexer assignment overwrites an existing key, and a null value leaves
						// the existing entry untouched rather than removing it.
						query[newParams[i]] = newParams[i + 1];
					}
				}
			}
		}
		
		/// <summary>
		/// Helper function to enhance the process of querying - returns an int value of the query param 
		/// the zero index of the array to the given key.
		/// </summary>
		/// <param name="key">Key</param>
		/// <returns>Integer value of the parameter</returns>
		public static int GetQueryParamInt(Hashtable query, string key)
		{
			return GetQueryParamInt(query, key, 0);
		}

		/// <summary>
		/// Helper function to enhance the process of querying - returns an int value of the query param 
		/// the zero index of the array to the given key.
		/// </summary>
		/// <param name="key">Key</param>
		/// <param name="defaultValue">default value if the key is not in the query array, or if it's value is not a valid integer</param>
		/// <returns>Integer value of the parameter</returns>
		public static int GetQueryParamInt(Hashtable query, string key, int defaultValue)
		{
			try
			{
				// A null query throws here and lands in the catch, so it also yields the default.
				if (query.ContainsKey(key))
					return Convert.ToInt32(GetQueryParam(query, key));
				else
					return defaultValue;
			}
			catch 
			{
				return defaultValue;
			}
		}

		/// <summary>
		/// Helper function to enhance the process of querying - returns a string value of the query param 
		/// the zero index of the array to the given key.
		/// </summary>
		/// <param name="key">Key</param>
		/// <returns>String value of the parameter</returns>
		public static string GetQueryParam(Hashtable query, string key)
		{
			if (query != null)
			{
				Object rawValue = query[key];
				if (rawValue != null)
				{
					// Exact type checks: values stored in any other form, such as a boxed number,
					// are read as null.
					if (rawValue.GetType() == typeof(string))
					{
						return (string)rawValue;
					}
					else if (rawValue.GetType() == typeof(string[]))
					{
						string[] value = (string[])rawValue;
						// An empty array counts as missing and gives null.
						if (value.Length > 0)
						{
							return value[0];
						}
					}
				}
			}
			return null;
		}
		/// <summary>
		/// Set the value of a query param to value
		/// </summary>
		/// <param name="query">Query collection to query</param>
		/// <param name="key">Param key to change</param>
		/// <param name="value">New value</param>
		public static void SetQueryParam(Hashtable query, string key, string value)
		{
			query[key] = value;
		}
		#endregion // *** Query & Parameter helper methods ***

		#region *** Page management ***
		/// <summary>
		/// BreadCrumb factory method
		/// </summary>
		/// <param name="pageNbr">Page id number</param>
		/// <param name="page">Page object</param>
		/// <returns>Constructed breadcrumb container</returns>
		public MainMenu.BreadCrumb CreateBreadCrumb(int pageNbr, ObdelinPage page)
		{
			MainMenu.BreadCrumb breadCrumb = new MainMenu.BreadCrumb();
			breadCrumb.Module = this;
			breadCrumb.ModuleName = Definition.Name;
			breadCrumb.Page = page;
			breadCrumb.PageNbr = pageNbr;
			// With no page given, the module's factory is asked; when it returns null the
			// breadcrumb keeps a null page and no caption.
			if (breadCrumb.Page == null)
			{
				breadCrumb.Page = CreatePageObject(pageNbr);
			}
			if (breadCrumb.Page != null)
			{
				breadCrumb.Caption = breadCrumb.Page.BreadCrumbCaption;
			}
			return breadCrumb;
		}	
		
		/// <summary>
		/// Page factory method
		/// </summary>
		/// <param name="pageId">id number of the page to be created with invocation.</param>
		/// <returns>The page template as an object or null if the page is not of this module</returns>
		/// <remarks>The pages that are accessible directly from the main menu have to be given this
		/// behaviour, so page determination from the pageId</remarks>
		public virtual ObdelinPage CreatePageObject(int pageId)
		{
			return null;
		}

		/// <summary>
		/// This function converts the name of a page to its number according to the page type of the module definition
		/// </summary>
		/// <param name="pageName">Name of the page to convert</param>
		/// <returns>Number of the page, or -1 if the page name is unknown</returns>
		public int GetPageNbr(string pageName)
		{
			try
			{
				// Parsing is case-sensitive and also accepts numeric strings, so "3" returns 3
				// even when no member has that value.
				return (int)Enum.Parse(Definition.PageType, pageName);
			}
			catch (Exception)
			{
			}
			// A null, unknown or empty name ends up here as -1.
			return -1;
		}
		#endregion // *** Page management ***
		


		#region GetData


		/// <summary>
		/// This function fills the param array with the necessary data to type pages.
		/// The collectable data are for instance the breadcrumbs, the title of the module, page parameters and 
		/// all the data for the pages handled by the actual module
		/// <param name="Params">Parameters of the request</param>
		/// <param name="targetPage">Name of the target page if no target page is specified in request</param>
		/// <remarks>During the process error occurs if the requested module is not the actual module or a not existing 
		/// module is requested.</remarks>
		/// </summary>
		virtual public bool GetInitialData(Hashtable query, List<WebDataStructure> resultList, string targetPage)
		{
			String reqPage = null;

			Pelvitix.Util.Tracing.Trace(_Session.ID, Pelvitix.Util.Tracing.Keys.framework, "Module.GetInitialData", Definition.Name);

			try
			{
				// The request fields are reset first so an exception part way through never leaves
				// values from an earlier request.
				_requestPage = 0;
				_requestAction = 0;
				_requestKey = GetQueryParam(query, "KEY");
				_requestValue = GetQueryParam(query, "VALUE");
				if (query.ContainsKey("PAGE"))
				{
					reqPage = GetQueryParam(query, "PAGE");
					_requestPage = GetEnumVal(_mDef.PageType, reqPage);
				}
				if (query.ContainsKey("ACTION"))
				{
					_requestAction = GetEnumVal(typeof(Actions), GetQueryParam(query, "ACTION"));
				}
			}
			catch { }

			// When no PAGE was given reqPage is null and this gives -1; the resolution of that
			// number is left to MainMenu.GetPage.
			int pageNbr = GetPageNbr(reqPage);
			ObdelinPage page = this._Session.MainMenu.GetPage(this, pageNbr);

			if (page != null)
			{
				if (targetPage != null)
				{
					// The target page is written into the caller's query only after the page has
					// been resolved, so it replaces PAGE for the page's own handling without
					// affecting which page was chosen.
					ChangeQueryParams(query, new string[] { "PAGE", targetPage });
				}
				return page.GetInitialData(query, resultList);
			}
			return false;
		}


		/// <summary>
		/// This function requests the serverEvents of the pending request/activity from the module. A module have to 
		/// maintain activity queue itself - so that debug and performance measurements can be put on that level also.
		/// When a request contains followup activity (e.g. history and detail view queries) then the 
		/// receiving module can decide what to to with them: delay to the next request of this one.
		/// </summary>
		/// <param name="queryQueue"></param>
		/// <param name="resultList"></param>
		/// <returns></returns>
		virtual public ServerEvents GetDataChanges(Queue queryQueue, List<WebDataStructure> resultList)
		{
			string reqPage = null; // requested page

			ServerEvents serverEvent = ServerEvents.inProgress;

			Pelvitix.Util.Tracing.Trace(_Session.ID, Pelvitix.Util.Tracing.Keys.framework, "Module.GetDataChanges", _mDef.Name);

			try
			{
				// Peek leaves the query queued; the page handler gets the whole queue and decides
				// on dequeuing. An empty or null queue throws and is reported as an error.
				Hashtable query = (Hashtable) queryQueue.Peek();
				string qm = GetQueryParam(query, "MODULE");
				// Case-insensitive match; a query for another module, or with no MODULE value,
				// gives error before any request field is reset.
				if (String.Compare(qm, _mDef.Name, true) != 0)
					return ServerEvents.error;
				

				_requestPage = 0;
				_requestAction = 0;
				_requestValue = null;
                if (query.ContainsKey("PAGE"))
                {
					reqPage = GetQueryParam(query, "PAGE");
					_requestPage = GetEnumVal(_mDef.PageType, reqPage);
				}
				if (query.ContainsKey("ACTION"))
				{
					_requestAction = GetEnumVal(typeof(Actions), GetQueryParam(query, "ACTION"));
				}				
                _requestKey = GetQueryParam(query, "KEY");
                _requestValue = GetQueryParam(query, "VALUE");

			}
			catch 
			{
				serverEvent = ServerEvents.error;
			}

			if (serverEvent != ServerEvents.error)
			{
				int pageNbr = GetPageNbr(reqPage);

				// Without a PAGE the result stays inProgress and no page is called; the same holds
				// when the page is not found.
				if (reqPage != null)
				{
					ObdelinPage page = this._Session.MainMenu.GetPage(this, pageNbr);
					if (page != null)
						serverEvent = page.GetDataChanges(queryQueue, resultList);
				}
			}
			return serverEvent;
		}

		/// <summary>
		/// This function clears the content of the module
		/// </summary>
		public virtual void Clear()
		{
			// Only the page cache is dropped; request fields, translation and the environment
			// handler stay in place.
			_Pages.Clear();
		}

		/// <summary>
		/// This helper function converts a string to an ordinary type with the help of a computed 
		/// type of the enumerable and switch too. 
		/// 
		/// It is there becuase a lot of pages are processed in accordance to enumeration types to 
		/// the signal numbers. 
		/// 
		/// @CRISK: in the performance level - converting enum type to number through reflection in all request!
		/// </summary>
		/// <param name="enumType"></param>
		/// <param name="enumText"></param>
		/// <returns></returns>
		public static Int32 GetEnumVal(Type enumType, String enumText)
		{

			// A null, empty or unparsable text, or a wrong type, yields 0, so 0 stands for both
			// "none" and any enum member with value 0.
			int retval = 0;
			if (!String.IsNullOrEmpty(enumText))
			{
				try
				{
					retval = (Int32)Enum.Parse(enumType, enumText);
				}
				catch
				{ }
			}
			return retval;

		}
		#endregion

		#region *** Global level (core core core) Properties ***

		/// <summary>
		/// Change the environment value according to the registered changes
		/// </summary>
		/// <param name="key">Key of the changed value</param>
		/// <param name="oldValue">Previous value</param>
		/// <param name="newValue">New value</param>
		public virtual void ChangeEvnVal(string key, object oldValue, object newValue)
		{
			if (key.Equals("LanguagePV"))
			{
				if (_Translation != null)
				{
					// The new value must be a non-null string; an empty string leaves the language
					// unchanged, and with no translation yet there is nothing to update.
					string locStr = (string) newValue;
					if (locStr.Length > 0)
						_Translation.SetLanguage(_Session, locStr);
				}
			}
			else if (key.Equals("Language"))
			{
				// Only pages are told when a translation exists; otherwise the next Translation
				// access reads the new language anyway.
				if (_Translation != null) 
					ChangeLanguage(false);
			}
			else if (key.Equals("ReleaseResources"))
			{
				if (_Translation != null)
					_Translation.ReleaseResources((bool)newValue);
			}
		}

		/// <summary>
		/// This function expected to be called whenever the language preference is changed. 
		/// It calls the handlers of all activated pages
		/// </summary>
		public virtual void ChangeLanguage(bool isInitial) 
		{
			// Only pages already cached in _Pages are notified; pages created later pick up the
			// current language themselves.
			foreach (KeyValuePair<string, ObdelinPage> kvp in _Pages)
			{
				kvp.Value.ChangeLanguage(isInitial);
			}
		}

		/// <summary>
		/// This function requests the module to compute closure related actitivities to get ready
		/// for session termination.
		/// </summary>
		/// <returns>True on success, False on failure / module can not be closed</returns>
		public virtual bool BeforeQuit(List<WebDataStructure> resultList)
		{
			return true;
		}

		/// <summary>
		/// This function requests the module compute any necessary actions before the actual module 
		/// is loaded (binded to the client).
		/// <para>Currently called from MainMenu.BindClient only, whenever a new module is loaded.</para>
		/// </summary>
		/// <param name="menuKey">Main menu key of the module</param>
		/// <param name="msg">Returns null if the operation was successful or the user should be reminded of the situation from the translation file</param>
		/// <returns>false if any error is detected that should stop the module entering process (and not the website)</returns>
		/// <remarks>
		/// The main purpose of this, is to cause 'sleep' in a module. This means clear all activity data and restore 
		/// the object to it's default state so reduce the memory consumption.
		/// </remarks>
		public virtual bool BeforeEnterModule(string menuKey, out string msg)
		{
			msg = null;
			return true;
		}

		/// <summary>
		/// Reset all the pages in the module (usually at the start of 
		/// a new client session in the same URL context, by the same 
		/// static HTML page, and the same server side Session object.
		/// 
		/// This function should make sure that all non static content ar reset (clear) prepared for their 
		/// initial data retrieval.
		/// </summary>
		/// <remarks>
		/// Need to consider resetting objects which can require relatively long time to reconstruct
		/// like dataset connections, where close-open migth be faster than reset/resueet.
		/// </remarks>
		public virtual void Reset()
		{
			// Pages stay cached and are reset in place, unlike Clear which discards them.
			foreach (KeyValuePair<string, ObdelinPage> kvp in _Pages) 
			{
				kvp.Value.Reset();
			}
		}

		#endregion
	}
}
