using System;
using System.Collections;
using System.IO;
using System.Resources;
using System.Web;
using System.Web.Hosting;
using Pelvitix.Webframework;
using Pelvitix.Webframework.Modules;
using Xunit;

namespace RAC.Tests
{
    /// <summary>
    /// The program in this process: WebApplication and one Session started the way app.aspx starts them, on a
    /// folder with the site's module settings and the small reference database of tests/data (RC "T", en and de).
    /// </summary>
    public class AppFixture : IDisposable
    {
        public readonly Session Session;
        private readonly string _App = Path.Combine(Path.GetTempPath(), "racunit-" + Guid.NewGuid().ToString("N"));

        public AppFixture()
        {
            foreach (string mod in new[] { "RAC", "kernel" })
                Copy(SiteFixture.SitePath("modules/" + mod + "/settings.xml"), "modules", mod, "settings.xml");
            string data = Path.Combine(SiteFixture.RepoDir, "tests", "data");
            Copy(Path.Combine(data, "data.xml"), "DB", "T", "en", "data.xml");
            Copy(Path.Combine(data, "data.xml"), "DB", "T", "de", "data.xml");
            Copy(Path.Combine(data, "settings.xml"), "DB", "T", "settings.xml");
            // As ASP.NET's host sets it; the session folders of the virtual directory /RacUnit must exist.
            AppDomain.CurrentDomain.SetData(".appPath", _App);
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "RacUnit", "Sessions"));
            HttpRequest req = new HttpContext(new SimpleWorkerRequest("/RacUnit", _App, "app.aspx", "", TextWriter.Null)).Request;
            Session = new Session("unit", null);
            string err = Session.Init(req, new Hashtable { { "RC", new[] { "T" } }, { "LANG", new[] { "en" } } });
            if (err != null)
                throw new Exception(err);
            // The texts the rules below use.
            string res = Translation.GetResourcePath(null, "RAC");
            Directory.CreateDirectory(res);
            using (ResourceWriter w = new ResourceWriter(Path.Combine(res, "RAC.resources")))
            {
                w.AddResource("roomDefaultName", "Room type {0}");
                w.AddResource("txtVarNameNew", "Variant {0}");
            }
        }

        public RacModule Rac
        {
            get { return (RacModule)Session.AppMod; }
        }

        /// <summary>
        /// A new project as the Home page's "New" makes it: defaults, formulas and the first calculation.
        /// </summary>
        public RacProject NewProject()
        {
            Rac.CurrentProject = new RacProject();
            Rac.CurrentProject.SetDefaults(Session);
            return Rac.CurrentProject;
        }

        private void Copy(string src, params string[] dest)
        {
            string path = Path.Combine(_App, Path.Combine(dest));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Copy(src, path);
        }

        public void Dispose()
        {
            Directory.Delete(_App, true);
        }
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }
}
