namespace Pelvitix.Reporting {
/// <summary>
/// Defines settings for all mail merge related operations. An instance of
/// this class can be passed to methods to make them customize their
/// behavior.
/// </summary>
public class MergeOptions {
   //Default Einstellungen für die Reportengine
   public MergeOptions() {
      // Every cleanup option defaults to true, so a fresh MergeOptions removes fields, empty
      // paragraphs and unmerged ranges unless a caller turns them off.
      RemoveAllFieldsAfterMerge = true;
      RemoveMergedFields = true;
      RemoveEmptyParagraphs = true;
      RemoveUnmergedRanges = true;
      CacheResources = true;
      InsertExTrWithFieldFormat = true;
      // Errors stop processing by default.
      StopExecutionOnError = true;
   }

   /// <summary>
   /// Wenn true: Felder werden nach dem Merge entfernt.
   /// </summary>
   public bool RemoveMergedFields { get; set; }
   /// <summary>
   /// Wenn true: Nach dem Verarbeiten werden ALLE REPORTENGINE-Felder, auch die, die
   /// nicht im Zusammenhang mit dem Merge fehlern geworfen haben aus dem Dokument entfernt. Da dies
   /// ggf. ein mehrfaches iterieren über das gesamte Dokument erfordert, setzen sie diesen Wert 
   /// wenn immer möglich auf false.
   /// </summary>
   public bool RemoveAllFieldsAfterMerge { get; set; }
   /// <summary>
   /// Wenn true: Leere Absätze in einem Dokument werden Entfernt, wenn diese definitiv außerhalb
   /// von Tabellenzeilen sind.
   /// </summary>
   public bool RemoveEmptyParagraphs { get; set; }
   /// <summary>
   /// Wenn true: Wenn Ranges definiert wurden, ihre Startknoten aber nicht verarbeitet, 
   /// (i.w.S im Date stehenhaben) wird der Range aus dem Dokument entfernt
   /// </summary>
   public bool RemoveUnmergedRanges { get; set; }
   /// <summary>
   /// Wenn true: Die Resorucen die der Merge Prozess benötigt (z. B. Grafiken) werden im internen
   /// ReportContext gecacht.
   /// </summary>
   public bool CacheResources { get; set; }
   /// <summary>
   /// B>Experimental!
   /// 
   /// 
   /// Wenn true; Ersetzt Grafiken über ein spezielles Event, wenn deren AlternativeText eine Logik basierte 
   /// Benennung trägt</B>
   /// </summary>
   public bool TemplateImageEventsForAllImageShapes { get; set; }
   /// <summary>
   /// Wenn true: ExTr Felder werden mit dem Format in dem die MERGEFEILDs ausgegeben werden.
   /// Zum Beispiel: MERGEFIELD ExtTr:xxx\@ d.MM.yyyy ergibt ---> 25.11.2010
   /// </summary>
   public bool InsertExTrWithFieldFormat { get; set; }
   /// <summary>
   /// Wenn true: Erzeugt bei einem Fehler eine .NET-Exception und hält die Verarbeitung an.
   /// Kann bei der TemplateImageEvent Abgefangen werden, um die Verarbeitung nicht zu unterbrechen.
   /// </summary>
   public bool StopExecutionOnError { get; set; }
}
}
