using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Aspose.Words.Fields;
using Aspose.Words;
using System.Text.RegularExpressions;


namespace Pelvitix.Reporting
{
    /// <summary>
    /// Diese Klasse repräsentiert ein MERGEFIELD im einem Reporting-Template (MS Word).
    /// 
    /// Dies bedeutet, dass eine Instanz diser Klasse an bestimmter Stelle (FieldStart->FieldSeparator->FieldEnd)
    /// im Template nach dem Reporting austausch vorliegt oder nicht.
    /// 
    /// Details
    /// </summary>
    public partial class ReportField
    {
        private Node _FieldStart = null;
        private Node _FieldSeparator = null;
        private Node _FieldEnd = null;
        /// <summary>
        /// The field code of a field created from a string, which has no nodes.
        /// </summary>
        private string _MergeFieldCode = null;

        /// <summary>
        /// Zeichenkette, mit der das Feld ersetzt wird
        /// </summary>
        private string _TargetContent = null;

       /// <summary>
       /// Enthält die Optionssätze eines MERGEFIELDs vom Typ ReportOption
       /// </summary>
        public Dictionary<string, string> Options = null;
        Match RegExResult = null;

        #region Constructors and supporting static methods
        /// <summary>
        /// Default Konstruktor, der private ist. 
        /// Die Instantiierung erfolgt über statische Fabrikmethoden
        /// </summary>
        private ReportField()
        {
        }

