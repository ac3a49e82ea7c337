/*
 * Tests that drive a stream view end to end against a gateway started by the test. They cover
 * showing frames with size and FPS, recovering after the gateway goes away, cancelling the
 * server-ready checks, logging and saving plate results, manual mode, and the plate API error
 * path. Each test works the view through base-class helpers: it types into inputs, calls handlers
 * by name, then polls with RunUntil until the view reaches the expected state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Common;
using HttpRestfulClientHelper.Example;
using MrGrpcStreamView;
using Xunit;

namespace Tests
{
    public class StreamTests : ScreenTest
    {
        [Fact]
        public void StreamShowsFramesWithSizeAndFpsUntilStopped()
        {
            StartGateway("plain");
            Build();
            Do("type InputHost localhost");
            Do("type InputPort " + gatewayPort);
            Call("StartStream");
            Assert.True(Shown("Loading"));
            Assert.Equal("Loading ...", Text("LoadingText"));

            Assert.True(RunUntil(() => Text("Fps").StartsWith("FPS : ")));
            Assert.False(Shown("Loading"));
            Assert.Equal(160, View.streamImage.texture.width);
            Assert.Equal(120, View.streamImage.texture.height);
            Assert.EndsWith("SIZE 160 120", Text("ScreenInfo"));
            // The typed port must be saved under "port"; the fallback 0 would mean nothing was
            // stored.
            Assert.Equal(gatewayPort, SingletonPattern<PlayerPrefsHelper>.Instance.GetInt("port", 0));

            // fpsThread is private, so reflection takes it before stopping; Join within 2000 ms
            // shows that stopping ends the thread.
            var fpsThread = (Thread)typeof(GrpcStreamView).GetField("fpsThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(View);
            Call("StopBtnClicked");
            Assert.True(fpsThread.Join(2000));
        }

        [Fact]
        public async Task LostServerIsCheckedAgainAndStreamsWhenBack()
        {
            Stream("plain");
            await gateway.ShutdownAsync();
            Assert.True(RunUntil(() => Shown("Loading")));
            Run(6);
            // Across six further steps with no server, "StreamData NULL" must appear in exactly
            // one log line.
            Assert.Single(LogFile().Split('\n'), line => line.Contains("StreamData NULL"));

            StartGateway("plain");
            // Clearing the texture makes the wait prove a new frame arrived from the restarted
            // gateway, not a leftover one.
            View.streamImage.texture = null;
            Assert.True(RunUntil(() => View.streamImage.texture != null && !Shown("Loading"), 20));
        }

        [Fact]
        public void CheckServerReadyRetriesUntilCancelled()
        {
            var results = new List<int>();
            var client = new GrpcStreamClient();
            client.CheckServerReady("localhost", "" + gatewayPort, null, result => results.Add(result));
            Assert.True(SpinWait.SpinUntil(() => results.Count > 0, 5000));
            // With the gateway up, the first callback value must be 1.
            Assert.Equal(1, results[0]);

            client.CancelCheckServerReady();
            var count = results.Count;
            // No new results during 2.5 s shows that callbacks stop after cancelling.
            Thread.Sleep(2500);
            Assert.Equal(count, results.Count);
        }

        [Fact]
        public void ReadablePlateIsLoggedAndSaved()
        {
            Stream("plate");

            Assert.True(RunUntil(() => Text("StatusLogText").Contains("[plate : 12가3456], [confidence : 91.5]")));
            // Each detection saves two images, one named with the 160X120 frame size and one with
            // the plate text.
            Assert.Single(Saved("_160X120_invoke.png"));
            Assert.Single(Saved("_12가3456.png"));
        }

        [Fact]
        public void UnreadablePlateIsLoggedAsFailureAndSaved()
        {
            Stream("unreadable");

            // A failed read is logged in red and saved under a name ending in "__failed.png".
            Assert.True(RunUntil(() => Text("StatusLogText").Contains("<color=red>") && Saved("__failed.png").Length > 0));
            Assert.Contains("차량 진입 인식 - 검출 실패</color>", Text("StatusLogText"));
        }

        [Fact]
        public void ManualModeStopsDetectionAndCallApiGetsPlate()
        {
            Build();
            Call("APIManualBtnClicked");
            Assert.True(Shown("BtnCallAPI"));
            Assert.Equal(View.colorSelected, scene.objects["BtnCallAPIToggleText"].GetComponent<TMPro.TMP_Text>().color);
            Stream("plate");
            Run(1);
            // In manual mode a streamed frame must not produce the automatic entry message;
            // detection waits for CallAPI.
            Assert.DoesNotContain("차량진입함", Text("StatusLogText"));

            Call("CallAPI");
            Assert.True(RunUntil(() => Text("StatusLogText").Contains("[plate : 12가3456]")));
            Assert.Single(Saved("_12가3456.png"));
        }

        [Fact]
        public async Task PlateApiErrorCallsBackNull()
        {
            plateApi = Servers.StandInServers.StartPlateApi(apiPort);
            SetPref("plateapiurl", $"http://localhost:{apiPort}/v3/unknown");
            var called = false;
            // Starting with a non-null list lets Assert.Null prove the callback replaced it with
            // null.
            List<CarDetectedModel> plates = new List<CarDetectedModel>();

            await DetectPlateJob.Instance.GetCarInfo(new byte[] { 1 }, result =>
            {
                called = true;
                plates = result;
            });
            Assert.True(called);
            Assert.Null(plates);
        }
    }
}
