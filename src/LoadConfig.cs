/*
 * Reads PopperVRSettings.json at startup, loads a cabinet and a room glTF model, and turns
 * specially named nodes in them into live content: desktop or window captures, video players,
 * lights and colliders. Start does the setup. Each model load, once its await finishes, runs the
 * screen, light, launch and media passes over its own root, and the screen and media passes match
 * nodes against the shared displayData array. Media changes arrive as JSON, either over a
 * WebSocket or through a curmenujson.json file polled on a timer, and both reach onNewGameSelect.
 * A gamerunning.txt file, polled each second, switches the app into and out of a low-power
 * hibernation that stops XR and pauses media.
 */
using System;
using System.Collections.Generic;
using GLTFast;
using NativeWebSocket;
using SimpleJSON;
using Sigtrap.VrTunnellingPro;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using uWindowCapture;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using UnityEngine.XR.Management;
using UnityEngine.XR;
using UnityEngine.Video;
using UnityEngine.XR.Interaction.Toolkit;
using TMPro;

/// <summary>
/// The scene must hold XR Rig with its Camera Offset children, Globals and PopperInterface, and
/// CurMenu must carry a mySettings, because these are found by name or field and used without null
/// checks.
/// </summary>
public class LoadConfig : MonoBehaviour
{
    /// <summary>
    /// Folder holding the executable, with a trailing slash, derived in Start from the parent of
    /// Application.dataPath; every settings, model and signal-file path is built by appending to
    /// it.
    /// </summary>
    private string myExeDir;
    GameObject[] POPSCREEN = new GameObject[10];
    /// <summary>
    /// Last media path applied to each PUPID by onNewGameSelect; a message that repeats the same
    /// path leaves that screen untouched.
    /// </summary>
    string[] curFileName = new string[20];
    /// <summary>
    /// Indexed by PUPID (cleared and set in checkForPopperScreens, read in onNewGameSelect);
    /// PUPIDs above 19 throw IndexOutOfRangeException.
    /// </summary>
    bool[] useWebMedia = new bool[20];
    /// <summary>
    /// Play state of each VideoPlayer saved at hibernation, indexed by its position in the
    /// FindObjectsOfType result, so resuming relies on that order and count staying the same and on
    /// there being no more than 100 players.
    /// </summary>
    bool[] wasPlaying = new bool[100];

    /// <summary>
    /// Field order matches the Win32 RECT that GetWindowRect fills, since a C# struct is laid out
    /// sequentially by default.
    /// </summary>
    public struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    static extern bool ShowWindow(System.IntPtr hwnd, int nCmdShow);
    [DllImport("user32.dll", EntryPoint = "GetActiveWindow")]
    static extern System.IntPtr GetActiveWindow();
    [DllImport("user32.dll", EntryPoint = "FindWindow")]
    public static extern System.IntPtr FindWindow(string className, string windowName);
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool GetWindowRect(System.IntPtr hWnd, ref RECT rect);

    WebSocket websocket;
    /// <summary>
    /// Connection state: 0 while the first connect is pending, 1 once open or after a message
    /// arrives, 2 after an error or close, 3 while a DoCheck reconnect is pending; Update
    /// dispatches messages only in state 1.
    /// </summary>
    int webSocketAlive;
    bool useWebSocket = false;
    private GameObject PopperCabObj;
    private GameObject PopperRoomObj;
    private GameObject XRRigLink;
    private GameObject cameraHomePos;
    private bool inHibernate = false;
    /// <summary>
    /// Frame rate saved in Start and restored when hibernation ends, because hibernation drops the
    /// target to 1.
    /// </summary>
    private int curTargetFPS = 30;
    private string curCabFileName = "";
    public string curRoomFileName = "";
    public string curRoomDisplayName = "";
    public float period = 0.1f;
    /// <summary>
    /// Cast to TrackingOriginModeFlags; Start replaces a setting of 0 with 1, which is Device.
    /// </summary>
    private int trackOrginMode = 0;
    /// <summary>
    /// Selects which object moveCameraHome moves, 1 to 5; any other value leaves the camera where
    /// it is.
    /// </summary>
    private int trackHomeMode = 0;
    bool hasRoomObj = false;
    bool hasCabObj = false;
    JSONNode settingsJSON;
    /// <summary>
    /// Entries of displaySetup, matched to model nodes by PUPID and read for active, capMode, fps,
    /// invertX, invertY and montiorNumber.
    /// </summary>
    JSONArray displayData;
    public ManualXRControl curVR;
    private float curDimmerValue;
    public GameObject CurMenu;
    public GameObject curHMD;
    private float nextActionTime = 0.0f;

    /// <summary>
    /// Gathers every component of type T under the roots of all loaded scenes; the true argument
    /// includes inactive objects, which FindObjectsOfType would skip.
    /// </summary>
    public static List<T> myFindObjectsOfTypeAll<T>()
    {
        var results = new List<T>();
        for (var i = 0; i < SceneManager.sceneCount; i++)
        {
            var s = SceneManager.GetSceneAt(i);
            if (s.isLoaded)
            {
                var allGameObjects = s.GetRootGameObjects();
                foreach (var go in allGameObjects)
                {
                    results.AddRange(go.GetComponentsInChildren<T>(true));
                }
            }
        }
        return results;
    }
   /// <summary>
   /// Accepts RRGGBB or RRGGBBAA after removing 0x and #; for example #FF8000 gives red 255, green
   /// 128, blue 0 and alpha 255, and fewer than six hex digits throw.
   /// </summary>
   public static Color hexToColor(string hex)
    {
        hex = hex.Replace("0x", "");
        hex = hex.Replace("#", "");
        byte a = 255;
        byte r = byte.Parse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
        byte g = byte.Parse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
        byte b = byte.Parse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
        // Alpha is read only when exactly eight digits remain; any other length keeps the colour
        // opaque.
        if (hex.Length == 8)
        {
            a = byte.Parse(hex.Substring(6, 2), System.Globalization.NumberStyles.HexNumber);
        }
        return new Color32(r, g, b, a);
    }



