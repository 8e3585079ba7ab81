/*
 * Builds small Word templates in the body of a fresh report document and runs the merge engine
 * over them. Each test writes paragraphs and tables with P and T, where parts starting with '@'
 * become MERGEFIELD fields, and registers data tables or callbacks on the merge engine. It then
 * calls Run with the ranges to merge. Run fails the test on any reported merge error or any field
 * left over. Text flattens the body into one string, so a whole result is checked in one
 * assertion.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Aspose.Words;
using Aspose.Words.Drawing;
using Aspose.Words.Fields;
using Aspose.Words.Tables;
using Pelvitix.Reporting;
using Xunit;

namespace RAC.Tests
{
    /// <summary>
    /// The report engine (Pelvitix.Reporting) on small templates built here, run as RacReport.CreateReport runs it: data tables
    /// added, ranges merged, unmerged ranges deleted, full merge; events answered with resource tables.
    /// </summary>
    public class ReportEngineTests
    {
        /// <summary>
        /// A concrete subclass whose CreateReport only returns true; each test performs the merge
        /// steps itself through Run.
        /// </summary>
        private class Report : BaseReport
        {
            public override bool CreateReport()
            {
                return true;
            }
        }

        /// <summary>
        /// xUnit creates a new class instance for every test, so each test gets its own report and
        /// document.
        /// </summary>
        private readonly Report _R = new Report();

        public ReportEngineTests()
        {
            _R.InitReport();
            // Clearing the body after InitReport means each test starts empty, and Text sees only
            // the nodes that test adds.
            Body.RemoveAllChildren();
        }

        private Body Body => _R.Document.FirstSection.Body;

        [Fact]
        public void MergedRangesKeepTheirContentUnmergedRangesAndResourcesAreDeleted()
        {
            P(Body, "@rBegin:titlepage");
            P(Body, "Title ", "@tr:Cap");
            P(Body, "@rEnd:titlepage");
            P(Body, "@rBegin:unused");
            P(Body, "Gone");
            P(Body, "@rEnd:unused");
            P(Body, "@rBegin:definitions");
            P(Body, "@event:createPageRooms");
            P(Body, "@rEnd:definitions");
            P(Body, "@rBegin:RESOURCES");
            P(Body, "Resources");
            // Column fields pick data columns by 1-based position: with data columns a,b, @col:1
            // gives Office and @col:2 gives 12.
            T(Body, "@resource:rooms+@table:rooms+@col:1|@col:2");
            P(Body, "@rEnd:RESOURCES");
            // This paragraph sits outside every range, so it survives deletion, and the full merge
            // still fills its field.
            P(Body, "End ", "@tr:Outside");
            // As RacReport answers its events: a clone of the resource table after the event field, merged with the data.
            _R.MergeEngine.EventFieldCallback += e =>
            {
                Node at = e.EventField.ParentParagraph;
                // The clone of the "rooms" resource table is inserted after the event's paragraph
                // and filled with one data row.
                _R.InsertTableText(ref at, Data("t", "a,b", new object[] { "Office", "12" }), "rooms");
                // The event field must go, because Run fails if any field is left in the document.
                e.EventField.Remove(true);
            };
            // Only titlepage and definitions are merged, so DeleteUnmergedRanges removes unused
            // and RESOURCES, taking "Gone" and "Resources" with them.
            Run("titlepage", "definitions");
            // The range marker paragraphs disappear too, leaving three lines: the title, the
            // inserted table row and the outside paragraph.
            Assert.Equal("Title Cap\n[Office|12]\nEnd Outside", Text());
        }

        [Fact]
        public void RangeEndingInATableCellIsMerged()
        {
            P(Body, "@rBegin:titlepage");
            // The end marker sits in the second cell, so the range runs from a body paragraph into
            // a table. [Cap|] shows the table kept, with the marker's cell left empty.
            T(Body, "@tr:Cap|@rEnd:titlepage");
            P(Body, "@rBegin:unused");
            P(Body, "Gone");
            P(Body, "@rEnd:unused");
            Run("titlepage");
            Assert.Equal("[Cap|]", Text());
        }

        [Fact]
        public void TableFieldFillsOneRowPerRecordFromTheLastRow()
        {
            P(Body, "@rBegin:titlepage");
            // The header row binds the table to cInf and keeps its text. The last row is the
            // template, filled once per record, so three records give three rows. @col:pInfPrjName
            // picks a column by name and @col:2 by position, and the literal "by " stays in each
            // copy.
            T(Body, "Project+@table:cInf|Company", "@col:pInfPrjName|by +@col:2");
            P(Body, "@rEnd:titlepage");
            _R.MergeEngine.AddDataSource(Data("cInf", "pInfPrjName,cInfCompany",
                new object[] { "Harbour", "Acme" }, new object[] { "Mill", "Bolt" }, new object[] { "Dock", "Crane" }));
            Run("titlepage");
            Assert.Equal("[Project|Company][Harbour|by Acme][Mill|by Bolt][Dock|by Crane]", Text());
        }

        [Fact]
        public void FieldOptionsPrePostTextUpperFirstCapAndHtml()
        {
            // In the single-row table, the first cell's \b and \f add text before and after the
            // value and \* Upper upper-cases the whole result: ann gives "TEL ANN OK". Cell 2
            // allows HTML, and \* FirstCap turns ann into Ann.
            Table table = T(Body, "@table:opt+@col:Name \\b \"Tel \" \\f \" ok\" \\* Upper|@col[AllowHtml=t;]:2|@col:Name \\* FirstCap");
            // The empty Name in the second record gives empty cells with neither the \b nor the \f
            // text, as the expected second row shows.
            _R.MergeEngine.AddDataSource(Data("opt", "Name,Note", new object[] { "ann", "<B>Total</B> 12" }, new object[] { "", "plain" }));
            Run();
            Assert.Equal("[TEL ANN OK|Total 12|Ann][|plain|]", Text());
            // The <B> part of the HTML value becomes one bold run "Total", and the rest becomes a
            // single plain run " 12".
            Run[] runs = table.Rows[0].Cells[1].GetChildNodes(NodeType.Run, true).ToArray().Cast<Run>().ToArray();
            Assert.Equal(new[] { "Total" }, runs.Where(r => r.Font.Bold).Select(r => r.Text));
            Assert.Equal(" 12", runs.Single(r => !r.Font.Bold).Text);
        }

        [Fact]
        public void FieldCodeSplitIntoRunsStaysWholeAndImageLabelsGiveEventTypeAndName()
        {
            P(Body, "@tr:Cap");
            FieldStart start = (FieldStart)Body.GetChildNodes(NodeType.FieldStart, true)[0];
            Run code = (Run)start.NextSibling;
            // The field code is split over two runs, with "Cap " moved into a new run.
            // MergeFieldCode must still return the joined code.
            code.Text = " MERGEFIELD tr:";
            code.ParentNode.InsertAfter(new Run(_R.Document, "Cap "), code);
            Assert.Equal(" MERGEFIELD tr:Cap ", ReportField.Create(start).MergeFieldCode);
            Paragraph images = new Paragraph(_R.Document);
            Body.AppendChild(images);
            // An alternative text with a colon is split into event type and name: "ied:Logo" gives
            // ied and Logo. Without a colon, as in "Photo", the type is empty.
            images.AppendChild(new Shape(_R.Document, ShapeType.Image) { AlternativeText = "ied:Logo" });
            images.AppendChild(new Shape(_R.Document, ShapeType.Image) { AlternativeText = "Photo" });
            List<string> events = new List<string>();
            _R.MergeEngine.TemplateImageCallback += e => { events.Add(e.EventTyp + "/" + e.EventName); return true; };
            Run();
            // The callback is raised once per image, in document order.
            Assert.Equal(new[] { "ied/Logo", "/Photo" }, events);
            Assert.Equal("Cap\n", Text());
        }

        /// <summary>The steps of RacReport.CreateReport after its ranges; no merge error and no field may remain.</summary>
        private void Run(params string[] ranges)
        {
            List<string> errors = new List<string>();
            MergeErrorHandler onError = (o, e) => errors.Add(e.ErrorMessage);
            // MergeError is a static event, so the handler is removed in finally. Otherwise later
            // tests would keep adding to this list.
            MergeEngine.MergeError += onError;
            try
            {
                foreach (string range in ranges)
                    _R.MergeEngine.Execute_RangeMerge(range);
                _R.MergeEngine.DeleteUnmergedRanges();
                _R.MergeEngine.Execute_FullMerge(true, true);
            }
            finally
            {
                MergeEngine.MergeError -= onError;
            }
            Assert.Empty(errors);
            Assert.Empty(_R.Document.GetChildNodes(NodeType.FieldStart, true).ToArray());
        }

        /// <summary>A paragraph of text parts and fields ("@code" is a MERGEFIELD with that code).</summary>
        private void P(CompositeNode parent, params string[] parts)
        {
            Paragraph p = new Paragraph(_R.Document);
            parent.AppendChild(p);
            foreach (string part in parts)
            {
                // Parts starting with '@' become a field whose code is the rest of the part. Other
                // parts become plain runs.
                if (part.StartsWith("@"))
                {
                    // The field lands after what p already holds, as "Title " before Cap in the
                    // first test shows.
                    _R.Pen.MoveTo(p);
                    _R.Pen.InsertField(" MERGEFIELD " + part.Substring(1) + " ", "«" + part + "»");
                }
                else
                    p.AppendChild(new Run(_R.Document, part));
            }
        }

        /// <summary>A table, one string per row: cells split by '|', a cell's parts by '+'.</summary>
        private Table T(CompositeNode parent, params string[] rows)
        {
            Table table = new Table(_R.Document);
            parent.AppendChild(table);
            foreach (string row in rows)
            {
                Row r = new Row(_R.Document);
                table.AppendChild(r);
                // Each cell gets exactly one paragraph built from its '+' parts.
                foreach (string cell in row.Split('|'))
                {
                    Cell c = new Cell(_R.Document);
                    r.AppendChild(c);
                    P(c, cell.Split('+'));
                }
            }
            return table;
        }

        private static DataTable Data(string name, string columns, params object[][] rows)
        {
            DataTable t = new DataTable(name);
            foreach (string column in columns.Split(','))
                t.Columns.Add(column);
            foreach (object[] row in rows)
                t.Rows.Add(row);
            return t;
        }

        /// <summary>The body: paragraphs by lines, tables as [cell|cell] per row.</summary>
        private string Text()
        {
            // Body children are joined by "\n". Rows of a table are concatenated with no
            // separator, each shown as [cell|cell].
            return string.Join("\n", Body.Select(n => n is Table t
                ? string.Concat(t.Rows.Select(r => "[" + string.Join("|", r.Cells.Select(c => c.GetText())) + "]"))
                : n.GetText()));
        }
    }
}
