/*
 * Dialog that lets the user post files through a multipart form and returns their names and bytes
 * to the caller of Show. Show resets the error code, the file list and the caption, runs the
 * dialog, then hands out whatever UploadFiles collected. GetInitialData builds a form whose
 * submission arrives as a BtnOk click. GetDataChanges then reads the posted files from the query
 * entry "FILES" and closes the dialog. Files that are too large are skipped and reported as
 * OverSized.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Web;

namespace Pelvitix.Webframework
{
    public class UploadDialog : ObdelinDialog
    {
        public static class ControlIdents
        {
            public static string VsMain = "vsMain";
            public static string BtnBrowse = "btnBrowse";
            public static string BtnOk = "btnOk";
            public static string BtnCancel = "btnCancel";
            public static string TxtFilename = "txtFilename";
        }

        /// <summary>
        /// OK and SizeExceeded are aliases with the same values as NoError and OverSized.
        /// </summary>
        public enum ErrorCodes
        {
            NoError = 0,
            OverSized = 1,
            OK = NoError,
            SizeExceeded = OverSized
        }
        public class PostedFile
        {
            public string Name;

            public byte[] ByteData;

            public PostedFile(string name, byte[] byteData)
            {
                Name = name;
                ByteData = byteData;
            }
        }

        /// <summary>
        /// Size limit in bytes. A file is accepted only if its stream is shorter than this, so
        /// 999,999 bytes pass and 1,000,000 are rejected.
        /// </summary>
        private const long MAXLENGTH = 1000000;

        private ErrorCodes _ErrorCode;

        private List<PostedFile> _Data;

        private string _Caption;

        protected override string DlgPrefix
        {
            get
            {
                return "postBox";
            }
        }

        public UploadDialog(Session session) : base(session, null, "Kernel", true)
        {
        }

        public override string PageName
        {
            get { return null; }
        }

        public ErrorCodes Show(string caption, out List<PostedFile> data)
        {
            _ErrorCode = ErrorCodes.NoError;
            _Data = new List<PostedFile>();
            _Caption = caption;
            Show();
            data = _Data;
            return _ErrorCode;
        }

        public override bool GetInitialData(Hashtable query, List<WebDataStructure> resultList)
        {
            base.GetInitialData(query, resultList);
            var trans = _Module.Translation;
            WebDataStructure wdsForm = WebDataStructure.AddViewPanel(resultList, ControlIdents.VsMain, _Caption);
            wdsForm.Type = DisplayType.Form;
            // The multipart enctype lets the browser send the file contents with the form post.
            wdsForm.Auxiliaries["enctype"] = "multipart/form-data";
            wdsForm.AddButton(ControlIdents.BtnOk, trans.Text("btnOk"), AlignType.Right, true);
            wdsForm.AddButton(ControlIdents.BtnCancel, trans.Text("btnCancel"), AlignType.Right, true);
            // Eigentliche Upload-Komponente
            WebDataStructure wds = WebDataStructure.AddInput(resultList, ControlIdents.TxtFilename, trans.Text("updlgFilename"), null, ControlIdents.VsMain);
            wds.Type = DisplayType.File;
            // Anforderung eines Form-Postbacks
            WebDataStructure.AddPostbackParam(resultList, "ACTION", Convert.ToString(Actions.ButtonClick), ControlIdents.VsMain);
            WebDataStructure.AddPostbackParam(resultList, "KEY", ControlIdents.BtnOk, ControlIdents.VsMain);
            return true;
        }

        public override ServerEvents GetDataChanges(Queue queryQueue, List<WebDataStructure> resultList)
        {
            ServerEvents result = base.GetDataChanges(queryQueue, resultList);
            if (result == ServerEvents.inProgress)
            {
                // Button clicks return updateDialog; any other action is passed on as inProgress.
                result = ServerEvents.updateDialog;
                Hashtable query = (Hashtable)queryQueue.Peek();
                switch ((Actions)_requestAction)
                {
                    case Actions.ButtonClick:
                        if (_requestKey == ControlIdents.BtnOk)
                        {
                            // Without a FILES entry the dialog still closes, and Show returns an
                            // empty list with NoError.
                            if ((query != null) && query.ContainsKey("FILES"))
                                UploadFiles((HttpFileCollection)query["FILES"]);
                            Close();
                        }
                        else if (_requestKey == ControlIdents.BtnCancel)
                        {
                            // Cancel closes without reading any files, so the list returned by
                            // Show stays empty.
                            Close();
                        }
                        break;
                    default:
                        result = ServerEvents.inProgress;
                        break;
                }
            }
            return result;
        }

        private void UploadFiles(HttpFileCollection files)
        {
            if (files != null)
            {
                // Enumerating an HttpFileCollection yields the form field keys, not client file
                // names, and files[fileName] looks up the posted file by that key.
                foreach (string fileName in files)
                {
                    HttpPostedFile hpf = files[fileName];
                    long len = hpf.InputStream.Length;
                    if (len < UploadDialog.MAXLENGTH)
                    {
                        // Path.GetFileName strips any client-side directory part from the uploaded
                        // name.
                        string filename = Path.GetFileName(hpf.FileName);
                        byte[] buffer = new byte[len];
                        hpf.InputStream.Read(buffer, 0, Convert.ToInt32(len));
                        _Data.Add(new PostedFile(filename, buffer));
                    }
                    else
                    {
                        // Oversized files are skipped while the others are still read, so Show can
                        // return files together with OverSized. The code is set only once.
                        if (_ErrorCode == ErrorCodes.NoError)
                            _ErrorCode = ErrorCodes.OverSized;
                    }
                }
            }
        }
    }
}
