/*
 * Writes a process-wide, date-stamped text log whose enabled categories come from an XML settings
 * file found under the application path. Init reads the settings through ReadTraceSettings, opens
 * the file through OpenOrCreateTraceFile and writes a header. After that, every Trace call goes to
 * System.Diagnostics.Trace. When its key is enabled, the call also goes through TraceToFile and
 * AddCol into fixed-width columns of the open StreamWriter. All state is static and shared, and
 * the file-writing paths lock on _ThisLock, which Init creates, so Init must run before any entry
 * reaches the file. With date checking on, the first entry of a new day closes the file with a
 * footer and continues in a new dated one.
 */
using System;
using System.Text;
using System.IO;
using System.Diagnostics;

namespace Pelvitix.Util
{
  public static class Tracing
  {
    /// <summary>
    /// Flag values, one bit per category from 1 up to 1024, combined with | in _TraceKeys and
    /// _TraceState. The later names are aliases with the same numeric value as one of those bits,
    /// so Keys.Error and Keys.EXCEPTION cannot be told apart at run time. GetTraceKeyShort and the
    /// header legend treat them alike.
    /// </summary>
    public enum Keys
    {
      NONE = 0,
      HEADER = 1,
      DEBUG = 2,
      EXCEPTION = 4,
      TIME = 8,
      DATAOBJECTS = 16,
      SQL = 32,
      TRACE = 64,
      WARNING = 128,
      RECORDING = 256,
      ALLWAYS = 512,
      FEEDBACK = 1024,
      // Names the callers use, each on the switchable bit it belongs to.
      Debug = DEBUG, Calculate = DEBUG, CALCULATION = DEBUG, RESOURCEUSAGE = DEBUG,
      Error = EXCEPTION, ERROR = EXCEPTION, Err = EXCEPTION, SYS_EXCEPTION = EXCEPTION, Fatal = EXCEPTION,
      ErrorInProgram = EXCEPTION,
      Trace = TRACE, Info = TRACE, PAGENAVIGATION = TRACE, Session = TRACE, INIT = TRACE, framework = TRACE,
      Request = TRACE, Login = TRACE, WEBAPP = TRACE,
      DATAXCHANGE = DATAOBJECTS
    };

    /// <summary>
    /// Settings file name used when Init gets none; ReadTraceSettings combines it with the
    /// application path.
    /// </summary>
    private const string DEFAULT_CONFIG_FILE = @"trace.xml";
    private const string ActivityDelim = " : ";
    private const string ParameterDelim = "; ";
    /// <summary>
    /// Categories enabled by the settings file. ReadTraceSettings starts it at HEADER|ALLWAYS and
    /// ORs in each flag set to true; Trace writes an entry to the file when the entry's key shares
    /// any bit with this value.
    /// </summary>
    private static Tracing.Keys _TraceKeys = 0;
    /// <summary>
    /// Categories actually written since the last ResetTraceState, which Init calls after opening a
    /// file; read by IsEmpty, IsTraced, HasBeenTraced and TracedProblemsCount.
    /// </summary>
    private static Tracing.Keys _TraceState = Tracing.Keys.NONE;
    /// <summary>
    /// Appended after the timestamp on the header's opened line and on the footer's closed line.
    /// </summary>
    private static string _Title = null;

    private static string _Traceprefix; // PathPrefix
    /// <summary>
    /// Calendar day on which the current file was opened; Trace compares each entry's day with it
    /// to decide when to switch to a new file.
    /// </summary>
    private static DateTime _TraceDate;
    private static StreamWriter _TraceWriter = null;
    /// <summary>
    /// Replaced by a fresh object on every Init and shared by Trace and both TraceToFile overloads,
    /// so it exists only after the first Init.
    /// </summary>
    private static object _ThisLock;
    private static string _AppPath;

