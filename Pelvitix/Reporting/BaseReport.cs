/*
 * Builds Word documents with Aspose.Words as the shared base for concrete reports, which implement
 * CreateReport. A report sets ReportTemplate, TargetFormat and then TargetFileName, and calls
 * InitReport. InitReport loads the license, creates the MergeEngine, and opens the template or a
 * blank Document with a DocumentBuilder on it. The report then adds content and calls FinishReport
 * to save. The Insert methods take the node to insert after by ref and move it to the last node
 * they add, so consecutive calls lay content out in call order. InsertDocument splices other
 * documents in as sections, optionally wrapped in rBegin/rEnd merge fields.
 */
using Aspose.Words;
using Aspose.Words.Fields;
using Aspose.Words.Tables;
using Pelvitix.Reporting.DataSources;
using Pelvitix.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

namespace Pelvitix.Reporting
{
	public abstract class BaseReport
	{
		/// <summary>
		/// Created up front; InitReport calls SetLicense on whatever instance this property holds
		/// at that moment.
		/// </summary>
		private License _License = new License();

		private ITranslation _Translator;

		/// <summary>
		/// Defaults to Docx; its enum name is used as the extension whenever a file name has none.
		/// </summary>
		private SaveFormat _TargetFormat = SaveFormat.Docx;

		private string _ReportTemplate;

		private Document _Document;

		private DocumentBuilder _Pen;

		private string _TargetFileName;

		private MergeEngine _MergeEngine;

		/// <summary>
		/// Implemented by concrete reports; nothing in this class calls it.
		/// </summary>
		public abstract bool CreateReport();

		public License License
		{
			get
			{
				return _License;
			}
			set
			{
				this._License = value;
			}
		}

		public SaveFormat TargetFormat
		{
			get
			{
				return _TargetFormat;
			}
			set
			{
				this._TargetFormat = value;
			}
		}

		public string TargetFileName
		{
			get
			{
				return _TargetFileName;
			}
			set
			{
				// Null or whitespace leaves the previous name in place. A name without an
				// extension gets the current format's enum name, e.g. "out" with Docx becomes
				// "out.Docx", so TargetFormat must be set first; changing it later does not
				// rename.
				if (!stringV2.IsNullOrWhiteSpace(value))
				{
					if (System.IO.Path.HasExtension(value))
					{
						this._TargetFileName = value;
					}
					else
					{
						this._TargetFileName = System.IO.Path.ChangeExtension(value, TargetFormat.ToString());
					}
				}
			}
		}

		public Document Document
		{
			get
			{
				return _Document;
			}
			set
			{
				this._Document = value;
			}
		}

		public DocumentBuilder Pen
		{
			get
			{
				return _Pen;
			}
			set
			{
				this._Pen = value;
			}
		}

		public ITranslation Translator
		{
			get
			{
				return _Translator;
			}
			set
			{
				this._Translator = value;
			}
		}

		public string ReportTemplate
		{
			get
			{
				return _ReportTemplate;
			}
			set
			{
				// Cleared before validation, so null or whitespace resets to no template, and a
				// missing file throws with the template left unset.
				this._ReportTemplate = null;
				if (!stringV2.IsNullOrWhiteSpace(value))
				{
					if (!System.IO.File.Exists(value))
					{
						throw new Exception("File not found: " + value);
					}
					this._ReportTemplate = value;
				}
			}
		}

		public MergeEngine MergeEngine
		{
			get
			{
				return _MergeEngine;
			}
			set
			{
				this._MergeEngine = value;
			}
		}

		public void InitReport()
		{
			License.SetLicense("Aspose.Words.lic");
			// The engine receives this report. ReportTemplate must be set before this call for the
			// template to be opened. Every Insert method relies on the Document and Pen created
			// here.
			MergeEngine = new MergeEngine(this);
			if (ReportTemplate != null)
			{
				Document = new Document(ReportTemplate);
			}
			else
			{
				Document = new Document();
			}
			// Pen is bound to this Document; assigning a new Document later does not move the
			// builder to it.
			Pen = new DocumentBuilder(Document);
		}

		public void FinishReport()
		{
			SaveReport(TargetFileName);
		}

		public void SaveReport(string fileName)
		{
			// Same extension rule as TargetFileName, but using the format current at save time.
			if (!System.IO.Path.HasExtension(fileName))
			{
				fileName = System.IO.Path.ChangeExtension(fileName, _TargetFormat.ToString());
			}
			Document.Save(fileName, _TargetFormat);
		}