    private void MinimizePlayer()
    {
        // Looks up the top-level window titled PopperVRMirror; show command 2 minimizes it.
        IntPtr mirrorWindow = FindWindow(null, "PopperVRMirror");
        ShowWindow(mirrorWindow, 2);
        Debug.Log("hiding window" + mirrorWindow);
    }

    private int GetPUPMonitor(int PUPID)
    {
        // Finds the top-level window titled POPSCREEN plus the id, reads its screen rectangle and
        // returns the monitor index myMonitorFromPoint gives for its top-left corner. With no such
        // window, FindWindow yields a zero handle, GetWindowRect fails and the point stays 0,0.
        IntPtr popScreenWindow = FindWindow(null, "POPSCREEN" + PUPID);
        RECT apprect = new RECT();
        GetWindowRect(popScreenWindow, ref apprect);
        Debug.Log("Found Rect " + apprect.top + " " + apprect.left);
        myMonitors mon = new myMonitors();
        int MonitorNumber = mon.myMonitorFromPoint(apprect.left, apprect.top);
        Debug.Log("Found Monitor from Point " + MonitorNumber);
        return MonitorNumber;
    }


    void Awake()
    {
        // Created in Awake so it exists before any Start runs; SleepCheck later stops and restarts
        // XR through it.
        curVR = new ManualXRControl();
    }
    // Start is called before the first frame update
    async void Start()
    {
        Application.runInBackground = true;
        // For example, a data folder of C:/Game/PopperVR_Data gives C:/Game/ here.
        myExeDir = System.IO.Path.GetDirectoryName(Application.dataPath) + "/";
        // A missing or unreadable settings file throws here and ends Start, so nothing below runs.
        using (var reader = new System.IO.StreamReader(myExeDir + "PopperVRSettings.json"))
        {
            string tempjson = reader.ReadToEnd();
            settingsJSON = JSON.Parse(tempjson);
            displayData = settingsJSON["displaySetup"].AsArray;
        }
        Destroy(GameObject.Find("RemoveOnPlayer"));

        // add cabinet
        loadPopperCabinet((string)settingsJSON["ModelCab"]);
        // Both loads are async void and return at their first await, so Start continues without
        // waiting; the screen, light, launch and media passes for each model run later, when its
        // glTF finishes loading.
        loadPopperRoom((string)settingsJSON["ModelRoom"]);

        trackOrginMode = settingsJSON["trackMode"].AsInt;
        // A trackMode of 0 becomes 1; trackHomeMode below gets the same default.
        if (trackOrginMode == 0)
        {
            trackOrginMode = 1;
        }

        trackHomeMode = settingsJSON["trackHomeMode"].AsInt;
        if (trackHomeMode == 0)
            trackHomeMode = 1;

        cameraHomePos = new GameObject();
        cameraHomePos.name = "CameraHomePos";
        // The home pose comes from three-element arrays; moveCameraHome copies it onto the rig,
        // the camera or HeadSpot, depending on trackHomeMode.
        cameraHomePos.transform.position = new Vector3(settingsJSON["cameraPOS"][0].AsFloat, settingsJSON["cameraPOS"][1].AsFloat, settingsJSON["cameraPOS"][2].AsFloat);
        cameraHomePos.transform.rotation = Quaternion.Euler(settingsJSON["cameraROT"][0].AsFloat, settingsJSON["cameraROT"][1].AsFloat, settingsJSON["cameraROT"][2].AsFloat);
        cameraHomePos.transform.localScale = new Vector3(settingsJSON["cameraScale"][0].AsFloat, settingsJSON["cameraScale"][1].AsFloat, settingsJSON["cameraScale"][2].AsFloat);
        XRRigLink = GameObject.Find("XR Rig");
        if (settingsJSON["UsePopperWeb"].AsInt == 1)
        {
            useWebSocket = true;
        }
        else
        {
            useWebSocket = false;
        }

        if (useWebSocket)
        {
            // Socket messages feed onNewGameSelect, the same path the curmenujson file takes.
            startWebSockets((string)settingsJSON["URL"]);
            Debug.Log("Using WebSocket");
        }
        else { Debug.Log("NOT USING WebSocket"); }

        if (settingsJSON["tunnel"].AsInt == 0)
        {
            Debug.Log("disabling tunnel");
            GameObject.Find("XR Rig/Camera Offset/Main Camera").GetComponent<Tunnelling>().enabled = false;
        }
        else
        {
            // tunnel is a percentage: 35 gives an effect coverage of 0.35.
            GameObject.Find("XR Rig/Camera Offset/Main Camera").GetComponent<Tunnelling>().effectCoverage = settingsJSON["tunnel"].AsInt / 100.0f;
        }
        // Captured before any hibernation changes it, so SleepCheck can restore it.
        curTargetFPS = Application.targetFrameRate;
        if (settingsJSON["checkrun"].AsInt == 1)
        {
            // A leftover gamerunning.txt is removed first; otherwise the first SleepCheck, two
            // seconds in, would hibernate at once.
            if (System.IO.File.Exists(myExeDir + "gamerunning.txt"))
            {
                System.IO.File.Delete(myExeDir + "gamerunning.txt");
            }
            Debug.Log("starting Timer for Run Check");
            InvokeRepeating("SleepCheck", 2.0f, 1.0f);
        }
        if (settingsJSON["checkmsg"].AsInt == 1)
        {
            Debug.Log("starting Timer for checkmsg");
            // Polls for curmenujson.json four times a second.
            InvokeRepeating("POPMsgCheck", 0.25f, 0.25f);
        }
        if (settingsJSON["movement"].AsInt == 0)
        {

            GameObject.Find("XR Rig/Locomotion System").gameObject.SetActive(false);
            GameObject.Find("Globals").GetComponent<globalStuff>().walkAroundMode = false;
        }

        if (settingsJSON["hiderays"].AsInt == 1)
        {
            Debug.Log("hiding rays");
            GameObject.Find("XR Rig/Camera Offset/RightHand Controller").GetComponent<LineVisualCheck>().alwaysOff = true;
        }

        curHMD = GameObject.Find("XR Rig/Camera Offset/HMD").gameObject;
        if (settingsJSON["useGaze"].AsInt == 0)
        {
            curHMD.SetActive(false);
            GameObject.Find("Globals").GetComponent<globalStuff>().useGaze = false;
        }
        Debug.Log("Loaded/Started");
        // Runs right after the settings are read, before the model loads complete.
        moveCameraHome();
    }

