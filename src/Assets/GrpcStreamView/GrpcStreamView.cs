/*
 * Drives one camera tile. The user enters a host and port, a readiness check runs, and then frames
 * are pulled from the gRPC stream one at a time and drawn into a RawImage. Each frame request runs
 * off the main thread inside a CielaSpike coroutine and jumps to Unity's main thread only to
 * decode and show the image; callbacks from other threads reach the UI through
 * UnityMainThreadDispatcher. When a frame flags a car, it is sent to DetectPlateJob, and the
 * result is logged, shown in the status panel and saved as an image before detection is re-armed.
 * A separate thread averages per-frame FPS samples once a second, and tapping the tile either
 * toggles the connection inputs or animates the tile between its grid slot and full screen.
 */
using Common;
using CielaSpike;
using DG.Tweening;
using Grpc.Core;
using Grpc.Health.V1;
using HttpRestfulClientHelper;
using HttpRestfulClientHelper.Example;
using Proto.GateService;
using Rtspstream;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Channel = Grpc.Core.Channel;

namespace MrGrpcStreamView
{
    /// <summary>
    /// StreamView Main
    /// </summary>
    public class GrpcStreamView : MonoBehaviour, UnityEngine.EventSystems.IPointerDownHandler,
        UnityEngine.EventSystems.IPointerUpHandler, UnityEngine.EventSystems.IPointerClickHandler
    {
        /// <summary>
        /// CHANNEL is sent in the streaming token, while screenChannel and channelToken go in the
        /// readiness-check token; the two are set separately.
        /// </summary>
        public int CHANNEL = 1; // Camera Channel

        [SerializeField] public string HOST = "localhost";
        [SerializeField] public int PORT = 1004;

        [Tooltip("Value for WaitForSecond"), Range(0.1f, 1f)]
        public float FRAME_RATE_SEC = 0.1f;
        
        public Color colorSelected = new Color(0, 85, 182);
        
        private List<string> statusStringList = new List<string>();
        
        [Space] public Sprite fullSizeIconSprites_Up;
        [Space] 
        public Sprite fullSizeIconSprites_Down;
        public Image fullSizeBtnSprite; 
        
        private const float SCREEN_ANIM_DURATION = .3f;
        
        private const string LOCALHOST = "localhost";
        
        private float CHECK_SERVER_WAITING = 0.6F;

        private const float DELAY_DETECT_FAILED = 2.0f;
        private const float DELAY_DETECT_SUCCEED = 10.0f;
        private const float DELAY_DETECT_NORMAL = 0.5f;

        [Space] [SerializeField] public RawImage streamImage;

        [Space] [SerializeField] public GameObject statusObj;

        public MosScrollVeiwItemContainer statusLogItemContainer;
        
        private const int MAX_STATUS_LOG_COUNT = 50;

        private Thread thread;
        /// <summary>
        /// Keeps the StartStreaming loop requesting frames. StopStreaming clears it, and the
        /// reconnect path sets it again before calling CheckServer.
        /// </summary>
        private volatile bool canStream = false;
        /// <summary>
        /// Arms plate detection. It is cleared when a detection request is sent, and
        /// ResetStreamable sets it again, either at once after an empty result or after
        /// WaitNextDetect's delay.
        /// </summary>
        private volatile bool canGetDetectedOfDelay = true;
        /// <summary>
        /// True from StartStream until StopBtnClicked; while it is true, a null frame response
        /// triggers a stop followed by a new readiness check.
        /// </summary>
        private volatile bool shouldKeepConnect = false;
        
        /// <summary>
        /// Copied from gameObject.name in Awake so Log and LogError can tag messages from worker
        /// threads, since Unity's object API is meant for the main thread only.
        /// </summary>
        private volatile string gameObjectName = "GrpcStreamView";

        [Space] [SerializeField] public TMP_Text txtStatus;

        public TMP_Text screenInfoTxt;

        public TMP_Text fpsTxt;

        [SerializeField] private int screenChannel = 1;
        [SerializeField] private string channelToken = "channel_token_1";

        /// <summary>
        /// Created empty in StartStreaming and refilled on every frame by
        /// ImageConversion.LoadImage, which resizes the texture to match the decoded image.
        /// </summary>
        private Texture2D tex = null;
        /// <summary>
        /// Holds the background coroutine for the current frame request so StopStreaming can cancel
        /// it.
        /// </summary>
        private CielaSpike.Task grpcTask;

        WaitForSeconds WFS = null;

        [Space] [SerializeField] public GameObject fullScreenObject;

        [Space] [SerializeField] public Transform originTrans;
        public Transform frontParentOf4Screen;

        private Transform originParent;
    
        /// <summary>
        /// Blocks new size toggles until the running scale tween finishes.
        /// </summary>
        private bool isAnimating = false;
        /// <summary>
        /// Set true once a frame with image bytes is drawn. It decides whether a click resizes the
        /// tile or toggles the connection inputs, and whether the FPS thread reports.
        /// </summary>
        private bool isShowingScreen = false;
        /// <summary>
        /// True while a readiness check is pending; clicks then leave the connection inputs alone.
        /// </summary>
        private bool isCheckingServer = false;

        public SimpleAlert simpleAlert;
        public GameObject carDetectedIcon;
        public GameObject connectionInputs;
     
        public TMP_InputField inputHost;
        public TMP_InputField inputPort;
        
        [Space] public bool fullScreenMode = false;
        public ConnetionInfoPool connectionInfoScrollView;

        public ScreenMenuButton screenMenuBtn;
        public ScreenLoading screenLoading;
        
        /// <summary>
        /// Holds one FPS sample per drawn frame; the FPS thread's posted work averages and clears
        /// it, and both sides run on the main thread.
        /// </summary>
        private List<int> fpsValList = new List<int>();
        private bool shouldFpsCheck = true;
        private int retryCount = 0;

        /// <summary>
        /// Static, so it is shared by every GrpcStreamView instance; SaveSucceedCarImg reads
        /// whichever model was assigned last.
        /// </summary>
        private static CarDetectedModel carDetectedModel = null;
        /// <summary>
        /// Filled by OnPlateDetectResult and read by DoWithPlateInfoMakeDelay after the hand-off to
        /// the main thread.
        /// </summary>
        private volatile List<CarDetectedModel> carDetectedList = new List<CarDetectedModel>();

        /// <summary>
        /// The running WaitNextDetect; it is stopped before a new one starts, so only one re-arm is
        /// pending.
        /// </summary>
        private Coroutine delayCoroutine = null;
        
        /// <summary>
        /// Millisecond components (0 to 999) of the clock at the start and end of a frame request,
        /// used for the per-frame FPS sample.
        /// </summary>
        private int startMillisecond = 0;
        private int endMillisecond = 0;
        
        public GameObject btnCallAPI;
        public GameObject btnCallAPIToggle;
        
        /// <summary>
        /// Suppresses automatic plate detection in GrpcStreamProcedure; detection then runs only
        /// through CallAPI.
        /// </summary>
        private bool apiCallManually = false;
        
        /// <summary>
        /// Set true when a plate was read. DoWithPlateInfoMakeDelay resets it, and otherwise it
        /// returns to false only when a frame reports CarDetected below 1, so a car that stays in
        /// view is not sent again.
        /// </summary>
        private bool isCarDetected = false;
        private bool isClickTriggered = true; 
        
        /// <summary>
        /// The detect sizes go in the readiness-check token and the stream sizes in the streaming
        /// token; StartStream loads both from preferences.
        /// </summary>
        private int detectWidth = 0;
        private int detectHeight = 0;
        private int streamWidth = 0;
        private int streamHeight = 0;

        private Rtspstream.StreamData streamData = null;
        /// <summary>
        /// Keeps the frame sent for detection so it can be saved once the result arrives.
        /// </summary>
        private byte[] currentData = null;

        /// <summary>
        /// Created in Start; CheckServer, StartStreaming and StopStreaming use it.
        /// </summary>
        private GrpcStreamClient gsClient = null;
        private Thread fpsThread;

        private Rtspstream.AuthToken streamingToken;

        private void Awake()
        {
            gameObjectName = gameObject.name;
        }

        // Start is called before the first frame update
        private void Start()
        {
            // Without streamImage, Start returns before gsClient and the UI are prepared. A
            // missing status container is only logged, since AddStatusString checks it for null.
            if (streamImage == null)
            {
                Debug.LogError(GetType().Name + " Stream iamge is not set");
                return;
            }
            if (statusLogItemContainer == null)
            {
                Debug.LogError(GetType().Name + " MosScrollViewItemContainer is NULL");
            }

            // The last used host and port come from preferences, defaulting to localhost and 1004,
            // and prefill the input fields.
            var host = SingletonPattern<PlayerPrefsHelper>.Instance.GetString("host", LOCALHOST);
            var port = SingletonPattern<PlayerPrefsHelper>.Instance.GetInt("port", 1004);
            
            // The third piece of the object name split at '_', trimmed and lowercased, keys this
            // tile's saved connection list; for example, Screen_1_Gate gives gate.
            var ss = StringUtil.SplitString(gameObject.name, '_');
            var keyStr = (String.IsNullOrEmpty(ss[2])) ? "" : ss[2];
            keyStr = keyStr.Trim().ToLower();
            
            Debug.Log("Start " + gameObject.name + " - key : " + keyStr);
            
            connectionInfoScrollView.SetKeyString(keyStr);

            inputHost.text = host;
            inputPort.text = "" + port;
            
            screenInfoTxt.text = "";
            fpsTxt.text = "";
            
            WFS = new WaitForSeconds(FRAME_RATE_SEC);
            // Recorded so that minimizing can return the tile to its grid parent after full
            // screen.
            originParent = this.transform.parent;
            
            if (originTrans == null)
            {
                originTrans = this.gameObject.transform;
            }
            
            // Default hidding api call button
            btnCallAPI.SetActive(apiCallManually);
            
            carDetectedIcon.SetActive(false);
            connectionInputs.SetActive(false);

            gsClient = new GrpcStreamClient();
        }

        private void StartFpsSchedule()
        {
            Debug.Log("StartFpsSchedule"); 
            
            // The flag must be true before the thread starts, or its loop would end at once after
            // an earlier stop.
            shouldFpsCheck = true;

            FpsSchedule();
        }

        private void StopFpsSchedule()
        {
            // The flag stops the loop if the thread is between sleeps, and the interrupt wakes it
            // from Thread.Sleep so it ends without waiting out the second.
            shouldFpsCheck = false;

            if (fpsThread != null)
            {
                fpsThread.Interrupt();
            }
        }

        /// <summary>
        /// The thread only sleeps and checks flags. It posts the averaging to the main thread,
        /// where fpsValList is filled and the TMP text can be set. With samples 25, 30 and 20, the
        /// integer average is 75 / 3 = 25.
        /// </summary>
        void FpsSchedule()
        {
            fpsThread = new Thread(() =>
            {
                try
                {
                    while (shouldFpsCheck)
                    {
                        Thread.Sleep(1000);

                        if (isShowingScreen)
                        {
                            UnityMainThreadDispatcher.Instance().Enqueue(() =>
                            {
                                if (fpsValList.Count > 0)
                                {
                                    var sumF = fpsValList.Sum();
                                    // The samples are cleared only after a nonzero average is
                                    // shown; an all-zero list is kept.
                                    if (sumF > 0)
                                    {
                                        var fps = sumF / fpsValList.Count;

                                        fpsTxt.text = string.Format("FPS : {0}", fps);   
                                    
                                        fpsValList.Clear();
                                    }
                                    else
                                    {
                                        Debug.Log("FPS : 0");
                                    }
                                }
                                else
                                {
                                    Debug.Log("FPS : 0");   
                                }  
                            });
                        }
                    }
                }
                catch (ThreadInterruptedException)
                {
                    // StopFpsSchedule interrupts the sleep: the thread ends
                }
            });

            fpsThread.Start();
        }

        /// <summary>
        /// Each pass runs one GrpcStreamProcedure on a background thread and waits for it to end,
        /// so frames are requested strictly one after another until canStream goes false.
        /// </summary>
        IEnumerator StartStreaming()
        {
            tex = new Texture2D(0, 0);
            // An opaque white tint undoes the grey dimming that StopStreaming applies.
            streamImage.color = new Color32(255, 255, 255, 255);
            var tokenStr = "ct_" + DateTime.Now;
            
            streamingToken = new Rtspstream.AuthToken
            {
                Token = tokenStr,
                Channel = CHANNEL,
                ImageWidth = streamWidth,
                ImageHeight = streamHeight
            };
            
            AddStatusString(string.Format("영상 수신 정보 [{0} : {1}]", HOST, PORT));
            
            while (canStream)
            {
                this.StartCoroutineAsync(GrpcStreamProcedure(), out grpcTask);
                yield return StartCoroutine(grpcTask.Wait());
            }
        }

        /// <summary>
        /// The gRPC call runs on the worker thread the coroutine starts on. Ninja.JumpToUnity moves
        /// the rest to the main thread, where textures and UI may be touched, and JumpBack returns
        /// to the worker before the coroutine ends.
        /// </summary>
        IEnumerator GrpcStreamProcedure()
        {
            startMillisecond = DateTime.Now.Millisecond;
            
            // Blocks for one frame; a null result leads to the reconnect branch below.
            streamData = gsClient.GetStreaming(streamingToken);

            if (streamData != null)
            { 
                var token = ParseUtil.ParseStringToInt(streamData.Token, -1);
                yield return Ninja.JumpToUnity;

                if (streamData.Image != null && streamData.Image.Length > 0)
                {
                    var data = streamData.Image.ToByteArray();

                    ImageConversion.LoadImage(tex, data);
                    streamImage.texture = tex;

                    isShowingScreen = true;

                    // Detection fires only when the frame flags a car, no plate has been read for
                    // the car in view, no earlier request or delay is pending, and manual mode is
                    // off.
                    if (streamData.CarDetected > 0 && isCarDetected == false && canGetDetectedOfDelay == true && apiCallManually == false)
                    {
                        Debug.Log("-----------------------");

                        var detectedStr = $"차량진입함 => [ImageSize W : {tex.width}, H : {tex.height}]";
                        Debug.Log(detectedStr);
                        AddStatusString(detectedStr);

                        // The plate request runs on the thread pool so the frame loop keeps going;
                        // its result comes back through OnPlateDetectResult.
                        System.Threading.Tasks.Task.Run(async () =>
                        {
                            await DetectPlateJob.Instance.GetCarInfo(data, OnPlateDetectResult);
                            return;
                        });

                        // Cleared at once so the following frames do not send the same car again
                        // while the request is out.
                        canGetDetectedOfDelay = false;
                        carDetectedIcon.SetActive(true);

                        // A copy of the frame is kept, so the bytes saved later are the ones sent
                        // for detection.
                        currentData = new byte[data.Length];
                        data.CopyTo(currentData, 0);
                        
                        var saveImagePath = SingletonPattern<Logger>.Instance.GetSaveImgInvokeFullPath($"{tex.width}X{tex.height}_invoke.png");
                        Log("Save invoking image : " + saveImagePath);
                        SingletonPattern<Logger>.Instance.SaveInvokeImage(currentData, saveImagePath);

                    }

                    if (streamData.CarDetected < 1)
                    {
                        isCarDetected = false;
                    }
                }
                else
                {
                    Debug.LogError("GrpcStreamProcedure streamData NULL");
                    isShowingScreen = false;
                }
                
                // Only the millisecond part of the clock is compared, so a request that crosses a
                // second boundary (start 950, end 20) adds no sample. A 40 ms request gives 1000 /
                // 40 = 25 FPS, and 10 ms gives 100, which is clamped to 60.
                endMillisecond = DateTime.Now.Millisecond;

                var ms = 0;

                if (endMillisecond > startMillisecond)
                {
                    ms = endMillisecond - startMillisecond;
                }

                if (ms > 0)
                {
                    var fps = 1000 / ms;
                    if (fps < 0)
                    {
                        fps = 0;
                    }
                    else if (fps > 60)
                    {
                        fps = 60;
                    }

                    screenInfoTxt.text = $"{DateTime.Now}  SIZE {tex.width} {tex.height}";
                    
                    fpsValList.Add(fps);
                }

                yield return Ninja.JumpBack;
            }
            else
            {
                // This branch still runs on the worker thread, so the stop and the new check are
                // posted to the main thread.
                LogError($"StreamData NULL shouldKeepConnect : {shouldKeepConnect}");

                if (shouldKeepConnect)
                {
                    UnityMainThreadDispatcher.Instance().Enqueue(() =>
                    {
                        // canStream is set after StopStreaming, which clears it, so the loop
                        // started on the next SERVER_READY can run.
                        StopStreaming();
                        canStream = true;

                        this.CheckServer();
                    });
                }
            }
        }

        /// <summary>
        /// May be called off the main thread. It only refills carDetectedList and hands processing
        /// to the main thread; a null or empty list leaves carDetectedList empty, which counts as a
        /// failed detection.
        /// </summary>
        private void OnPlateDetectResult(List<CarDetectedModel> plateList)
        {
            carDetectedList.Clear();

            if (plateList != null && plateList.Count > 0)
            {
                Log($"OnPlateDetectResult DetectedCount <= {plateList.Count}");
                carDetectedList.AddRange(plateList);
            }

            UnityMainThreadDispatcher.Instance().Enqueue(DoWithPlateInfoMakeDelay);
        }

        /// <summary>
        /// Each model with a plate logs a status, sets isCarDetected and saves the frame under the
        /// plate's name, while a model without a plate logs a failure. WaitNextDetect then re-arms
        /// detection after DELAY_DETECT_NORMAL, and the frame is saved as failed if no model had a
        /// plate.
        /// </summary>
        private void DoWithPlateInfoMakeDelay()
        {
            isCarDetected = false;

            if (delayCoroutine != null)
            {
                StopCoroutine(delayCoroutine);
            }

            // An empty result re-arms detection at once, with no delay.
            if (carDetectedList.Count < 1)
            {
                AddStatusString("차량 진입 인식 - 검출 실패", StatusModel.MSG_TYPE_ERROR);
                Log("차량인식실패 - No car detected list");

                ResetStreamable();

                SaveFailedCarImg();

                return;
            }

            for (int i = 0; i < carDetectedList.Count; i++) 
            {
                carDetectedModel = carDetectedList[i];
                Log("Processing dispatched detected data => " + carDetectedModel.ToString());

                if (carDetectedModel != null)
                {
                    if (string.IsNullOrEmpty(carDetectedModel.plate) == false)
                    {
                        var carState = "차량 진입 인식 - 검출 [plate : " + carDetectedModel.plate + "], [confidence : " + carDetectedModel.confidence + "]";
                        AddStatusString(carState);

                        isCarDetected = true;
                        
                        SaveSucceedCarImg();
                    }
                    else
                    {
                        // plate is NULL
                        LogError("CarDetected number is NULL");

                        string carState = "차량 진입 인식 - 검출 실패";
                        AddStatusString(carState, StatusModel.MSG_TYPE_ERROR);
                    }

                    Log("OnPlateDetected result => " + carDetectedModel.ToString());
                }
                else
                {
                    LogError("OnPlateDetected result NULL");
                }
            }

            delayCoroutine = StartCoroutine(WaitNextDetect(DELAY_DETECT_NORMAL));
            carDetectedIcon.SetActive(false);

            if (!isCarDetected)
            {
                SaveFailedCarImg();
            }
        }

        private void SaveSucceedCarImg()
        {
            if (currentData != null && currentData.Length > 0)
            {
                // Called only after the plate passed the IsNullOrEmpty check. Characters not
                // allowed in file names become '_', so plate 12/34 saves as 12_34.png.
                string plate = ToFileNamePart(carDetectedModel.plate) + ".png";
                string saveImagePath = SingletonPattern<Logger>.Instance.GetSaveImgInvokeFullPath(plate);
                AddStatusString("Save plate image : " + saveImagePath);
                            
                SingletonPattern<Logger>.Instance.SaveSucceedImage(currentData, saveImagePath);
            }
        }

        private static string ToFileNamePart(string name)
        {
            var invalid = System.IO.Path.GetInvalidFileNameChars();
            var chars = name.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                // '/' and '\\' are replaced explicitly as well as the platform's invalid file-name
                // characters.
                if (Array.IndexOf(invalid, chars[i]) >= 0 || chars[i] == '/' || chars[i] == '\\')
                {
                    chars[i] = '_';
                }
            }
            return new string(chars);
        }

