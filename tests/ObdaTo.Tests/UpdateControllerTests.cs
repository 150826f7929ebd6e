using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using SelfUpdate;
using Xunit;

namespace ObdaTo.Tests
{
    // UpdateController against a stand-in release API on localhost, reached
    // through NORLEFEN_UPDATE_API, with the program "installed" in a temp folder.
    public sealed class UpdateControllerTests : IDisposable
    {
        private readonly HttpListener server = new HttpListener();
        private readonly string url;
        private readonly string dir = Path.Combine(Path.GetTempPath(), "obdato-update-" + Guid.NewGuid().ToString("N"));
        private readonly string savedApi = Environment.GetEnvironmentVariable("NORLEFEN_UPDATE_API");
        private readonly IWebProxy savedProxy = WebRequest.DefaultWebProxy;
        // What the server answers, by path; each answer waits until the gate is open.
        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        private volatile int status = 200;
        private readonly ManualResetEventSlim gate = new ManualResetEventSlim(true);
        private int requests;

        public UpdateControllerTests()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            url = "http://127.0.0.1:" + port + "/";
            server.Prefixes.Add(url);
            server.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("NORLEFEN_UPDATE_API", url + "releases/latest");
            // An http_proxy in the environment must not take the localhost requests.
            WebRequest.DefaultWebProxy = null;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("NORLEFEN_UPDATE_API", savedApi);
            WebRequest.DefaultWebProxy = savedProxy;
            gate.Set();
            server.Close();
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = server.GetContext(); }
                catch (Exception) { return; } // closed by Dispose
                Interlocked.Increment(ref requests);
                gate.Wait(10000);
                byte[] bytes;
                lock (files)
                    if (!files.TryGetValue(context.Request.Url.AbsolutePath, out bytes)) bytes = null;
                context.Response.StatusCode = bytes == null ? 404 : status;
                if (bytes == null) bytes = new byte[0];
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private void Release(string tag, string assetsJson)
        {
            lock (files)
                files["/releases/latest"] = Encoding.UTF8.GetBytes("{\"tag_name\":\"" + tag
                    + "\",\"html_url\":\"" + url + "release\",\"assets\":[" + assetsJson + "]}");
        }

        // Updater's constructor takes the program's path and version from the running process,
        // which under the test runner is mono and may have no entry assembly at all. So the
        // updater is built without it and given a program in the temp folder.
        private UpdateController NewController()
        {
            RuntimeHelpers.RunClassConstructor(typeof(Updater).TypeHandle);
            Updater updater = (Updater)FormatterServices.GetUninitializedObject(typeof(Updater));
            SetField(updater, "Repo", "norlefen/ObdaTo");
            SetField(updater, "AssetName", "ObdaTo.exe");
            SetField(updater, "ScoopName", "obdato");
            SetField(updater, "Current", new Version(1, 0, 0));
            SetField(updater, "exe", Path.Combine(dir, "ObdaTo.exe"));
            // Made without a SynchronizationContext, so results are raised right on the worker
            // instead of being posted into xunit's own context.
            SynchronizationContext saved = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try { return new UpdateController(updater, new UpdateTexts()); }
            finally { SynchronizationContext.SetSynchronizationContext(saved); }
        }

        private static void SetField(Updater updater, string name, object value)
        {
            FieldInfo field = typeof(Updater).GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            Assert.True(field != null, "Updater has no field " + name);
            field.SetValue(updater, value);
        }

        // Runs start and waits for the controller to settle; returns every state it announced.
        private static List<UpdateController.State> Run(UpdateController controller, Action start, Action meanwhile = null)
        {
            List<UpdateController.State> seen = new List<UpdateController.State>();
            ManualResetEventSlim ended = new ManualResetEventSlim();
            EventHandler onChanged = delegate
            {
                UpdateController.State s = controller.Status;
                lock (seen) seen.Add(s);
                if (s != UpdateController.State.Checking && s != UpdateController.State.Downloading) ended.Set();
            };
            controller.Changed += onChanged;
            start();
            if (meanwhile != null) meanwhile();
            Assert.True(ended.Wait(20000), "the controller did not settle");
            controller.Changed -= onChanged;
            lock (seen) return seen;
        }

        [Fact]
        public void NewerReleaseIsAvailableAndCheckedOnlyOnce()
        {
            // No signed asset, so no download is offered and the status says why.
            Release("v999.0.0", "");
            gate.Reset();
            UpdateController controller = NewController();
            Run(controller, delegate { controller.Check(false); }, delegate
            {
                Assert.Equal(UpdateController.State.Checking, controller.Status);
                // A second click while checking must not start another request.
                controller.Check(false);
                gate.Set();
            });

            Assert.Equal(UpdateController.State.Available, controller.Status);
            Assert.Contains("999.0.0", controller.StatusText);
            Assert.False(controller.Info.CanDownload);
            Assert.Contains(controller.Texts.ReasonUnsigned, controller.StatusText);
            Assert.Equal(1, requests);
        }

        [Fact]
        public void SameVersionIsCurrent()
        {
            Release("v1.0.0", "");
            UpdateController controller = NewController();
            Run(controller, delegate { controller.Check(false); });
            Assert.Equal(UpdateController.State.Current, controller.Status);
        }

        [Fact]
        public void FailureIsShownOnlyWhenAsked()
        {
            Release("v999.0.0", "");
            status = 500;
            UpdateController controller = NewController();

            // The quiet check at start leaves no trace of its failure.
            Run(controller, delegate { controller.Check(true); });
            Assert.Equal(UpdateController.State.Idle, controller.Status);
            Assert.Equal("", controller.StatusText);

            Run(controller, delegate { controller.Check(false); });
            Assert.Equal(UpdateController.State.Error, controller.Status);
            Assert.StartsWith(controller.Texts.Error, controller.StatusText);
            Assert.Contains("could not reach GitHub", controller.StatusText);
        }

        [Fact]
        public void DownloadSignedByAnotherKeyEndsInErrorAndWritesNothing()
        {
            // The real release key's secret is not here, so the best a test can sign with is
            // another key; the controller must report the refusal.
            byte[] exe = new byte[200000];
            new Random(1).NextBytes(exe);
            lock (files)
            {
                files["/ObdaTo.exe"] = exe;
                files["/ObdaTo.exe.sig"] = Encoding.UTF8.GetBytes(new MinisignKey().Sign(exe, true, "file:ObdaTo.exe"));
            }
            Release("v999.0.0",
                "{\"name\":\"ObdaTo.exe\",\"size\":" + exe.Length + ",\"browser_download_url\":\"" + url + "ObdaTo.exe\"},"
                + "{\"name\":\"ObdaTo.exe.sig\",\"size\":300,\"browser_download_url\":\"" + url + "ObdaTo.exe.sig\"}");
            UpdateController controller = NewController();
            Run(controller, delegate { controller.Check(false); });
            Assert.Equal(UpdateController.State.Available, controller.Status);
            Assert.True(controller.Info.CanDownload);

            List<UpdateController.State> seen = Run(controller, delegate { controller.Download(); });
            Assert.Equal(UpdateController.State.Downloading, seen[0]);
            Assert.Equal(UpdateController.State.Error, controller.Status);
            Assert.Contains("signed with another key", controller.StatusText);
            Assert.Equal(exe.Length, controller.Done);
            Assert.Empty(Directory.GetFiles(dir));
        }
    }
}