    public async void loadPopperCabinet(string modelfname)
    {
        // The comparison ignores letter case, so asking for the loaded file again, in any case,
        // does nothing.
        if (curCabFileName.ToUpper() == modelfname.ToUpper())
        {
            return;
        }
        // A missing file leaves the current cabinet in place.
        if (!System.IO.File.Exists(myExeDir + modelfname))
        {
            Debug.Log("error loading cabinet modelname not found " + modelfname);
            return;
        }

        // The old cabinet is destroyed before the new load starts, so the scene has no cabinet
        // while the new one loads.
        if (hasCabObj)
        {
            Destroy(PopperCabObj);
        }
        PopperCabObj = new GameObject();
        PopperCabObj.name = "PopperCab";
        var gltf = PopperCabObj.gameObject.AddComponent<GltfAsset>();
        await gltf.Load(myExeDir + modelfname);
        // The name and flag are set only after the load completes; the passes below search
        // PopperCabObj, hence gmType 1.
        curCabFileName = modelfname;
        hasCabObj = true;
        checkForPopperScreens(1);
        checkForPopperLights(1);
        checkForPopperLaunch(1);
        checkForPopperMame(1);
    }

    public async void loadPopperRoom(string modelfname)
    {
        if (curRoomFileName.ToUpper() == modelfname.ToUpper())
        {
            return;
        }
        if (!System.IO.File.Exists(myExeDir + modelfname))
        {
            Debug.Log("error loading room modelname not found " + modelfname);
            return;
        }

        if (hasRoomObj)
        {
            Destroy(PopperRoomObj);
        }
        PopperRoomObj = new GameObject();
        PopperRoomObj.name = "PopperRoom";
        var gltf = PopperRoomObj.gameObject.AddComponent<GltfAsset>();
        await gltf.Load(myExeDir + modelfname);
        curRoomFileName = modelfname;
        // Strips the extension, and Remove(0,7) then drops the first seven characters:
        // models/lounge.glb gives models/lounge and then lounge, so room files are expected under
        // a seven-character folder prefix.
        string tRNAME = System.IO.Path.ChangeExtension(modelfname,null);
        CurMenu.GetComponent<mySettings>().setRoomName(tRNAME.Remove(0,7));
        hasRoomObj = true;
        // gmType 2 points each pass at PopperRoomObj.
        checkForPopperScreens(2);
        checkForPopperLights(2);
        checkForPopperLaunch(2);
        checkForPopperMame(2);
    }

