namespace Pelvitix.Webframework
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// Tree abstraction
	/// </summary>
	public abstract class TreeDescription
	{
		/// <summary>
		/// Tree node; a null child list means the level has not been loaded, and an empty list
		/// means it has no children.
		/// </summary>
		public class Node
		{
			private string _Key;

			public string Key
			{
				get { return _Key; }
			}

			private string _ParentKey;

			public string ParentKey
			{
				get { return _ParentKey; }
			}

			/// <summary>
			/// null if not yet build
			/// </summary>
			protected internal List<Node> _ChildNodes;

			/// <summary>
			/// null if not yet build
			/// </summary>
			public List<Node> ChildNodes
			{
				get { return _ChildNodes; }
			}

			protected string _Caption;

			public virtual string Caption
			{
				get { return _Caption; }
				set { _Caption = value; }
			}

			protected string _NodeType;

			public string NodeType
			{
				get { return _NodeType; }
			}

			/// <summary>
			/// Can be used to keep additional data, i.e. FSEntry
			/// </summary>
			public object Data;

			private TreeDescription _Tree;

			// *** editor only
			protected bool _Expanded;

			public virtual bool Expanded
			{
				get { return _Expanded; }
				set { _Expanded = value; }
			}

			public Node(TreeDescription tree, string key, string parentKey, string nodeType)
			{
				_Key = key;
				_ParentKey = parentKey;
				_Tree = tree;
				_NodeType = nodeType;
			}

			/// <summary>
			/// Passing false drops the child list so the level loads again; the nodes stay in the
			/// tree index.
			/// </summary>
			public void MarkAsLoaded(bool isLoaded = true)
			{
				if (isLoaded)
				{
					if (_ChildNodes == null)
						_ChildNodes = new List<Node>();
				}
				else
					_ChildNodes = null;
			}

			public virtual WebDataStructure CreateWds(List<WebDataStructure> resultList)
			{
				WebDataStructure wds = new WebDataStructure(resultList, DisplayType.Node, Key);
				wds.Description = Caption == null ? String.Empty : Caption;
				wds.Sections[_Tree.BrwSection] = true;
				if (ParentKey != null)
					wds.ParentId = ParentKey;
				if (_NodeType != null)
					wds.Auxiliaries["nodeType"] = _NodeType;
				// Selection state is taken when the structure is built, so a node built before
				// SetSelectedNode does not show it.
				wds.Selected = Key == _Tree._SelectedNodeKey;
				// Only a loaded level with no children is flagged; an unloaded node stays
				// expandable.
				if (_ChildNodes != null && _ChildNodes.Count == 0)
					wds.Auxiliaries["noChildren"] = "true";
				return wds;
			}
		}

		/// <summary>
		/// Read-Only access to all nodes (do not modify)
		/// </summary>
		protected Dictionary<string, Node>.ValueCollection GetAllNodes
		{
			get { return _NodeIndex.Values; }
		}

		/// <summary>
		/// Returns children of root node. You may look up parents in _NodeIndex hashtable. Read-Only!
		/// </summary>
		public List<Node> Root
		{
			get { return _Root; }
		}

		private string _BrwSection;

		public string BrwSection
		{
			get { return _BrwSection; }
		}

		/// <summary>
		/// id of container panel (e.g. FSPanel)
		/// </summary>
		private string _ParentId;

		private Session _Session;
		public Session Session { get { return _Session; } }

		/// <summary>
		/// At least to be implemented to cache aveilable node data in an efficient way.
		/// Only works with lists with few children elements (i.e. less than 1000)
		/// </summary>
		protected abstract void BuildTree(Node parent, string[] nodesTypes = null, bool recursive = true, object selectedItem = null);

		// tree management
		private Dictionary<string, Node> _NodeIndex = new Dictionary<string, Node>();
		protected List<Node> _Root = new List<Node>();
		protected string _SelectedNodeKey;

		public TreeDescription(Session session, string brwSection, string parentId)
		{
			_Session = session;
			_BrwSection = brwSection;
			_ParentId = parentId;
		}

		/// <summary>
		/// Set tree to its initial state
		/// </summary>
		public void Clear()
		{
			// Resetting the counter reuses keys, so keys kept from before Clear may point at new
			// nodes.
			_IdCnt = 0;
			_Root.Clear();
			_NodeIndex.Clear();
			_SelectedNodeKey = null;
		}

		/// <summary>
		/// Get a node from its index key.
		/// </summary>
		/// <param name="key">index key; null if no node was found</param>
		public Node GetNode(string key)
		{
			Node nd = null;
			if (key != null)
				_NodeIndex.TryGetValue(key, out nd);
			return nd;
		}

		int _IdCnt;

		/// <summary>
		/// Add a new node and to its parent as last child
		/// </summary>
		/// <param name="parentKey">parent node key or null for root children</param>
		/// <param name="nodeType">node type given for new node (optional)</param>
		public Node AddNode(string parentKey, string nodeType)
		{
			// Keys are increasing numbers and unique only until Clear.
			string key = Convert.ToString(_IdCnt++);
			Node node  = CreateNode(this, key, parentKey, nodeType);
			_NodeIndex[key] = node;
			Node parent = GetNode(parentKey);
			if (parent != null)
			{
				if (parent._ChildNodes == null)
					parent._ChildNodes = new List<Node>();
				parent._ChildNodes.Add(node);
			}
			else
			{
				_Root.Add(node);
			}
			return node;
		}

		/// <summary>
		/// Removed children of node
		/// </summary>
		public void RemoveNode(string key, bool removeSelf)
		{
			Node node = GetNode(key);
			if (node != null)
			{
				if (node._ChildNodes != null)
				{
					// Iterates over a copy, since the recursive removal changes the child list.
					List<Node> childList = new List<Node>(node._ChildNodes.Count);
					childList.AddRange(node._ChildNodes);
					foreach (Node child in childList)
					{
						// Removing the children also takes them out of the index, so their keys
						// can no longer be found.
						RemoveNode(child.Key, true);
					}
				}
				if (removeSelf)
				{
					Node parent = GetNode(node.ParentKey);
					List<Node> parentNodes = parent == null ? _Root : parent._ChildNodes;
					if (parentNodes != null)
						parentNodes.Remove(node);
					_NodeIndex.Remove(key);

					if (key == _SelectedNodeKey)
						_SelectedNodeKey = null;
				}
			}
		}

		public void SetExpanded(string key, bool value)
		{
			Node node = GetNode(key);
			if (node != null)
				node.Expanded = value;
		}

		public Node SelectedNode 
		{
			get { 
				Node nd = GetNode(_SelectedNodeKey);
				// A node hidden by the filter does not count as selected.
				if (nd != null && !ApplyFilter(nd))
					nd = null;
				return nd;
			}
		}

		public List<Node> SelectedNodePath
		{
			get {
				List<Node> result = new List<Node>();

				for (Node nd = SelectedNode; nd != null; nd = GetNode(nd.ParentKey)) {
					result.Add(nd);
				}
				result.Reverse();
				return result;
			}
		}

		/// <summary>
		/// To be implemented by derived classes
		/// </summary>
		protected virtual Node CreateNode(TreeDescription tree, string key, string parentKey, string nodeType)
		{
			return new Node(this, key, parentKey, nodeType);
		}

		/// <summary>
		/// Create tree header data structure
		/// </summary>
		/// <returns>current WebDataStructure</returns>
		public WebDataStructure CreateHeaderWds(List<WebDataStructure> resultList)
		{
			WebDataStructure wds = new WebDataStructure(resultList, DisplayType.Treeheader, _BrwSection);
			wds.Sections[_BrwSection] = true;
			wds.ParentId = _ParentId;
			return wds;
		}

		/// <summary>
		/// Create nodes
		/// </summary>
		public void CreateNodesWds(List<WebDataStructure> resultList, List<Node> currentlevel)
		{
			// *** create all nodes
			if (currentlevel != null)
			{
				foreach (Node node in currentlevel)
				{
					if (ApplyFilter(node))
					{
						node.CreateWds(resultList);
						// Descends only into expanded nodes; collapsed branches are not sent.
						if (node.Expanded)
							CreateNodesWds(resultList, node.ChildNodes);
					}
				}
			}
		}

		/// <summary>
		/// Define an optional context menu for a node type
		/// </summary>
		public WebDataStructure CreateNodeTypeWds(List<WebDataStructure> resultList,
			string nodeType, bool hasContextMenu)
		{
			WebDataStructure wds = new WebDataStructure(resultList, DisplayType.NodeType,
				nodeType);
			wds.Sections[_BrwSection] = true;
			if (hasContextMenu)
				wds.Auxiliaries["action"] = Convert.ToString(Actions.OpenContextMenu);
			return wds;
		}

		public const string EDIT_SECTION = "treeEditArea";

		/// <summary>
		/// Edit area is created next to navigation tree.
		/// It is displayed in edit mode only, i.e. if a tree node is selected and there are WDS
		/// available in "treeEditArea" (see FSEditor.FillEditSection(...)).
		/// Call this before all nodes once per update.
		/// </summary>
		/// <param name="node">used to create toggle label</param>
		public WebDataStructure CreateEditAreaWds(List<WebDataStructure> resultList, Node node, string title)
		{
			WebDataStructure wds = WebDataStructure.AddResetSection(resultList, EDIT_SECTION, null);
			wds.Auxiliaries["delete"] = true;
			if (node != null)
			{
				wds = WebDataStructure.AddTogglePanel(resultList, EDIT_SECTION,
					title, node.Key, null);
				wds.Sections[EDIT_SECTION] = true;
			}
			else
				wds = null;
			return wds;
		}

		/// <summary>
		/// Just load next level without receiving another update to the client
		/// </summary>
		public void LoadNextLevel(List<WebDataStructure> resultList, Node node)
		{
			if (node != null)
			{
				// create child nodes
				if (node.ChildNodes == null)
					BuildTree(node, null, false);
				node.Expanded = true;
				if (node.ChildNodes != null && resultList != null)
					CreateNodesWds(resultList, node.ChildNodes);
			}
		}

		/// <summary>
		/// Reloads data of node. Node itself is marked as selected node.
		/// </summary>
		public void ReloadBranch(List<WebDataStructure> resultList, Node node, object selectedItem = null)
		{
			if (node != null)
			{
				// remove child nodes
				RemoveNode(node.Key, false);
				if (node.Expanded)
					BuildTree(node, null, true, selectedItem);
				else
					node.MarkAsLoaded(false);
				UpdateBranch(resultList, node);
			}
		}

		/// <summary>
		/// Send client update for node only
		/// </summary>
		public void UpdateBranch(List<WebDataStructure> resultList, Node parent)
		{
			// close form
			CreateEditAreaWds(resultList, null, null);

			// send parent node
			WebDataStructure parentWds = parent.CreateWds(resultList);
			
			// update parent node
			// ATTENTION: synchronise with client function "extendNode"
			parentWds.Auxiliaries[AuxKeys.RESET_NODE] = true;

			// send nodes
			if (parent.ChildNodes != null)
				CreateNodesWds(resultList, parent.ChildNodes);

			// The parent is sent a second time, flagged as commit, after its children, so the
			// client can finish the reset.
			parentWds = parent.CreateWds(resultList);
			parentWds.Auxiliaries[AuxKeys.COMMIT_NODE] = true;
		}

		/// <summary>
		/// Connect new WDS to edit area. Call this after rendering this WDS. 
		/// </summary>
		public void LinkToEditArea(List<WebDataStructure> resultList, int startIdx)
		{
			for (int i = startIdx; i < resultList.Count; i++)
			{
				WebDataStructure wds = resultList[i];
				// Only structures with no section yet are attached to the edit area.
				if (wds.Sections.Count == 0)
				{
					wds.Sections[TreeDescription.EDIT_SECTION] = true;
				}
			}
		}

		public void SetSelectedNode(List<WebDataStructure> resultList, string key)
		{
			Node node = GetNode(key);
			if (node != null)
			{
				_SelectedNodeKey = key;
				if (resultList != null)
					node.CreateWds(resultList);
			}
		}

		public virtual bool ApplyFilter(Node nd) { return true; }

		public void UpdateNode(List<WebDataStructure> resultList, Node node)
		{
			node.CreateWds(resultList);
		}
	}
}