		public void InsertCaption(ref Node insertAfterNode, string caption, bool withBreakLine, Style style)
		{
			// Captured once, so the spacer and caption become siblings of the original node.
			CompositeNode parentNode = insertAfterNode.ParentNode;
			if (withBreakLine)
			{
				// Blank spacer paragraph; the ref node advances to it so the caption lands after
				// it.
				Paragraph emptyParagraph = new Paragraph(Document);
				insertAfterNode = parentNode.InsertAfter(emptyParagraph, insertAfterNode);
			}
			Paragraph paragraph = new Paragraph(Document);
			paragraph.ParagraphFormat.Style = style;
			paragraph.AppendChild(new Run(Document, caption));
			insertAfterNode = parentNode.InsertAfter(paragraph, insertAfterNode);
		}

		public void InsertCaption(ref Node insertAfterNode, string text, bool withBreakLine, bool bold)
		{
			CompositeNode parentNode = insertAfterNode.ParentNode;
			if (withBreakLine)
			{
				Paragraph emptyParagraph = new Paragraph(Document);
				insertAfterNode = parentNode.InsertAfter(emptyParagraph, insertAfterNode);
			}
			Paragraph paragraph = new Paragraph(Document);
			// Keeps the caption on the same page as whatever follows it, e.g. a table.
			paragraph.ParagraphFormat.KeepWithNext = true;
			paragraph.ParagraphFormat.KeepTogether = true;
			Run run = new Run(Document, text);
			run.Font.Bold = bold;
			paragraph.AppendChild(run);
			insertAfterNode = parentNode.InsertAfter(paragraph, insertAfterNode);
		}

		public Table InsertTableText(ref Node insertAfterNode, DataTable dt, string resourceName, string panelName = null)
		{
			// Tries the panel-specific resource first, e.g. "Costs" with panel "A" looks up
			// "Costs_A" and falls back to "Costs" when that yields null.
			Table tableResource = GetTableResource(resourceName, panelName);
			InsertTableAndMerge(ref insertAfterNode, tableResource, dt);
			// Returns the same Table instance that InsertTableAndMerge placed in the document.
			return tableResource;
		}

		public Table GetTableResource(string resourceName, string panelName)
		{
			Table Result = null;
			if (panelName != null)
			{
				Result = MergeEngine.GetResource($"{resourceName}_{panelName}");
			}
			if (Result == null)
			{
				Result = MergeEngine.GetResource(resourceName);
			}
			return Result;
		}

		public void InsertTableAndMerge(ref Node insertAfterNode, Table table, DataTable dt)
		{
			_ = insertAfterNode.ParentNode;
			// The data source is built from dt before the table is placed.
			IDataSource dataSource = MergeEngine.CreateDataSource(dt);
			insertAfterNode = insertAfterNode.ParentNode.InsertAfter(table, insertAfterNode);
			// Afterwards the insertion point is whatever Merge_Table returns rather than the
			// table, so later content follows the merged result.
			insertAfterNode = MergeEngine.Merge_Table(table, dataSource);
		}

		public void InsertText(ref Node insertAfterNode, string text)
		{
			CompositeNode parentNode = insertAfterNode.ParentNode;
			Paragraph paragraph = null;
			// Null inserts nothing and leaves the node unchanged; an empty string still adds an
			// empty paragraph.
			if (text != null)
			{
				paragraph = new Paragraph(Document);
				paragraph.AppendChild(new Run(Document, text));
				insertAfterNode = parentNode.InsertAfter(paragraph, insertAfterNode);
			}
		}

		public void InsertTextCell(Cell cell, string text, bool keepParagraphFormat = false)
		{
			// Cloning the first run keeps its font formatting for the new text; the cell's first
			// paragraph must contain at least one run or the index fails.
			Run run = (Run)cell.FirstParagraph.Runs[0].Clone(isCloneChildren: true);
			// A childless clone keeps paragraph formatting without the old text; it is taken
			// before the cell is emptied.
			Node paragraphClone = (keepParagraphFormat ? cell.FirstParagraph.Clone(isCloneChildren: false) : null);
			run.Text = text;
			cell.RemoveAllChildren();
			if (keepParagraphFormat)
			{
				cell.AppendChild(paragraphClone);
			}
			else
			{
				// Gives the emptied cell one plain paragraph to receive the run.
				cell.EnsureMinimum();
			}
			cell.Paragraphs[0].AppendChild(run);
		}

