/*
 * Integration tests that drive the web admin over HTTP the way a browser does. An HttpClient with
 * a cookie container keeps the session, Get fetches pages, and Post first fetches a form to copy
 * its anti-forgery token, then submits it. Most tests register the first admin password through
 * SetPasswordAndSignIn, which writes webadmin.conf, and then check page titles, error messages or
 * files the pages wrote. The constructor removes any existing webadmin.conf and Dispose restores
 * it, so each test starts with no password set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;

using Codice.CM.Server.Devops;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Server.Tests.Start;
using WebAdmin.WebApi.Controllers.Authentication.Storage.ApiKeys;
using WebAdmin.Configuration.Controllers;
using WebAdmin.Configuration.Models;
using WebAdmin.License.Controllers;
using Xunit;

namespace Server.Tests.WebAdmin
{
    // The admin pages of the started server's web admin, behind its cookie sign-in. The first
    // visit sets the admin password (webadmin.conf beside the server); the tests start without
    // that file and put back what was there.
    [Collection("Server")]
    public class AdminPagesTests : IDisposable
    {
        /// <summary>
        /// xUnit builds one instance per test with the shared server; the port constructor sets up
        /// the client.
        /// </summary>
        public AdminPagesTests(StartedServer server) : this(server.WebAdminPort)
        {
            mServer = server;
        }

        // Signed in to another server's web admin by the DevOps form tests, which dispose it.
        internal AdminPagesTests(int webAdminPort)
        {
            // The current file text is kept so Dispose can write it back; deleting the file is
            // what makes the server ask for a first password.
            mWebAdminFile = ConfigurationFiles.GetWebAdminFilePath();
            if (File.Exists(mWebAdminFile))
            {
                mOldWebAdminFile = File.ReadAllText(mWebAdminFile);
                File.Delete(mWebAdminFile);
            }
            // The cookie container keeps the session cookie between requests, so later Get and
            // Post calls on this client share it.
            mClient = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() })
            {
                BaseAddress = new Uri("http://127.0.0.1:" + webAdminPort)
            };
        }

        public void Dispose()
        {
            mClient.Dispose();
            // If there was no file at the start, the one a test created is deleted, which returns
            // to the state before the test.
            if (mOldWebAdminFile != null)
                File.WriteAllText(mWebAdminFile, mOldWebAdminFile);
            else
                File.Delete(mWebAdminFile);
        }

        [Theory]
        [InlineData("/configuration/network", "Network")]
        [InlineData("/configuration/authentication", "Authentication")]
        [InlineData("/configuration/storage", "Storage")]
        [InlineData("/configuration/advanced", "Advanced")]
        [InlineData("/configuration/audit", "Audit")]
        [InlineData("/configuration/security", "Security")]
        [InlineData("/configuration/lock-rules", "Lock rules")]
        [InlineData("/configuration/merge-rules", "Merge rules")]
        [InlineData("/support", "Support bundle")]
        [InlineData("/license", "License")]
        [InlineData("/monitor/performance", "Performance")]
        [InlineData("/monitor/active-method-calls", "Active method calls")]
        [InlineData("/monitor/performance-counters", "Performance counters")]
        [InlineData("/devops/dashboard", "DevOps")]
        [InlineData("/devops/plugs", "Plugs")]
        [InlineData("/devops/mergebots", "Mergebots")]
        [InlineData("/devops/api-keys", "API keys")]
        [InlineData("/devops/intro", "DevOps")]
        public void AnAdminPageRendersItsViewOnceTheAdminIsSignedIn(string page, string title)
        {
            // The password is set first, because before that every page shows the registration
            // form.
            SetPasswordAndSignIn("s3cret-pass");

            (HttpStatusCode status, string html) = Get(page);

            Assert.True(status == HttpStatusCode.OK, page + " " + status);
            // Only the title element is compared; Contains accepts a longer title that includes
            // the expected text, such as one that contains "Network".
            Assert.Contains(title, Regex.Match(html, "<title>(.*)</title>").Groups[1].Value);
        }

        [Fact]
        public void AnAdminPageAsksForTheFirstPasswordBeforeAnySignIn()
        {
            (HttpStatusCode status, string html) = Get("/configuration/network");

            Assert.Equal(HttpStatusCode.OK, status);
            // With no password set, the page served is the registration form posting to
            // /account/register.
            Assert.Contains("action=\"/account/register", html);
        }

        // Over HTTPS with the self-signed certificate the server makes (network.conf's SSL endpoint).
        [Fact]
        public void TheWebAdminAnswersOverItsHttpsPort()
        {
            using HttpClient https = new HttpClient(new HttpClientHandler {
                ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator });

            // No webadmin.conf exists at this point, so the HTTPS page also returns the
            // registration form.
            string html = https.GetStringAsync(
                "https://127.0.0.1:" + mServer.WebAdminSslPort + "/configuration/network").Result;

            Assert.Contains("action=\"/account/register", html);
        }

        [Fact]
        public void TheFirstPasswordIsNotSetWhenItsConfirmationDiffers()
        {
            // Post fetches the register page for its token and then sends the mismatched pair.
            string html = Post("/account/register", new Dictionary<string, string> {
                ["Password"] = "one-pass", ["ConfirmPassword"] = "other-pass", ["RememberMe"] = "false" });

            Assert.Contains("do not match", html);
            // No file means the failed registration stored no password.
            Assert.False(File.Exists(mWebAdminFile));
        }

        [Fact]
        public void TheSignInRefusesAWrongPassword()
        {
            SetPasswordAndSignIn("s3cret-pass");
            // Logging out first makes the next post a fresh sign-in attempt.
            Get("/account/logout");

            string html = Post("/account/login", new Dictionary<string, string> {
                ["Password"] = "wrong", ["RememberMe"] = "false" });

            Assert.Contains("Invalid password.", html);
            // After the refused sign-in the page shows the login form, not the registration form,
            // because a password now exists.
            Assert.Contains("action=\"/account/login", Get("/configuration/network").Item2);
        }

        // The upload only replaces the file; the licence in force is the one loaded at the start.
        [Fact]
        public void AnUploadedLicenceReplacesTheLicenceFile()
        {
            SetPasswordAndSignIn("s3cret-pass");
            string licence = LicenseFiles.GetLicenseFilePath();
            // The current licence text, or null when there is none, is restored in finally.
            string old = File.Exists(licence) ? File.ReadAllText(licence) : null;
            try
            {
                MultipartFormDataContent form = new MultipartFormDataContent();
                // The form field is named "file" and carries plasticd.lic as its file name.
                form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes("uploaded licence")), "file", "plasticd.lic");

                Assert.Equal(HttpStatusCode.OK, mClient.PostAsync("/license/upload", form).Result.StatusCode);
                Assert.Equal("uploaded licence", File.ReadAllText(licence));
            }
            finally
            {
                if (old != null)
                    File.WriteAllText(licence, old);
                else
                    File.Delete(licence);
            }
        }

        // The new plug form lists the built-in types that ship in the server's devops folder; a
        // Jira plug posted through it is saved with the fields of the type's template and listed on
        // the dashboard.
        [Fact]
        public void APlugMadeThroughTheNewPlugFormIsSavedWithItsTemplateFields()
        {
            SetPasswordAndSignIn("s3cret-pass");
            string name = "jira" + Guid.NewGuid().ToString("N").Substring(0, 8);
            try
            {
                // url, user and password are the Jira template's fields; the response to the post
                // is the dashboard that lists the new plug.
                string dashboard = Post("/devops/plugs/new/jira", new Dictionary<string, string> {
                    ["DisplayName"] = name, ["ApiKey"] = name, ["StartAutomatically"] = "false",
                    ["url"] = "http://127.0.0.1:1/", ["user"] = "ann", ["password"] = "secret" });

                Assert.Contains(name, dashboard);
                PlugConfig plug = FindPlugConfig.Find(name, PlugConfigStorage.LoadAllPlugs(DevopsStoragePath.Get()));
                Assert.Equal(PlugType.IssueTracker, plug.Type);
                // Parsing and re-serializing without formatting compares the stored JSON in
                // compact form, whatever whitespace it was saved with.
                Assert.Equal("{\"url\":\"http://127.0.0.1:1/\",\"user\":\"ann\",\"password\":\"secret\"}",
                    JObject.Parse(plug.Configuration).ToString(Formatting.None));
            }
            finally
            {
                // Both the plug and the API key file named after it are removed, so repeated runs
                // leave nothing behind.
                PlugConfigStorage.DeletePlug(DevopsStoragePath.Get(), name);
                File.Delete(new ConnApiKeyFolder(DevopsStoragePath.Get()).GetFilePath(0, name));
            }
        }

        // Branch names may be left empty only when an attribute rule is given; an empty list
        // gives none.
        [Fact]
        public void AMergeRuleMatchingWithoutBranchNamesOrAttributeRulesIsInvalid()
        {
            MergeRuleWebModel.Matching matching = new MergeRuleWebModel.Matching {
                BranchNames = string.Empty, BranchAttributes = new MergeRuleWebModel.Matching.AttributeMatching[0] };

            // Passing true validates every property attribute as well as the object-level rules.
            Assert.False(Validator.TryValidateObject(matching, new ValidationContext(matching), null, true));
        }

        internal void SetPasswordAndSignIn(string password)
        {
            // The password is sent as both value and confirmation, so it passes the match check.
            Post("/account/register", new Dictionary<string, string> {
                ["Password"] = password, ["ConfirmPassword"] = password, ["RememberMe"] = "false" });
            // webadmin.conf appearing shows the registration was accepted.
            Assert.True(File.Exists(mWebAdminFile));
        }

        // Posts a form the way the page's own form does, with its anti-forgery token.
        internal string Post(string page, Dictionary<string, string> fields)
        {
            // The token is copied from the fetched form into fields, which changes the caller's
            // dictionary.
            string form = Get(page).Item2;
            fields["__RequestVerificationToken"] = Regex.Match(
                form, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
            // The post uses the same client, and so the same cookies, as the Get that produced the
            // token; the anti-forgery check pairs the two.
            HttpResponseMessage response = mClient.PostAsync(page, new FormUrlEncodedContent(fields)).Result;
            return response.Content.ReadAsStringAsync().Result;
        }

        internal (HttpStatusCode, string) Get(string page)
        {
            // Blocks on the task and reads the body whatever the status, so tests can check both.
            HttpResponseMessage response = mClient.GetAsync(page).Result;
            return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Null when the instance is built through the port-only constructor.
        /// </summary>
        readonly StartedServer mServer;
        readonly HttpClient mClient;
        readonly string mWebAdminFile;
        readonly string mOldWebAdminFile;
    }
}