    public void checkForPopperScreens(int gmType)
    {
        // gmType 1 selects the cabinet and 2 the room; any other value falls back to the cabinet.
        // The light, media and launch passes choose their root the same way.
        GameObject targetGM = PopperCabObj;
        if (gmType == 1)
        {
            targetGM = PopperCabObj;
        }
        else if (gmType == 2)
        {
            targetGM = PopperRoomObj;
        }

        // Checks nodes POPPER0 through POPPER10, eleven in all, searching nested children by name.
        for (int i = 0; i < 11; i++)
        {
            if (targetGM.transform.FindDeepChild("POPPER" + i) != null)
            {
                // Uses the first displayData entry whose PUPID equals i; the break below stops the
                // search there, so later entries with the same PUPID are ignored.
                for (int a = 0; a < displayData.Count; a++)
                {
                    int PUPID = displayData[a]["PUPID"];
                    if (PUPID == i)
                    {
                        useWebMedia[PUPID] = false;
                        UwcWindowTexture myTextCap;
                        int invX;
                        int invY;
                        Debug.Log("found settings for " + PUPID);
                        //default window
                        if (displayData[a]["active"].AsInt == 2)
                        {
                            //check if the object exist
                            if (targetGM.transform.FindDeepChild("POPPER" + PUPID) != null)
                            {
                                // active 2 captures a whole desktop onto the node's renderer;
                                // active 3 below captures one window, and active 1 plays video.
                                Debug.Log("Making default mirror for display " + PUPID);
                                
                                if (displayData[a]["invertX"].AsInt == 1)
                                {
                                    Debug.Log("inverting" + a);
                                }
                                myTextCap = targetGM.transform.FindDeepChild("POPPER" + PUPID).gameObject.AddComponent<UwcWindowTexture>();
                                myTextCap.scaleControlType = WindowTextureScaleControlType.Manual;
                                // capMode is cast straight to uWindowCapture's CaptureMode, and
                                // fps sets how often frames are captured.
                                myTextCap.captureMode = (CaptureMode)displayData[a]["capMode"].AsInt;
                                myTextCap.captureFrameRate = displayData[a]["fps"].AsInt;

                                myTextCap.type = WindowTextureType.Desktop;
                                myTextCap.drawCursor = false;
                                // A montiorNumber of 0 or more names the desktop directly; a
                                // negative one looks up the monitor that the POPSCREEN window for
                                // this PUPID sits on.
                                if (displayData[a]["montiorNumber"].AsInt>=0)
                                {
                                    myTextCap.desktopIndex = displayData[a]["montiorNumber"].AsInt;
                                }
                                else
                                {
                                    myTextCap.desktopIndex = GetPUPMonitor(PUPID);
                                }
                                Debug.Log("Desktop set was " + GetPUPMonitor(PUPID));
                                // The renderer's material switches to the uWindowCapture unlit
                                // shader to draw the captured texture.
                                targetGM.transform.FindDeepChild("POPPER" + PUPID).gameObject.GetComponent<Renderer>().material.shader = Shader.Find("uWindowCapture/Unlit");
                                invX = 1;
                                invY = 1;
                                // Inversion mirrors the texture with a negative scale: invertX
                                // alone gives (-1, 1) and both flags give (-1, -1). The scale is
                                // written only when at least one axis is flipped.
                                if (displayData[a]["invertX"].AsInt == 1)
                                {
                                    invX = -1;
                                }
                                if (displayData[a]["invertY"].AsInt == 1)
                                {
                                    invY = -1;
                                }
                                if ((invX == -1)||(invY==-1))
                                {
                                    targetGM.transform.FindDeepChild("POPPER" + PUPID).gameObject.GetComponent<Renderer>().material.mainTextureScale = new Vector2(invX, invY);
                                }
                            }
                        }
                        else
                        if (displayData[a]["active"].AsInt == 3)
                        {
                            if (targetGM.transform.FindDeepChild("POPPER" + PUPID) != null)
                            {
                                Debug.Log("Making wintitle mirror for display " + PUPID);
                                if (displayData[a]["invertX"].AsInt == 1)
                                {
                                    Debug.Log("inverting" + a);
                                }
                                UwcWindowTexture uwct = targetGM.transform.FindDeepChild("POPPER" + PUPID).gameObject.AddComponent<UwcWindowTexture>();
                                uwct.scaleControlType = WindowTextureScaleControlType.Manual;
                                // Captures the window whose title contains POPSCREEN followed by
                                // the PUPID, for example POPSCREEN3.
                                uwct.partialWindowTitle = "POPSCREEN" + PUPID;
                                uwct.type = WindowTextureType.Window;
                                uwct.captureMode = (CaptureMode)displayData[a]["capMode"].AsInt;
                                uwct.captureFrameRate = displayData[a]["fps"].AsInt;
                                uwct.drawCursor = false;
                                targetGM.transform.FindDeepChild("POPPER" + PUPID).gameObject.GetComponent<Renderer>().material.shader = Shader.Find("uWindowCapture/Unlit");
                                invX = 1;
                                invY = 1;
                                if (displayData[a]["invertX"].AsInt == 1)
                                {
                                    invX = -1;
                                }
                                if (displayData[a]["invertY"].AsInt == 1)
                                {
                                    invY = -1;
                                }
                                if ((invX == -1) || (invY == -1))
                                {
                                    targetGM.transform.FindDeepChild("POPPER" + PUPID).gameObject.GetComponent<Renderer>().material.mainTextureScale = new Vector2(invX, invY);
                                }
                            }
                        }
                        else
                        if (displayData[a]["active"].AsInt == 1)
                        {
                            if (targetGM.transform.FindDeepChild("POPPER" + PUPID) != null)
                            {
                                Debug.Log("Making media video Player for display " + PUPID);
                                // The flag is stored under the PUPID, as it was cleared above;
                                // onNewGameSelect reads it by PUPID 0 to 10.
                                useWebMedia[PUPID] = true;
                                VideoPlayer video = targetGM.transform.FindDeepChild("POPPER" + PUPID).gameObject.AddComponent<VideoPlayer>();
                                // Starts on models/default.mp4, looping; onNewGameSelect later
                                // swaps the url or replaces the texture with a picture.
                                video.url = myExeDir+"models/default.mp4";
                                video.playOnAwake = true;
                                video.isLooping = true;
                                video.Pause();
                                var tempTexture = new Texture2D(1, 1);
                                tempTexture.SetPixel(0, 0, Color.black);
                                tempTexture.Resize(10, 10);
                                video.gameObject.GetComponent<Renderer>().material.mainTexture = tempTexture;


                                if (displayData[a]["invertX"].AsInt == 1)
                                {
                                    // Here inversion turns the node itself, 180 degrees about its
                                    // local X or Y axis, instead of scaling the texture as the
                                    // capture modes do; with both flags set, the two turns
                                    // compose.
                                    video.gameObject.transform.localRotation *= Quaternion.Euler(180.0f, 0, 0);
                                }
                                if (displayData[a]["invertY"].AsInt == 1)
                                {
                                    video.gameObject.transform.localRotation *= Quaternion.Euler(0, 180.0f, 0);
                                }
                                video.Play();
                            }
                        }
                        break;
                    }
                }
            }
        }
    }
    public void checkForPopperLights(int gmType)
    {
        GameObject targetGM = PopperCabObj;
        if (gmType == 1)
        {
            targetGM = PopperCabObj;
        }
        else if (gmType == 2)
        {
            targetGM = PopperRoomObj;
        }
        // Scans the root and its active descendants; a node is a light when its upper-cased name
        // starts with POPLIGHT and has the form POPLIGHT_TYPE_COLOR_INTENSITY.
        Transform[] go = targetGM.GetComponentsInChildren<Transform>();
        // lights is a percentage; 50 gives a dimmer of 0.5.
        float dimmerValue = settingsJSON["lights"].AsInt / 100.0f;
        foreach (Transform gofound in go)
        {
            if (gofound.name.ToUpper().IndexOf("POPLIGHT") == 0)
            {
                //light type is $1 color is $2 and intensity is $3
                string[] namedata = gofound.name.ToUpper().Split('_');
                Debug.Log("FOUND LIGHT!!!! " + gofound.name);
                // Light and myLightInfo are added before parsing, so a badly formed name still
                // leaves both components on the node, holding whatever values were set before the
                // exception.
                var lt = gofound.gameObject.AddComponent<Light>();
                var ltinfo = gofound.gameObject.AddComponent<myLightInfo>();
                try
                {
                    // An unrecognised type word keeps the light's default type, while colour and
                    // intensity are still parsed.
                    if (namedata[1] == "SPOT")
                    {
                        lt.type = LightType.Spot;
                    }
                    else
                    if (namedata[1] == "DIR")
                    {
                        lt.type = LightType.Directional;
                    }
                    else
                    if (namedata[1] == "POINT")
                    {
                        lt.type = LightType.Point;
                    }
                    else
                    if (namedata[1] == "AREA")
                    {
                        lt.type = LightType.Area;
                    }

                    lt.color = hexToColor(namedata[2]);
                    // Intensity is given in hundredths: POPLIGHT_POINT_FF8000_250 gives 2.5, which
                    // is stored undimmed for setDimmerValue; with lights at 50, 2.5 times 0.5
                    // gives 1.25.
                    float intensity = (float.Parse(namedata[3], System.Globalization.CultureInfo.InvariantCulture) / 100.0f);
                    ltinfo.OriginalIntensity = intensity;
                    intensity = (intensity * dimmerValue);
                    // The dimmed value is held between 0.1 and 8.
                    if (intensity <= 0)
                    {
                        intensity = 0.1f;
                    }
                    if (intensity >= 8)
                    {
                        intensity = 8.0f; //allegedly the cap for unity lighting
                    }
                    lt.intensity = intensity;
                }
                catch (Exception e)
                {

                }
            }
        }
    }
    public void checkForPopperMame(int gmType)
    {
        GameObject targetGM = PopperCabObj;
        if (gmType == 1)
        {
            targetGM = PopperCabObj;
        }
        else if (gmType == 2)
        {
            targetGM = PopperRoomObj;
        }
        Transform[] go = targetGM.GetComponentsInChildren<Transform>();
        foreach (Transform gofound in go)
        {
            // Splits the original name, so the part after the first underscore keeps its letter
            // case for titles and file names; text after a second underscore is not part of it.
            string[] namedata = gofound.name.Split('_');
            if (gofound.name.ToUpper().IndexOf("POPWINTITLE") == 0)
            {
                Debug.Log("FOUND WINTIT!!!! " + gofound.name);
                try
                {
                    // POPWINTITLE_x looks x up as a displayData PUPID, compared as a string, and
                    // captures a window whose title contains x; POPWINTITLE_Arcade needs an entry
                    // with PUPID Arcade.
                    string catitle = namedata[1];
                    for (int a = 0; a < displayData.Count; a++)
                    {
                        Debug.Log("looking for " + catitle + " found " + displayData[a]["PUPID"]);
                        // There is no break here: each entry with this PUPID adds another capture
                        // component to the node.
                        if (displayData[a]["PUPID"] == catitle)
                        {
                            Debug.Log("found settings for " + catitle);
                            UwcWindowTexture tempT = gofound.gameObject.AddComponent<UwcWindowTexture>();
                            tempT.scaleControlType = WindowTextureScaleControlType.Manual;
                            tempT.partialWindowTitle = catitle;
                            tempT.type = WindowTextureType.Window;
                            tempT.captureMode = (CaptureMode)displayData[a]["capMode"].AsInt;
                            tempT.captureFrameRate = displayData[a]["fps"].AsInt;
                            gofound.gameObject.GetComponent<Renderer>().material.shader = Shader.Find("uWindowCapture/Unlit");
                            int invX = 1;
                            int invY = 1;
                            if (displayData[a]["invertX"].AsInt == 1)
                            {
                                invX = -1;
                            }
                            if (displayData[a]["invertY"].AsInt == 1)
                            {
                                invY = -1;
                            }
                            if ((invX == -1) || (invY == -1))
                            {
                                gofound.gameObject.GetComponent<Renderer>().material.mainTextureScale = new Vector2(invX, invY);
                            }
                        }
                    }
                }
                catch (Exception e)
                {

                }
            }
            else if (gofound.name.ToUpper().IndexOf("POPPLAYMP4") == 0)
            {
                Debug.Log("FOUND POPPlaymp4T!!!! " + gofound.name);
                // POPPLAYMP4_file plays models/file; _NOLOOP and _NOAUTO anywhere in the name turn
                // off looping and autoplay.
                VideoPlayer video = gofound.gameObject.AddComponent<VideoPlayer>();
                video.playOnAwake = false;
                video.url = myExeDir +"models/"+ namedata[1];
                if (gofound.name.ToUpper().IndexOf("_NOLOOP") >= 0)
                {
                    video.isLooping = false;
                }
                else
                {
                    video.isLooping = true;
                }
                if (gofound.name.ToUpper().IndexOf("_NOAUTO") >= 0)
                {
                    video.Pause();
                }
                else
                {
                    video.Play();
                }
            }
            else if (gofound.name.ToUpper().IndexOf("POPPLAYURL") == 0)
            {
                Debug.Log("FOUND POPPlay URL!!!! " + gofound.name);
                // POPPLAYURL_name reads the video address from models/name.txt; without that file,
                // no player is added and only a log line is written.
                if (System.IO.File.Exists(myExeDir + "models/" + namedata[1] + ".txt"))
                {
                    VideoPlayer video = gofound.gameObject.AddComponent<VideoPlayer>();
                    video.playOnAwake = false;
                    string furl = System.IO.File.ReadAllText(myExeDir + "models/" + namedata[1] + ".txt");
                    video.url = furl;
                    if (gofound.name.ToUpper().IndexOf("_NOLOOP") >= 0)
                    {
                        video.isLooping = false;
                    }
                    else
                    {
                        video.isLooping = true;
                    }
                    if (gofound.name.ToUpper().IndexOf("_NOAUTO") >= 0)
                    {
                        video.Pause();
                    }
                    else
                    {
                        video.Play();
                    }
                }
                else
                {
                    Debug.Log(namedata[1] + ".txt FILE NOT FOUND!!!! " + gofound.name);
                }
            }
        }
    }
    public JSONNode getDisplayDataJSON(string dispID)
    {
        try
        {
            // Returns the first entry whose PUPID equals the upper-cased argument, or null when
            // none matches; an exception while scanning, such as displayData still being null, is
            // swallowed and also gives null.
            for (int a = 0; a < displayData.Count; a++)
            {
                if (displayData[a]["PUPID"] == dispID.ToUpper())
                {
                    Debug.Log("found settings for " + dispID);
                    return (displayData[a]);
                }
            }
        }
        catch (Exception e)
        {

        }
        return null;
    }


