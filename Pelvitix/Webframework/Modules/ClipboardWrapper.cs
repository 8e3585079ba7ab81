/*
 * Puts one file path on the Windows clipboard as a file drop list. The work runs on a new STA
 * thread while the caller blocks, and fields carry the path in, the error out and the finished
 * signal back.
 */
using System;
using System.Windows.Forms;
using System.Collections.Specialized;
using System.Threading;

namespace Pelvitix.Webframework.Modules
{
    public class ClipboardWrapper
    {
        public void CopyFileToClipboard(string fileName)
        {
            _FileName = fileName;
            _Error = null;

            _WaitHandle = new AutoResetEvent(false);

            Thread thread = new Thread(CopyFileToClipboard);
            // The Windows Forms clipboard calls need a single-threaded apartment thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            _WaitHandle.WaitOne();
            // An exception caught on the worker thread is rethrown here, on the caller's thread.
            if (_Error != null)
                throw _Error;
        }



        private string _FileName;
        private AutoResetEvent _WaitHandle;
        private Exception _Error;


        private void CopyFileToClipboard()
        {
            try
            {
                StringCollection paths = new StringCollection();
                paths.Add(_FileName);

                Clipboard.SetFileDropList(paths);
            }
            catch (Exception ex)
            {
                _Error = ex;
            }
            finally
            {
                // Signalling in finally wakes the waiting caller after success or a caught
                // failure.
                _WaitHandle.Set();
            }
        }
    }
}
