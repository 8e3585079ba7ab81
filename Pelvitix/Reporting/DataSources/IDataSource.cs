using System.Collections.Generic;

namespace Pelvitix.Reporting.DataSources {
/// <summary>
/// Details
/// </summary>
public interface IDataSource {
   /// <summary>
   /// Das Element liefert/setzt den Namen der Datasource.
   /// 
   /// Der Name wird verwendet, um das systempfad/url zu der Datenquelle zu ermitteln. Dies ist im
   /// Wesentlichen von der Implementierung abhängig in welchem vom Framework bekannten Pfad nach
   /// der Datasource gesucht wird.
   /// 
   /// Die Datenquellen können über den Namen der zu Verfügung gestellten Datenelemente Abfragen,
   /// ob diese in diesem Dokument gefunden wurden. Hierbei können auch ganze Records eine Datenquelle enthalten.
   /// 
   /// Ist der Name nicht definiert wird er Zeitweise aus dem Template übernommen.
   /// 
   /// </summary>
   string DataSourceName { get; set; }
   /// <summary>
   /// Liefert die gesamte Anzahl Datensätze vom Typ Dictionary<string, string>>
   /// </summary>
   int RecordCount { get; }
   /// <summary>
   /// Liefert true, wenn kein Datensatz mehr verfügbar ist.
   /// </summary>
   bool IsEof { get; }
   /// <summary>
   /// Der Cursor springt zum nächsten Datensatz. Liefert true, wenn dieser
   /// Datensatz geöffnet werden kann.
   /// 
   /// Liegt der letzte Datensatz vor so wird false geliefert.
   /// </summary>
   /// <returns></returns>
   bool MoveToNextRecord();
   /// <summary>
   /// Liefert/Setzt den aktuell verwendeten Recordindex
   /// </summary>
   int RecordIndex { get; set; }
   /// <summary>
   /// Liefert den Record eines angegebenen indexes
   /// </summary>
   /// <param name="recIndex"></param>
   /// <returns></returns>
   Dictionary<string, object> GetRecord(int recIndex);
   /// <summary>
   /// Liefert einen Record aus der Datenquelle basierend auf dem aktuellen Recordindex
   /// </summary>
   /// <returns></returns>
   Dictionary<string, object> GetNextRecord();
   /// <summary>
   /// /// <summary>
   /// Diese Methode liefert den Wert der nach
   /// </summary>
   /// <param name="valueIndex"></param>
   /// <returns></returns>
   string GetValue(int valueIndex);
   /// <summary>
   /// Liefet einen Wert des Aktuellen Datensatzes nach der im ReportField definiert ist.
   /// </summary>
   /// <param name="valueName"></param>
   /// <returns></returns>
   string GetValue(string valueName);

   /// <summary>
   /// Setzt den Recordindex in einen undefinierten Zustand
   /// </summary>
   void Reset();
}
}
