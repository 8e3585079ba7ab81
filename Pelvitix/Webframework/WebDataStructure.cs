namespace Pelvitix.Webframework
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Text;
	using System.Web;
	using System.Collections;

    /// <summary>
    /// One display element sent to the client. Flags use Bool3, and other settings live in the
    /// Auxiliaries and Sections tables.
    /// </summary>
    [DebuggerDisplay("WDS: id={_Ident}, desc={_Description}")]
	public class WebDataStructure
	{
		public const string POSTBACK_ID			= "isPostback";
		public const string POSTBACK_CONTROLPREFIX = "pbInp";
		public const string POSTBACK_ACTIONPREFIX = "pbCmd";
		public const string POPUP_OK_POSTFIX = "Ok";
		public const string POPUP_CANCEL_POSTFIX = "Canel";

		private DisplayType _Type;
		private string _Ident = string.Empty;

		private Bool3 _Visible3 = Bool3.True;
		private Bool3 _Selected3 = Bool3.False;
		private Bool3 _Editable3 = Bool3.True;
		private string _Description = string.Empty;
		private Hashtable _Auxiliaries = new Hashtable();
		private Hashtable _Sections = new Hashtable();
		private List<GraphicObject> _Graphics = new List<GraphicObject>();
		private List<DomainValue> _Domain = new List<DomainValue>();

        public DisplayType Type { get { return _Type; } set { _Type = value; } }
        public string Ident { get { return _Ident; } set { _Ident = value; } }
        public string ParentId { get { return _Auxiliaries["parent_id"] as string; } set { _Auxiliaries["parent_id"] = value; } }

        /// <summary>
        /// Only Bool3.True reads as true, so DontCare and False both read as false here. Setting
        /// the bool can never store DontCare.
        /// </summary>
        public bool Visible { get { if (_Visible3 != Bool3.True) return false; return true; } set { _Visible3 = value ? Bool3.True : Bool3.False; } }
        public Bool3 Visible3 { get { return _Visible3; } set { _Visible3 = value; } }
        /// <summary>
        /// Returns the enum's integer value as text, so DontCare stays distinct from True and
        /// False.
        /// </summary>
        public string IsVisible() { return ((int)_Visible3).ToString(); }

        public bool Selected { get { if (_Selected3 != Bool3.True) return false; return true; } set { _Selected3 = value ? Bool3.True : Bool3.False; } }
        public Bool3 Selected3 { get { return _Selected3; } set { _Selected3 = value; } }
        public string IsSelected() { return ((int)_Selected3).ToString(); }

        public bool Editable { get { if (_Editable3 != Bool3.True) return false; return true; } set { _Editable3 = value ? Bool3.True : Bool3.False; } }
        public Bool3 Editable3 { get { return _Editable3; } set { _Editable3 = value; } }

        /// <summary>
        /// Adds a class to any existing ones, separated by a space. With "a" already set, appending
        /// "b" gives "a b".
        /// </summary>
        public void AppendCSS(string css) { AppendCSS(Auxiliaries, css); }
        public static void AppendCSS(Hashtable aux, string css)
        {
            string curr = aux["css"] as string;
            if (!string.IsNullOrEmpty(curr)) { curr += " "; }
            aux["css"] = curr + css;
        }

        /// <summary>
        /// Macht das Panel aufklappbar durch anklicken seines Titels
        /// </summary>
        /// <param name="allways"></param>
        public void EnablePanelOpenAction(bool allways = false)
        {
            // With allways set, every click on the title selects the item, and the method returns
            // before the one-time branch.
            if (allways)
            {
                Auxiliaries["action"] = ClientAction.CreateActionString(null, null, null, Convert.ToString(Actions.ItemSelect), Ident, "value", null);
                return;
            }
            // Otherwise the action goes under "actionOnce" and is set only while the panel is not
            // selected yet.
            if (Selected3 != Bool3.True)
            {
                Auxiliaries["actionOnce"] = ClientAction.CreateActionString(null, null, null, Convert.ToString(Actions.ItemSelect), Ident, "2", null);
            }
        }

        /// <summary>
        /// Macht die Zeilen der aktuellen Tabelle auswählbar
        /// </summary>
        public void EnableRowSelect()
        {
            Auxiliaries["action"] = ClientAction.CreateActionString(null, Ident, null, Convert.ToString(Actions.RowSelect), "value", null, "value");
        }

        public string IsEditable() { return ((int)_Editable3).ToString(); }
        
        public string Description { get { return _Description; } set { _Description = value; } }
        
        public Hashtable Auxiliaries { get { return _Auxiliaries; } set { _Auxiliaries = value; } }
        
        public Hashtable Sections { get { return _Sections; } set { _Sections = value; } }

        public List<GraphicObject> Graphics { get { return _Graphics; } set { _Graphics = value; } }

        public List<DomainValue> Domain { get { return _Domain; } set { _Domain = value; } }
		public DomainValue SelectedDomainValue
		{
			get
			{
				foreach (DomainValue dv in _Domain)
					if (dv.Selected)
						return dv;
				
				// Returns the first selected value, or null if none is selected. Throws after
				// DontCare, because Domain is then null.
				return null;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="WebDataStructure"/> class.
		/// </summary>
		public WebDataStructure()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="WebDataStructure"/> class.
		/// </summary>
		/// <param name="resultList">das Sammelbecken der Anzeigeobjekte, wenn null, dann wird kein automatischer Einsatz vorgenommen</param>
		/// <param name="dType">The d type.</param>
		/// <param name="ident">The ident.</param>
		public WebDataStructure(List<WebDataStructure> resultList, DisplayType dType, string ident)
		{
			// Adds itself to the list before the fields are set, so list order is the order of
			// construction.
			if (resultList != null) resultList.Add(this);
			_Type = dType;
			_Ident = ident;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="WebDataStructure"/> class.
		/// </summary>
		/// <param name="wds">The WDS.</param>
		public WebDataStructure(WebDataStructure wds)
		{
			// Copy constructor. Domain values are copied one by one; graphics go into a new list
			// but the objects themselves are shared.
			_Ident = wds.Ident;
			_Description = wds.Description;
			_Type = wds.Type;
			_Selected3 = wds.Selected3;
			_Editable3 = wds.Editable3;
			_Visible3 = wds.Visible3;

			if (wds.Domain != null)
			{
				_Domain = new List<DomainValue>(wds.Domain.Count);
				foreach (DomainValue dv in wds.Domain)
				{
					_Domain.Add(new DomainValue(dv));
				}
			}

			if (wds.Graphics != null)
			{
				_Graphics = new List<GraphicObject>(wds.Graphics.Count);
				foreach (GraphicObject go in wds.Graphics)
				{
					_Graphics.Add(go);
				}
			}

			// Hashtable.Clone is shallow, so values held in Auxiliaries and Sections are shared
			// with the source.
			_Auxiliaries = (Hashtable)wds.Auxiliaries.Clone();
			_Sections = (Hashtable)wds.Sections.Clone();
		}

		public override string ToString()
		{
			return ToString(0);
		}

		/// <param name="level">The indentation level.</param>
		public string ToString(int level)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(new String('\t', level));
			sb.Append("[WebDataStructure Ident=");
			sb.Append(Ident);
			sb.Append("];\r\n");
			level++;

			sb.Append(new String('\t', level));
			sb.Append("Description=");
			sb.Append(Description);
			sb.Append(";\r\n");

			sb.Append(new String('\t', level));
			sb.Append("DisplayType=");
			sb.Append(this.Type);
			sb.Append(";\r\n");

			sb.Append(new String('\t', level));
			sb.Append("Selected=");
			sb.Append(Selected);
			sb.Append(";\r\n");

			sb.Append(new String('\t', level));
			sb.Append("Editable=");
			sb.Append(Editable);
			sb.Append(";\r\n");

			sb.Append(new String('\t', level));
			sb.Append("Visible=");
			sb.Append(Visible);
			sb.Append(";\r\n");

			sb.Append(new String('\t', level));
			sb.Append("[Auxiliaries]");
			sb.Append(";\r\n");

			level++;
			foreach (DictionaryEntry o in Auxiliaries)
			{
				sb.Append(new String('\t', level));
				sb.Append(o.Key);
				sb.Append('=');
				sb.Append(o.Value);
				sb.Append(";\r\n");
			}
			level--;

			sb.Append(new String('\t', level));
			sb.Append("[Sections]");
			sb.Append(";\r\n");

			level++;
			foreach (DictionaryEntry o in _Sections)
			{
				sb.Append(new String('\t', level));
				sb.Append(o.Key);
				sb.Append('=');
				sb.Append(o.Value);
				sb.Append(";\r\n");
			}
			level--;

			foreach (GraphicObject go in Graphics)
			{
				if (go != null)
				{
					sb.Append(go.ToString(level));
				}
			}
			if (Domain != null)
			{
				foreach (DomainValue dv in Domain)
				{
					if (dv != null)
					{
						sb.Append(dv.ToString(level));
					}
				}
			}
			return sb.ToString();
		}

        public enum CommandKeys { YART, Reset, Timer, LoadCC, TraceDoc, TracePage, TimeoutMessage, MessageOfDeath, Dirtyflag, PeriodicAction, CKHideBusyDialog };

        /*****************************************************
        * Section of Utiltity-Functions, to add one item
        *****************************************************/
	#region Utiltity-Functions

		public void DontCare()
		{
			// Sets Domain to null. AddButton, AddDomVal, the Domain searches and
			// SelectedDomainValue then throw until Domain is set again.
			_Selected3 = Bool3.DontCare;
			_Editable3 = Bool3.DontCare;
			_Visible3 = Bool3.DontCare;
			_Domain = null;
		}

		public DomainValue AddButton(string ident, string text, AlignType align = AlignType.Right, bool enabled = true)
		{
			return InsertButton(-1, ident, text, align, enabled);
		}

		/// <summary>
		/// A negative index appends. Any other index goes to List.Insert, which throws if it is
		/// greater than Domain.Count.
		/// </summary>
		public DomainValue InsertButton(int index, string ident, string text, AlignType align, bool enabled)
		{
			DomainValue buttonDomVal = new DomainValue();
			if (index < 0)
			{
				this.Domain.Add(buttonDomVal);
			}
			else
			{
				this.Domain.Insert(index, buttonDomVal);
			}
			buttonDomVal.Ident = ident;
			buttonDomVal.Value = text;
			buttonDomVal.Selected = enabled;
			// Default alignment stores no "align" key at all.
			if (align != AlignType.Default)
			{
				buttonDomVal.Auxiliaries.Add("align", align);
			}
			buttonDomVal.Auxiliaries["action"] = ClientAction.CreateActionString(null, null, null, Convert.ToString(Actions.ButtonClick), ident, null, null);
			return buttonDomVal;
		}

		public static WebDataStructure AddButton(List<WebDataStructure> resultList, string ident, string title, string parentId)
		{
			WebDataStructure button = new WebDataStructure(resultList, DisplayType.Button, ident);
			button.Description = title;
			button.Selected = true;
			button.Auxiliaries["action"] = ClientAction.CreateActionString(null, null, null, Convert.ToString(Actions.ButtonClick), ident, null, null);
			if (parentId != null) button.ParentId = parentId;
			return button;
		}

		public static WebDataStructure AddPopup(List<WebDataStructure> resultList, Translation ktr, string ident, string parentBtn, string css = null)
		{
			WebDataStructure popup = new WebDataStructure();
			if (resultList != null) resultList.Add(popup);
			popup.Ident = ident;
			popup.Type = DisplayType.Popup;
			if (parentBtn != null) popup.ParentId = parentBtn;
			if (css != null) { popup.Auxiliaries["css"] = css; }
			// Without a translation the popup has no buttons. With one, the Ok and Cancel idents
			// are the popup ident plus POPUP_OK_POSTFIX or POPUP_CANCEL_POSTFIX.
			if (ktr != null)
			{
				popup.AddButton(ident + POPUP_OK_POSTFIX, ktr.Text("btnOk"), AlignType.Right, true);
				popup.AddButton(ident + POPUP_CANCEL_POSTFIX, ktr.Text("btnCancel"), AlignType.Right, true);
			}
			return popup;
		}

		public static WebDataStructure AddViewPanel(List<WebDataStructure> resultList, string ident, string title)
		{
			WebDataStructure panel = new WebDataStructure();
			if (resultList != null) resultList.Add(panel);
			panel.Ident = ident;
			panel.Type = DisplayType.ViewPanel;
			panel.Description = title;
			return panel;

		}

		public static WebDataStructure AddStructPanel(List<WebDataStructure> resultList, string ident, string parentId)
		{
			WebDataStructure panel = AddViewPanel(resultList, ident, null);
			panel.Auxiliaries["css"] = "struct";
			if (parentId != null) panel.ParentId = parentId;
			return panel;
		}

		/// <summary>
		/// Adds a SubPanel that can be toggled...
		/// </summary>
		/// <param name="resultList">an optional result list</param>
		/// <param name="ident"></param>
		/// <param name="title"></param>
		/// <param name="parentId"></param>
		/// <param name="group">panels of the same group can have one selected at a time, if null all are selectable</param>
		/// <returns></returns>
		public static WebDataStructure AddTogglePanel(List<WebDataStructure> resultList, string ident, string title, string parentId = null, string group = null)
		{
			WebDataStructure wds = new WebDataStructure();
			if (resultList != null) resultList.Add(wds);
			wds.Ident = ident;
			wds.Type = DisplayType.TogglePanel;
			wds.Description = title;
			if (parentId != null) wds.ParentId = parentId;
			// Ungrouped toggle panels start selected; grouped ones start unselected.
			if (group != null)
				wds.Auxiliaries["group"] = group;
			else
				wds.Selected = true;
			return wds;
		}

		public static WebDataStructure AddPanel(List<WebDataStructure> resultList, string ident, string title, string parentId)
		{
			WebDataStructure panel = new WebDataStructure();
			if (resultList != null) resultList.Add(panel);
			panel.Ident = ident;
			panel.Type = DisplayType.Panel;
			panel.Description = title;
			if (parentId != null) panel.ParentId = parentId;
			return panel;
		}

		/// <summary>
		/// Adds a TabControl
		/// </summary>
		/// <param name="resultList"></param>
		/// <param name="ident"></param>
		/// <param name="parentId"></param>
		/// <param name="tabCount"></param>
		/// <param name="selectedPageIdx">Bestimmt die vorausgewählt Tab (erste ist 0)</param>
		/// <param name="addAction"></param>
		/// <returns></returns>
		public static WebDataStructure AddTabControl(List<WebDataStructure> resultList, string ident, string parentId, int tabCount, int selectedPageIdx, bool addAction = true)
		{
			WebDataStructure tabControl = new WebDataStructure();
			if (resultList != null) resultList.Add(tabControl);
			tabControl.Ident = ident;
			tabControl.Type = DisplayType.TabControl;
			if (parentId != null) tabControl.ParentId = parentId;
			for (int i = 0; i < tabCount; i++)
			{
				DomainValue dv = new DomainValue();
				tabControl.Domain.Add(dv);
				// Page idents are the control ident plus the index. For example, "tabs" with 3
				// pages gives "tabs0", "tabs1", "tabs2".
				dv.Ident = ident + Convert.ToString(i); //suffix is necessary, to hinder that the pane and the tabpanel have the same id
				// An index outside 0 to tabCount-1 leaves every page unselected.
				dv.Selected = i == selectedPageIdx;
				if (addAction)
				{
					dv.Auxiliaries["action"] = ClientAction.CreateActionString(null, null, null, Convert.ToString(Actions.TabClick), ident, dv.Ident, null);
				}
			}
			return tabControl;
		}

		//  name of the default-Tab taken from selecte-Attribute of Dom-Values
		public static WebDataStructure AddTabControl(List<WebDataStructure> resultList, string ident, string parentId, int tabCount, string selectedPage, bool addAction = true)
		{
			// Passes -1 so nothing is preselected, then selects the page whose full ident equals
			// selectedPage, such as "tabs1".
			WebDataStructure wds = AddTabControl(resultList, ident, parentId, tabCount, -1, addAction);
			foreach (DomainValue dv in wds.Domain)
				dv.Selected = dv.Ident == selectedPage;
			return wds;
		}

		/// <summary>
		/// Adds an Image to the resultList. also sets width and height
		/// </summary>
		/// <param name="resultList"></param>
		/// <param name="ident"></param>
		/// <param name="relPath"></param>
		/// <param name="isDBPath"></param>
		/// <param name="width"></param>
		/// <param name="height"></param>
		/// <returns></returns>
		public static WebDataStructure AddImage(List<WebDataStructure> resultList, string ident, string relPath, bool isDBPath, int width = -1, int height = -1)
		{
			WebDataStructure image = new WebDataStructure();
			if (resultList != null) resultList.Add(image);
			image.Ident = ident;
			image.Type = DisplayType.Image;
			string imagePath;
			// A null path falls back to the bundled empty image and forces a plain file path, even
			// if isDBPath was set.
			if (relPath == null)
			{
				relPath = "modules/kernel/images/empty10.png";
				isDBPath = false;
			}
			if (isDBPath)
			{//could be done via controller... but this is more direct
				imagePath = WebApplication.GetLocalPath("modules/kernel/UI/GetBinData.aspx", null) + ModuleDefinition.CreateURLParams(null, null, null, null, Convert.ToString((int)CommandFunction.GetPictures), relPath, true);
			}
			else
			{//could be done via controller... but this is more direct
				imagePath = WebApplication.GetLocalPath(relPath);
			}
			image.Auxiliaries["image"] = imagePath;
			// Negative sizes, including the default -1, leave width or height unset.
			if (width >= 0) image.Auxiliaries["width"] = width;
			if (height >= 0) image.Auxiliaries["height"] = height;

			return image;
		}

		public static WebDataStructure AddImageGO(List<WebDataStructure> resultList, string ident, string hitWebPath)
		{
			WebDataStructure image = new WebDataStructure();
			if (resultList != null) resultList.Add(image);
			image.Ident = ident;
			image.Type = DisplayType.Image;
			image.AddImage(hitWebPath);
			return image;
		}

		/// <summary>
		/// Adds an ActionLink.
		/// </summary>
		/// <param name="resultList"></param>
		/// <param name="parentId">normally a ActionLinkList, else an element that supports the "option" markup</param>
		/// <param name="ident"></param>
		/// <param name="text"></param>
		/// <param name="linkAction">the link action, null for none</param>
		/// <returns></returns>
		public static WebDataStructure AddActionLink(List<WebDataStructure> resultList, string ident, string text, string linkAction, string parentId, bool external = false)
		{
			WebDataStructure actionLink = new WebDataStructure();
			if (resultList != null) resultList.Add(actionLink);
			actionLink.Ident = ident;
			//ihe interpretation of "Auxiliaries["text"] overrides actionLink.Value --> just interpret (rather have side effects)
			actionLink.Description = text;
			actionLink.Type = DisplayType.ActionLink;
			if (linkAction != null)
				actionLink.Auxiliaries["action"] = linkAction;
			if (parentId != null)
				actionLink.ParentId = parentId;
			if (external)
				actionLink.Auxiliaries["target"] = "_blank";

			return actionLink;
		}

		public static WebDataStructure AddActionLinkList(List<WebDataStructure> resultList, string ident, string caption = null)
		{
			WebDataStructure actionLinkList = new WebDataStructure();
			actionLinkList.Description = caption; //Label of Combobox
			if (resultList != null) resultList.Add(actionLinkList);
			actionLinkList.Ident = ident;
			actionLinkList.Type = DisplayType.ActionLinkList;
			return actionLinkList;
		}

		//the DisplayReport-Command offers an API for clickable maps
		public static WebDataStructure AddAreaMap(List<WebDataStructure> resultList, string ident, string appRelPath)
		{
			WebDataStructure areaMap = new WebDataStructure(resultList, DisplayType.AreaMap, ident);
			areaMap.Auxiliaries["image"] = WebApplication.GetLocalPath(appRelPath);
			return areaMap;
		}


		public DomainValue AddAreaMapItem(string ident, int top, int left, int width, int height)
		{
			StringBuilder coord = new StringBuilder();
			DomainValue dv = AddDomVal(ident, null);

			// Coordinates are left,top,right,bottom. For example, top 20, left 10, width 30,
			// height 40 gives "10,20,40,60".
			coord.Append(left.ToString());
			coord.Append(",");
			coord.Append(top.ToString());
			coord.Append(",");
			coord.Append((left + width).ToString());
			coord.Append(",");
			coord.Append((top + height).ToString());
			dv.Auxiliaries["coords"] = coord.ToString();
			dv.Auxiliaries["action"] = ClientAction.CreateActionString(null, null, null, Convert.ToString(Actions.ButtonClick), this.Ident, dv.Ident, null);
			return dv;
		}

		public DomainValue AddActionLink(string ident, string text, string moduleName = null)
		{
			DomainValue tempdom = new DomainValue();
			this.Domain.Add(tempdom);
			tempdom.Ident = ident;
			tempdom.Value = text;
			string linkAction = ClientAction.CreateActionString(moduleName, null, null, Convert.ToString(Actions.ButtonClick), ident, null, null);
			tempdom.Auxiliaries["action"] = linkAction;
			return tempdom;
		}

		public DomainValue AddExternalLink(string ident, string text, string url)
		{
			DomainValue dv = AddDomVal(ident, text);
			SetExternalLink(dv.Auxiliaries, url);
			return dv;
		}

		public void SetExternalLink(string url)
		{
			SetExternalLink(Auxiliaries, url);
		}

		public static void SetExternalLink(Hashtable aux, string url)
		{
			aux["action"] = url;
			aux["target"] = "_blank";
		}

		public static WebDataStructure AddMetaTags(List<WebDataStructure> resultList)
		{
			WebDataStructure wds = new WebDataStructure();
			// Unlike most Add methods, this one needs a non-null resultList.
			resultList.Add(wds);
			wds.Type = DisplayType.MetaTags;
			return wds;
		}

		public static WebDataStructure AddMetaTags(List<WebDataStructure> resultList, string fbTitle, string fbAbstract, string url)
		{
			WebDataStructure wds = AddMetaTags(resultList);
			if (fbTitle != null) wds.AddDomVal("og:title", fbTitle);
			if (fbAbstract != null) wds.AddDomVal("og:description", fbAbstract);
			if (url != null) wds.AddDomVal("og:url", url);
			wds.AddDomVal("og:type", "website");
			return wds; 
		}

		public GraphicObject AddImage(string relPath)
		{
			GraphicObject go = new GraphicObject();
			Graphics.Add(go);
			if (relPath == null) relPath = "modules/kernel/images/empty10.png";
			go.SetSource(relPath);
			return go;
		}

		/// <summary>
		/// Adds a Text.
		/// </summary>
		/// <param name="resultList">The result list, where the wds will be added to</param>
		/// <param name="ident">The ident.</param>
		/// <param name="text">if null, then the default is string.Empty, but set anyway</param>
		/// <param name="parentId">if not null, the Auxiliaries["parent_id"] are set to this</param>
		/// <returns></returns>
		public static WebDataStructure AddText(List<WebDataStructure> resultList, string ident, string text, string parentId)
		{
			WebDataStructure wds = new WebDataStructure(resultList, DisplayType.Text, ident);
			wds.Description = text == null ? string.Empty : text;
			if (parentId != null) wds.ParentId = parentId;
			return wds;
		}

		/// <summary>
		/// Inserts an "Unit" of a Switch.
		/// --> for use by Checkboxilkes
		/// </summary>
		/// <param name="resultList">The result list.</param>
		/// <param name="refIdent">The ident of the "parent" (msst be Text, Input, ...).</param>
		/// <param name="unitText">The unit text (may be null).</param>
		/// <returns></returns>
		public static WebDataStructure InsertUnit(List<WebDataStructure> resultList, string refIdent, string unitText)
		{
			WebDataStructure switchElem = null;
			// Returns null and changes nothing if no element has refIdent. resultList must not be
			// null.
			int pos = resultList.FindIndex(r => r.Ident == refIdent);
			if (pos >= 0)
			{
				WebDataStructure refElem = resultList[pos];

				switchElem = AddText(null, "unit" + refIdent, unitText, refElem.ParentId);
				
				string group = refElem.Auxiliaries["group"] as string;
				// The reference element and its unit share one group. If the reference has none,
				// it gets "grp" plus refIdent.
				if (group == null)
				{
					group = "grp" + refIdent;
					refElem.Auxiliaries["group"] = group;
				}

				switchElem.Auxiliaries["css"] = "unit";
				switchElem.Auxiliaries["group"] = group;

				// Placed directly after the reference element instead of at the end of the list.
				resultList.Insert(pos + 1, switchElem);
			}
			return switchElem;
		}

		public static WebDataStructure AddTabRow(List<WebDataStructure> resultList, string section, string rowId)
		{
			WebDataStructure tabRow = new WebDataStructure();
			if (resultList != null) resultList.Add(tabRow);
			tabRow.Type = DisplayType.Tabrow;
			tabRow.Ident = rowId;
			if (section != null)
				tabRow.Sections[section] = true;
			return tabRow;
		}

		/******************************
		 * Controls for cell-Editing
		 *******************************/
		public static WebDataStructure AddInput(List<WebDataStructure> resultList, string ident, string caption, string content, string parentId)
		{
			WebDataStructure input = new WebDataStructure(resultList, DisplayType.Input, ident);
			input.Description = content;
			if (parentId != null) input.ParentId = parentId;
			if (caption != null)
				input.Auxiliaries.Add("title", caption); //use title for tooltips
			return input;
		}

		/// <summary>
		/// Add-Function for Checkbox
		/// </summary>
		public static WebDataStructure AddCheckBoxSingle(List<WebDataStructure> resultList, string ident, string caption, bool value, string parentId)
		{
			WebDataStructure cbx = new WebDataStructure(resultList, DisplayType.Checkbox, ident);
			cbx.Selected = value;
			if (caption != null)
			{
				cbx.Description = caption;
			}
			if (parentId != null) cbx.ParentId = parentId;
			return cbx;
		}

		/// <summary>
		/// Add-Function for Radiobutton
		/// </summary>
		public static WebDataStructure AddRadioBtn(List<WebDataStructure> resultList, string ident, string caption, string parentId)
		{
			WebDataStructure rbtn = new WebDataStructure(resultList, DisplayType.Radiobutton, ident);
			rbtn.Description = caption;
			if (parentId != null) rbtn.ParentId = parentId;
			return rbtn;
		}

		/// <summary>
		/// Add-Function for Combo-Boxes 
		/// </summary>
		public static WebDataStructure AddComboBox(List<WebDataStructure> resultList, string ident, string caption = null, string parentId = null)
		{
			WebDataStructure cbx = new WebDataStructure(resultList, DisplayType.Combobox, ident);
			if (parentId != null) cbx.ParentId = parentId;
			if (caption != null)
			{
				cbx.Auxiliaries.Add("title", caption);//use title for tooltips
				cbx.Description = caption; //Label of Combobox
			}
			return cbx;
		}

		public static void SelectCbxValue(WebDataStructure wds, string selectedKey, string emptyKey = "")
		{
			DomainValue dv = wds.Domain.Find(r => r.Ident == selectedKey);
			// If no entry matches, the first entry is reused when its ident is emptyKey; otherwise
			// an empty entry is inserted at position 0.
			if (dv == null)
			{
				if (wds.Domain.Count > 0 && wds.Domain[0].Ident == emptyKey)
				{
					dv = wds.Domain[0];
				}
				else
				{
					dv = new DomainValue(emptyKey, string.Empty);
					wds.Domain.Insert(0, dv);
				}
			}
			// Only marks the chosen entry. Entries that were selected before stay selected.
			dv.Selected = true; //this is needed, if they have been edited on the client... space, nothing selected
		}

		/// <summary>
		/// Add-Function for Matchboxes --> for long Field lists
		/// </summary>
		/// <param name="ident">needed to ident id in POSTBACK_ARRAY if Env.decodePostBackStructure in dfltGui</param>
		/// <param name="text">if not null, set as description</param>
		public static WebDataStructure AddMatchbox(List<WebDataStructure> resultList, string ident, string text)
		{
			WebDataStructure matchbox = new WebDataStructure(resultList, DisplayType.Matchbox, ident);
			if (text != null) matchbox.Description = text;
			return matchbox;
		}

		/******************************
		 * Controls for cell-Editing END...
		 *******************************/

		/// <summary>
		/// Adds a DomainValue to the Domain of this WDS
		/// </summary>
		public DomainValue AddDomVal(string id, string value)
		{
			DomainValue dv = new DomainValue();
			dv.Ident = id;
			dv.Value = value;
			Domain.Add(dv);
			return dv;
		}

		/******************************
		 * Commands-Controls
		 *******************************/

		public static WebDataStructure AddCommand(List<WebDataStructure> resultList, CommandKeys cmd, string parameters = null)
		{
			WebDataStructure command = new WebDataStructure();
			if (resultList != null) resultList.Add(command);
			command.Type = DisplayType.Command;
			// The ident is the command key's name, so two commands with the same key share one
			// ident.
			command.Ident = Convert.ToString(cmd);
			if (parameters != null) command.Auxiliaries["action"] = parameters;
			return command;
		}

		//set only one sub-area...
		public static WebDataStructure AddResetSection(List<WebDataStructure> resultList, string section, string newPage)
		{
			WebDataStructure rs = AddCommand(resultList, CommandKeys.Reset);
			rs.Description = newPage;
			rs.Sections[section] = true;
			return rs;
		}

		//resets own page, searches in the parent frames for contectid page and refreshes the frame..
		public static WebDataStructure AddResetDataArea(List<WebDataStructure> resultList, ObdelinPage newPage, string url, int level)
		{
			// newPage must not be null. The reset targets the "data" section.
			WebDataStructure wds = AddResetSection(resultList, "data", newPage.PageRenderer);
			wds.Auxiliaries["url"] = url;//mainly for UFO-mode and apps working with frames
			wds.Auxiliaries["level"] = level;
			return wds;
		}

		/// <summary>
		/// Removes the given section.
		/// If a elemenet has several sections, only this one is removed, otherwise the element itself is removed from the resultlist
		/// </summary>
		/// <param name="resultList">The result list.</param>
		/// <param name="section">The section.</param>
		public static void RemoveSection(List<WebDataStructure> resultList, string section)
		{
			// Matches are collected first and removed afterwards, because removing from resultList
			// inside its foreach would throw.
			List<WebDataStructure> wdsToBeDropped = new List<WebDataStructure>();
			foreach (WebDataStructure wds in resultList)
			{
				if (wds.Sections.ContainsKey(section))
				{
					if (wds.Sections.Count > 1)
					{
						wds.Sections.Remove(section);
					}
					else
					{
						wdsToBeDropped.Add(wds);
					}
				}
				else if (wds.Sections.Count == 0 && section == "data") //"data" is Default
				{
					wdsToBeDropped.Add(wds);
				}
			}
			foreach (WebDataStructure wds in wdsToBeDropped)
			{
				resultList.Remove(wds);
			}
		}


		/// <summary>
		/// Puts an action to the stack
		/// Client will interprete
		//  Action-Funcionality
		/// performed when editing attributes in dataArea
		/// the value of this WDS is executed by a postBack-Button,
		/// too...but not handled by client-scripting,  client runs postback and
		/// action-value data is located in postBack-Datacollection
		/// </summary>
		/// <param name="resultList">The result list.</param>
		/// <param name="paramName">Name of the param.</param>
		/// <param name="paramValue">The action string value.</param>
		/// <returns>The created Ident</returns>
		public static WebDataStructure AddPostbackParam(List<WebDataStructure> resultList, string paramName, string paramValue, string parentId = null)
		{
			WebDataStructure wds = new WebDataStructure(resultList, DisplayType.Input, POSTBACK_ACTIONPREFIX + paramName);
			wds.Description = paramValue;
			wds.Editable = false;
			wds.Visible = false;
			if (parentId != null)
			{
				wds.Auxiliaries["parent_id"] = parentId;
				// With a parent, the ident gets a suffix. For example, paramName "save" under
				// "frm1" becomes "pbCmdsave_frm1".
				wds.Ident = wds.Ident + "_" + parentId;
			}
			return wds;
		}

		public static WebDataStructure AddOwfcShowExtWin(Session session, List<WebDataStructure> resultList, string fileLink, string capKey)
		{
			Hashtable url = new Hashtable(10);
			url["ACTION"] = Convert.ToString(Actions.OwfcShowExtWin);
			url["VALUE"] = fileLink;
			url["WIDTH"] = 650;
			url["HEIGHT"] = 400;
			url["TITLE"] = capKey;
			string urlLink = session.GetGlobalPath("modules/kernel/UI/controller/ccresponse.aspx") + ModuleDefinition.CreateURLParams(url);
			return AddCommand(resultList, WebDataStructure.CommandKeys.LoadCC, urlLink);
		}

		/**************Commands End ***********/


		public static WebDataStructure UpdateTabCell(List<WebDataStructure> resultList, string section, string rowKey, string colName, string value, DisplayType dispT)
		{
			WebDataStructure wds = new WebDataStructure(resultList, DisplayType.Tabrow, rowKey);
			wds.Description = value;
			wds.Auxiliaries["updateCol"] = colName;
			wds.Auxiliaries["displaytype"] = dispT;
			switch (dispT)
			{
				case DisplayType.Radiobutton:
				case DisplayType.Checkbox:
					string v = wds.Description;
					// Check and radio cells start as DontCare. A null value leaves them that way;
					// "0" gives false, and any other text gives true.
					wds.Selected3 = Bool3.DontCare;
					if (v != null) wds.Selected = v != "0"; //may be bool or int
					break;
			}
			if (section != null) wds.Sections[section] = true;
			return wds;
		}

		/// <summary>
		/// Sets the Value of a Row-Cell
		/// </summary>
		/// <param name="value"></param>
		public void SetValue(string value)
		{
			switch (this.Type)
			{
				case DisplayType.Combobox:
					foreach (DomainValue dv in this.Domain)
					{
						// Selects the entry matching value and clears all others. If nothing
						// matches, no entry is selected.
						dv.Selected = dv.Ident == value;
					}
					break;
				default:
					this.Description = value;
					break;
			}
		}
        #endregion
    }
}
