/*
 * Checks the stream screen through typed lines: it restores the saved connection, reports an empty
 * host or port, lists saved connections, asks before quitting, toggles full screen and resets the
 * view. Each test builds a scene, acts with Do and Call, runs frames where the screen animates,
 * and checks texts and which objects are shown.
 */
using System;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ScreenTests : ScreenTest
    {
        [Fact]
        public void StartRestoresSavedConnectionAndHidesInputsAndCarIcon()
        {
            // Saved before Build, because the connection is restored when the screen starts.
            SetPref("host", "camera.local");
            SetPref("port", "2000");
            Build();

            Assert.Equal("camera.local", Text("InputHost"));
            Assert.Equal("2000", Text("InputPort"));
            Assert.False(Shown("ConnectionInputs"));
            Assert.False(Shown("CarDetectedIcon"));
        }

        [Fact]
        public void EmptyHostOrPortOnlyLogsErrorToStatusPanelAndLogFile()
        {
            Build();
            Do("type InputHost");
            Call("StartStream");
            Do("type InputHost localhost");
            Do("type InputPort");
            // Status has no input field, so the line goes on to the method lookup for an object
            // named "type", which does not exist.
            Assert.StartsWith("no such", scene.Apply("type Status x"));
            Call("StartStream");

            Assert.False(Shown("Loading"));
            // Passes if the host was never saved or was saved as localhost; -1 means no port was
            // saved.
            Assert.Equal("localhost", PlayerPrefs.GetString("host", "localhost"));
            Assert.Equal(-1, PlayerPrefs.GetInt("port", -1));
            Call("StatusBtnClicked");
            Assert.True(Shown("Status"));
            // Two red lines, in the order of the two failed starts: host first, then port.
            Assert.Matches("^<color=red>.*host is not set yet</color>\n<color=red>.*port is not set yet</color>$", Text("StatusLogText"));
            Assert.Contains("port is not set yet", LogFile());

            Call("ClearStatusBtnClicked");
            Assert.Equal("", Text("StatusLogText"));
        }

        [Fact]
        public void SavedConnectionsListNewestFirstAndFillInputs()
        {
            Build();
            foreach (var host in new[] { "localhost", "127.0.0.1" })
            {
                Do("type InputHost " + host);
                Do("type InputPort " + gatewayPort);
                Call("StartStream");
                Call("StopBtnClicked");
            }
            Call("StartBtnClicked");
            Call("ShowConectionInfoScrollView");

            Assert.Equal("127.0.0.1_" + gatewayPort, Text("ConnectionInfoItem0"));
            Assert.Equal("localhost_" + gatewayPort, Text("ConnectionInfoItem1"));
            // Only two connections were saved, so the third item stays hidden.
            Assert.False(Shown("ConnectionInfoItem2"));
            // Item 1 is localhost; clicking it fills the host input and closes the list.
            Call("ItemClicked 1", "ConnectionInfoList");
            Assert.Equal("localhost", Text("InputHost"));
            Assert.False(Shown("ConnectionInfoList"));

            Build();
            Do("type InputHost other");
            Do("tap");
            Assert.True(Shown("ConnectionInputs"));
            Assert.Equal("127.0.0.1", Text("InputHost"));
        }

        [Fact]
        public void BackButtonQuitsOnlyOnOk()
        {
            var quit = false;
            Action onQuit = () => quit = true;
            // The event is static, so the handler is removed again before the assert and cannot
            // outlive this test.
            Application.quitting += onQuit;
            Build();

            // The first round answers with the second button, CANCEL, which only closes the
            // dialogue; the second round answers with the first button, which quits.
            Call("OnBackBtnClicked");
            Assert.True(Shown("ConfirmDialogue"));
            Assert.Equal("CANCEL", Text("DialogueSecondBtnText"));
            Call("SecondBtnClicked", "SimpleAlert");
            Assert.False(Shown("ConfirmDialogue"));
            Assert.False(quit);

            Call("OnBackBtnClicked");
            Call("FirstBtnClicked", "SimpleAlert");
            Application.quitting -= onQuit;
            Assert.True(quit);
        }

        [Fact]
        public void ScreenSizeButtonTogglesFullScreen()
        {
            Build();
            var screen = View.transform;

            Call("ScreenSizeBtnClicked");
            // 0.5 s of frames lets the move and scale tweens finish before the position and scale
            // are read.
            Run(0.5);
            Assert.Equal(scene.objects["FrontParent"].transform, screen.parent);
            Assert.Equal(0f, screen.position.x);
            Assert.Equal(1f, screen.localScale.x);
            Assert.Same(View.fullSizeIconSprites_Down, View.fullSizeBtnSprite.sprite);

            Call("ScreenSizeBtnClicked");
            Run(0.5);
            Assert.Equal(scene.objects["Screens"].transform, screen.parent);
            // Back under Screens, at the origin values set in Build: x -480 and scale 0.5.
            Assert.Equal(-480f, screen.position.x);
            Assert.Equal(0.5f, screen.localScale.x);
        }

        [Fact]
        public void ResetViewHidesMenuDialogueAndApiButton()
        {
            Build();
            // Opens the menu, shows the API button and opens the dialogue, so that ResetView has
            // all three to hide.
            Call("MenuBtnClicked", "MenuBtn");
            Call("APIManualBtnClicked");
            Call("OnBackBtnClicked");
            Assert.True(Shown("Menu") && Shown("BtnCallAPI") && Shown("ConfirmDialogue"));

            Call("ResetView");
            Run(0.5);
            Assert.False(Shown("Menu") || Shown("BtnCallAPI") || Shown("ConfirmDialogue"));
        }
    }
}