    /// <summary>
    /// When true, Trace checks each entry's day and moves to a new dated file with the first entry
    /// of a new day; Init sets it from its dateCheck argument.
    /// </summary>
    private static bool _DateCheck;
    private static string _Tracepath; // Path
    private static string _TraceName;

    /// <summary>
    /// Runs Init twice. The first call opens a file under path if the settings enable tracing. The
    /// second writes that file's footer and closes it, and because it has no path, it leaves
    /// tracing stopped.
    /// </summary>
    static public void Test(string path)
    {
      Init(path, null, null, null, true);
      Init(null, null, null, null, true);
    }

    public static string Tracepath { get { return _Tracepath; } }

    public static string TraceName { get { return _TraceName; } }

    /// <summary>
    /// True while no entry has reached the file since Init last opened one; Trace calls whose key
    /// is not enabled do not count. Header and footer lines bypass Trace, so they do not count
    /// either.
    /// </summary>
    public static bool IsEmpty
    {
      get
      {
        return _TraceState == Tracing.Keys.NONE;
      }
    }

    /// <summary>
    /// True if any bit of context is among the keys already written, not the keys enabled;
    /// HasBeenTraced makes the same check. IsKeyEnabled instead asks whether all bits of context
    /// are enabled.
    /// </summary>
    public static bool IsTraced(Tracing.Keys context)
    {
      return ((_TraceState & context) != 0);
    }

    public static Profiler Profiler { get { return _Profiler; } }

    /// <summary>
    /// Minimum widths of the first four file columns. AddCol pads shorter values but never cuts
    /// longer ones, so an oversized session id or activity shifts the rest of that line.
    /// </summary>
    private enum ColWidth
    {
      Time = 12,
      TraceKey = 1,
      SessionId = 24,
      Activity = 40
    };

    /// <summary>
    /// Returns true only when the settings were read, at least one category beyond HEADER and
    /// ALLWAYS is enabled, and the file opened. An already open file first gets a footer and is
    /// closed, so calling Init again restarts tracing with fresh settings. A null applicationPath
    /// stops tracing, and every exception inside is swallowed and yields false.
    /// </summary>
    public static bool Init(string applicationPath, string title, string defaultTracePrefix, string configFileName = null ,
                            bool dateCheck = true)
    {
      bool result = false;

      if (_TraceWriter != null)
      {
        WriteTraceFooter(false);
        CloseTraceFile();
      }

      _AppPath = applicationPath;
      _ThisLock = new object();
      _Title = title;
      _DateCheck = dateCheck;
      try
      {
        if (configFileName == null)
        {
          configFileName = DEFAULT_CONFIG_FILE;
        }

        if (_AppPath == null)
        {
          System.Diagnostics.Trace.WriteLine("Tracing.Init: Path is unknown, tracing is stopped.");
        }
        else
        if (ReadTraceSettings(defaultTracePrefix, configFileName) && _TraceKeys != 0)
        {
          // OpenOrCreateTraceFile returns null on success and the first exception text on failure.
          // Only on success is the written-keys state cleared and the header written.
          if (OpenOrCreateTraceFile(null) == null)
          {
            ResetTraceState();
            WriteTraceHeader(false);
            result = true;
          }
          System.Diagnostics.Trace.WriteLine(string.Format("Tracing.Init: Tracing is started to '{0}'.", _TraceName));
        }
      }
      catch
      {
      }
      return result;
    }