        private void SaveFailedCarImg()
        {
            if (currentData != null && currentData.Length > 0)
            {                
                // Every failed frame gets the same base name, and the path is built by the logger.
                string saveImagePath = SingletonPattern<Logger>.Instance.GetSaveImgInvokeFullPath("_failed.png");
                AddStatusString("Save plate image : " + saveImagePath);

                SingletonPattern<Logger>.Instance.SaveFailedImage(currentData, saveImagePath);
            }
        }

        /// <summary>
        /// Holds detection off for the given seconds, then re-arms it through ResetStreamable. If
        /// the coroutine is stopped first, canGetDetectedOfDelay stays false until something else
        /// calls ResetStreamable.
        /// </summary>
        IEnumerator WaitNextDetect(float second)
        {
            canGetDetectedOfDelay = false;
            Debug.Log($">>>>> WaitNextDetect start sec : {second} : {canGetDetectedOfDelay}");
            yield return new WaitForSeconds(second);
            
            ResetStreamable();
            
            Debug.Log($"<<<<< WaitNextDetect end : {canGetDetectedOfDelay}");
        }

        IEnumerator UpdateLogFromThread(string message)
        {
            AddStatusString(message);

            // wait 1 frames and continue
            yield return null;
        }

        private void ResetStreamable()
        {
            canGetDetectedOfDelay = true;
            carDetectedIcon.SetActive(false);
        }

