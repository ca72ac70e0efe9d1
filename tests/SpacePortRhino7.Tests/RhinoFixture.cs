using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Eto.Forms;
using Newtonsoft.Json.Linq;
using Rhino;
using SpacePortRhino7;
using Xunit;

namespace SpacePortRhino7.Tests
{
    /// <summary>
    /// Runs the stand-in host's Eto (Gtk) application on a thread of its own, with the plug-in loaded as the host
    /// loads it, and captures what is written to the console. The scenes service runs beside (test.sh starts it).
    /// </summary>
    public sealed class RhinoFixture : IDisposable
    {
        private readonly StringWriter output = new StringWriter();
        private Application app;

        public RhinoFixture()
        {
            Console.SetOut(TextWriter.Synchronized(output));
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                app = new Application(Eto.Platforms.Gtk);
                app.Initialized += (sender, e) => ready.Set();
                app.Run();
            }) { IsBackground = true };
            thread.Start();
            Assert.True(ready.Wait(TimeSpan.FromSeconds(60)), "the Eto application did not start");
            UI(() => RhinoHost.Host.LoadPlugIn(typeof(global::SpacePortRhino7.SpacePortRhino7).Assembly.Location));
        }

        public static string SavedLoginPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ValvaVex", "SFAuthSave.xml");

        public string Output => output.ToString();

        public void UI(Action action) => app.Invoke(action);
        public T UI<T>(Func<T> func) => app.Invoke(func);

        /// <summary>A copy of the sample model (with its texture) in a new folder, changed by edit before it is written.</summary>
        public string NewModel(Action<JObject> edit = null, string fileName = "sample_model.json")
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sp7-" + Guid.NewGuid().ToString("N"))).FullName;
            var sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample");
            File.Copy(Path.Combine(sample, "brick.png"), Path.Combine(folder, "brick.png"));
            var model = JObject.Parse(File.ReadAllText(Path.Combine(sample, "sample_model.json")));
            edit?.Invoke(model);
            var path = Path.Combine(folder, fileName);
            File.WriteAllText(path, model.ToString());
            return path;
        }

        public void Run(string modelPath, params string[] commands) => UI(() =>
        {
            RhinoDoc.OpenFile(modelPath);
            foreach (var command in commands) RhinoApp.RunScript(command, true);
        });

        /// <summary>Opens the model and runs ValvavexExport as the host does; the saved login is removed unless kept.</summary>
        public MainUI OpenWindow(string modelPath, bool keepSavedLogin = false)
        {
            if (!keepSavedLogin && File.Exists(SavedLoginPath)) File.Delete(SavedLoginPath);
            return UI(() =>
            {
                foreach (var old in app.Windows.OfType<MainUI>().ToList()) old.Close();
                RhinoDoc.OpenFile(modelPath);
                RhinoApp.RunScript("ValvavexExport", true);
                return app.Windows.OfType<MainUI>().Last();
            });
        }

        public void Login(MainUI window, string email, string password, bool rememberMe = false)
        {
            UI(() =>
            {
                window.lblEmailError.Visible = false;
                window.txtEmail.Text = email;
                window.pwbPassword.Text = password;
                window.chkRememberMe.Checked = rememberMe;
                window.btnLogin.PerformClick();
            });
            WaitFor(() => window.lblEmailError.Visible, "the login to end");
        }

        public void LoginAndSelectScene(MainUI window, string sceneName)
        {
            Login(window, "demo@example.com", "demo-password");
            SelectScene(window, sceneName);
        }

        /// <summary>Picks the scene when it is listed, else types it as a new one and creates it.</summary>
        public void SelectScene(MainUI window, string sceneName)
        {
            UI(() =>
            {
                int index = Array.IndexOf(SceneNames(window), sceneName);
                if (index >= 0)
                {
                    window.cboExistingScenes.SelectedIndex = index;
                }
            });
            if (!UI(() => window.btnSelectScene.Visible && window.cboExistingScenes.SelectedValue?.ToString() == sceneName))
            {
                //the first key typed after a pick clears the pick, and with it the typed text
                for (int typed = 0; typed < 2 && UI(() => window.txtNewSceneName.Text != sceneName || !window.btnCreateScene.Visible); typed++)
                {
                    UI(() => window.txtNewSceneName.Text = sceneName);
                    Raise(window.txtNewSceneName, "OnKeyUp", new KeyEventArgs(Keys.A, KeyEventType.KeyUp));
                }
            }
            UI(() =>
            {
                if (window.btnSelectScene.Visible) window.btnSelectScene.PerformClick();
                else window.btnCreateScene.PerformClick();
            });
            WaitFor(() => window.layoutModel.Visible, "the model panel to open");
        }

        /// <summary>The scene names the window lists; call it on the UI thread.</summary>
        public static string[] SceneNames(MainUI window) =>
            ((System.Collections.IEnumerable)window.cboExistingScenes.DataStore).Cast<object>().Select(s => s.ToString()).ToArray();

        public void WaitFor(Func<bool> condition, string what, int seconds = 60)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!UI(condition))
            {
                Assert.True(DateTime.Now < end, "Timed out waiting for " + what + ". Output:\n" + Output);
                Thread.Sleep(200);
            }
        }

        /// <summary>Raises a control's mouse or key event as a user's pointer or keyboard would.</summary>
        public void Raise(Control control, string handler, EventArgs args) => UI(() =>
            typeof(Control).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { args }));

        public static MouseEventArgs PrimaryClick => new MouseEventArgs(MouseButtons.Primary, Keys.None, new Eto.Drawing.PointF(1, 1));

        public void Dispose() => app.AsyncInvoke(() => app.Quit());
    }

    [CollectionDefinition("Rhino")]
    public class RhinoCollection : ICollectionFixture<RhinoFixture> { }
}
