/*
 * Starts the example site for the page tests and drives its pages as a browser would. ExampleSite
 * runs the site's start script under bash with a PORT variable, waits until default.aspx answers,
 * and stops it with SIGTERM on Dispose. The "site" collection fixture shares one running site
 * among the tests in that collection. Browser keeps its own cookie session. Get loads a page, and
 * Post rebuilds form1's fields from the last loaded page, applies the changes and posts to the
 * form's action. Load asserts status 200 and replaces Page, so Post and every lookup helper act on
 * the latest response.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using HtmlAgilityPack;
using Xunit;

namespace BriroMex.Tests
{
    /// <summary>The example site, started with its own start command on free loopback ports for the page tests.</summary>
    public sealed class ExampleSite : IDisposable
    {
        private readonly Process server;

        public ExampleSite()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries' folder until example/start is found. The trailing
            // '/' is trimmed first, because GetDirectoryName("/a/b/") gives "/a/b" and the loop
            // would not climb, whereas "/a/b" gives "/a".
            while (!File.Exists(Path.Combine(dir, "example", "start")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            int port = FreePorts();
            Url = "http://127.0.0.1:" + port + "/";
            ProcessStartInfo start = new ProcessStartInfo("bash", Path.Combine(dir, "example", "start")) { UseShellExecute = false };
            // Only the first port is passed; FreePorts has checked that the port after it is free
            // for the FastCGI server as well.
            start.EnvironmentVariables["PORT"] = port.ToString();
            server = Process.Start(start);
            // Polls once a second for up to five minutes. A refused connection surfaces from
            // .Result as an AggregateException and is ignored, and so is a non-success status. The
            // loop ends on the first success, or throws once the script has exited or the time is
            // up.
            using (HttpClient client = new HttpClient())
                for (DateTime end = DateTime.Now.AddMinutes(5); ; Thread.Sleep(1000))
                {
                    try
                    {
                        if (client.GetAsync(Url + "default.aspx").Result.IsSuccessStatusCode)
                            return;
                    }
                    catch (AggregateException)
                    {
                    }
                    if (server.HasExited || DateTime.Now > end)
                        throw new InvalidOperationException("The example site did not start.");
                }
        }

        public string Url { get; private set; }

        /// <summary>A port that is free, with the one after it for the FastCGI server.</summary>
        private static int FreePorts()
        {
            while (true)
            {
                // Port 0 lets the system choose a free loopback port.
                TcpListener first = new TcpListener(IPAddress.Loopback, 0);
                first.Start();
                int port = ((IPEndPoint)first.LocalEndpoint).Port;
                try
                {
                    // Binding port + 1 proves it is free too; if it is taken, the SocketException
                    // is swallowed and the loop tries a new pair. Both listeners are stopped
                    // before returning, so the pair is only known to have been free at that
                    // moment.
                    TcpListener second = new TcpListener(IPAddress.Loopback, port + 1);
                    second.Start();
                    second.Stop();
                    return port;
                }
                catch (SocketException)
                {
                }
                finally
                {
                    first.Stop();
                }
            }
        }

        public void Dispose()
        {
            // SIGTERM lets the start command stop the servers that it started.
            Process.Start("kill", "-TERM " + server.Id).WaitForExit();
            // This waits up to 30 seconds and does not throw if the script is still running after
            // that.
            server.WaitForExit(30000);
        }
    }

    /// <summary>
    /// Tests marked with the "site" collection share one ExampleSite, which xUnit creates before
    /// the first of them and disposes after the last.
    /// </summary>
    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<ExampleSite>
    {
    }

    /// <summary>Reads a page and posts its form back as a browser does, with a session of its own.</summary>
    public class Browser
    {
        /// <summary>
        /// The cookie container carries the ASP.NET session cookie, so each Browser is its own
        /// session.
        /// </summary>
        private readonly HttpClient client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
        private readonly string site;
        private Uri url;

        static Browser()
        {
            // Removing these flags makes HtmlAgilityPack nest a form's controls and an option's
            // text inside their elements, which Fields, Items and Selected rely on.
            HtmlNode.ElementsFlags.Remove("form");
            HtmlNode.ElementsFlags.Remove("option");
        }

        public Browser(ExampleSite site)
        {
            this.site = site.Url;
        }

        public HtmlDocument Page { get; private set; }

        public HtmlDocument Get(string path)
        {
            url = new Uri(site + path);
            return Load(client.GetAsync(url).Result);
        }

        /// <summary>Posts the form with these fields changed: clicks the button named so, else raises the control's change event.</summary>
        public HtmlDocument Post(string submitter, params string[] changes)
        {
            Dictionary<string, string> form = Fields();
            // The changes come in key and value pairs. For example, Post("btnApply", "txtTitle",
            // "New") sets the posted value of the control found by "txtTitle" to "New".
            for (int i = 0; i < changes.Length; i += 2)
                form[Name(changes[i])] = changes[i + 1];
            // A submit button is posted with its name and value, as a click would send it. Any
            // other submitter goes in __EVENTTARGET, so ASP.NET raises that control's postback
            // event instead.
            HtmlNode button = Page.DocumentNode.SelectSingleNode("//input[@type='submit'][@name='" + Name(submitter) + "']");
            if (button != null)
                form[button.GetAttributeValue("name", "")] = button.GetAttributeValue("value", "");
            else
                form["__EVENTTARGET"] = Name(submitter);
            // The action is resolved against the last request's URL, and entities such as &amp;
            // are decoded before posting.
            url = new Uri(url, HtmlEntity.DeEntitize(Page.GetElementbyId("form1").GetAttributeValue("action", "")));
            return Load(client.PostAsync(url, new FormUrlEncodedContent(form)).Result);
        }

        private HtmlDocument Load(HttpResponseMessage response)
        {
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Page = new HtmlDocument();
            Page.LoadHtml(response.Content.ReadAsStringAsync().Result);
            return Page;
        }

        /// <summary>The form control whose ID ends with this, or whose title is this (null if there is none).</summary>
        public HtmlNode Control(string key)
        {
            // Matching on the "_" + key suffix finds server controls whose IDs carry
            // naming-container prefixes: "ctl00_Main_txtTitle" matches "txtTitle". The first match
            // in document order wins.
            return Page.DocumentNode.Descendants().FirstOrDefault(n => n.Id.EndsWith("_" + key) || n.Id == key
                || n.GetAttributeValue("title", "") == key);
        }

        private string Name(string key)
        {
            // Keys such as "__EVENTARGUMENT" are taken as form field names as they stand.
            if (key.StartsWith("__"))
                return key;
            HtmlNode node = Control(key);
            // A control that has no name of its own, such as the table around a check box list, is
            // posted under its first input's name.
            return node.GetAttributeValue("name", null) ?? node.Descendants("input").First().GetAttributeValue("name", "");
        }

        public string Value(string key)
        {
            HtmlNode node = Control(key);
            if (node.Name == "select")
                return HtmlEntity.DeEntitize(Selected(node).GetAttributeValue("value", ""));
            // Text inside a textarea is read from its content, trimmed, rather than from a value
            // attribute.
            if (node.Name == "textarea")
                return HtmlEntity.DeEntitize(node.InnerText).Trim();
            return HtmlEntity.DeEntitize(node.GetAttributeValue("value", ""));
        }

        public bool Enabled(string key)
        {
            return Control(key).GetAttributeValue("disabled", null) == null;
        }

        /// <summary>The texts of a list's options, or of a check box or radio button list's labels (none when it is empty).</summary>
        public List<string> Items(string key)
        {
            HtmlNode node = Control(key);
            if (node == null)
                return new List<string>();
            return node.Descendants(node.Name == "select" ? "option" : "label").Select(n => HtmlEntity.DeEntitize(n.InnerText)).ToList();
        }

        /// <summary>The value of the option, check box or radio button labelled so.</summary>
        public string ItemValue(string key, string label)
        {
            return HtmlEntity.DeEntitize(Item(key, label).GetAttributeValue("value", ""));
        }

        /// <summary>The ID of the check box labelled so.</summary>
        public string ItemId(string key, string label)
        {
            return Item(key, label).Id;
        }

        private HtmlNode Item(string key, string label)
        {
            HtmlNode node = Control(key);
            if (node.Name == "select")
                return node.Descendants("option").First(n => HtmlEntity.DeEntitize(n.InnerText) == label);
            HtmlNode labelNode = node.Descendants("label").First(n => HtmlEntity.DeEntitize(n.InnerText) == label);
            // In check box and radio button lists, each label points to its input through the for
            // attribute.
            return Page.GetElementbyId(labelNode.GetAttributeValue("for", ""));
        }

        private static HtmlNode Selected(HtmlNode select)
        {
            // With no option marked selected, the first option counts, as a browser posts a
            // single-select list.
            return select.Descendants("option").FirstOrDefault(o => o.GetAttributeValue("selected", null) != null)
                ?? select.Descendants("option").First();
        }

        private Dictionary<string, string> Fields()
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            foreach (HtmlNode node in Page.GetElementbyId("form1").Descendants())
            {
                string name = node.GetAttributeValue("name", "");
                string type = node.GetAttributeValue("type", "text");
                // Unnamed and disabled controls are skipped, as a browser leaves them out of the
                // post.
                if (name == "" || node.GetAttributeValue("disabled", null) != null)
                    continue;
                // A list with no options is left out, since there is no value to post.
                if (node.Name == "select" && node.Descendants("option").Any())
                    form[name] = HtmlEntity.DeEntitize(Selected(node).GetAttributeValue("value", ""));
                else if (node.Name == "textarea")
                    form[name] = HtmlEntity.DeEntitize(node.InnerText).TrimStart('\n');
                else if (node.Name == "input" && (type == "text" || type == "hidden"
                    || ((type == "checkbox" || type == "radio") && node.GetAttributeValue("checked", null) != null)))
                    form[name] = HtmlEntity.DeEntitize(node.GetAttributeValue("value", "on"));
            }
            return form;
        }
    }
}
