/*
 * Marks report creation as obsolete; the class holds no state and only passes the report's own
 * result back to the caller.
 */
using System;
using Aspose.Words;
using Aspose.Words.Saving;

using Aspose.Words.Fields;

namespace Pelvitix.Reporting
{
   /// <summary>
   /// VERALTET!
   /// </summary>
   [Obsolete]
    public class ReportController__
    {

        #region Costructor
        public ReportController__()
        {

        }
        #endregion Costrucotr

        public bool CreateDocument(BaseReport report)
        {
            // A null report throws a NullReferenceException here.
            return report.CreateReport();
        }
    }
}