        public void checkForPopperLaunch(int gmType)
    {
        GameObject targetGM = PopperCabObj;
        if (gmType == 1)
        {
            targetGM = PopperCabObj;
        }
        else if (gmType == 2)
        {
            targetGM = PopperRoomObj;
        }
        // Each node whose upper-cased name starts with an action prefix gets a BoxCollider, which
        // Unity sizes to the node's renderer bounds when it has one, so physics raycasts can hit
        // it.
        Transform[] go = targetGM.GetComponentsInChildren<Transform>();
        foreach (Transform gofound in go)
        {
            string tStr = gofound.name.ToUpper();
            if ((tStr.IndexOf("POPLAUNCH") == 0)||(tStr.IndexOf("POPRUNLOCAL") == 0) || (tStr.IndexOf("POPGOTOROOM") == 0) || (tStr.IndexOf("POPGOTOPOS") == 0) || (tStr.IndexOf("POPFUNCTION") == 0) ||
                (tStr.IndexOf("POPPLAYMP4") == 0) || (tStr.IndexOf("POPPLAYURL") == 0)|| (tStr.IndexOf("POPRUNBAT") == 0)
                )
            {
                Debug.Log("FOUND POPLAUNCH!!!! " + gofound.name);
                gofound.gameObject.AddComponent<BoxCollider>();
            }

        }
    }