        private void AddStatusString(string str, int msgType = StatusModel.MSG_TYPE_INFO)
        {
            // Every line is tagged with the time and the object name, which reads gameObject, so
            // this runs on the main thread.
            var timedStr = $"[{DateTime.Now}] [{this.gameObject.name}] {str}";

            if (statusLogItemContainer != null)
            {
                StatusModel statusModel = new StatusModel
                {
                    Message = timedStr,
                    MessageType = msgType
                };

                // InsertItem clamps index 10000 to the end, so entries are appended in order. The
                // text is redrawn only while the status panel is visible; StatusCloseBtnClicked
                // redraws it when the panel is toggled.
                statusLogItemContainer.InsertItem(10000, statusModel, statusObj.activeSelf);
            }

            SingletonPattern<Logger>.Instance.LogToFile(timedStr);
        }

        public void OnBackBtnClicked()
        {
            connectionInputs.SetActive(false);

            simpleAlert.ShowConfirmDialogueWithTwoButtons(
                "",
                "앱을 종료하시겠습니까?",
                "OK",
                "CANCEL",
                (result) =>
                {
                    // The app quits only when the dialog reports "OK".
                    if (result.Equals("OK"))
                    {
                        Application.Quit();
                    }
                });
        }

        private bool isPointerDragged = false;
        
