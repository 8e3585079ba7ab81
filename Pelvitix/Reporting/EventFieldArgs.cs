namespace Pelvitix.Reporting {
/// <summary>
/// Details
/// </summary>
public class EventFieldArgs {
   /// <summary>
   /// Liefert das MERGEFIELD im FieldFormat vom Typ EF als Objekt
   /// </summary>
   public readonly ReportField EventField;
   /// <summary>
   /// Liefert den Namen des Events LIEGT ÜBER
   /// </summary>
   public readonly string EventTyp;
   /// <summary>
   /// Liefert den Namen des Events über den man das Feld identifizieren kann (Konvention, damit man nen Kontext hat)
   /// </summary>
   public readonly string EventName;

   /// <summary>
   /// EventName is copied from the field's FieldName, so handlers identify the field by its name
   /// part; EventTyp is never assigned here and stays null.
   /// </summary>
   public EventFieldArgs(ReportField field) {
      EventField = field;
      //Hier wird nun ein Name festgelegt, über den man das Feld identifizieren kann...
      //Konvention schafft Überblick
      EventName = field.FieldName;
   }
}
}