    //new window found with callback
    private void newWinCap()
    {
        Debug.Log("NEW WIN CAP Event!!!");
    }
    //new window found with callback
    private void newWin(UwcWindow arg0)
    {
        Debug.Log("NEW WIN Event " + arg0.title);
    }


    void DoCheck()
    {
        // Runs every 10 seconds after a close. Moving to state 3 before Connect keeps the next
        // tick from starting a second attempt while this one is pending; a failed attempt raises
        // OnError or OnClose, which sets state 2 again.
        if (webSocketAlive == 2)
        {
            webSocketAlive = 3;
            websocket.Connect();
        }
    }

    void TryRecenter()
    {
        // Walks from the XR settings to the active loader, logging and returning at the first
        // missing link, then logs the display refresh rate, applies the configured tracking origin
        // mode and recenters the input subsystem.
        XRGeneralSettings general = XRGeneralSettings.Instance;
        if (general == null)
        {
            Debug.Log("XRGeneralSettings is null.");
            return;
        }

        XRManagerSettings managerSettings = general.Manager;
        if (managerSettings == null)
        {
            Debug.Log("XRManagerSettings is null.");
            return;
        }

        XRLoader loader = managerSettings.activeLoader;
        if (loader == null)
        {
            Debug.Log("XRLoader is null.");
            return;
        }

        Debug.Log("Loaded XR Device: " + loader.name);
        var display = loader.GetLoadedSubsystem<XRDisplaySubsystem>();
        Debug.Log(String.Format("XRDisplay: {0}", display != null));
        if (display != null)
        {
            if (display.TryGetDisplayRefreshRate(out float refreshRate))
            {
                Debug.Log(String.Format("Refresh Rate: {0}hz", refreshRate));
            }
        }

        var input = loader.GetLoadedSubsystem<XRInputSubsystem>();
        Debug.Log(String.Format("XRInput: {0}", input != null));

        if (input != null)
        {
            input.TrySetTrackingOriginMode((TrackingOriginModeFlags)trackOrginMode);
            input.TryRecenter();
        }
    }