        public void OnPointerDown(PointerEventData eventData)
        {
            // Each press starts as a click; a later OnPointerDragged call marks it as a drag.
            isPointerDragged = false;
            isClickTriggered = false;
            pointerStartTime = Time.time;
        }
        
        public void OnPointerUp(PointerEventData eventData)
        {
            Debug.Log(string.Format("{0} screen Clicked isShowing : {1}, isCheckServer : {2}", this.gameObject.name, isShowingScreen, isCheckingServer));
            
            isClickTriggered = true;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // A click that was not a drag resizes the tile when a stream is showing. Otherwise,
            // unless a server check is pending, it toggles the connection inputs, filling defaults
            // when they open and hiding the saved list when they close, and it always hides the
            // status panel.
            if (isPointerDragged == false)
            {
                if (isShowingScreen)
                {
                    ScreenSizeBtnClicked();
                }
                else
                {
                    if (isCheckingServer == false)
                    {
                        simpleAlert.ClearAll();
                        
                        connectionInputs.SetActive(!connectionInputs.activeSelf);
                        if (!connectionInputs.activeSelf)
                        {
                            connectionInfoScrollView.HideList();   
                        }
                        else
                        {
                            connectionInfoScrollView.SetDefaultConnectionInfoInput();
                        }

                        statusObj.SetActive(false);   
                    }
                }
            }
        }

