// Stand-in for Microsoft Outlook's interop library (Microsoft.Office.Interop.Outlook), which needs an
// installed Outlook and is not served by any package registry. Only the members the licence order
// (RacModule.SendLicenceMail) calls are here. Instead of opening the mail in a mail program, Display
// writes it to a folder, one subfolder per mail: mail.txt (To, Subject, Body) and the attachments.
// The folder is <temp>/RacTool-Outbox, or the one the environment variable RAC_OUTBOX names.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType
    {
        olMailItem = 0
    }

    public class Application
    {
        public object CreateItem(OlItemType itemType)
        {
            return new MailItem();
        }
    }

    public class MailItem
    {
        public string Subject;
        public string To;
        public string Body;
        public Attachments Attachments = new Attachments();

        /// <summary>
        /// Writes the mail and copies its attachments into a new folder of the outbox.
        /// </summary>
        public void Display(object modal)
        {
            string outbox = Environment.GetEnvironmentVariable("RAC_OUTBOX");
            if (string.IsNullOrEmpty(outbox))
            {
                outbox = Path.Combine(Path.GetTempPath(), "RacTool-Outbox");
            }
            string dir = Path.Combine(outbox, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "mail.txt"), "To: " + To + Environment.NewLine + "Subject: " + Subject + Environment.NewLine + Environment.NewLine + Body);
            foreach (KeyValuePair<string, string> file in Attachments.Files)
            {
                File.Copy(file.Key, Path.Combine(dir, file.Value), true);
            }
        }
    }

    public class Attachments
    {
        internal List<KeyValuePair<string, string>> Files = new List<KeyValuePair<string, string>>();

        public object Add(object source, object type, object position, object displayName)
        {
            string path = (string)source;
            Files.Add(new KeyValuePair<string, string>(path, displayName as string ?? Path.GetFileName(path)));
            return path;
        }
    }
}