    private void grabAllVideos(bool doPause)
    {
        // On pause, each active player's play state is saved by index and the player is paused; on
        // resume, only those saved as playing restart, and every flag is cleared so the next pause
        // starts clean.
        VideoPlayer[] videos = FindObjectsOfType<VideoPlayer>();
        int cnt = 0;
        foreach (VideoPlayer vid in videos)
        {
            if (doPause)
            {
                wasPlaying[cnt] = vid.isPlaying;
                vid.Pause();
            }
            else
            {
                if (wasPlaying[cnt] == true)
                { 
                    vid.Play(); 
                }
                wasPlaying[cnt] = false;
            }
            cnt++;
        }
    }
    private void grabAllMirros(bool doPause)
    {
        // Pausing does nothing to captures; on resume, each capture is asked to refresh its
        // window.
        UwcWindowTexture[] mirrors = FindObjectsOfType<UwcWindowTexture>();
        foreach (UwcWindowTexture mirror in mirrors)
        {
            if (!doPause)
            {
                mirror.RequestWindowUpdate();
            }
        }
    }
    public void setDimmerValue(float fValue)
    {
        // fValue is a percentage applied to each light's stored undimmed intensity, so 2.5 at 40
        // gives 1.0. Lights come from all loaded scenes, inactive ones included, and each must
        // carry a myLightInfo for the lookup below to succeed.
        List<Light> lights = LoadConfig.myFindObjectsOfTypeAll<Light>();
        foreach (Light light in lights)
        {
            float intensity=light.gameObject.GetComponent<myLightInfo>().OriginalIntensity*(fValue/100.0f);
            // Zero or below becomes 0.5, and anything above 8 becomes 8.
            if (intensity <= 0)
            {
                intensity = 0.5f;
            }
            else
            if (intensity>8)
            {
                intensity = 8.0f; //allegedly the cap for unity lighting
            }
            light.intensity = intensity;
        }
    }
    void PrepareCompleted(VideoPlayer vp)
    {
        vp.Play();
    }

    void onNewGameSelect(string jsonMsg)
    {
        // Expects keys mFile0 to mFile10, each holding a media path for one PUPID; only PUPIDs
        // whose node was set up as a video player are read, and a path equal to the one last
        // applied is skipped.
        JSONNode o = JSON.Parse(jsonMsg);
        for (int i = 0; i < 11; i++)
        {
            if (useWebMedia[i] == true)
            {
                JSONNode tFile = o["mFile" + i];
                if (tFile != curFileName[i])
                {
                    // GameObject.Find searches the whole scene; the texture writes below go to
                    // the player's own object, in the cabinet or the room.
                    VideoPlayer myV = GameObject.Find("POPPER" + i).GetComponent<VideoPlayer>();
                    // The extension check ignores case, so .MP4 also counts; a path with any other
                    // extension changes nothing on screen but is still recorded in curFileName.
                    if (Path.GetExtension((string)tFile).ToLower() == ".mp4")
                    {
                        // A disabled player means a picture is showing, so the player is
                        // re-enabled, the material gets a new texture sized like the picture and
                        // playback starts on the new url; otherwise only the url changes.
                        if (myV.enabled == false)
                        {
                            myV.enabled = true;
                            var tempTexture = new Texture2D(1, 1);
                            tempTexture.SetPixel(0, 0, Color.black);
                            tempTexture.Resize(myV.gameObject.GetComponent<Renderer>().material.mainTexture.width, myV.gameObject.GetComponent<Renderer>().material.mainTexture.height);
                            myV.gameObject.GetComponent<Renderer>().material.mainTexture = tempTexture;
                            myV.url = (string)tFile;
                            myV.Play();
                        }
                        else
                        {
                            myV.url = (string)tFile;
                        }
                    }
                    else if (Path.GetExtension((string)tFile).ToLower() == ".png")
                    {
                        Debug.Log("adding picture");
                        // For a .png, the player is paused and disabled, which lets the next .mp4
                        // detect the switch through its enabled state; the file is read from disk,
                        // and LoadImage decodes it into the texture, resizing it from its 2 by 2
                        // start.
                        myV.Pause();
                        myV.enabled = false;
                        byte[] tBuffer = File.ReadAllBytes((string)tFile);
                        var tempTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        ImageConversion.LoadImage(tempTexture, tBuffer);
                        myV.gameObject.GetComponent<Renderer>().material.mainTexture = tempTexture;
                    }
                    curFileName[i] = (string)tFile;
                }
            }

        }
    }


    void POPMsgCheck()
    {
        // No messages are taken while hibernating; a file written meanwhile waits for the first
        // check after resume.
        if (inHibernate)
        {
            return;
        }
        if (File.Exists(myExeDir + "curmenujson.json"))
        {
            try
            {
                // The message is moved to curmenujson.vr before it is read, so each message is
                // handled once and the writer can drop a new .json; the old .vr is deleted first
                // because File.Move throws when the target exists.
                if (File.Exists(myExeDir + "curmenujson.vr"))
                {
                    File.Delete(myExeDir + "curmenujson.vr");
                }
                File.Move(myExeDir + "curmenujson.json", myExeDir + "curmenujson.vr");
                string message = File.ReadAllText(myExeDir + "curmenujson.vr");
                onNewGameSelect(message);
            }
            catch (Exception e)
            {
                // If the move fails, for example while the writer still holds the file, the .json
                // stays in place and is tried again on the next tick.
                Debug.Log("error prossing popvrmsg json "+e.Message);
            }
        }
    }