        public void OnPointerDragged()
        {
            isPointerDragged = true;
        }

        float pointerStartTime = 0;

        /// <summary>
        /// Checks the server with channelToken, screenChannel and the detect sizes, and moves the
        /// callback to the main thread before touching UI. SERVER_READY starts the frame loop and
        /// the FPS thread. Any other result above zero counts a retry: below 30 it shows a generic
        /// message, and from 30 up the value becomes a countdown in seconds.
        /// </summary>
        private void CheckServer()
        {
            isCheckingServer = true;

            var authToken = new Rtspstream.AuthToken
            {
                Token = channelToken,
                Channel = screenChannel,

                ImageWidth = detectWidth,
                ImageHeight = detectHeight
            };

            serverRetryCount = 0;
            screenLoading.Show("Loading ...");
            
            gsClient.CheckServerReady(HOST, "" + PORT, authToken, (result) =>
            {
                UnityMainThreadDispatcher.Instance().Enqueue(() =>
                {
                    if (result == GrpcStreamClient.SERVER_READY)
                    {
                        Debug.Log("CheckServer ready");
                        isCheckingServer = false;
                    
                        screenLoading.Hide();

                        // Stored so StopStreaming can stop the loop.
                        streamingCoroutine = StartCoroutine(StartStreaming());
                        
                        this.StartFpsSchedule();
                    }
                    else
                    {
                        Debug.Log(string.Format("CheckServer fail reconnect : {0}", result));
                            
                        if (result > 0)
                        {
                            // retry
                            serverRetryCount++;

                            if (result < 30)
                            {
                                screenLoading.SetLoadingText("Connecting to server ...");   
                            }
                            else
                            {
                                serverRetrySec = result;

                                // A countdown that is already running is stopped, so only one
                                // updates the text.
                                if (serverRetryCoroutine != null)
                                {
                                    StopCoroutine(serverRetryCoroutine);
                                }

                                serverRetryCoroutine = StartCoroutine(ServerRetryCountText());
                            }
                        } 
                    }
                });
            });
        }
        
