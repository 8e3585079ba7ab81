using Aspose.Words;

namespace Pelvitix.Reporting
{
    public partial class ReportField
    {
        /// <summary>
        /// Returns the first sibling after the given node that is a T, or null when there is none.
        /// </summary>
        private static T FindNextSibling<T>(Node node) where T : Node
        {
            for (Node next = node.NextSibling; next != null; next = next.NextSibling)
            {
                if (next is T)
                    return (T)next;
            }
            return null;
        }

        /// <summary>
        /// Returns the first sibling after the given node that is a T of the given node type, or null when there is none.
        /// </summary>
        private static T FindNextSibling<T>(Node node, NodeType nodeType) where T : Node
        {
            for (Node next = node.NextSibling; next != null; next = next.NextSibling)
            {
                if (next is T && next.NodeType == nodeType)
                    return (T)next;
            }
            return null;
        }
    }
}