    void SleepCheck()
    {
        if (!inHibernate)
        {
            // Entering hibernation stops XR before the rig is hidden and media is paused; leaving
            // reverses this, restarting XR before the rig returns and telling PopperInterface
            // last.
            if (System.IO.File.Exists(myExeDir + "gamerunning.txt"))
            {
                GameObject.Find("PopperInterface").GetComponent<PopInterfaceObj>().hiberateCheck(true);
                this.curVR.stopXR();
                inHibernate = true;
                Application.targetFrameRate = 1;
                XRRigLink.gameObject.SetActive(false);
                Application.runInBackground = false;
                grabAllVideos(true);
                grabAllMirros(true);
            }
        }
        else
        {
            if (!System.IO.File.Exists(myExeDir + "gamerunning.txt"))
            {

                this.curVR.startXR();
                inHibernate = false;
                XRRigLink.gameObject.SetActive(true);
                Application.targetFrameRate = curTargetFPS;
                Application.runInBackground = true;
                grabAllVideos(false);
                grabAllMirros(false);
                GameObject.Find("PopperInterface").GetComponent<PopInterfaceObj>().hiberateCheck(false);
            }
            else
            {
                System.Threading.Thread.Sleep(900);
            }
        }
    }

    public void moveCameraHome()
    {
        XRRigLink = GameObject.Find("XR Rig");
        XRRigLink.GetComponent<XRRig>().trackingOriginMode = (TrackingOriginModeFlags)trackOrginMode;
        // Mode 1 places the camera at x and z zero and at the home height plus 1.3461, so home y
        // 0.2 gives a camera height of 1.5461. Modes 2, 3 and 4 copy the home position, rotation
        // and scale onto the rig's rig object, the camera and the XR Rig itself.
        if (trackHomeMode == 1)
        {
            XRRigLink.GetComponent<XRRig>().MoveCameraToWorldLocation(new Vector3(0, cameraHomePos.transform.position.y + 1.3461f, 0.0f));
        }
        else
        if (trackHomeMode == 2)
        {
            XRRigLink.GetComponent<XRRig>().rig.transform.position = cameraHomePos.transform.position;
            XRRigLink.GetComponent<XRRig>().rig.transform.rotation = cameraHomePos.transform.rotation;
            XRRigLink.GetComponent<XRRig>().rig.transform.localScale = cameraHomePos.transform.localScale;
        }
        else
        if (trackHomeMode == 3)
        {
            XRRigLink.GetComponent<XRRig>().cameraGameObject.transform.position = cameraHomePos.transform.position;
            XRRigLink.GetComponent<XRRig>().cameraGameObject.transform.rotation = cameraHomePos.transform.rotation;
            XRRigLink.GetComponent<XRRig>().cameraGameObject.transform.localScale = cameraHomePos.transform.localScale;
        }
        else
        if (trackHomeMode == 4)
        {
            XRRigLink.transform.position = cameraHomePos.transform.position;
            XRRigLink.transform.rotation = cameraHomePos.transform.rotation;
            XRRigLink.transform.localScale = cameraHomePos.transform.localScale;
        }
        else
        if (trackHomeMode == 5)
        {
            // Mode 5 moves HeadSpot to the home pose and makes the rig its child.
            GameObject.Find("HeadSpot").transform.position = cameraHomePos.transform.position;
            GameObject.Find("HeadSpot").transform.rotation = cameraHomePos.transform.rotation;
            GameObject.Find("HeadSpot").transform.localScale = cameraHomePos.transform.localScale;
            XRRigLink.transform.SetParent(GameObject.Find("HeadSpot").transform);
            XRRigLink.transform.position = new Vector3(0.0f, 0.0f, 0.0f);
            XRRigLink.transform.rotation = Quaternion.Euler(0.0f, 0.0f, 0.0f);
        }
    }

    void Update()
    {

        // NativeWebSocket queues incoming messages; dispatching them here runs OnMessage, and so
        // onNewGameSelect, on the main thread each frame.
        if (webSocketAlive == 1)
        {
            websocket.DispatchMessageQueue();
        }
    }

    void ImportGLTFAsync(string filepath)
    {
    }

    void OnFinishAsync(GameObject arg1, AnimationClip[] arg2)
    {
        Debug.Log("Finished importing ");
    }

    static void ImportGLTF(GameObject go, string idname, string filepath)
    {
        go.name = idname;
    }

    private void startWebSockets(string URL)
    {
        // All handlers are attached before the first Connect, so no event is missed; OnOpen also
        // cancels any pending reconnect timer.
        websocket = new WebSocket(URL);
        webSocketAlive = 0;
        websocket.OnOpen += () =>
        {
            Debug.Log("Connection open!");
            webSocketAlive = 1;
            CancelInvoke("DoCheck");
        };

        websocket.OnError += (e) =>
        {
            Debug.Log("Error! " + e);
            webSocketAlive = 2;
        };

        websocket.OnClose += (e) =>
        {
            Debug.Log("Connection closed!");
            webSocketAlive = 2;
            // One repeating DoCheck at a time: a failed retry closes again while it runs, and the
            // OnOpen cancel removes it.
            if (!IsInvoking("DoCheck"))
            {
                InvokeRepeating("DoCheck", 2.0f, 10.0f);
            }
        };

        websocket.OnMessage += (bytes) =>
        {
            // Any message also marks the connection open.
            webSocketAlive = 1;
            var message = System.Text.Encoding.UTF8.GetString(bytes);
            onNewGameSelect(message);
        };
        websocket.Connect();
    }

    private async void OnApplicationQuit()
    {
        // Close is awaited only for an open connection; in any other state the socket is left as
        // it is.
        if (webSocketAlive == 1)
        {
            await websocket.Close();
        }
    }
}