        private int serverRetrySec = 0;
        private int serverRetryCount = 0;

        private Coroutine serverRetryCoroutine = null;
        private Coroutine streamingCoroutine = null;

        /// <summary>
        /// With serverRetrySec at 30, it shows 30, 29 … 1, one per second, because the
        /// post-decrement shows each value before lowering it. One second after showing 1 it shows
        /// the retry count.
        /// </summary>
        IEnumerator ServerRetryCountText()
        {
            while (true)
            {
                yield return new WaitForSeconds(1.0f);
                
                // after keep retry, over retry sec, break
                if (serverRetrySec <= 0)
                {
                    break;
                }
                
                screenLoading.SetLoadingText(string.Format("Connecting to server after {0} seconds.", serverRetrySec--));
            }
            
            screenLoading.SetLoadingText(string.Format("Connecting to server ...\nRetry count : {0}", serverRetryCount));
        }

        void StopStreaming()
        {
            // Clearing canStream ends the frame loop after the current request. The loop coroutine
            // and any countdown are stopped, the pending check and the running frame task are
            // cancelled, and the image is dimmed grey.
            canStream = false;
            
            streamImage.color = new Color32(53, 53, 53, 225);
            isCheckingServer = false;

            simpleAlert.HideAlertNotice();
            screenLoading.Hide();
            connectionInputs.SetActive(false);
            connectionInfoScrollView.HideList();
            carDetectedIcon.SetActive(false);

            isShowingScreen = false;

            serverRetryCount = 0;
            if (serverRetryCoroutine != null)
            {
                StopCoroutine(serverRetryCoroutine);
            }

            if (streamingCoroutine != null)
            {
                StopCoroutine(streamingCoroutine);
            }

            // isShowingScreen is cleared here and again by StopProcessing one second later.
            StartCoroutine(StopProcessing());
            
            if (gsClient != null)
            {
                gsClient.CancelCheckServerReady();
            }

            if (grpcTask != null)
            {
                grpcTask.Cancel();
            }
        }