    /// <summary>
    /// Loads the trace path, file prefix and enabled categories from configFileName under the
    /// application path. A trace element supplies path and name attributes, and empty values keep
    /// the defaults. A flags element supplies one attribute per category, counted only when IsTrue
    /// accepts its value. Element names match in any case, attribute names only exactly. A settings
    /// file that cannot be opened leaves the result false.
    /// </summary>
    private static bool ReadTraceSettings(string defaultTracePrefix, string configFileName)
    {
      StreamReader reader = null;
      System.Xml.XmlTextReader xmlReader = null;

      bool ok = false;

      if (_AppPath == null)
      {
        System.Diagnostics.Trace.WriteLine("Tracing.Init: Path is unknown, tracing is stopped.");
      }
      else
      {
        _Traceprefix = defaultTracePrefix;

        // Header and always-on lines are enabled whatever the file says. Example: flags debug="1"
        // sql="TRUE" gives 1 | 512 | 2 | 32 = 547.
        _TraceKeys = Tracing.Keys.HEADER | Tracing.Keys.ALLWAYS;
        _Tracepath = null;
        string strTraceConfigFile = Path.Combine(_AppPath, configFileName);
        try
        {
          reader = new StreamReader(strTraceConfigFile);
          xmlReader = new System.Xml.XmlTextReader(reader);
          xmlReader.XmlResolver = null;
          ok = xmlReader.Read();
          while (ok)
          {
            if (xmlReader.IsStartElement() && xmlReader.HasAttributes)
            {

              String value;
              if (xmlReader.LocalName.Equals("trace", StringComparison.OrdinalIgnoreCase))
              {
                ok = xmlReader.MoveToFirstAttribute();
                while (ok)
                {
                  if (xmlReader.LocalName.Equals(@"path"))
                  {
                    value = xmlReader.Value;
                    if (!value.Equals(""))
                    {
                      _Tracepath = value;
                    }
                  }
                  if (xmlReader.LocalName.Equals(@"name"))
                  {
                    value = xmlReader.Value;
                    if (!value.Equals(""))
                    {
                      _Traceprefix = value;
                    }
                  }
                  ok = xmlReader.MoveToNextAttribute();
                }
                ok = true;
              }
              else
                if (xmlReader.LocalName.Equals("flags", StringComparison.OrdinalIgnoreCase))
                {
                  ok = xmlReader.MoveToFirstAttribute();
                  while (ok)
                  {
                    value = "";
                    if (xmlReader.LocalName.Equals(@"debug"))
                    {
                      value = xmlReader.Value;
                      if (IsTrue(value))
                      {
                        _TraceKeys |= Tracing.Keys.DEBUG;
                      }
                    }
                    else if (xmlReader.LocalName.Equals(@"exception"))
                    {
                      value = xmlReader.Value;
                      if (IsTrue(value))
                      {
                        _TraceKeys |= Tracing.Keys.EXCEPTION;
                      }
                    }
                    else if (xmlReader.LocalName.Equals(@"time"))
                    {
                      value = xmlReader.Value;
                      if (IsTrue(value))
                      {
                        _TraceKeys |= Tracing.Keys.TIME;
                      }
                    }
                    else if (xmlReader.LocalName.Equals(@"sql"))
                    {
                      value = xmlReader.Value;
                      if (IsTrue(value))
                      {
                        _TraceKeys |= Tracing.Keys.SQL;
                      }
                    }
                    else if (xmlReader.LocalName.Equals(@"dataobjects"))
                    {
                      value = xmlReader.Value;
                      if (IsTrue(value))
                      {
                        _TraceKeys |= Tracing.Keys.DATAOBJECTS;
                      }
                    }
                    else if (xmlReader.LocalName.Equals(@"warning"))
                    {
                      value = xmlReader.Value;
                      if (IsTrue(value))
                      {
                        _TraceKeys |= Tracing.Keys.WARNING;
                      }
                    }
                    else if (xmlReader.LocalName.Equals(@"trace"))
                    {
                      value = xmlReader.Value;
                      if (IsTrue(value))
                      {
                        _TraceKeys |= Tracing.Keys.TRACE;
                      }
                    }
                    else if (xmlReader.LocalName.Equals(@"recording"))
                    {
                      value = xmlReader.Value;
                      if (IsTrue(value))
                      {
                        _TraceKeys |= Tracing.Keys.RECORDING;
                      }
                    }
                    else if (xmlReader.LocalName.Equals(@"feedback"))
                    {
                      value = xmlReader.Value;
                      if (IsTrue(value))
                      {
                        _TraceKeys |= Tracing.Keys.FEEDBACK;
                      }
                    } 

                    ok = xmlReader.MoveToNextAttribute();
                  }
                  ok = true;
                }
            }
            ok = xmlReader.Read();
          }
          ok = true;
        }
        catch
        {
        }

        if (xmlReader != null)
          xmlReader.Close();

        if (reader != null)
          reader.Close();

        // If no flag added a bit, the keys drop to NONE, and Init then opens no file.
        if (_TraceKeys == (Tracing.Keys.HEADER | Tracing.Keys.ALLWAYS))
        {
          _TraceKeys = Tracing.Keys.NONE;
        }
      
    }
      return ok;
    }