		public Section InsertBodyNodes(Document dstDoc, bool insertBefore, Section srcSection, Section refChild)
		{
			// Cloning refChild copies its page setup, headers and footers; the body is then
			// emptied so only srcSection's body content fills it.
			Section newSection = (Section)refChild.Clone(isCloneChildren: true);
			newSection.Body.ChildNodes.Clear();
			Node insertedNode;
			if (!insertBefore)
			{
				insertedNode = refChild.ParentNode.InsertAfter(newSection, refChild);
			}
			else
			{
				insertedNode = dstDoc.InsertBefore(newSection, refChild);
			}
			// Each top-level body node is deep-imported with its source formatting; srcSection's
			// headers and footers are not carried over.
			for (Node srcNode = srcSection.Body.FirstChild; srcNode != null; srcNode = srcNode.NextSibling)
			{
				Node importedNode = dstDoc.ImportNode(srcNode, true, ImportFormatMode.KeepSourceFormatting);
				newSection.Body.AppendChild(importedNode);
			}
			return (Section)insertedNode;
		}

		public List<Section> InsertDocument(Document srcDoc, string nameOfRange, int sectionPosition = -1, bool usePageFormat = false, bool useOnlyContentOfBody = false, string sessionID = null)
		{
			List<Section> insertedSections = new List<Section>();
			Document document = Document;
			// -1 appends after the last section; any other value inserts every source section
			// before the section at that index.
			Node anchorNode = ((sectionPosition != -1) ? document.Sections[sectionPosition] : document.LastSection);
			Node insertedSection = null;
			bool isFirstSection = true;
			int position = -1;
			foreach (Section srcSection in srcDoc)
			{
				Node importedSection = document.ImportNode(srcSection, true, ImportFormatMode.KeepSourceFormatting);
				if (sectionPosition == -1)
				{
					if (useOnlyContentOfBody)
					{
						insertedSection = InsertBodyNodes(document, insertBefore: false, srcSection, (Section)anchorNode);
					}
					else
					{
						insertedSection = anchorNode.ParentNode.InsertAfter(importedSection, anchorNode);
					}
				}
				else if (useOnlyContentOfBody)
				{
					insertedSection = InsertBodyNodes(document, insertBefore: true, srcSection, (Section)anchorNode);
				}
				else
				{
					insertedSection = document.InsertBefore(importedSection, anchorNode);
				}
				// Carries over the source section break type, which matters when the section is a
				// clone of the anchor from InsertBodyNodes.
				if (((Section)insertedSection).PageSetup.SectionStart != srcSection.PageSetup.SectionStart)
				{
					((Section)insertedSection).PageSetup.SectionStart = srcSection.PageSetup.SectionStart;
				}
				// The rBegin field is written once, at the start of the first inserted section's
				// body.
				if (isFirstSection)
				{
					if (nameOfRange != null)
					{
						position = document.Sections.IndexOf(insertedSection);
						Pen.MoveToSection(position);
						// Field code and displayed result share the name "rBegin:" plus
						// nameOfRange, the form FieldTypes.RangeBegin describes.
						Pen.InsertField($" MERGEFIELD rBegin:{nameOfRange} ", $"«rBegin:{nameOfRange}»");
						Pen.InsertParagraph();
					}
					isFirstSection = false;
				}
				// Copies paper size and margins from the anchor; when appending, that is the
				// previously inserted section, which already holds the copied values.
				if (usePageFormat)
				{
					((Section)insertedSection).PageSetup.PaperSize = ((Section)anchorNode).PageSetup.PaperSize;
					((Section)insertedSection).PageSetup.PageHeight = ((Section)anchorNode).PageSetup.PageHeight;
					((Section)insertedSection).PageSetup.PageWidth = ((Section)anchorNode).PageSetup.PageWidth;
					((Section)insertedSection).PageSetup.BottomMargin = ((Section)anchorNode).PageSetup.BottomMargin;
					((Section)insertedSection).PageSetup.TopMargin = ((Section)anchorNode).PageSetup.TopMargin;
					((Section)insertedSection).PageSetup.LeftMargin = ((Section)anchorNode).PageSetup.LeftMargin;
					((Section)insertedSection).PageSetup.RightMargin = ((Section)anchorNode).PageSetup.RightMargin;
				}
				// Moving the anchor keeps source order when appending; a fixed anchor also keeps
				// it, e.g. S1 and S2 before section 3 give S1, S2, then the old section 3.
				if (sectionPosition == -1)
				{
					anchorNode = insertedSection;
				}
				insertedSections.Add((Section)insertedSection);
			}
			if (nameOfRange != null)
			{
				// The rEnd field goes after the last body node of the last inserted section,
				// closing the range.
				Pen.MoveTo(((Section)insertedSection).Body.LastChild);
				Pen.InsertField($" MERGEFIELD rEnd:{nameOfRange} ", $"«rEnd:{nameOfRange}»");
			}
			return insertedSections;
		}
	}
}
