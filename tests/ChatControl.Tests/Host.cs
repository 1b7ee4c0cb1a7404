/*
 * Runs the chat example as a live site in a fresh temp folder so tests can fetch pages and post
 * callbacks over HTTP. The constructor copies the pages, starts example/run and waits until
 * Default.aspx answers, and Dispose stops the server and deletes the folder. HostCollection gives
 * one shared Host to every test in the "host" collection.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace ChatControl.Tests
{
    // Serves the example page and Site/Test.aspx through example/run, the project's own host.
    public class Host : IDisposable
    {
        /// <summary>
        /// The port must match the 18080 passed to example/run below.
        /// </summary>
        const string Url = "http://127.0.0.1:18080/";
        readonly string _site = Path.Combine(Path.GetTempPath(), "chatcontrol-" + Guid.NewGuid().ToString("N"));
        readonly Process _run;

        public Host()
        {
            // Climbs five levels from the test output folder to the repository root.
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
            Directory.CreateDirectory(_site);
            // GetFileName flattens the copies, so Test.aspx sits beside Default.aspx at the site
            // root.
            foreach (string f in new[] { "example/Default.aspx", "example/web.config", "tests/ChatControl.Tests/Site/Test.aspx" })
                File.Copy(Path.Combine(root, f), Path.Combine(_site, Path.GetFileName(f)));
            _run = Process.Start(new ProcessStartInfo("bash", "example/run 18080 \"" + _site + "\"") { WorkingDirectory = root, UseShellExecute = false });
            // Retries once a second; after 120 failures the filter stops matching and the next
            // WebException escapes the constructor.
            for (int i = 0; ; i++)
            {
                try { Get("Default.aspx"); break; }
                catch (WebException) when (i < 120) { Thread.Sleep(1000); }
            }
        }

        public string Get(string page)
        {
            return new WebClient().DownloadString(Url + page);
        }

        // Posts one client callback to the control with ID id, as the page's script does, and
        // returns the control's reply without ASP.NET's prefix.
        public string Callback(string page, string id, long lastId, string text)
        {
            // Each callback first GETs the page for its view state, so it costs two requests.
            string viewState = Regex.Match(Get(page), "id=\"__VIEWSTATE\" value=\"([^\"]*)\"").Groups[1].Value;
            byte[] reply = new WebClient().UploadValues(Url + page, new NameValueCollection {
                { "__VIEWSTATE", viewState }, { "__CALLBACKID", id }, { "__CALLBACKPARAM", lastId + "||" + text } });
            string s = Encoding.UTF8.GetString(reply);
            return s.Substring(s.IndexOf('|') + 1);
        }

        public void Dispose()
        {
            Process.Start("kill", _run.Id.ToString()).WaitForExit();
            _run.WaitForExit();
            Directory.Delete(_site, true);
        }
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<Host> { }
}
