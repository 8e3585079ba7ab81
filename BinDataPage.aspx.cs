/*
 * Streams a binary document to the HTTP response. The document is read either from a file under
 * the application's DB folder or from a stream that the session's application module supplies for
 * a database blob. Bit flags parsed from the KEY query parameter choose attachment or inline
 * disposition, choose blob or file reading, and choose whether the name comes from the session
 * environment instead of the request. When no usable name results, the current OBDELIN page's
 * PrepareBinData may supply a file path. The data goes out in 4096-byte chunks with unbuffered
 * output, and exceptions are caught and traced rather than passed on.
 */
using System;
using System.Collections;
using System.IO;
using System.Web;
using System.Web.UI;
using Pelvitix.Util;
using Pelvitix.Webframework;

public class BinDataPage : Pelvitix.Webframework.DefaultWebPage
{
    protected override void PageLoad()
    {
        try
        {
            int           modeInt;
            // Stays BDMNone unless KEY is present and parses as an integer; a non-numeric KEY such
            // as "abc" leaves the default.
            BinDataModes  mode = BinDataModes.BDMNone;
            bool          fromBlob = false;

            // Avoid request timeout while retrieving document by secondary thread
            if (WebApplication.IsOBDELIN)
                Response.AddHeader("DoEvents", "true");

            Hashtable query = GetQueryParams(Request);
            string    value  = Module.GetQueryParam(query, "VALUE");
            string    action = Module.GetQueryParam(query, "ACTION");
            string    fileName;
            string    disposition = "inline";

            if (query.ContainsKey("KEY"))
            {
                string key = Module.GetQueryParam(query, "KEY");
                if ((key != null) && int.TryParse(key, out modeInt))
                    mode = (BinDataModes) modeInt;

                // KEY is treated as a bit set: each test masks one flag, so a single value can ask
                // for attachment disposition and blob reading together.
                if (((int) mode & (int) BinDataModes.BDMDisposition) != 0)
                    disposition = "attachment";
                if (((int) mode & (int) BinDataModes.BDMFromDBBlob) != 0)
                    fromBlob = true;
            }

            // Get data from SQL blob or from external document?
            if (((int) mode & (int) BinDataModes.BDMNoContentsFile) != 0)
            {
                // With BDMNoContentsFile set, VALUE is not used as the name; the path stored in
                // the session environment is used instead, and a null result leads to the
                // PrepareBinData fallback below.
                fileName = (string)_Session.Environment.GetValue("BinDataFileName");
            }
            else
            {
                // A file named in the request is served only from the DB folder, which holds the
                // documents; a blob is named by its key.
                string dbDir = Path.GetFullPath(WebApplication.GetPhysicalPath("DB")) + Path.DirectorySeparatorChar;
                // GetFullPath resolves relative segments before the prefix test, so a VALUE such
                // as DB\..\other resolves outside the folder and is rejected, and a relative VALUE
                // resolves against the process's current directory. The trailing separator on
                // dbDir keeps a sibling folder such as DB2 from matching. Blob keys skip the test,
                // and a rejected or missing VALUE yields null.
                fileName = fromBlob || (value != null && Path.GetFullPath(value).StartsWith(dbDir)) ? value : null;
            }

            if (fileName == null)
            {
                // "data" fragment of some OBDELIN control?
                ObdelinPage curPage = _Session.MainMenu.CurrentPage;
                if (curPage != null)
                {
                    // The page may map mode, action and value to a file it prepared; a non-null
                    // result replaces the name and forces a disk read because fromBlob is cleared.
                    string altFileName = curPage.PrepareBinData(mode, action, value);
                    if (altFileName != null)
                    {
                        fileName = altFileName;
                        fromBlob = false;
                    }
                }
            }

            if (fileName != null)
            {
                // Forward slashes become backslashes, so DB/docs/a.pdf is checked and opened as
                // DB\docs\a.pdf.
                string filepath = fileName.Replace('/','\\');
                // A blob key is not a file, so the existence check is skipped for it; an empty or
                // missing file is only traced as not found.
                if (filepath != null && filepath != string.Empty && (File.Exists(filepath) || fromBlob))
                {
                    Pelvitix.Util.Tracing.Trace(_Session.ID, Tracing.Keys.Trace, "GetBindata", filepath);

                    try
                    {
                        byte[]  buffer = null;
                        Stream  fs;

                        // The same filepath string serves as the blob key for GetBindataStream; a
                        // null stream means nothing is sent and nothing is traced.
                        if (fromBlob)
                            fs = _Session.AppMod.GetBindataStream(filepath);
                        else
                            fs = new FileStream(filepath, FileMode.Open, FileAccess.Read);

                        if (fs != null)
                        {
                            using (BinaryReader br = new BinaryReader(fs))
                            {
                                // Length is read before any data, which needs a seekable stream;
                                // the same text feeds Content-Length and, for OBDELIN, the size
                                // field.
                                string length = fs.Length.ToString();

                                // Clearing drops anything already buffered; with buffering off,
                                // each flushed chunk reaches the client without the whole document
                                // being held in memory.
                                Response.Clear();
                                Response.BufferOutput = false;

                                // Determine file name and mime type
                                string contentFile = Path.GetFileName(filepath);
                                string extension = Path.GetExtension(contentFile);
                                // When no MIME type is returned, ContentType is left as the
                                // response already has it.
                                string type      = (extension == null) ? null : WebApplication.GetMimetype(extension);
                                if (type != null)
                                {
                                    Response.ContentType = type;
                                }
                                if (WebApplication.IsOBDELIN)
                                {
                                    // The OBDELIN client gets an unquoted name with a size, e.g.
                                    // "attachment; filename=report.pdf; size=52341", plus a
                                    // Cache-Filename header.
                                    Response.AddHeader("Cache-Filename", "useFileStream");
                                    Response.AddHeader("Content-Disposition", disposition + "; filename=" + contentFile + "; size=" + length);
                                }
                                else
                                {
                                    Pelvitix.Util.Tracing.Trace(_Session.ID, Tracing.Keys.Trace, "GetBinData",
                                                             _Session.CurrentBrowser.OS.ToString(), disposition, type);

                                    // Obfuscating filename on special characters to improve safe download on
                                    // different browsers
                                    OString filenameProcessor = new OString();
                                    contentFile = filenameProcessor.ProcessString(contentFile, OString.convertTypes.otFilename);


                                    // For other browsers the converted name is quoted, and byte
                                    // ranges are advertised.
                                    string dispfilename = disposition + "; filename=\"" + contentFile + "\"";
                                    Response.AddHeader("Content-Disposition", dispfilename);
                                    Response.AddHeader("Accept-Ranges", "bytes");
                                }
                                Response.AddHeader("Content-Length", length);

                                // ReadBytes returns a shorter array near the end and an empty one
                                // once the stream is exhausted, which ends the loop. Example: a
                                // 10000-byte file goes out as 4096, 4096 and 1808 bytes, and
                                // bytesSend ends at 10000.
                                int bytesSend = 0;
                                do
                                {
                                    buffer = br.ReadBytes(4096);
                                    if (buffer == null || buffer.Length == 0)
                                        break;

                                    Response.OutputStream.Write(buffer, 0, buffer.Length);
                                    // Each chunk is flushed at once; if the client disconnects,
                                    // the resulting HttpException lands in the handler below and
                                    // is only traced.
                                    Response.Flush();
                                    bytesSend += buffer.Length;
                                } while (buffer.Length > 0);

                                Pelvitix.Util.Tracing.Trace(_Session.ID, Tracing.Keys.Trace,
                                                         "Bytestream sent", bytesSend.ToString());
                            }
                            fs.Dispose();
                        }
                    }
                    catch (HttpException httpEx)
                    {
                        Pelvitix.Util.Tracing.Trace(_Session.ID, Tracing.Keys.Trace, "GetBinData.HttpException", 
                                                               httpEx.ErrorCode.ToString(), httpEx.Message);
                    }
                    catch (System.Threading.ThreadAbortException tae)
                    {
                        Pelvitix.Util.Tracing.Trace(_Session.ID, Tracing.Keys.Trace, "GetBinData.ThreadAbortException", tae.Message);
                    }
                    catch (Exception e)
                    {
                        Pelvitix.Util.Tracing.Trace(_Session.ID, Tracing.Keys.Error, "Bytestream Exception", e.ToString());
                    }
                }
                else
                {
                    Pelvitix.Util.Tracing.Trace(_Session.ID, Tracing.Keys.Trace, "File not found", filepath);
                }
            }
        }
        catch (HttpException httpEx)
        {
            // Also covers failures before streaming starts, such as GetFullPath throwing on a
            // VALUE with invalid path characters.
            Pelvitix.Util.Tracing.Trace(_Session.ID, Tracing.Keys.Error, "GetBinData",
                                     httpEx.ErrorCode.ToString(), "Maybe the user pressed cancel.", httpEx.ToString());
        }
        catch (Exception e)
        {
            Pelvitix.Util.Tracing.Trace(_Session.ID, Tracing.Keys.Error, "GetBinData", e.ToString());
        }
    }
}
