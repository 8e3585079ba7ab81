using System;

using Aspose.Words;
using Aspose.Words.Drawing;

namespace Pelvitix.Reporting {
/// <summary>
/// EventArgs für das Event, welches ausgelöst wird, wenn im Template eine Shape gefunden wird, 
/// die als AlternativeText eine Merge-Fields basierende Bezeichnung hat.
/// </summary>
public class TemplateImageEventArgs {
   //Event Typ/Name für Konform mit AuswertExTr bzw. EventField
   /// <summary>
   /// Liefert den Eventtyp des Events, wie er bei einem MERGEFIELD vom Typ ied angegeben wird.
   /// </summary>
   public readonly string EventTyp;
   /// <summary>
   /// Liefert true wenn das TemplateImageEvent für MERGEFIELDs vom Typ ied verwendet wird.
   /// </summary>
   public readonly bool IsTemplateImage;
   /// <summary>
   /// Liefert den Namen des Events, welches bei Feldern vom Typ ied als Name Angegeben wird
   /// </summary>
   public readonly string EventName;

   /// <summary>
   /// Liefert den Shape, in dem sich die Grafik befindet.
   /// </summary>
   public readonly Shape SourceShape;

   /// <summary>
   /// Die Grafik, welche dem Shape zugrunde liegt.
   /// </summary>
   public readonly System.Drawing.Image TargetImage;

   /// <summary>
   /// IsTemplateImage is true only for image shapes with a non-empty AlternativeText; in every
   /// other case EventTyp and EventName stay null but the shape and image are still stored.
   /// </summary>
   public TemplateImageEventArgs(Shape shape, System.Drawing.Image targetImage) {
      IsTemplateImage = false;
      // A label "Typ:Name" in the alternative text gives the event's type and name; any other
      // text serves as the event name, so two images with the same text raise events under the
      // same name.
      if (shape.IsImage && !string.IsNullOrEmpty(shape.AlternativeText)) {
         IsTemplateImage = true;
         EventName = shape.AlternativeText;
         ReportField label = ReportField.Create(shape.AlternativeText);
         if (label != null) {
            EventTyp = label.FieldTyp;
            EventName = label.FieldName;
         }
      }
      SourceShape = shape;
      TargetImage = targetImage;
   }

}
}
