using System;

namespace Pelvitix.Reporting {
/// <summary>
/// EventArgs für das Event, welches aufgelöst wird, wenn im Merge Prozess ein Fehler auftritt.
/// </summary>
public class MergeErrorEventArgs {
   /// <summary>
   /// Liefert eine kurze prägnante Beschriftung des Fehlers
   /// </summary>
   public readonly string ErrorMessage;
   /// <summary>
   /// Liefert die Exception, wenn der Fehler aus einer Exception resultiert. Ansonsten null.
   /// </summary>
   public readonly Exception ErrorException;
   /// <summary>
   /// Liefert true, wenn der Fehler nicht nur in ein log eingetragen werden soll, sondern die Verarbeitung abbricht werden soll.
   /// Liefert Exception == null, kann der Fehler durch ein ExecutionStoppedException ausgelöst werden.
   /// </summary>
   public readonly bool ThrowException;

   /// <summary>
   /// A message-only error is reported without an exception and with ThrowException false.
   /// </summary>
   public MergeErrorEventArgs(string errorMsg) {
      ErrorMessage = errorMsg;
      ErrorException = null;
      ThrowException = false;
   }

   /// <summary>
   /// Passing an exception always sets ThrowException to true, so this overload marks the error as
   /// one that should stop processing.
   /// </summary>
   public MergeErrorEventArgs(string errorMsg, Exception exception) {
		ErrorMessage = errorMsg;
		ErrorException = exception;
      ThrowException = true;
   }
}
}