    /// <summary>
    /// Sets _TraceName. With no new name, it normalizes _Tracepath and builds a dated name there. A
    /// given name is used as it is, while _Tracepath keeps its previous value;
    /// OpenOrCreateTraceFile still uses that value for the directory and for retry names.
    /// </summary>
    private static void CreateTraceFileName(string newFileName)
    {
      if (newFileName == null || newFileName == string.Empty)
      {
        // Set temp path always to (%TEMP% /user/local/Temp) + rest, //Pelvitix/Log  
        if (_Tracepath != null && _Tracepath.StartsWith(@"%TEMP%", StringComparison.OrdinalIgnoreCase))
        {
          // Path.GetTempPath() ends with a separator, so %TEMP%Logs becomes the temp folder
          // followed by Logs; the prefix check ignores case.
          _Tracepath = Path.GetTempPath() + _Tracepath.Substring(@"%TEMP%".Length);
        }

        if (_Tracepath == null || _Tracepath.Equals(string.Empty))
        {
          _Tracepath = Path.GetTempPath();
        }
        else
          if (!Path.IsPathRooted(_Tracepath))
          {
            _Tracepath = Path.Combine(_AppPath, _Tracepath);
          }

        // With prefix app this yields app_yyyyMMdd.log for today's date inside _Tracepath, one
        // file per day and prefix.
        _TraceName = Path.Combine(_Tracepath, CreateCurrentFileName());
      }
      else
      {
        _TraceName = newFileName;
      }
    }

    private static string CreateCurrentFileName()
    {
      string result = _Traceprefix + "_" + GetDateAsString(DateTime.Now) + ".log";
      return result;
    }

    /// <summary>
    /// Writes a continued footer, closes the current file and opens newFileName, or the dated
    /// default when it is null; the continued header follows only if opening worked. Returns null
    /// on success or the first open error. After an error the writer stays null, so later Trace
    /// calls skip the file.
    /// </summary>
    public static string ChangeTraceFile(string newFileName)
    {
      string result = null;

      WriteTraceFooter(true);
      CloseTraceFile();

      result = OpenOrCreateTraceFile(newFileName);
      if (result == null)
      {
        WriteTraceHeader(true);
      }

      return result;
    }

    private static string GetDateAsString(DateTime date)
    {
      return date.ToString("yyyyMMdd");
    }

