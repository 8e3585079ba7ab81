// Small stand-in for the commercial Aspose.Words library (it needs a paid licence), written from the
// calls in Pelvitix/Reporting and RacReport.cs. This file: tables, rows and cells; their formatting
// is kept as the WordprocessingML property elements of the DOCX.
using System.Xml.Linq;

namespace Aspose.Words.Tables
{
    public class Table : CompositeNode
    {
        internal XElement TblPr;
        internal XElement TblGrid;

        public Table(Document doc) : base(doc) { }

        public override NodeType NodeType => NodeType.Table;
        public Row FirstRow => (Row)FirstChild;
        public NodeCollection<Row> Rows => new NodeCollection<Row>(this, NodeType.Row, false);

        protected override Node CloneShallow()
        {
            Table copy = (Table)base.CloneShallow();
            copy.TblPr = Docx.X.Copy(TblPr);
            copy.TblGrid = Docx.X.Copy(TblGrid);
            return copy;
        }
    }

    public class Row : CompositeNode
    {
        internal XElement TblPrEx;
        internal XElement TrPr;

        public Row(Document doc) : base(doc) { }

        public override NodeType NodeType => NodeType.Row;
        public NodeCollection<Cell> Cells => new NodeCollection<Cell>(this, NodeType.Cell, false);

        protected override Node CloneShallow()
        {
            Row copy = (Row)base.CloneShallow();
            copy.TblPrEx = Docx.X.Copy(TblPrEx);
            copy.TrPr = Docx.X.Copy(TrPr);
            return copy;
        }
    }

    public class Cell : Story
    {
        internal XElement TcPr;

        public Cell(Document doc) : base(doc) { }

        public override NodeType NodeType => NodeType.Cell;
        public NodeCollection<Table> Tables => new NodeCollection<Table>(this, NodeType.Table, false);

        /// <summary>A cell must end with a paragraph.</summary>
        public void EnsureMinimum()
        {
            if (!(LastChild is Paragraph))
                AppendChild(new Paragraph(Document));
        }

        protected override Node CloneShallow()
        {
            Cell copy = (Cell)base.CloneShallow();
            copy.TcPr = Docx.X.Copy(TcPr);
            return copy;
        }
    }
}
