// Small stand-in for the commercial Aspose.Words library (it needs a paid licence), written from the
// calls in Pelvitix/Reporting and RacReport.cs. This file: the document tree (nodes, composite nodes,
// live child collections) that the merge engine walks and rearranges.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Aspose.Words
{
    public enum NodeType
    {
        Any, Document, Section, Body, HeaderFooter, Table, Row, Cell, Paragraph, Run, FieldStart, FieldSeparator, FieldEnd, Shape, Unknown
    }

    public abstract class Node
    {
        internal CompositeNode parent;
        internal Node prev;
        internal Node next;
        internal Document doc;

        protected Node(Document doc)
        {
            this.doc = doc;
        }

        public abstract NodeType NodeType { get; }
        public CompositeNode ParentNode => parent;
        public Node NextSibling => next;
        public Node PreviousSibling => prev;
        public virtual bool IsComposite => false;
        public Document Document => doc;
        public Range Range => new Range(this);

        public CompositeNode GetAncestor(NodeType nodeType)
        {
            for (CompositeNode p = parent; p != null; p = p.parent)
            {
                if (p.NodeType == nodeType)
                    return p;
            }
            return null;
        }

        public void Remove()
        {
            if (parent != null)
                parent.Unlink(this);
        }

        /// <summary>The copy is not in any tree; its own properties are copied, its children only when asked.</summary>
        public Node Clone(bool isCloneChildren)
        {
            Node copy = CloneShallow();
            if (isCloneChildren && this is CompositeNode source)
            {
                foreach (Node child in source)
                    ((CompositeNode)copy).AppendChild(child.Clone(true));
            }
            return copy;
        }

        /// <summary>Copies the node without its links and children; node types holding XML copy it here too.</summary>
        protected virtual Node CloneShallow()
        {
            Node copy = (Node)MemberwiseClone();
            copy.parent = null;
            copy.prev = null;
            copy.next = null;
            if (copy is CompositeNode composite)
                composite.ResetChildren();
            return copy;
        }

        public virtual string GetText() => string.Empty;

        internal void SetDocumentDeep(Document document)
        {
            doc = document;
            if (this is CompositeNode composite)
            {
                foreach (Node child in composite)
                    child.SetDocumentDeep(document);
            }
        }
    }

    public abstract class CompositeNode : Node, IEnumerable<Node>
    {
        private Node first;
        private Node last;

        protected CompositeNode(Document doc) : base(doc) { }

        public override bool IsComposite => true;
        public Node FirstChild => first;
        public Node LastChild => last;
        public bool HasChildNodes => first != null;
        public NodeCollection<Node> ChildNodes => new NodeCollection<Node>(this, NodeType.Any, false);

        public NodeCollection<Node> GetChildNodes(NodeType nodeType, bool isDeep) => new NodeCollection<Node>(this, nodeType, isDeep);

        public override string GetText() => string.Concat(this.Select(n => n.GetText()));

        /// <summary>
        /// Inserts newChild after refChild, or at the start when refChild is null.
        /// A node that is already in a tree is moved.
        /// </summary>
        public Node InsertAfter(Node newChild, Node refChild)
        {
            if (refChild != null && refChild.parent != this)
                throw new ArgumentException("refChild is not a child of this node.");
            newChild.Remove();
            newChild.parent = this;
            newChild.prev = refChild;
            newChild.next = refChild == null ? first : refChild.next;
            if (newChild.prev != null)
                newChild.prev.next = newChild;
            else
                first = newChild;
            if (newChild.next != null)
                newChild.next.prev = newChild;
            else
                last = newChild;
            return newChild;
        }

        /// <summary>Inserts newChild before refChild, or at the end when refChild is null.</summary>
        public Node InsertBefore(Node newChild, Node refChild) => InsertAfter(newChild, refChild == null ? last : refChild.prev);

        public Node AppendChild(Node newChild) => InsertAfter(newChild, last);

        public void RemoveAllChildren()
        {
            while (first != null)
                first.Remove();
        }

        public int IndexOf(Node child) => this.ToList().IndexOf(child);

        internal void ResetChildren()
        {
            first = null;
            last = null;
        }

        internal void Unlink(Node child)
        {
            if (child.prev != null)
                child.prev.next = child.next;
            else
                first = child.next;
            if (child.next != null)
                child.next.prev = child.prev;
            else
                last = child.prev;
            child.parent = null;
            child.prev = null;
            child.next = null;
        }

        internal IEnumerable<Node> Descendants()
        {
            for (Node n = first; n != null; n = n.next)
            {
                yield return n;
                if (n is CompositeNode composite)
                {
                    foreach (Node d in composite.Descendants())
                        yield return d;
                }
            }
        }

        /// <summary>Enumerates a snapshot, so callers may move or remove the children while looping.</summary>
        public IEnumerator<Node> GetEnumerator()
        {
            List<Node> children = new List<Node>();
            for (Node n = first; n != null; n = n.next)
                children.Add(n);
            return children.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Live view of the children (or all descendants) of one type: every access reads the tree again,
    /// as the callers expect after Rows.Add or ChildNodes.Clear.
    /// </summary>
    public class NodeCollection<T> : IEnumerable<T> where T : Node
    {
        private readonly CompositeNode owner;
        private readonly NodeType nodeType;
        private readonly bool isDeep;

        internal NodeCollection(CompositeNode owner, NodeType nodeType, bool isDeep)
        {
            this.owner = owner;
            this.nodeType = nodeType;
            this.isDeep = isDeep;
        }

        private List<T> Items()
        {
            IEnumerable<Node> nodes = isDeep ? owner.Descendants() : owner;
            return nodes.Where(n => nodeType == NodeType.Any || n.NodeType == nodeType).Cast<T>().ToList();
        }

        public int Count => Items().Count;
        public T this[int index] => Items()[index];

        public void Add(Node node) => owner.AppendChild(node);

        public void Clear()
        {
            foreach (T node in Items())
                node.Remove();
        }

        public int IndexOf(Node node) => Items().IndexOf(node as T);

        public T[] ToArray() => Items().ToArray();

        public IEnumerator<T> GetEnumerator() => Items().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The document range of a node; the callers only ask it to update its fields.</summary>
    public class Range
    {
        private readonly Node node;

        internal Range(Node node)
        {
            this.node = node;
        }

        public void UpdateFields() => node.Document.UpdateFields();
    }
}
