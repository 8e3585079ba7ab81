using System;
using System.Collections.Generic;

using Aspose.Words;
using Aspose.Words.Drawing;

namespace Pelvitix.Reporting {
/// <summary>
/// Repräsentiert einen Datensammler und je nach Anwendung eine Tabelle im Dokument
/// 
/// Details
/// </summary>
public class ReportTable {
   //Je nach Anwendung hat man hier einfach an der Stelle x ein Sammelfeld B. Tabellenzellen
   List<List<ReportField>> _Records = null; //Jede Column im ganzen header muss auf eine Spalte zeigen
   //die keine Element beherbergt.
   List<List<ReportField>> _NestedTables = null;
   /// <summary>
   /// _Records, _NestedTables and _Images always grow together, so one index addresses the same
   /// record in all three.
   /// </summary>
   List<List<Shape>> _Images = null;  //Diese Spalten enthalten in ihren Zeilen eine ursprungung eingebettete ImageField shape
   //Diese Shapes sind Alternativtextshapes, sollten die folgen ihrer löschung aufweisen kann gelöscht werden.
   List<ReportField> _RowFields = null; //Felder die in allen "Spalten" alle "Childs" einer Spalte
   /// <summary>
   /// -1 means not set; only the first SetOffset call takes effect.
   /// </summary>
   int _Offset = -1;

   public ReportTable() {
      _Records = new List<List<ReportField>>();
      _NestedTables = new List<List<ReportField>>();
      _Images = new List<List<Shape>>();
      _RowFields = new List<ReportField>();
   }

   /// <summary>
   /// Liefert die Anzahl der angelegten Zeilen der Liste
   /// </summary>
   public int RecordCount {
      get { return _Records.Count; }
   }

   /// <summary>
   /// Fügt einen Datensatz/Zeile in die Tabelle nach "hinten"
   /// </summary>
   public void AddRecord() {
      _Records.Add(new List<ReportField>());
      _NestedTables.Add(new List<ReportField>());
      _Images.Add(new List<Shape>());
   }

   /// <summary>
   /// Fügt einen Datensatz/Zeile in die Tabelle nach "hinten"
   /// </summary>
   public void AddRecord(ReportField rowField) {
      _Records.Add(new List<ReportField>());
      _NestedTables.Add(new List<ReportField>());
      _Images.Add(new List<Shape>());
      _RowFields.Add(rowField);
   }

   /// <summary>
   /// Fügt der Tabelle nach "vorne" ein Feld in einer "Column" hinzu. Wird des Modulo-Index dann in der Zeile gesucht.
   /// </summary>
   /// <param name="field"></param>
   public void AddFieldToRecord(ReportField field, int recordIndex) {
      // Out-of-range indexes fall back to record 0; with no records at all, _Records[0] throws.
      if (recordIndex >= RecordCount || recordIndex < 0) {
         _Records[0].Add(field);
      }
      else {
         _Records[recordIndex].Add(field);
      }
   }

   /// <summary>
   /// Fügt der Tabelle nach "vorne" ein Image-Shape in einer "Column" hinzu. Wird des Modulo-Index dann in der Zeile gesucht.
   /// </summary>
   /// <param name="field"></param>
   public void AddImageToRecord(Shape image, int recordIndex) {
      if (recordIndex >= RecordCount || recordIndex < 0) {
         _Images[0].Add(image);
      }
      else {
         _Images[recordIndex].Add(image);
      }
   }

   public void AddTableFieldToRecord(ReportField field, int recordIndex) {
      if (recordIndex >= RecordCount || recordIndex < 0) {
         _NestedTables[0].Add(field);
      }
      else {
         _NestedTables[recordIndex].Add(field);
      }
   }

   /// <summary>
   /// Liefert eine Spalte per Index. 
   /// 
   /// Diese Methode SOLLTE nicht benötigt werden, der Akzess erfolgt intern!
   /// </summary>
   /// <param name="recordIndex"></param>
   /// <returns></returns>
   public List<ReportField> GetNestedTables(int recordIndex) {
      // Negative indexes are not caught here and throw; indexes past the end give a new empty list
      // that is not stored.
      if (recordIndex < RecordCount) {
         return _NestedTables[recordIndex];
      }
      else { return new List<ReportField>(); }
   }

   /// <summary>
   /// Liefert eine Spalte per Index. 
   /// 
   /// Diese Methode SOLLTE nicht benötigt werden, der Akzess erfolgt intern!
   /// </summary>
   /// <param name="recordIndex"></param>
   /// <returns></returns>
   public List<ReportField> GetRecordFields(int recordIndex) {
      if (recordIndex < RecordCount) {
         return _Records[recordIndex];
      }
      else { return new List<ReportField>(); }
   }

   /// <summary>
   /// Liefert eine Imagespalte per Index. 
   /// 
   /// Diese Methode SOLLTE nicht benötigt werden, der Akzess erfolgt intern!
   /// </summary>
   /// <param name="recordIndex"></param>
   /// <returns></returns>
   public List<Shape> GetRecordImages(int recordIndex) {
      if (recordIndex < RecordCount) {
         return _Images[recordIndex];
      }
      else { return new List<Shape>(); }
   }

   public void SetOffset(int offset) {
      if (_Offset == -1) {
         _Offset = offset;
      }
   }

   public int CalcRecordIndex(int columnIndex) {
      // Example: with offset 2, column 5 maps to record 3; before SetOffset the offset is -1, so
      // column 5 maps to 6.
      return columnIndex - _Offset;
   }

   public void RemoveAllRecordFields() {
      //In jeder Spalt ist list mit Felder, die in jede Zeile gehen
      for (int i = 0; i < _Records.Count; i++) {
         List<ReportField> column = _Records[i];
         for (int j = 0; j < column.Count; j++) {//Die felder in dieser Spalte
            ReportField removeField = column[j];
            // Remove ignores fields that are already deleted, so repeated clears do no harm.
            removeField.Remove(false);
         }
      }
   }

   public void RemoveRowFields() {
      for (int i = 0; i < _RowFields.Count; i++) {
         ReportField rowField = _RowFields[i];
         rowField.Remove(false);
      }
   }

   public void RemoveImages() {
      for (int i = 0; i < _Images.Count; i++) {
         List<Shape> column = _Images[i];
         for (int j = 0; j < column.Count; j++) {//Die images in dieser Spalte
            Shape removeShape = column[j];
            // Only shapes still in the document and with a non-empty alternative text are removed,
            // so plain images stay.
            if (removeShape.ParentNode != null && removeShape.AlternativeText != string.Empty) {
               removeShape.Remove();
            }
         }
      }
   }

   /// <summary>
   /// Image shapes are removed before the row fields, and record fields before either.
   /// </summary>
   public void Clear() {
      RemoveAllRecordFields();
      RemoveImages();
      RemoveRowFields();
   }

   
}
}
