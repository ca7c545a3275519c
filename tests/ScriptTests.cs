/*
 * Runs the tool part's client script in a headless browser against the example page, using a fresh
 * ChromeDriver for each test. The helpers find controls by the end of their ASP.NET client id and
 * wait until each postback has replaced the page. They also switch into a dialog window and back
 * once its OK closes it. The first two tests send values through a dialog, Apply and a fresh load;
 * the last checks a toggle that needs no postback.
 */
using System;
using System.Linq;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.Support.UI;
using Xunit;

namespace BriroMex.Tests
{
    /// <summary>BriroMex.js in Debian's Chromium: the tool part's buttons, its dialogs' OK and the Group By box.</summary>
    [Collection("site")]
    public sealed class ScriptTests : IDisposable
    {
        private readonly ChromeDriver driver;
        private readonly string page;

        public ScriptTests(ExampleSite site)
        {
            ChromeOptions options = new ChromeOptions { BinaryLocation = "/usr/bin/chromium" };
            options.AddArguments("--headless", "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run",
                "--disable-background-networking", "--disable-component-update", "--disable-sync");
            // chromedriver is started from /usr/bin, next to the chromium binary set above.
            driver = new ChromeDriver(ChromeDriverService.CreateDefaultService("/usr/bin", "chromedriver"), options);
            page = site.Url + "default.aspx";
            driver.Navigate().GoToUrl(page);
        }

        public void Dispose()
        {
            // Quit closes every window and ends the driver, including a dialog left open by a
            // failed assertion.
            driver.Quit();
        }

        private IWebElement Find(string idEnd)
        {
            // ASP.NET prefixes server control ids with their containers' ids, so matching an id
            // that ends in '_' plus the name finds the control without knowing the prefix;
            // FindElement returns the first match.
            return driver.FindElement(By.CssSelector("[id$='_" + idEnd + "']"));
        }

        /// <summary>Does what posts the form back, then waits for the new page.</summary>
        private void PostBack(Action action)
        {
            // The html element is captured before the action. Its tag name is never null on the
            // old page, so the wait ends only when reading it throws after the page is replaced,
            // or it times out after sixty seconds.
            IWebElement html = driver.FindElement(By.TagName("html"));
            action();
            new WebDriverWait(driver, TimeSpan.FromSeconds(60)).Until(d =>
            {
                try { return html.TagName == null; } catch (WebDriverException) { return true; }
            });
        }

        private IWebElement Option(string idEnd, string text)
        {
            return Find(idEnd).FindElements(By.TagName("option")).First(o => o.Text == text);
        }

        private void Choose(string idEnd, string text)
        {
            PostBack(() => Option(idEnd, text).Click());
        }

        /// <summary>Clicks the button that opens a dialog and works in the dialog until its OK closes it.</summary>
        private void InDialog(string button, Action work)
        {
            string main = driver.CurrentWindowHandle;
            Find(button).Click();
            // Only the main window may be open before the click, since the wait looks for a count
            // of exactly two.
            new WebDriverWait(driver, TimeSpan.FromSeconds(60)).Until(d => d.WindowHandles.Count == 2);
            driver.SwitchTo().Window(driver.WindowHandles.First(h => h != main));
            work();
            Find("btnOk").Click();
            // After OK closes the dialog, the driver still points at the closed window until it
            // switches back.
            new WebDriverWait(driver, TimeSpan.FromSeconds(60)).Until(d => d.WindowHandles.Count == 1);
            driver.SwitchTo().Window(main);
        }

        private void ApplyAndReload()
        {
            PostBack(() => Find("btnApply").Click());
            // A new GET shows what the settings saved, not what the postback's form held.
            driver.Navigate().GoToUrl(page);
        }

        [Fact]
        public void SelectFieldsHandsTheChosenFieldsToTheToolPart()
        {
            InDialog("btnSelectFields", () =>
            {
                Choose("cbLists", "Projects");
                // Clicking the label for Cost ticks its checkbox without needing the checkbox's
                // id.
                driver.FindElement(By.XPath("//label[.='Cost']")).Click();
                PostBack(() => Find("btnAddFields").Click());
            });
            ApplyAndReload();

            Assert.Equal("Title;Cost;", driver.FindElement(By.CssSelector("input[disabled]:not([title])")).GetAttribute("value"));
            InDialog("btnSelectFields", () =>
                Assert.Equal("Title\r\nCost", Find("cbSelectedFields").Text.Replace("\n", "\r\n")));
        }

        [Fact]
        public void BuildQueryHandsBackTheQueryAndItsHelperUnchanged()
        {
            // The value mixes characters that URL, form and HTML encodings treat specially, so an
            // extra or missing decode on the way would change it.
            const string text = "a & b + \"c\" <d>";
            InDialog("btnBuildQuery", () =>
            {
                Choose("cbLists", "Projects");
                Choose("cbFields", "Title");
                Choose("cbCondition", "Contains");
                Find("tbValue").SendKeys(text);
                PostBack(() => Find("btnAddCondition").Click());
            });
            string query = Find("tbQuery").GetAttribute("value");
            Assert.Contains("<Value Type=\"Text\">a &amp; b + \"c\" &lt;d&gt;</Value>", query);
            ApplyAndReload();

            // Trimmed first, so only leading or trailing whitespace may differ after the reload.
            Assert.Equal(query, Find("tbQuery").GetAttribute("value").Trim());
            InDialog("btnBuildQuery", () =>
                Assert.Equal(query, Find("tbQuery").GetAttribute("value")));
        }

        [Fact]
        public void GroupByFieldIsEnabledOnlyForField()
        {
            IWebElement field = Find("tbGroupByField");

            // No PostBack is used here: the box changes on the same page.
            Option("cbGroupBy", "Field").Click();
            Assert.True(field.Enabled);
            field.SendKeys("Title");
            Option("cbGroupBy", "Web").Click();
            Assert.False(field.Enabled);
            // Leaving Field also clears the text typed into the box.
            Assert.Equal("", field.GetAttribute("value"));
        }
    }
}