        public void ResetView()
        {
            // Also hides the API call button, resets the menu button and stops any pending re-arm
            // delay.
            StopStreaming();
            
            simpleAlert.ClearAll();
            HideAPICallBtn();
            
            screenMenuBtn.ResetView();

            if (delayCoroutine != null)
            {
                StopCoroutine(delayCoroutine);
            }
        }

        /// <summary>
        /// Does nothing while animating or in fullScreenMode. A local scale x below 1 means the
        /// tile is in its grid slot, so it moves under frontParentOf4Screen to draw over the other
        /// tiles and tweens to fullScreenObject's position and scale. Otherwise it tweens back to
        /// originTrans and rejoins originParent only when the scale tween ends.
        /// </summary>
        public void ScreenSizeBtnClicked()
        {
            if (isAnimating) 
                return; 

            if (fullScreenMode)
                return;

            if (this.transform.localScale.x < 1.0f)
            {
                Log(this.gameObject.name + " - full screen ");
                
                this.transform.SetParent(frontParentOf4Screen);
                this.transform.DOMove(fullScreenObject.transform.position, SCREEN_ANIM_DURATION, false).SetEase(Ease.Linear).OnComplete(() =>
                {
                });

                this.transform.DOScale(fullScreenObject.transform.localScale, SCREEN_ANIM_DURATION).SetEase(Ease.Linear).OnComplete(() =>
                {
                    fullSizeBtnSprite.sprite = fullSizeIconSprites_Down;
                    isAnimating = false;
                });
            }
            else
            {
                Log(this.gameObject.name + " - minimize screen");

                this.transform.DOMove(originTrans.position, SCREEN_ANIM_DURATION, false).SetEase(Ease.Linear);

                this.transform.DOScale(originTrans.localScale, SCREEN_ANIM_DURATION).SetEase(Ease.Linear).OnComplete(() =>
                {
                    this.transform.SetParent(originParent);
                    fullSizeBtnSprite.sprite = fullSizeIconSprites_Up;
                    isAnimating = false;
                });
            }            
            // Set after both tweens start and cleared by the scale tween's completion; the move
            // tween has the same duration.
            isAnimating = true;
        }

        public void StartBtnClicked()
        {
            connectionInputs.SetActive(true);
            
            statusObj.SetActive(false);
        }

        /// <summary>
        /// Host and port must be non-empty, and a port that does not parse falls back to 1004. The
        /// trimmed host and the port are saved to preferences and to this tile's connection list
        /// before the check starts.
        /// </summary>
        public void StartStream()
        {
            string inputHostStr = inputHost.text;
            string inputPortStr = inputPort.text;

            if (String.IsNullOrEmpty(inputHostStr))
            {
                UnityEngine.Debug.LogError("Start host is NULL");

                AddStatusString("Error : Start stream but host is not set yet", StatusModel.MSG_TYPE_ERROR);
                return;
            }

            if (String.IsNullOrEmpty(inputPortStr))
            {
                UnityEngine.Debug.LogError("Start port is NULL");

                AddStatusString("Error : Start stream but port is not set yet", StatusModel.MSG_TYPE_ERROR);
                return;
            }

            connectionInputs.SetActive(false);
            
            AddStatusString("영상 수신을 시작합니다");
            
            // The detect sizes default to 120 by 120 when no preference is stored.
            detectWidth = SingletonPattern<PlayerPrefsHelper>.Instance.GetInt("detectsizewidth", 120);
            detectHeight = SingletonPattern<PlayerPrefsHelper>.Instance.GetInt("detectsizeheight", 120);
            streamWidth = SingletonPattern<PlayerPrefsHelper>.Instance.GetStreamingImageWidth();
            streamHeight = SingletonPattern<PlayerPrefsHelper>.Instance.GetStreamingImageHeight();

            HOST = inputHostStr.Trim();
            PORT = ParseUtil.ParseStringToInt(inputPortStr, 1004); // port

            SingletonPattern<PlayerPrefsHelper>.Instance.SetString("host", HOST);
            SingletonPattern<PlayerPrefsHelper>.Instance.SetInt("port", PORT);
            
            connectionInfoScrollView.SaveHost(HOST, PORT);

            Log($"=====> Start [Host : {inputHostStr}], [Port : {PORT}], [StreamImage W : {streamWidth}, H : {streamHeight}], [DetectRect W : {detectWidth}, H : {detectHeight}]");

            // Both flags are set before CheckServer so the loop can run and a dropped stream
            // reconnects.
            canStream = true;
            shouldKeepConnect = true;
            
            if (statusObj.activeSelf)
            {
                statusObj.SetActive(false);
            }

            this.CheckServer();
        }

