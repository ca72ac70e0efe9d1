/*
 * Drives the plug-in's export window through the shared RhinoFixture. Most tests open a new model
 * in a window, act on its controls through rhino.UI and rhino.Raise, and check labels, console
 * output past a remembered mark and files on disk; one also reads the scenes service directly. One
 * test instead starts the host as its own process to see how it meets a service that cannot be
 * reached. Actions whose result comes later are followed by rhino.WaitFor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using System.Threading;
using Eto.Forms;
using Xunit;

namespace SpacePortRhino7.Tests
{
    /// <summary>
    /// Every class in the "Rhino" xUnit collection takes the same RhinoFixture, and none of them
    /// run in parallel. So each test reads output only past its own mark and makes scene names of
    /// its own.
    /// </summary>
    [Collection("Rhino")]
    public class AccountTests
    {
        private readonly RhinoFixture rhino;
        public AccountTests(RhinoFixture rhino) { this.rhino = rhino; }

        /// <summary>
        /// Gives "Site_" plus the first 8 hex digits of a new Guid, so a created scene's name is
        /// unlikely to clash with one left on the service by an earlier run.
        /// </summary>
        private static string NewSceneName() => "Site_" + Guid.NewGuid().ToString("N").Substring(0, 8);

        [Fact]
        public void LoginTellsInvalidEmailsAndWrongCredentialsApartFromSuccess()
        {
            var window = rhino.OpenWindow(rhino.NewModel());

            // A malformed address gets a message of its own. An unknown address and a wrong
            // password must end in the same text, which is the error the scenes service sends with
            // its 401.
            rhino.Login(window, "not-an-email", "demo-password");
            Assert.Equal("Please enter valid email address", rhino.UI(() => window.lblEmailError.Text));
            rhino.Login(window, "nobody@example.com", "demo-password");
            Assert.Equal("Invalid email/password combination", rhino.UI(() => window.lblEmailError.Text));
            rhino.Login(window, "demo@example.com", "wrong-password");
            Assert.Equal("Invalid email/password combination", rhino.UI(() => window.lblEmailError.Text));

            rhino.Login(window, "demo@example.com", "demo-password");
            Assert.Equal("Logged in Successfully as demo@example.com.", rhino.UI(() => window.lblEmailError.Text));
            Assert.Contains("Harbour_Front", rhino.UI(() => RhinoFixture.SceneNames(window)));
            Assert.Contains("Old_Town", rhino.UI(() => RhinoFixture.SceneNames(window)));
        }

        [Fact]
        public void PickingACompanyUsesThatCompanysSubdomainFromTheLatestList()
        {
            var window = rhino.OpenWindow(rhino.NewModel());
            var command = Commands.ValvavexRhinoExport.Instance;
            rhino.UI(() => command.FillCombobox(JArray.Parse("[{name:'A',subdomain:'first-a'},{name:'B',subdomain:'first-b'}]"), "name"));
            int mark = rhino.Output.Length;

            // The refill replaces A and B with C and D, so index 1 now means D.
            rhino.UI(() => command.FillCombobox(JArray.Parse("[{name:'C',subdomain:'second-c'},{name:'D',subdomain:'second-d'}]"), "name"));
            rhino.UI(() => window.cboCompany.SelectedIndex = 1);

            //the subdomain of each company picked, as the combo box's handler prints it
            var chosen = rhino.Output.Substring(mark).Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("first-") || l.StartsWith("second-"));
            // Exactly one subdomain may be printed after the mark. The refill must print none by
            // itself, and index 1 must give second-d from the new list, not first-b from the old
            // one.
            Assert.Equal(new[] { "second-d" }, chosen);
        }

        [Fact]
        public void RememberMeSavesTheLoginEncryptedAndTheNextWindowLogsInByItself()
        {
            var window = rhino.OpenWindow(rhino.NewModel());
            rhino.Login(window, "demo@example.com", "demo-password", rememberMe: true);

            // The saved file must hold neither the address nor the password as plain text.
            string saved = File.ReadAllText(RhinoFixture.SavedLoginPath);
            Assert.DoesNotContain("demo@example.com", saved);
            Assert.DoesNotContain("demo-password", saved);

            // keepSavedLogin leaves the first window's file in place for the second window to
            // read.
            var next = rhino.OpenWindow(rhino.NewModel(), keepSavedLogin: true);
            rhino.WaitFor(() => next.lblEmailError.Visible, "the automatic login");
            rhino.UI(() =>
            {
                Assert.Equal("demo@example.com", next.txtEmail.Text);
                Assert.True(next.chkRememberMe.Checked);
                Assert.Equal("Logged in Successfully as demo@example.com.", next.lblEmailError.Text);
            });
            // The file is removed so that later windows do not log in by themselves.
            File.Delete(RhinoFixture.SavedLoginPath);
        }

        [Fact]
        public void AnUnreachableServiceAsksForTheInternet()
        {
            // A login is saved in the fixture's saved-login folder, so the host's window starts an
            // automatic login at once.
            var api = new SFApi { LocalPath = Path.GetDirectoryName(RhinoFixture.SavedLoginPath) };
            api.WriteAuthSaveData("demo@example.com", "demo-password");
            var start = new ProcessStartInfo("mono",
                $"RhinoHost.exe SpacePortRhino7.dll \"{rhino.NewModel()}\" ValvavexExport")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // Only the child process gets SF_BASE_URL. It points at port 1 of this machine, where
            // no service is expected to answer.
            start.EnvironmentVariables["SF_BASE_URL"] = "https://localhost:1";
            using (var host = Process.Start(start))
            {
                string line, seen = "";
                // Lines are read until the warning appears or the output ends; the earlier lines
                // are kept to explain a failure.
                while ((line = host.StandardOutput.ReadLine()) != null && !line.Contains("Please connect"))
                    seen += line + "\n";
                // The host keeps running while its window is open, so it is killed rather than
                // waited for.
                host.Kill();
                // The saved login is deleted before the asserts, so a failure does not leave it
                // behind for later tests.
                File.Delete(RhinoFixture.SavedLoginPath);
                // A null line means the output ended without the warning.
                Assert.True(line != null, "no warning; the host printed:\n" + seen);
                Assert.Contains("Please connect to the internet and try again.", line);
            }
        }

        [Fact]
        public void LogoutEndsTheSessionAndShowsTheLoginFields()
        {
            var window = rhino.OpenWindow(rhino.NewModel());
            rhino.Login(window, "demo@example.com", "demo-password");

            rhino.UI(() => window.btnLogout.PerformClick());

            // The logout finishes later, so the test waits for its message before checking which
            // fields show.
            rhino.WaitFor(() => window.lblEmailError.Text == "Logged Out Successfully.", "the logout");
            rhino.UI(() => Assert.True(window.txtEmail.Visible && window.btnLogin.Visible && !window.btnLogout.Visible));
        }

        [Fact]
        public void SelectingASceneOpensTheModelPanelWithTheSanitizedFileName()
        {
            // From "my model-1.json" the model name is expected as my_model_1: the extension is
            // dropped and the space and hyphen become underscores.
            var window = rhino.OpenWindow(rhino.NewModel(fileName: "my model-1.json"));
            rhino.Login(window, "demo@example.com", "demo-password");
            int mark = rhino.Output.Length;

            rhino.UI(() => window.btnSelectScene.PerformClick());
            Assert.Contains("Please select a scene.", rhino.Output.Substring(mark));

            rhino.SelectScene(window, "Harbour_Front");
            Assert.Equal("my_model_1", rhino.UI(() => window.txtModelName.Text));
            rhino.UI(() =>
            {
                // Refresh must replace the typed "edited" with a name that sanitizes to
                // my_model_1.
                window.txtModelName.Text = "edited";
                window.btnRefreshModelName.PerformClick();
            });
            Assert.Equal("my_model_1", IOHandling.sanitizeString(rhino.UI(() => window.txtModelName.Text)));
        }

        [Fact]
        public void CreatingASceneChecksTheNameThenAddsAndSelectsIt()
        {
            var window = rhino.OpenWindow(rhino.NewModel());
            rhino.Login(window, "demo@example.com", "demo-password");
            int mark = rhino.Output.Length;

            // A key-up while the name box is still empty, then Create, must only print a prompt.
            rhino.Raise(window.txtNewSceneName, "OnKeyUp", new KeyEventArgs(Keys.A, KeyEventType.KeyUp));
            rhino.UI(() => window.btnCreateScene.PerformClick());
            Assert.Contains("Please enter a new scene name.", rhino.Output.Substring(mark));
            // A name already on the list, Old_Town, is refused with a red status.
            rhino.UI(() => window.txtNewSceneName.Text = "Old_Town");
            rhino.UI(() => window.btnCreateScene.PerformClick());
            rhino.UI(() =>
            {
                Assert.Equal("A scene with that name already exists.", window.lblStatus.Text);
                Assert.Equal(UIColors.Red, window.lblStatus.TextColor);
            });

            string name = NewSceneName();
            rhino.UI(() =>
            {
                window.txtNewSceneName.Text = name;
                window.txtLatitude.Text = "51.5";
                window.txtLongitude.Text = "-0.12";
            });
            // After a name is typed, the Create button shows in place of the Select button.
            rhino.Raise(window.txtNewSceneName, "OnKeyUp", new KeyEventArgs(Keys.A, KeyEventType.KeyUp));
            rhino.UI(() => Assert.True(window.btnCreateScene.Visible && !window.btnSelectScene.Visible));
            rhino.UI(() => window.btnCreateScene.PerformClick());

            rhino.WaitFor(() => window.layoutModel.Visible, "the new scene");
            rhino.UI(() => Assert.Equal(name, window.cboExistingScenes.SelectedValue?.ToString()));
            // A separate SFApi logs in and reads the scenes back, to check that the service stored
            // the new scene with the coordinates typed. The host name and ChosenSubdomain use demo
            // because the service accepts a login and its token only on the account's own
            // subdomain.
            var api = new SFApi { ChosenSubdomain = "demo" };
            var auth = api.PostAsync($"https://demo.{ApiEndpoints.SfUrl}{ApiEndpoints.Auth}",
                new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = "demo@example.com", ["password"] = "demo-password" })).Result;
            api.SetUserEmail("demo@example.com");
            var scene = api.GetScenes(auth).Result.Single(s => (string)s["name"] == name);
            // The service keeps latitude and longitude as the strings it was sent, so they come
            // back exactly as typed.
            Assert.Equal("51.5", (string)scene["latitude"]);
            Assert.Equal("-0.12", (string)scene["longitude"]);
        }

        [Fact]
        public void ProcessSceneRefusesOfflineAndPublishedScenesAndLinksToThePortal()
        {
            var window = rhino.OpenWindow(rhino.NewModel());
            rhino.LoginAndSelectScene(window, "Old_Town");
            rhino.UI(() => window.UpdateUIAfterExport(1)); //the state an export leaves: Process Scene enabled

            rhino.UI(() => window.chkOfflineMode.Checked = true);
            rhino.UI(() => window.btnProcessScene.PerformClick());
            rhino.WaitFor(() => window.lblStatus.Text == "Cannot process the scene in offline mode.", "the offline refusal");
            rhino.UI(() => window.chkOfflineMode.Checked = false);
            rhino.UI(() => window.btnProcessScene.PerformClick());
            // Back online, Old_Town is refused as already sent for processing, the state in which
            // the service's publish route answers 422.
            rhino.WaitFor(() => window.lblStatus.Text == "This scene has already been sent for processing.", "the published refusal");

            rhino.UI(() => { window.layoutScenes.Visible = true; window.layoutModel.Visible = false; });
            // A fresh name gives an unpublished scene, so this time processing goes through and
            // the portal link appears.
            rhino.SelectScene(window, NewSceneName());
            rhino.UI(() => window.UpdateUIAfterExport(1));
            rhino.UI(() => window.btnProcessScene.PerformClick());
            rhino.WaitFor(() => window.lblURL.Visible, "the portal link");
            Assert.Equal("https://demo.portal.example/scenes", rhino.UI(() => window.lblURL.Text));
        }

        [Fact]
        public void ClickingThePortalLinkOpensItInTheBrowser()
        {
            // A temporary folder gets an xdg-open shell script that writes its arguments to
            // opened.txt. With the folder first on PATH, a link opened through xdg-open lands in
            // that file instead of a browser.
            var bin = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sp7-browser-" + Guid.NewGuid().ToString("N"))).FullName;
            string opened = Path.Combine(bin, "opened.txt");
            File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$@\" > '{opened}'\n");
            Process.Start("chmod", $"+x {bin}/xdg-open").WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                var window = rhino.OpenWindow(rhino.NewModel());
                rhino.UI(() => window.lblURL.Text = "https://demo.portal.example/scenes");

                rhino.Raise(window.lblURL, "OnMouseUp", RhinoFixture.PrimaryClick);

                // The file is polled up to 50 times at 200 ms, ten seconds in all, because opening
                // the link need not finish before Raise returns.
                for (int i = 0; i < 50 && !File.Exists(opened); i++) Thread.Sleep(200);
                Assert.Equal("https://demo.portal.example/scenes", File.ReadAllText(opened).Trim());
            }
            finally
            {
                // PATH is restored even when an assert fails, so later tests do not find the
                // script.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
