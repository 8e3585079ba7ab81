using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace RAC.Tests
{
    /// <summary>
    /// Serves the site with the README's start command (start.sh) for the tests of one collection,
    /// and stops it afterwards.
    /// </summary>
    public class SiteFixture : IDisposable
    {
        public static readonly string RepoDir = FindRepo();
        public readonly string BaseUrl;
        /// <summary>
        /// The site's own temp folder (TMPDIR): its session root, outbox and run folder.
        /// </summary>
        public readonly string TempDir = Path.Combine(Path.GetTempPath(), "rac-site-" + Guid.NewGuid().ToString("N"));
        private readonly Process _Server;

        public SiteFixture() : this("", 18000, new Dictionary<string, string>())
        {
        }

        /// <summary>
        /// start.sh with these arguments and environment; the http port is portBase plus the process id's
        /// last three digits, FastCGI's 1000 above it.
        /// </summary>
        protected SiteFixture(string args, int portBase, Dictionary<string, string> env)
        {
            int port = portBase + Process.GetCurrentProcess().Id % 1000;
            BaseUrl = "http://127.0.0.1:" + port + "/RacTool/";
            ProcessStartInfo psi = new ProcessStartInfo("setsid", "bash start.sh " + args);
            psi.WorkingDirectory = RepoDir;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            env["RAC_PORT"] = port.ToString();
            env["RAC_FCGI_PORT"] = (port + 1000).ToString();
            env["RAC_NOBUILD"] = "1";
            env["TMPDIR"] = Directory.CreateDirectory(TempDir).FullName;
            foreach (KeyValuePair<string, string> e in env)
                psi.EnvironmentVariables[e.Key] = e.Value;
            _Server = Process.Start(psi);
            for (int i = 0; i < 120; i++)
            {
                try
                {
                    new Client(this).Start("GB", "en");
                    return;
                }
                catch (WebException)
                {
                    Thread.Sleep(1000);
                }
            }
            throw new Exception("the site did not start");
        }

        public void Dispose()
        {
            // start.sh stops nginx and the Mono server on SIGTERM.
            Process.Start("kill", "-TERM " + _Server.Id).WaitForExit();
            _Server.WaitForExit(20000);
            Directory.Delete(TempDir, true);
        }

        public static string SitePath(string relative)
        {
            return Path.Combine(RepoDir, "site", relative);
        }

        private static string FindRepo()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "start.sh")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }
    }

    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<SiteFixture>
    {
    }

    /// <summary>
    /// One browser: its cookies, the control frame's URL and the replies of the program.
    /// </summary>
    public class Client
    {
        private readonly SiteFixture _Site;
        private readonly CookieContainer _Cookies = new CookieContainer();
        public string ControlFrame;
        public string WinId;

        public Client(SiteFixture site)
        {
            _Site = site;
        }

        /// <summary>
        /// The ASP.NET session's id, the one the site's log names.
        /// </summary>
        public string SessionId
        {
            get { return _Cookies.GetCookies(new Uri(_Site.BaseUrl))["ASP.NET_SessionId"].Value; }
        }

        /// <summary>
        /// Opens app.aspx and then its control frame (Kernel StartSession); returns the Home screen.
        /// </summary>
        public Reply Start(string rc, string lang)
        {
            string page = GetText("app.aspx?RC=" + rc + "&LANG=" + lang);
            ControlFrame = WebUtility.HtmlDecode(Regex.Match(page, "id=\"ifDynCF\" href=\"/RacTool/([^\"]*)\"").Groups[1].Value);
            WinId = Regex.Match(page, "id=\"WinId\">([^<]*)<").Groups[1].Value;
            return new Reply(GetText(ControlFrame));
        }

        /// <summary>
        /// A request to the control frame, e.g. "ACTION=Menu&amp;KEY=lnkMenuNew".
        /// </summary>
        public Reply Do(string query)
        {
            return new Reply(GetText("modules/kernel/ui/controller/dynCF.aspx?" + query));
        }

        public Reply Post(string query, Dictionary<string, string> fields)
        {
            List<string> body = new List<string>();
            foreach (KeyValuePair<string, string> f in fields)
                body.Add("pbInp" + f.Key + "=" + Uri.EscapeDataString(f.Value));
            return new Reply(Send("modules/kernel/ui/controller/dynCF.aspx?" + query, string.Join("&", body)).Text);
        }

        public string GetText(string url)
        {
            return Send(url, null).Text;
        }

        public Download Send(string url, string postBody, string contentType = "application/x-www-form-urlencoded")
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(_Site.BaseUrl + url);
            req.CookieContainer = _Cookies;
            req.Timeout = 60000;
            if (postBody != null)
            {
                req.Method = "POST";
                req.ContentType = contentType;
                using (StreamWriter w = new StreamWriter(req.GetRequestStream()))
                    w.Write(postBody);
            }
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (MemoryStream ms = new MemoryStream())
            {
                resp.GetResponseStream().CopyTo(ms);
                return new Download { ContentType = resp.ContentType, Disposition = resp.Headers["Content-Disposition"], Bytes = ms.ToArray() };
            }
        }
    }

    public class Download
    {
        public string ContentType;
        public string Disposition;
        public byte[] Bytes;
        public string Text { get { return System.Text.Encoding.UTF8.GetString(Bytes); } }
    }

    /// <summary>
    /// The control frame's reply: the server event and the objects as WebDataStructure.ToString writes them.
    /// </summary>
    public class Reply
    {
        public readonly string Text;

        public Reply(string text)
        {
            Text = text;
        }

        /// <summary>
        /// The block of the object (or domain value) with this ident, up to the next object; null when absent.
        /// The last one of that name counts, as a client applies the objects in order.
        /// </summary>
        public string Block(string ident)
        {
            MatchCollection m = Regex.Matches(Text, @"^(\t*)\[(WebDataStructure|DomainValue) Ident=" + Regex.Escape(ident) + @"\];\r\n((?:\1\t.*\r\n)*)", RegexOptions.Multiline);
            return m.Count == 0 ? null : m[m.Count - 1].Value;
        }

        /// <summary>
        /// A field ("Value", "Description", an auxiliary such as "action") of the object with this ident.
        /// </summary>
        public string Field(string ident, string field)
        {
            string block = Block(ident);
            if (block == null)
                return null;
            Match m = Regex.Match(block, @"^\t*" + Regex.Escape(field) + "=(.*);\r$", RegexOptions.Multiline);
            return m.Success ? m.Groups[1].Value : null;
        }

        public bool Has(string ident)
        {
            return Block(ident) != null;
        }

        /// <summary>
        /// The ident of the dialog (of the kind whose idents start with prefix: "dlg", "msg", "postBox") the reply names last.
        /// </summary>
        public string Dialog(string prefix = "")
        {
            MatchCollection m = Regex.Matches(Text, @"\[WebDataStructure Ident=(" + prefix + @"\w*)\];\r\n\tDescription=[^\r]*;\r\n\tDisplayType=Dialog;");
            return m[m.Count - 1].Groups[1].Value;
        }

        /// <summary>
        /// The query a client sends for an action literal such as {MODULE:"RAC",ACTION:"ServerEvent",KEY:"lnkRc"}.
        /// </summary>
        public static string Query(string action)
        {
            List<string> parts = new List<string>();
            foreach (Match m in Regex.Matches(action, "([A-Za-z]+):\"((?:[^\"\\\\]|\\\\.)*)\""))
                parts.Add(m.Groups[1].Value + "=" + Uri.EscapeDataString(m.Groups[2].Value));
            return string.Join("&", parts);
        }
    }
}
