/*
 * Base for the screen tests. Each test instance gets a new temporary data folder, two free
 * loopback ports, and the plate-API URL saved as a preference before any scene is built. Tests
 * drive the scene with typed lines and run frames on the test thread until a condition holds.
 * Dispose stops the stream and both servers. The assembly attribute stops tests from running in
 * parallel, because the data path, the preferences singleton and the player loop are static.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Common;
using Example;
using Grpc.Core;
using MrGrpcStreamView;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The screen built by the example's code, its data under a new folder, and the stand-in servers on this machine
    public abstract class ScreenTest : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free loopback port, which is read back and released so
        /// that a server can bind it.
        /// </summary>
        protected readonly int gatewayPort = FreePort();
        protected readonly int apiPort = FreePort();
        protected StreamScene scene;
        protected Server gateway;
        protected HttpListener plateApi;

        protected ScreenTest()
        {
            // Set before Build, so the images and logs written during the test go to this test's
            // own folder.
            Application.persistentDataPath = Directory.CreateTempSubdirectory().FullName;
            SetPref("plateapiurl", $"http://localhost:{apiPort}/v3/recognize_bytes");
        }

        protected GrpcStreamView View => scene.view;

        protected static void SetPref(string key, string value) => SingletonPattern<PlayerPrefsHelper>.Instance.SetString(key, value);

        protected static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        protected void Build()
        {
            scene = StreamScene.Build();
            // Runs frames for 0.1 s, so start-up work done in the frame loop has happened before
            // the test asserts anything.
            Run(0.1);
        }

        /// <summary>
        /// Checks done before each frame and once more at the end, so false means the time ran out
        /// first.
        /// </summary>
        protected bool RunUntil(Func<bool> done, double seconds = 10)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed.TotalSeconds < seconds)
            {
                PlayerLoop.RunFrame();
                Thread.Sleep(16);
            }
            return done();
        }

        /// <summary>
        /// done never turns true, so this always runs frames for the full time.
        /// </summary>
        protected void Run(double seconds) => RunUntil(() => false, seconds);

        protected void Do(string line) => scene.Apply(line);

        /// <summary>
        /// Fails the test unless the reply starts with "called", so a missing method or one that
        /// throws stops the test here.
        /// </summary>
        protected void Call(string method, string target = "GrpcStreamView_1_A") => Assert.StartsWith("called", scene.Apply(target + " " + method));

        /// <summary>
        /// Reads the TMP_Text if the object has one, else its input field.
        /// </summary>
        protected string Text(string name) => scene.objects[name].GetComponent<TMP_Text>()?.text ?? scene.objects[name].GetComponent<TMP_InputField>().text;

        /// <summary>
        /// activeSelf is the object's own flag; a hidden parent does not make this false.
        /// </summary>
        protected bool Shown(string name) => scene.objects[name].activeSelf;

        protected static string[] Saved(string suffix) =>
            Directory.GetFiles(Path.Combine(Application.persistentDataPath, "images"), "*" + suffix);

        /// <summary>
        /// Single throws unless exactly one log file exists.
        /// </summary>
        protected static string LogFile() => File.ReadAllText(Directory.GetFiles(Path.Combine(Application.persistentDataPath, "logs")).Single());

        /// <summary>
        /// The path climbs four folders up from the test output folder to the frames under
        /// stubs/Servers.
        /// </summary>
        protected void StartGateway(string frames) =>
            gateway = Servers.StandInServers.StartGateway(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/Servers/frames", frames), gatewayPort);

        // Both stand-ins, then the screen (built if not yet) streams from the gateway with its status panel open
        protected void Stream(string frames)
        {
            StartGateway(frames);
            plateApi = Servers.StandInServers.StartPlateApi(apiPort);
            if (scene == null)
            {
                Build();
            }
            Do("type InputHost localhost");
            Do("type InputPort " + gatewayPort);
            Call("StartStream");
            Call("StatusBtnClicked");
            // Waits up to 10 s for the first frame to reach the stream image.
            Assert.True(RunUntil(() => View.streamImage.texture != null));
        }

        public void Dispose()
        {
            // The reply is not checked, so this also works when nothing is streaming; scene is
            // null if the test never built it.
            scene?.Apply("GrpcStreamView_1_A StopBtnClicked");
            Run(0.2);
            gateway?.ShutdownAsync().Wait();
            plateApi?.Stop();
        }
    }
}