        /// <summary>
        /// Diese Methode Erstellt eine Instanz von ReportField anhand eines FieldCodes der von Word standardmäßig 
        /// in ein MERGEFIELD gelegt wird.
        /// 
        /// Default FieldCode Beispiele
        /// 
        /// MERGEFIELD XTr:diesesfeld
        /// 
        /// Gibt null zurück, wenn übergebener Parameter leer ist
        /// </summary>
        /// <param name="fieldString">Variable fieldStart:nameDesFeldes</param>
        /// <returns></returns>
        public static ReportField Create(string fieldString)
        {
            ReportField reportField = null;
            // A null or blank string yields null.
            if (!stringV2.IsNullOrWhiteSpace(fieldString))
            {
                reportField = new ReportField();
                try
                {
                    // This path sets no nodes: the field code is kept as text. A string that does
                    // not match the convention leaves the setters nothing to replace, so they
                    // throw and the catch returns null.
                    reportField._MergeFieldCode = "MERGEFIELD " + fieldString;
                    reportField.UpdateRegEx();
                    reportField.MergeFieldName = fieldString;

                    // Only the first two parts of "Typ:Name" are used; any further colons are
                    // ignored.
                    if (fieldString.Contains(":"))
                    {
                        string[] param = fieldString.Split(':');
                        reportField.FieldTyp = param[0];
                        reportField.FieldName = param[1];
                    }
                    else
                    {
                        //Keine gültige Konvention für Felder
                        reportField.FieldTyp = "unknown";
                    }
                    return reportField;
                }
                catch (Exception)
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

      /// <summary>
      /// Diese Methode  Erstellt eine Instanz von ReportField anhand des FieldStartknotens.
      /// 
      /// Gibt null wenn es sich nicht um einen MERGEFIELD knoten handelt.
      /// </summary>
      /// <param name="fieldStart">
      /// Ein Knoten vom Typ Start (FieldStart)
      /// </param>
      /// <returns></returns>
        public static ReportField Create(FieldStart fieldStart)
        {
            // Only MERGEFIELD starts are accepted; a field without a separator is rejected because
            // the code text is read up to that separator.
            if (fieldStart != null && fieldStart.FieldType.Equals(FieldType.FieldMergeField))
            {
                ReportField reportField = new ReportField();
                reportField._FieldStart = fieldStart;
                reportField._FieldSeparator = FindNextSibling<Node>(reportField._FieldStart, NodeType.FieldSeparator);
                if (reportField._FieldSeparator == null)
                    return null;
                reportField._FieldEnd = FindNextSibling<Node>(reportField._FieldSeparator, NodeType.FieldEnd);

                //Get Match with regex
                reportField.RegExResult = regEx.Match(reportField.MergeFieldCode);
                if (reportField.RegExResult.Success)
                {
                    // Assigning the current type to itself rewrites the code through the mapping
                    // in FieldTypes.MappingForFieldTypes when the type has an entry there, so
                    // short aliases are normalized into the document.
                    reportField.FieldTyp = reportField.FieldTyp;
                    if (reportField.RegExResult.Groups[@"Options"].Captures.Count > 0)
                    {
                        reportField.Options = new Dictionary<string, string>();
                        string key; string value;
                        foreach (Capture snippet in reportField.RegExResult.Groups[@"Options"].Captures)
                        {
                            // Each option capture has the form key=value, guaranteed by the regex;
                            // a repeated key makes Add throw.
                            key = snippet.Value.Substring(0, snippet.Value.IndexOf("="));
                            value = snippet.Value.Substring(snippet.Value.IndexOf("=") + 1);
                            reportField.Options.Add(key, value);
                        }
                    }
                    // Returns null when the field code does not match the naming convention, so
                    // non-report merge fields are skipped.
                    return reportField;
                }

            }
            //Auch bei Fehlern
            return null;
        }
        #endregion Constructors

        #region Propertys
        /// <summary>
        /// Gets/Sets the inner XML of the MERGEFIELD.
        ///  
        /// Remarks: Raises "Document was modified" Exception, when the modification no more in sync
        /// 
        /// Also beware, that when you set only parts of the "MERGEFIELD [...] \* MergeFormat" as value 
        /// and not the whole thing than the doc build up might be false and therefore the internal regex will not
        /// match and make errors.
        /// 
        /// To get rid of it, just create a new instance.
        /// 
        /// ReportField values such as FieldTyp, FieldValue ... always only display the results of 
        /// their regex matches.  
        /// </summary>
        public string MergeFieldName
        {
            // Reads from the last regex match, so the value stays stale until UpdateRegEx runs
            // after a change.
            get { return RegExResult.Groups[@"MergeFieldName"].Value;  }
            set {
                    // Replace substitutes every occurrence, so a name that also appears elsewhere
                    // in the code, for example in PreText, is changed there too.
                    MergeFieldCode = this.MergeFieldCode
                         .Replace(MergeFieldName, value);
                    this.UpdateRegEx();
                }
        }
        
        /// <summary>
        /// Liefert die InnerXML des gesamten MERGEFIELDs. 
        /// 
        /// Bei Zuweisung wird das gesamte Feld selvst (ohne anstoßendes Leerzeichen) überschrieben, d.h. die  evtl. enthaltenen 
        /// FieldSchalter/Optionen usw. werden entfernt.
        /// 
        /// Beispiel MERGEFIELD FieldTyp:NameDesFeldes \@ dd.MM.yyyy \b davor \f oen ist das ganze
        /// </summary>
        public string MergeFieldCode
        {
            // The code text is every node between the FieldStart and the separator; both must
            // share a parent or an ArgumentException is thrown. A field without nodes keeps it as text.
            get { return _FieldStart == null ? _MergeFieldCode : GetTextSameParent(_FieldStart.NextSibling,_FieldSeparator); }
            set
            {
                // The code goes into the first run after the FieldStart; the runs Word may have
                // split it into after that are removed.
                if (_FieldStart == null)
                    _MergeFieldCode = value;
                else
                    ReplaceFieldCode(value);
            }
        }

        /// <summary>
        /// Bei Zuweisung erste Gruppe im Regulären Ausdruck, das Featuretyp
        /// </summary>
        public string FieldTyp
        {
            get { return RegExResult.Groups[@"FieldTyp"].Value; }
            set {
                // Unknown types are ignored; only types listed in the mapping are rewritten to
                // their mapped name.
                if (!string.IsNullOrEmpty(value)
                    && FieldTypes.MappingForFieldTypes.ContainsKey(value))
                {
                    string newTyp = "unknown";
                    FieldTypes.MappingForFieldTypes.TryGetValue(value, out newTyp);
                    // The text is replaced wherever it occurs, so a type string that also appears
                    // in the field name is changed there as well.
                    MergeFieldCode = this.MergeFieldCode.Replace(FieldTyp, newTyp);
                    UpdateRegEx();
                }
                }	 
        }

        /// <summary>
        /// Bei Zuweisung zweite Gruppe im Regulären Ausdruck, der Fieldname
        /// </summary>
        public string FieldName
        {
            get { return RegExResult.Groups[@"FieldName"].Value; }
            // Like the other setters, this replaces all occurrences and then parses again.
            set { MergeFieldCode = this.MergeFieldCode.Replace(FieldName, value); UpdateRegEx(); }
        }

        /// <summary>
        /// Get all Formatsnippets which are contained in the MergeFields \f
        /// 
        /// There must be a '\f' between those instructions.
        /// </summary>
        public List<string> FormatOptions
        {
            // Collects every \* switch value; for "\* MERGEFORMAT \* Upper" the list is
            // MERGEFORMAT and Upper.
            get
            {
                List<string> result = new List<string>();
                foreach (Capture w in this.RegExResult.Groups[@"Format"].Captures)
                {
                    result.Add(w.ToString());
                }
                return result;
            }
        }
        
        public string PreText
        {
            //Umwandeln in anzuzeigenden Text
            get { return Regex.Unescape(RegExResult.Groups[@"PreText"].Value); }
        }

        public string PostText
        {
            //Umwandeln in anzuzeigenden Text
            get { return Regex.Unescape(RegExResult.Groups[@"PostText"].Value); }
        }

        /// <summary>
        /// Bei Zuweisung Wert, der anstelle des MERGEFIELDs eingefügt wird.
        /// </summary>
        public string TargetContent
        {
            set { _TargetContent = value; }
            get { return _TargetContent; }
        }

        /// <summary>
        /// Liefert den Knoten des ersten Feldstarts
        /// </summary>
        public Node StartNode
        {
            get { return _FieldStart; }
        }

        
        /// <summary>
        /// Liefert den Knoten des Field Ends (FieldEnd)
        /// </summary>
        public Node EndNode
        {
            get { return _FieldEnd; }
        }

        /// <summary>
        /// Liefert zum MERGEFIELD das Word-Document
        /// </summary>
        public Aspose.Words.Document Document
        {
            get { return (Aspose.Words.Document)_FieldStart.Document; }
        }

        /// <summary>
        /// Liefert den Elternknoten des FieldStartknotens, ein Paragraph object
        /// </summary>
        public Aspose.Words.Paragraph ParentParagraph
        {
            get { return ((FieldStart)_FieldStart).ParentParagraph; }
        }

        /// <summary>
        /// Liefert true wenn das Feld entweder vollständig oder zum Teil Gelöscht wurde.
        /// 
        /// Wird nachträglich in der Farbbearbeitung als gelöscht optisch markiert, so zählt es nicht, da es technisch gesehen noch da ist.
        /// </summary>
        public bool IsRemoved
        {
            get
            {
                // True when the start node has been detached or has no next sibling, or when it no
                // longer belongs to any section.
                if (this.IsDeleted || this.IsNotInDocument)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Liefert true, wenn das Feld weder als teilweise noch als ganzes Element des Dokuments vorhanden ist.
        /// </summary>
        public bool IsDeleted
        {
            get
            {
                if (_FieldStart == null || _FieldStart.NextSibling == null)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Infomiert über ein feld welches zwar technisch gesehen nicht gelöscht wurde, sonder das in der Farbbearbeitung entfernt wurde.
        /// 
        /// Hierbei wurde das Feld lediglich aus den Eltern entfernt.
        /// </summary>
        public bool IsNotInDocument
        {
            get
            {
                // Throws if _FieldStart is null, so IsRemoved checks IsDeleted first and the ||
                // stops before this is reached.
                if (_FieldStart.GetAncestor(NodeType.Section) == null)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Liefert true, wenn das Feld beim Parsen mit der Regex Formatoptionen gefunden hat.
        /// </summary>
        public bool HasOptions
        {
            get { return !(Options == null);  }
        }
        #endregion Propertys

        private void UpdateRegEx()
        {
            RegExResult = regEx.Match(this.MergeFieldCode);
        }

        /// <summary>
        /// Diese Methode ruft die aktuelle Schriftart des Feldes ab.
        /// </summary>
        public Font GetFieldFont()
        {
            // Takes the font of the first run after the separator, meaning the displayed result;
            // this throws if the result has no run.
            return FindNextSibling<Run>( _FieldSeparator).Font;
        }

        /// <summary>
        /// Diese Methode erstellt einen klon des Runs, welcherh zwischen Fieldstart und Fieldseparator liegt.
        /// 
        /// Bei Bedarf, immer nach der Zuweisung des Targetcontents aufrufen
        /// </summary>
        /// <returns></returns>
        public Run GetFieldResultRun()
        {
            // Clone(false) copies the run and its formatting, so inserted text looks like the
            // field result.
            return (Run)FindNextSibling<Run>(_FieldSeparator).Clone(false);
        }

        /// <summary>
        /// Diese Methode erstellt einen klon des Runs, welches das MergeField enthält.
        /// </summary>
        /// <returns></returns>
        public Run GetFieldCodeRun()
        {
            return (Run)FindNextSibling<Run>(_FieldStart).Clone(false);
        }

        /// <summary>
        /// Diese Methode Fügt, wenn TargetContent gesetzt wird den eingestellten Formatierung nach am Ende (EndNode)
        /// des Fields den Inhalt ein.
        /// 
        /// Wird removeAfterMerge gesetzt wird das Feld aus dem Template gelöscht.
        /// </summary>
        /// <param name="removeAfterMerge">true entfernt das MergeField nach dem Austausch.
        /// </param>
        public void Merge(bool removeAfterMerge)
        {
            // An empty or null TargetContent inserts nothing; the field can still be removed.
            if (!String.IsNullOrEmpty(TargetContent))
            {
                Run resultRun = GetFieldResultRun();
                resultRun.Text = TargetContent;
                // The new run goes after the FieldEnd, so it survives when the field nodes are
                // later removed.
                ParentParagraph.InsertAfter(resultRun, EndNode);
            }
            if (removeAfterMerge)
            {
                Remove(false);
            }
        }

        /// <summary>
        /// Remove all nodes from field start to end
        /// 
        /// If deleteEmtpyParagraph is set, FieldParagraph of a field will be deleted when residual nodes are gone.
        /// </summary>
        public void Remove(bool deleteEmtpyParagraph)
        {
            // A second call does nothing, because the node references are cleared below.
            if (!this.IsDeleted)
            {
                //World around aspose store field elements int various
                //spans. First step remove the with the end mark
                Paragraph fieldParagraph = ParentParagraph;
                // Removes every sibling up to the FieldEnd, then the FieldEnd itself, then the
                // start; a FieldEnd from a nested field ends the loop early.
                while (_FieldStart.NextSibling.NodeType != NodeType.FieldEnd)
                {
                    _FieldStart.NextSibling.Remove();
                }
                _FieldStart.NextSibling.Remove();
                _FieldStart.Remove();
                _FieldStart = null;
                _FieldSeparator = null;
                _FieldEnd = null;
                // The paragraph is taken before removal, because ParentParagraph needs the start
                // node, which is cleared afterwards.
                if (deleteEmtpyParagraph && !fieldParagraph.HasChildNodes)
                {
                    fieldParagraph.Remove();
                }
            }
        }

        /// <summary>
        /// Overwrites the text of the run following the FieldStart with the given field code and
        /// removes the other nodes of the code up to the separator.
        /// </summary>
        private void ReplaceFieldCode(string mergeFieldCode)
        {
            //Get Span Element, perhaps its wise to change text element if it is only one element after start field separator
            Run txt = (Run)_FieldStart.NextSibling;
            txt.Text = mergeFieldCode;
            while (txt.NextSibling != _FieldSeparator)
                txt.NextSibling.Remove();
        }

        /// <summary>
        /// Returns the text between the given nodes.
        /// </summary>
        private static string GetTextSameParent(Node startNode, Node endNode)
        {
            // Passing null as endNode skips the parent check, and the loop then runs to the end of
            // the sibling chain.
            if (endNode != null && startNode.ParentNode != endNode.ParentNode)
                throw new ArgumentException("Start and end nodes are expected to have the same parent.");

            StringBuilder builder = new StringBuilder();
            // Throws a NullReferenceException if endNode is not reached before the siblings run
            // out.
            for (Node node = startNode; !node.Equals(endNode); node = node.NextSibling)
            {
                builder.Append(node.GetText());
            }
            return builder.ToString();
        }

        /// <summary>
        /// Obtain the hashcode of the underlying FieldStart node.
        /// </summary>
        public override int GetHashCode()
        {
            // Identity rests on the FieldStart node; after Remove the start is null and
            // GetHashCode throws, so removed fields must not be used as dictionary keys.
            return this._FieldStart.GetHashCode();
        }

        /// <summary>
        /// Indicates whether the current ReportField is equal to another ReportField.
        /// </summary>
        /// <param name="obj">A ReportField to compare with the current instance.</param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            ReportField that = obj as ReportField;
            // Two instances are equal only when they wrap the same FieldStart node object.
            if (that != null && _FieldStart == that._FieldStart)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Dies Variable trägt den regulären Ausdruck zum analysieren des Fields
        /// 
        /// Jede Gruppe hat einen Namen, der im Kontextmenu (Expression Evaluator) in die Watch kopiert werden kann.
        /// Dann kann man sich auch die Captures jeder Gruppe anzeigen lassen.
        /// </summary>
        private const string regexPattern = @"MERGEFIELD[\s]+ 
                                        [\""]?
                                        (?<MergeFieldName>
                                        (?<FieldTyp>[\w]+)
                                        ([\[] ((?<Options>[\w]+=[\w$,]+)[;][\s]?)+ [\]])? 
                                        [:] (?<FieldName>[\w]+) 
                                        )[\""]? [\s]*
                                        ( 
                                        ((\\b[\s]+[\""](?<PreText>.+?)[\""] [\s]+) | (\\b[\s]+(?<PreText>[^\s]+) [\s]+)) | 
                                        ((\\f[\s]+[\""](?<PostText>.+?)[\""] [\s]+) | (\\f[\s]+(?<PostText>[^\s]+) [\s]+)) |
                                        (\\[*][\s]+(?<Format>[\w]+) [\s]*)
                                        )*
                                       ";

        /// <summary>
        /// IgnorePatternWhitespace lets the pattern span several lines; literal spaces therefore
        /// have to be written as \s.
        /// </summary>
        private const System.Text.RegularExpressions.RegexOptions options =
                                     System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                                    System.Text.RegularExpressions.RegexOptions.Multiline |
                                    System.Text.RegularExpressions.RegexOptions.ExplicitCapture |
                                    System.Text.RegularExpressions.RegexOptions.Compiled |
                                    System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace; //Ignores Comments
        private static readonly System.Text.RegularExpressions.Regex regEx = new Regex(regexPattern, options);
        

        
        public static class OptionKeys
        {
            /// <summary>
            /// These keys are compared against the text inside the [] option block; the stored
            /// strings are case-sensitive.
            /// </summary>
            public static string MaxRecords = "MaxRec";
            public static string DeepFields = "DeepFields";
            public static string Break = "Break";
            public static string TranslationParams = "Params";
            public static string DoExtendedTranslation = "DoExTr";
            public static string UseFieldFormat = "UseFieldFormat";
            public static string AllowHtml = "AllowHtml";
        }
    }
}
