using System;
using System.Collections.Generic;

using Aspose.Words;
using Aspose.Words.Fields;
using Aspose.Words.Drawing;
using Aspose.Words.Tables;

namespace Pelvitix.Reporting
{
    /// <summary>
    /// Klasse stellt einen Bereich im Dokument dar. Beispiel: MERGEFIELD rBegin:rngBlock1 bis rEnd:rngBlock1
    /// 
    /// Details
    /// </summary>
    public class Range
    {
        #region Globals
        /// <summary>
        /// The name comes from the first field passed in, so both begin and end fields must carry
        /// the same FieldName to belong to this range.
        /// </summary>
        private string _RangeName = null; //Merkt sich den eigenen Namen zur schnellen Suche
        private ReportField _RangeBegin = null;
        private ReportField _RangeEnd = null;
        private bool _HasMerged = false;
        #endregion

        #region Constructors
        /// <summary>
        /// Der Bereich besteht immer aus einem Startfeld und einem Endfeld.
        /// 
        /// Details
        /// </summary>
        /// <param name="rangeField">Ein ReportField</param>
        public Range(ReportField rangeField)
        {
            // The name is taken before the field is assigned, so a range built from either an
            // rBegin or an rEnd field gets the same name.
            RangeName = rangeField.FieldName;

            //Weist dem aktuellen Range Objekt das Übergebene ReportField als Start oder Endfeld zu, je nach Typ
            this.TrySetBeginEndField(rangeField);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Name des Bereichs, wird gesetzt wenn ein ReportField übergeben wird
        /// </summary>
        public string RangeName
        {
            get { return _RangeName; }
            set { _RangeName = value; }
        }

        /// <summary>
        /// Liefert true, wenn im Merge Prozess in diesem Bereich Änderungen vorgenommen wurden.
        /// </summary>
        public bool HasMerged
        {
            get { return _HasMerged; }
            set { _HasMerged = value; }
        }

        /// <summary>
        /// Prüft ob bereits Start- und Endfeld gesetzt wurden. Ist die Prüfung erfolgreich steht dem Bereich
        /// nichts mehr im Wege.
        /// </summary>
        public bool IsComplete
        {
            // A range counts as complete only while both fields exist and neither has been removed
            // from the document, so completeness can be lost after a removal.
            get { return _RangeBegin != null && _RangeEnd != null && !_RangeBegin.IsRemoved && !_RangeEnd.IsRemoved; } 
        }

        /// <summary>
        /// Prüft ob der Range im Word Text so vorliegt, wie er eigentlich korrekt sein soll.
        /// </summary>
        public bool IsVerified
        {
            get
            {
                if (!IsComplete)
                {
                    return false;
                }
                else
                {
                    // Sections are compared by their index in the document, and paragraphs by
                    // their index inside the body.
                    Section begSect = (Section)_RangeBegin.StartNode.GetAncestor(NodeType.Section);
                    //Sollte unnötig sein, wenn das ende IMMER nach dem wird verarbeitet wird
                    Section endsect = (Section)_RangeEnd.StartNode.GetAncestor(NodeType.Section);
                    int begsectidx = begSect.ParentNode.IndexOf(begSect);
                    int endsectIdx = endsect.ParentNode.IndexOf(endsect);
                    if (begsectidx == endsectIdx)
                    {//Selbe Section
                        // Only top-level body indexes are compared, so a field in a table counts
                        // at the place of its table.
                        Node begNode = StartNode, endNode = EndNode;
                        while (begNode.ParentNode.NodeType != NodeType.Body) begNode = begNode.ParentNode;
                        while (endNode.ParentNode.NodeType != NodeType.Body) endNode = endNode.ParentNode;
                        if (begSect.Body.IndexOf(begNode) > endsect.Body.IndexOf(endNode))
                        {//Start liegt nach ende, ein Formatfehler im Template
                            // A misordered range is reported as a non-throwing error and treated
                            // as unverified, so callers skip it instead of walking backwards.
                            MergeEngine.OnMergeError(new MergeErrorEventArgs("Ungültiger Range: "+RangeName+". Endknoten befindet sich vor dem Startknoten"));
                            return false;
                        }
                    }
                    else if (begsectidx > endsectIdx)
                    {///Formatfehler
                        MergeEngine.OnMergeError(new MergeErrorEventArgs("Ungültiger Range: " + RangeName + ". Der Endknoten befindet sich in einer Section vor dem Startknoten."));
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Liefert das Starfeld des Ranges
        /// </summary>
        public ReportField RangeBegin
        {
            get { return _RangeBegin; }
        }

        /// <summary>
        /// Liefert das Endfeld des Ranges
        /// </summary>
        public ReportField RangeEnd
        {
            get { return _RangeEnd; }
        }

        /// <summary>
        /// Gives the starting point of the range, where new nodes can be inserted after
        /// </summary>
        public Node StartNode
        {
            get { return _RangeBegin.ParentParagraph; }
        }

        /// <summary>
        /// Gives the end node of the range
        /// </summary>
        public Node EndNode
        {
            get { return _RangeEnd.ParentParagraph; }
        }

        /// <summary>
        /// Gives the section of the start node
        /// </summary>
        public Section Section
        {
            get { return (Section)StartNode.GetAncestor(NodeType.Section); }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Diese Methode entscheidet ob das übergeben Feld das Start- oder endfeld des Ranges ist.
        /// 
        /// Diese Methode kann durch die übergeordnete Traversierung zum selben Range mehrfach aufgerufen werden
        /// </summary>
        /// <param name="rangeField">Ein ReportField mit FieldTyp: rBegin or rEnd</param>
        /// <returns></returns>
        public bool TrySetBeginEndField(ReportField rangeField)
        {
            // Returns false when the slot for that kind of field is already filled; the first
            // field seen wins and later duplicates are ignored.
            bool slotWasEmpty = true;
            //Aus impliziten Gründen machen wir hier nichts was nicht der Fall sein kann
            if (rangeField.FieldTyp == "rBegin")
            {
                // The assignment inside the condition stores whether the slot was empty, and that
                // value is the method's result.
                if (slotWasEmpty = (_RangeBegin == null))//Gewolltes =
                {
                    _RangeBegin = rangeField;
                }
            }
            else
            {
                if (slotWasEmpty = (_RangeEnd == null))//Gewolltes =
                {
                    _RangeEnd = rangeField;
                }
            }
            return slotWasEmpty;
        }

        /// <summary>
        /// Diese Methode führt, so vorhanden  das entfernen der Rangefelder und des inhalts aus
        /// </summary>
        /// <returns></returns>
        public void RemoveRange(bool removeAllChilds)
        {
            // With removeAllChilds the top-level nodes from begin to end, inclusive, are removed,
            // possibly across sections; otherwise only the two fields are removed, together with a
            // paragraph that becomes empty.
            if (removeAllChilds)
            {
                if (IsVerified)
                {
                    bool end = false;
                    Node currentNode = StartNode;
                    Node endNode = EndNode;
                    List<Node> stack = new List<Node>();

                    //Rennt bis zur Section die den Knoten enthält
                    while (currentNode.ParentNode.NodeType != NodeType.Body)
                    {
                        currentNode = currentNode.ParentNode;
                    }
                    while (endNode.ParentNode.NodeType != NodeType.Body)
                    {
                        endNode = endNode.ParentNode;
                    }
                    Node rangeNode = currentNode;
                    // Nodes are collected first and removed afterwards, because removing while
                    // walking would break the NextSibling chain.
                    while (!end)
                    {
                        if (rangeNode == endNode) { end = true; }
                        stack.Add(rangeNode);
                        // At the end of a body the walk continues with the first node of the next
                        // section; this requires the end to lie in a later section, which
                        // IsVerified checks.
                        if (rangeNode.NextSibling == null && !end)
                        {
                            //Nächste Section
                            Section sec = (Section)rangeNode.GetAncestor(NodeType.Section).NextSibling;
                            rangeNode = sec.Body.FirstChild;
                        }
                        else
                        {
                            rangeNode = rangeNode.NextSibling;
                        }
                    }
                    foreach (Node n in stack)
                    {
                        n.Remove();
                    }
                }
                // The fields are removed again after the block removal; if their paragraphs are
                // already gone, IsDeleted makes these calls do nothing.
                if (RangeBegin != null)
                    RangeBegin.Remove(false);
                if (RangeEnd != null)
                    RangeEnd.Remove(false);
            }
            else
            {
                if (RangeBegin != null)
                    RangeBegin.Remove(true);
                if (RangeEnd != null)
                    RangeEnd.Remove(true);
            }
        }

        /// <summary>
        /// Updates the fields in every top-level node between begin and end, walking the same way
        /// as RemoveRange; does nothing for an unverified range.
        /// </summary>
        internal void UpdateFields()
        {
            if (!IsVerified)
            {
                //Noch nichts zu machen, evtl. nur im debug modus sinivoll
                return ;
            }
            else
            {
                //Alle Knoten vom Start bis Endfeld, merken
                bool end = false;
                Node currentNode = StartNode;
                Node endNode = EndNode;
                List<Node> stack = new List<Node>();

                //Rennt bis zur Section die den Knoten enthält
                while (currentNode.ParentNode.NodeType != NodeType.Body)
                {
                    currentNode = currentNode.ParentNode;
                }
                while (endNode.ParentNode.NodeType != NodeType.Body)
                {
                    endNode = endNode.ParentNode;
                }
                Node rangeNode = currentNode;
                while (!end)
                {
                    if (rangeNode == endNode) { end = true; }
                    stack.Add(rangeNode);
                    if (rangeNode.NextSibling == null && !end)
                    {
                        //Nächste Section
                        Section sec = (Section)rangeNode.GetAncestor(NodeType.Section).NextSibling;
                        rangeNode = sec.Body.FirstChild;
                    }
                    else
                    {
                        rangeNode = rangeNode.NextSibling;
                    }
                }
                foreach (Node n in stack)
                {
                    n.Range.UpdateFields();
                }
            }
        }
        #endregion
    }
}
