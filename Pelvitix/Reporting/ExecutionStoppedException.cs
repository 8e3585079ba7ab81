using System;

namespace Pelvitix.Reporting {
/// <summary>
/// Diese Exception wird verwendet um die Verarbeitung abzubrechen, wenn in der physikalischen 
/// Verarbeitung Fehler auftreten. 
/// 
/// Details
/// </summary>
public class ExecutionStoppedException : Exception {
   /// <summary>
   /// Carries no message or inner exception; the reason for stopping has to be reported separately.
   /// </summary>
   public ExecutionStoppedException() {
   }
}
}
