// The start: does the Unity player's part for one screen (README: the typed lines it takes). Application.Quit
// or the end of input ends it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MrGrpcStreamView;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Lines are read on a background thread but applied only on this thread, between frames,
        /// so the scene is touched only by the thread that calls PlayerLoop.RunFrame.
        /// </summary>
        public static void Main(string[] args)
        {
            var scene = StreamScene.Build();
            // Hands lines from the reader thread to the loop; after CompleteAdding, IsCompleted
            // turns true once the last line has been taken.
            var lines = new BlockingCollection<string>();
            var running = true;
            Application.quitting += () => running = false;
            // A background thread, so a ReadLine still blocked on input does not keep the process
            // alive once the loop has ended.
            new Thread(() =>
            {
                for (string line; (line = Console.ReadLine()) != null;)
                {
                    lines.Add(line);
                }
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            // Ends when the quitting event has fired, or when input has ended and every line has
            // been applied.
            while (running && !lines.IsCompleted)
            {
                PlayerLoop.RunFrame();
                // TryTake does not block, so every line that arrived during the frame is applied
                // before the next frame.
                while (lines.TryTake(out var line))
                {
                    Console.WriteLine(scene.Apply(line));
                }
                // About 16 ms between frames, which caps the loop at roughly 60 frames a second.
                Thread.Sleep(16);
            }
        }
    }

    /// <summary>
    /// Holds every built object by name, so that typed lines can reach any of them.
    /// </summary>
    public class StreamScene
    {
        /// <summary>
        /// Filled only through Add; an object added under a name already used replaces the older
        /// entry here.
        /// </summary>
        public readonly Dictionary<string, GameObject> objects = new Dictionary<string, GameObject>();
        public GrpcStreamView view;

        // The screen and every object that it and its components use, as its scene holds them
        public static StreamScene Build(string screenName = "GrpcStreamView_1_A")
        {
            PlayerLoop.Clear();
            var scene = new StreamScene();
            scene.Add("Dispatcher", null).AddComponent<UnityMainThreadDispatcher>();
            var screens = scene.Add("Screens", null).transform;
            var front = scene.Add("FrontParent", null).transform;
            var fullScreen = scene.Add("FullScreen", null);
            var origin = scene.Add("ScreenOrigin", screens);
            // The screen copies this position and scale, and leaving full screen returns it to
            // them: the tests expect x -480 and scale 0.5.
            origin.transform.position = new Vector3(-480, 270, 0);
            origin.transform.localScale = new Vector3(0.5f, 0.5f, 1);

            var screen = scene.Add(screenName, screens);
            screen.transform.position = origin.transform.position;
            screen.transform.localScale = origin.transform.localScale;
            var view = scene.view = screen.AddComponent<GrpcStreamView>();
            var at = screen.transform;
            view.originTrans = origin.transform;
            view.frontParentOf4Screen = front;
            view.fullScreenObject = fullScreen;
            // Two separate empty sprites, so that a test can tell by reference which one the size
            // button shows.
            view.fullSizeIconSprites_Up = new Sprite();
            view.fullSizeIconSprites_Down = new Sprite();
            view.fullSizeBtnSprite = scene.Add<Image>("FullSizeBtn", at);
            view.streamImage = scene.Add<RawImage>("StreamImage", at);
            view.screenInfoTxt = scene.Add<TMP_Text>("ScreenInfo", at);
            view.fpsTxt = scene.Add<TMP_Text>("Fps", at);
            view.carDetectedIcon = scene.Add("CarDetectedIcon", at);

            view.statusObj = scene.Add("Status", at);
            // The status panel starts hidden; StatusBtnClicked is what the tests use to show it.
            view.statusObj.SetActive(false);
            view.statusLogItemContainer = scene.Add<MosScrollVeiwItemContainer>("StatusLog", view.statusObj.transform);
            view.statusLogItemContainer.contentText = scene.Add<TMP_Text>("StatusLogText", view.statusLogItemContainer.transform);

            view.connectionInputs = scene.Add("ConnectionInputs", at);
            view.inputHost = scene.Add<TMP_InputField>("InputHost", view.connectionInputs.transform);
            view.inputPort = scene.Add<TMP_InputField>("InputPort", view.connectionInputs.transform);
            var pool = view.connectionInfoScrollView = scene.Add<ConnetionInfoPool>("ConnectionInfoList", view.connectionInputs.transform);
            pool.inputHost = view.inputHost;
            pool.inputPort = view.inputPort;
            // Five item texts, ConnectionInfoItem0 to ConnectionInfoItem4, made as children of the
            // pool.
            pool.itemTexts = Enumerable.Range(0, 5).Select(i => scene.Add<TMP_Text>("ConnectionInfoItem" + i, pool.transform)).ToArray();
            pool.gameObject.SetActive(false);

            var alert = view.simpleAlert = scene.Add<SimpleAlert>("SimpleAlert", at);
            alert.confirmDialogue = scene.Add("ConfirmDialogue", alert.transform);
            alert.txtTitle = scene.Add<TMP_Text>("DialogueTitle", alert.confirmDialogue.transform);
            alert.txtMessage = scene.Add<TMP_Text>("DialogueMessage", alert.confirmDialogue.transform);
            alert.txtFirstButton = scene.Add<TMP_Text>("DialogueFirstBtnText", alert.confirmDialogue.transform);
            alert.txtSecondButton = scene.Add<TMP_Text>("DialogueSecondBtnText", alert.confirmDialogue.transform);
            alert.alertNotice = scene.Add("AlertNotice", alert.transform);
            // Called only after every field of the alert has been set.
            alert.ClearAll();

            view.screenMenuBtn = scene.Add<ScreenMenuButton>("MenuBtn", at);
            view.screenMenuBtn.menu = scene.Add("Menu", at);
            // As with the alert, ResetView and Hide run only after their fields are set.
            view.screenMenuBtn.ResetView();
            view.screenLoading = scene.Add<ScreenLoading>("Loading", at);
            view.screenLoading.txtLoading = scene.Add<TMP_Text>("LoadingText", view.screenLoading.transform);
            view.screenLoading.Hide();

            view.btnCallAPI = scene.Add("BtnCallAPI", view.screenMenuBtn.menu.transform);
            view.btnCallAPIToggle = scene.Add("BtnCallAPIToggle", view.screenMenuBtn.menu.transform);
            view.btnCallAPIToggle.AddComponent<ButtonChildTextMeshProSetter>();
            // This text is the toggle's only child, so it is child 0, which SetTextColorFirstChild
            // reads.
            scene.Add<TMP_Text>("BtnCallAPIToggleText", view.btnCallAPIToggle.transform);
            return scene;
        }

        /// <summary>
        /// A null parent makes a root object; every object is registered under its name in objects.
        /// </summary>
        private GameObject Add(string name, Transform parent)
        {
            var gameObject = objects[name] = new GameObject(name);
            gameObject.transform.SetParent(parent);
            return gameObject;
        }

        /// <summary>
        /// Makes the named object and adds one component of type T to it.
        /// </summary>
        private T Add<T>(string name, Transform parent) where T : Component, new() => Add(name, parent).AddComponent<T>();

        // One typed line; returns what it prints
        public string Apply(string line)
        {
            // At most three parts, and the third keeps its inner spaces: "type InputHost my host"
            // gives type, InputHost and "my host"; an empty line gives one empty word and falls
            // through to the "no such" reply.
            var words = line.Trim().Split(' ', 3);
            switch (words[0])
            {
                // Down, up and click, in the order a real tap sends them, all with the same event
                // data.
                case "tap":
                    var data = new PointerEventData();
                    view.OnPointerDown(data);
                    view.OnPointerUp(data);
                    view.OnPointerClick(data);
                    return "tapped";
                case "screen":
                    // One line per object active in the hierarchy: its name, then its TMP_Text
                    // text, else its input field text, else nothing after the space.
                    return string.Join("\n", objects.Values.Where(o => o.activeInHierarchy).Select(o =>
                        o.name + " " + (o.GetComponent<TMP_Text>()?.text ?? o.GetComponent<TMP_InputField>()?.text)));
                // Taken only when the named object has an input field; otherwise the line goes on
                // to the method lookup with "type" as the object name.
                case "type" when words.Length > 1 && objects.GetValueOrDefault(words[1])?.GetComponent<TMP_InputField>() is TMP_InputField field:
                    // With no value, as in "type InputPort", the field is emptied.
                    field.text = words.Length > 2 ? words[2] : "";
                    return "typed";
            }
            // The first word names the object and the second a public method, taken from the first
            // MonoBehaviour on that object that has a method of that name.
            var method = words.Length > 1 && objects.TryGetValue(words[0], out var target)
                ? target.GetComponents<MonoBehaviour>().Select(b => (b, m: b.GetType().GetMethod(words[1]))).FirstOrDefault(c => c.m != null)
                : default;
            if (method.m == null)
            {
                return "no such object or method: " + line;
            }
            try
            {
                var parameters = method.m.GetParameters();
                // At most one argument is passed: the rest of the line converted to the first
                // parameter's type, so "ConnectionInfoList ItemClicked 1" passes the int 1. A
                // missing value or a second parameter throws, and that lands in the catch. Invoke
                // wraps the method's own exception, so the catch reports the inner one.
                method.m.Invoke(method.b, parameters.Length == 0 ? null : new[] { Convert.ChangeType(words[2], parameters[0].ParameterType) });
                return "called " + method.m.Name;
            }
            catch (Exception e)
            {
                // as the player logs a handler's exception and goes on
                return "failed: " + (e.InnerException ?? e).Message;
            }
        }
    }
}