    private static bool IsTrue(string value)
    {
      return value.Equals("1") ||
             value.Equals(@"true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True only when every bit of context is enabled, so DEBUG|SQL needs both; Keys.NONE always
    /// gives true.
    /// </summary>
    public static bool IsKeyEnabled(Tracing.Keys context)
    {
      bool result = ((_TraceKeys & context) == context);
      return result;
    }



    /// <summary>
    /// Logs a TIME entry, clears the shared profiler and starts its PROF_ID_0 measurement;
    /// StopProfiling stops that measurement and logs the profiler's result. Both entries reach the
    /// file only when the time flag is enabled.
    /// </summary>
    public static void StartProfiling(string sessionId, string description)
    {
      Trace( sessionId, Keys.TIME, "===> Start profiling <===", description );
      _Profiler.Clear();
      _Profiler.PStart(Profiler.PROF_IDS.PROF_ID_0, description);
    }

    public static void StopProfiling(string sessionId)
    {
      _Profiler.PStop(Profiler.PROF_IDS.PROF_ID_0);
      Trace(sessionId, Keys.TIME, "===> Profiling finished <===", _Profiler.GetResult());
    }

    /// <summary>
    /// Parameters are joined with "; ", so ("a", "b") becomes a; b, and no parameters leave the
    /// parameter column empty.
    /// </summary>
    public static void Trace(string sessionID, Tracing.Keys context, string activity, params string[] parameters)
    {
      string parameter = null;

      if (parameters != null && parameters.Length > 0)
      {
        parameter = string.Join(ParameterDelim, parameters);
      }

      // Every call reaches System.Diagnostics.Trace, whether or not a file is open or the key is
      // enabled.
      System.Diagnostics.Trace.Write(activity);
      System.Diagnostics.Trace.WriteLine(ActivityDelim + parameter);

      // Unlike IsKeyEnabled, one shared bit is enough here: a context of DEBUG|SQL is written when
      // only SQL is enabled.
      if (_TraceWriter != null && ((context & _TraceKeys) != 0))
      {
        bool continueTracing = true;

        DateTime now = DateTime.Now;
        if (_DateCheck)
        { 
          // The check and the switch run under the lock, and the switch updates _TraceDate, so
          // concurrent calls on a new day switch files once. TraceToFile re-enters the same lock
          // on this thread, which Monitor allows.
          lock (_ThisLock)
          {
            if (!(now.Date.Equals(_TraceDate)))
            {
              // When the new file cannot be opened, this entry is dropped. The writer is then
              // null, so no later entry reaches a file until Init or ChangeTraceFile succeeds.
              continueTracing = ChangeTraceFile(null) == null;
            }
          }
        }

        if (continueTracing)
        {
          string stime = now.ToString("HH:mm:ss.fff");
          string traceKeyShort = GetTraceKeyShort(context);
          TraceToFile(stime, traceKeyShort, sessionID, activity, parameter);
          // Records the category as written and counts warnings. The counter is never reset, so it
          // totals warnings since the type was loaded.
          _TraceState |= context;
          if ((context & Tracing.Keys.WARNING) != 0)
          {
            _TracedProblemsCount++;
          }
        }
      }
    }

    public static void Trace(string sessionID, Exception ex)
    {
      Trace(sessionID, Keys.EXCEPTION, ex.ToString());
    }

    public static void Trace(string sessionID, string activity, Exception ex)
    {
      Trace(sessionID, Keys.EXCEPTION, activity, ex.ToString());
    }

    /// <summary>
    /// Writes each line of stream as a separate DEBUG entry with no session id, then closes the
    /// stream. A read error is logged as an exception entry under sessionId.
    /// </summary>
    public static void TraceStreamContent(string sessionId, Stream stream)
    {
      if (stream != null)
      {
        try
        {
          using (StreamReader reader = new StreamReader(stream))
          {
            string ln = reader.ReadLine();
            while (ln != null)
            {
              Trace(null, Keys.DEBUG, "Stream Content", ln);
              ln = reader.ReadLine();
            }
          }

        }
        catch (Exception ex)
        {
          Trace(sessionId, "TraceStreamContent", ex);
        }

        stream.Close();
      }
    }

    /// <summary>
    /// Writes the banner, the legend of enabled keys and the column heading rows. continueWriting
    /// adds the word continued, as ChangeTraceFile requests after a date switch or a file change.
    /// </summary>
    private static void WriteTraceHeader(bool continueWriting)
    {
      string announcement = string.Empty;
      // Walks the bits 1, 2, 4, and so on, and stops at the first value with no enum name, where
      // ToString returns the bare number. With the current members that is 2048, so bits 1 to 1024
      // are checked.
      for (int nextKeys = 1; true; nextKeys += nextKeys)
      {
        if (nextKeys.ToString().Equals(((Tracing.Keys)nextKeys).ToString()))
          break;

        if ((nextKeys & ((int)_TraceKeys)) != 0)
        {
          if (announcement.Length > 0)
          {
            announcement += Environment.NewLine;
          }
          // Adds a line such as D=DEBUG for each enabled bit. For a bit with aliases Enum.ToString
          // may return any of its names, so the legend can show an alias, upper-cased, instead.
          announcement += GetTraceKeyShort((Tracing.Keys)nextKeys) + @"=" + ((Tracing.Keys)nextKeys).ToString().ToUpper();
        }
      }

      string strContinued = continueWriting ? " continued," : null;
      string header = GetTraceKeyShort(Tracing.Keys.HEADER);
      TraceToFile(null, header, null, @"****************************************");
      TraceToFile(null, header, null, @"Log file" + strContinued + " opened at", DateTime.Now.ToString("yyy-MM-dd, HH:mm:ss") + " " + _Title);
      TraceToFile(null, header, null, @"Information Operating System", Environment.OSVersion.ToString());
      TraceToFile(null, header, null, @"Legend of Trace Keys (see Column ""K"")", announcement);
      TraceToFile(null, header, null, @"****************************************");
      TraceToFile();

      TraceToFile(null, null, null, @"****************************************");
      TraceToFile("Time", "K", "Session", "Activity", "Parameter");
      TraceToFile(@"------------", @"-", @"------------------------", @"----------------------------------------", @"--------------------------------");
    }

    private static void WriteTraceFooter(bool continueWriting)
    {
      string strContinued = continueWriting ? ", continued" : null;
      string header = GetTraceKeyShort(Tracing.Keys.HEADER);
      TraceToFile(null, header, null, @"****************************************");
      TraceToFile(null, header, null, @"Log file closed" + strContinued + " at", DateTime.Now.ToString("yyy-MM-dd, HH:mm:ss") + " " + _Title);
      TraceToFile(null, header, null, @"****************************************");
    }

    private static void TraceToFile()
    {
      lock (_ThisLock)
      {
        _TraceWriter.WriteLine();
      }
    }

    /// <summary>
    /// Formats one line with a delimiter and a tab after each column: the time padded to 12, the
    /// key to 1 and the session to 24 with spaces, and the activity to 40 with dots. The parameters
    /// follow unpadded. Nothing is written while no file is open.
    /// </summary>
    private static void TraceToFile(string time, string traceKey, string sessionID, string activity, string parameters = null)
    {
      StringBuilder sb = new StringBuilder();

      if (_TraceWriter != null)
      {
        AddCol(sb, time, (int)ColWidth.Time, ' ', String.Empty);
        AddCol(sb, traceKey, (int)ColWidth.TraceKey, ' ', ":");
        AddCol(sb, sessionID, (int)ColWidth.SessionId, ' ', " :");
        AddCol(sb, activity, (int)ColWidth.Activity, '.', " :");

        // Multi-line parameter text is indented: each newline is followed by blank time and
        // activity columns with the same key and session, so continuation lines start under the
        // parameter column.
        if (parameters != null && parameters.IndexOf( Environment.NewLine ) > 0)
        {
          StringBuilder rep = new StringBuilder();

          rep.Append(Environment.NewLine);
          AddCol(rep, null, (int)ColWidth.Time, ' ', String.Empty);
          AddCol(rep, traceKey, (int)ColWidth.TraceKey, ' ', ":");
          AddCol(rep, sessionID, (int)ColWidth.SessionId, ' ', " :");
          AddCol(rep, null, (int)ColWidth.Activity, '.', " :");

          AddCol(sb, parameters.Replace(Environment.NewLine, rep.ToString()), 0, ' ');
        }
        else
        {
          AddCol(sb, parameters, 0, ' ');
        }

        lock (_ThisLock)
        {
          _TraceWriter.WriteLine(sb.ToString());
        }
      }
    }

    /// <summary>
    /// Appends val and pads with padChar up to length, counting a null val as length 0. Only when
    /// delim is not null does it append delim and a tab, so an empty delim still adds the tab.
    /// Example: "ab", 4, '.', " :" gives ab.. : followed by a tab.
    /// </summary>
    private static void AddCol(StringBuilder sb, string val, int length, char padChar, string delim = null)
    {
      sb.Append(val);
      for (int i = (val == null ? 0 : val.Length); i < length; i++)
      {
        sb.Append(padChar);
      }

      if (delim != null)
      {
        sb.Append(delim);
        sb.Append('\t');
      }
    }

    /// <summary>
    /// Maps a single category to its letter for column K. Aliases map like their base bit, while
    /// NONE or any combination of bits gives #.
    /// </summary>
    private static string GetTraceKeyShort(Tracing.Keys context)
    {
      switch (context)
      {
        case Tracing.Keys.DEBUG: return "D";
        case Tracing.Keys.EXCEPTION: return "E";
        case Tracing.Keys.HEADER: return "H";
        case Tracing.Keys.DATAOBJECTS: return "O";
        case Tracing.Keys.SQL: return "S";
        case Tracing.Keys.TIME: return "T";
        case Tracing.Keys.TRACE: return "R";
        case Tracing.Keys.WARNING: return "W";
        case Tracing.Keys.RECORDING: return "C";
        case Tracing.Keys.ALLWAYS: return "A";
        case Tracing.Keys.FEEDBACK: return "F";
        default: return "#";
      }
    }

    public static bool HasBeenTraced(Tracing.Keys context)
    {
      return ((_TraceState & context) != 0);
    }

    /// <summary>
    /// Returns -1 while no warning has been written since the last ResetTraceState, otherwise the
    /// number of warning entries counted by Trace.
    /// </summary>
    public static int TracedProblemsCount
    {
      get
      {
        if (HasBeenTraced(Keys.WARNING))
        {
          return _TracedProblemsCount;
        }
        else
        {
          return -1;
        }
      }
    }

    private static void ResetTraceState()
    {
      _TraceState = Tracing.Keys.NONE;
    }

    static int _TracedProblemsCount = 0;

    private static Profiler _Profiler = new Profiler();

    public static void CloseTraceFile()
    {
      if (_TraceWriter != null)
      {
        _TraceWriter.Close();
        _TraceWriter = null;
      }
    }

    /// <summary>
    /// Opens the file chosen by CreateTraceFileName in append mode with AutoFlush, trying up to
    /// three names. Returns null on success, or the first exception text when all attempts fail,
    /// leaving the writer null. The directory is created outside the try, so a failure there
    /// propagates to the caller.
    /// </summary>
    private static string OpenOrCreateTraceFile(string newFileName)
    {
      const int MaxNumber = 3;
      bool opened = false;
      string error = null;

      CreateTraceFileName(newFileName);
      System.IO.Directory.CreateDirectory(_Tracepath);

      for (int i = 0; !opened & (i < MaxNumber); i++)
      {
        try
        {
          // Each retry adds one more underscore before the extension and places the name in
          // _Tracepath: app_D.log, then app_D_.log, then app_D__.log.
          if (i > 0)
          {
            string path = Path.GetFileNameWithoutExtension(_TraceName);
            string ext = Path.GetExtension(_TraceName);
            _TraceName = Path.Combine(_Tracepath, path + "_" + ext);
          }

          _TraceWriter = new StreamWriter(_TraceName, true);
          _TraceWriter.AutoFlush = true;

          // Two blank lines separate this run from earlier content when an existing file is
          // appended to.
          TraceToFile();
          TraceToFile();

          // Stored as a date only, to match now.Date in the date check in Trace.
          _TraceDate = DateTime.Now.Date;
          opened = true;
        }
        catch (Exception ex)
        {
          if (error == null)
          {
            error = ex.ToString();
          }
          CloseTraceFile();
        }
      }

      if (opened == false)
        return error;

      return null;
    }
  }
}
