/*
 * Declares the callback signatures for event fields, template images and merge errors; only image
 * handlers return a bool.
 */
using Aspose.Words;
using Aspose.Words.Drawing;
using Pelvitix.Reporting.DataSources;

namespace Pelvitix.Reporting {
   public delegate void EventFieldHandler(EventFieldArgs e);
   public delegate bool ImageFieldHandler(TemplateImageEventArgs e);
   public delegate void MergeErrorHandler(object o,MergeErrorEventArgs e);

   
}