        public void StopBtnClicked()
        {
            StopStreaming();

            // Cleared after StopStreaming so a null response does not start a new check, and the
            // FPS thread is ended too.
            shouldKeepConnect = false;
            
            AddStatusString("영상 수신을 중지하였습니다");
            Log("Stop btn clicked" + " isShowing : " +  isShowingScreen); 
            this.StopFpsSchedule();
        }

        IEnumerator StopProcessing()
        {
            yield return new WaitForSeconds(1f);
            isShowingScreen = false;
        }

        public void StatusBtnClicked()
        {
            this.StatusCloseBtnClicked();
        }

        public void ClearStatusBtnClicked()
        {
            statusLogItemContainer.ClearItem();
        }

        public void StatusCloseBtnClicked()
        {
            // The redraw shows lines that AddStatusString appended while the panel was hidden.
            statusObj.SetActive(!statusObj.activeSelf);
            statusLogItemContainer.UpdateUI();
        }

        /// <summary>
        /// Sends the latest received frame for detection without the automatic gating. currentData
        /// refers to the same array, so saved images match what was sent; results go through
        /// OnPlateDetectResult as in automatic mode.
        /// </summary>
        public void CallAPI()
        {
            if (streamData != null && streamData.Image != null && streamData.Image.Length > 0)
            {
                var data = streamData.Image.ToByteArray();
                currentData = data;
                
                Log($"CallAPI => dataLength : {streamData.Image.Length}");

                System.Threading.Tasks.Task.Run(async () =>
                {
                    await DetectPlateJob.Instance.GetCarInfo(data, OnPlateDetectResult);
                    return;
                });
            }
            else
            {
                LogError("CallAPI data NULL");
            }
        }

        public void APIManualBtnClicked()
        {
            // Manual mode is taken as the opposite of the call button's current visibility.
            // Turning it on highlights the toggle text and slides the button from the toggle's
            // position to its own.
            apiCallManually = !btnCallAPI.activeSelf;

            if (apiCallManually)
            {
                btnCallAPI.SetActive(apiCallManually);
                
                btnCallAPIToggle.GetComponent<ButtonChildTextMeshProSetter>().SetTextColorFirstChild(colorSelected);
                
                var targetPos = btnCallAPI.transform.position;
                
                btnCallAPI.transform.position = new Vector3(btnCallAPIToggle.transform.position.x, btnCallAPIToggle.transform.position.y, targetPos.z);

                btnCallAPI.transform.DOMove(targetPos, 0.2f, false).OnComplete(() =>
                {
                });
            }
            else
            {
                HideAPICallBtn();
            }
            
            // Any pending re-arm delay is stopped in both directions.
            if (delayCoroutine != null)
            {
                StopCoroutine(delayCoroutine);
            }

            Log($"APIManualBtnClicked : {apiCallManually}");
        }

        private void HideAPICallBtn()
        {
            // The button tweens onto the toggle, then is put back at its saved position and
            // hidden, so the next show slides from the toggle again.
            var originPos = btnCallAPI.transform.position;
            
            btnCallAPIToggle.GetComponent<ButtonChildTextMeshProSetter>().SetTextColorFirstChild(Color.white);
           
            btnCallAPI.transform.DOMove(btnCallAPIToggle.transform.position, 0.2f, false).OnComplete(() =>
            {
                btnCallAPI.transform.position = originPos;
                btnCallAPI.SetActive(false);
            });
        }

        public void ShowConectionInfoScrollView()
        {
            connectionInfoScrollView.ShowList(); 
        }

        private void Log(string msg)
        {
            // Uses the cached gameObjectName so it can run on worker threads; the null-conditional
            // skips file logging when no Logger instance is returned.
            msg = "[" + gameObjectName + "] [Debug] " + msg;
            Debug.Log(msg);
            SingletonPattern<Logger>.Instance?.LogToFileWithTimeStamp(msg);
        }
        
        private void LogError(string msg)
        {
            msg = "[" + gameObjectName + "] [Debug] " + msg;
            Debug.Log(msg);
            SingletonPattern<Logger>.Instance?.LogToFileWithTimeStamp(msg);
        }
    }
}
