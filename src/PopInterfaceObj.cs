/*
 * Relays scene commands, written as underscore-separated strings, to an external control window
 * and to objects in the room. Each command either posts a Win32 message with a game ID or function
 * number, or acts on scene objects directly: it mirrors a captured window onto a model, launches a
 * batch file, moves the rig, loads a room, or toggles a video. GameIsRunningState tracks a
 * launched game: 0 idle, 1 launch sent, 2 running, 3 stop sent. GameRunCheck advances that state
 * by polling for a GameIsRunning.txt marker file next to the executable. When a game ends,
 * onGameEnded puts the mirrored model back as it was before POPRUNLOCAL changed it.
 */
using UnityEngine;

using System.Runtime.InteropServices;
using System;
using System.IO;
using System.Globalization;

using Mono.Data.Sqlite;

using UnityEngine.Video;

public class PopInterfaceObj : MonoBehaviour
{
    /// <summary>
    /// Capture component that POPRUNLOCAL adds to the model; onGameEnded destroys it.
    /// </summary>
    uWindowCapture.UwcWindowTexture curRunningMirror;
    /// <summary>
    /// Appears only in log messages.
    /// </summary>
    string GameRunningTitle = "";
    /// <summary>
    /// Seconds left before GameRunCheck gives up; it drops by 2 on each 2-second poll.
    /// </summary>
    int timeoutCounter = 20;

    /// <summary>
    /// Blocks most commands while nonzero; read by mySettings to decide whether the exit button is
    /// shown.
    /// </summary>
    public int GameIsRunningState;

    [DllImport("user32.dll")]
    static extern IntPtr FindWindow(string className, string windowName);


    [DllImport("user32.dll")]
    static extern IntPtr PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// WM_USER (0x400) plus 10, a private message number that the control window must recognise.
    /// </summary>
    uint WM_PUP_MSG = 0x400 + 10;
    /// <summary>
    /// Looks up the top-level window titled PUPControlForm on every call and posts to it
    /// asynchronously, with msgNum as wParam and msgData as lParam. If the window is not found,
    /// nothing is sent and no error is raised.
    /// </summary>
    public void sendPOPMSG(int msgNum, int msgData)
    {
        IntPtr PUPScreenWindow;
        PUPScreenWindow = FindWindow(null, "PUPControlForm");
        Debug.Log("sending popmsg");
        if (PUPScreenWindow.ToInt32() != 0)
        {
            PostMessage(PUPScreenWindow, WM_PUP_MSG, (IntPtr)msgNum, (IntPtr)msgData);
        }
    }

    /// <summary>
    /// Model whose material POPRUNLOCAL swapped; the video commands also reassign this field.
    /// </summary>
    GameObject GameRunning;
    /// <summary>
    /// Folder holding the executable, ending in a slash; set in Start and used to build the marker
    /// file path.
    /// </summary>
    string myExeDir;
    /// <summary>
    /// Undoes what POPRUNLOCAL set up: it re-enables the collider and removes the capture
    /// component. It also restores the shader and material saved before the shader swap.
    /// </summary>
    void onGameEnded()
    {
        curRunningMirror.gameObject.GetComponent<BoxCollider>().enabled = true;
        Destroy(curRunningMirror);
        Debug.Log("restorying 2d texture");
        // Null until POPRUNLOCAL saves a backup, in which case only the capture component is
        // removed.
        if (mameBackup)
        {
            GameRunning.GetComponent<Renderer>().material.shader = mameBackup.shader;
            GameRunning.GetComponent<Renderer>().material.CopyPropertiesFromMaterial(mameBackup);
        }
    }

    /// <summary>
    /// Standalone copy of the model's material, taken before the shader swap so the original look
    /// can be restored.
    /// </summary>
    Material mameBackup;

    /// <summary>
    /// Splits the command on underscores and branches on its first token, compared
    /// case-insensitively. Before branching it checks for a game that has quit on its own. Commands
    /// with missing arguments throw on the array index or parse, except POPRUNBAT, which catches
    /// everything.
    /// </summary>
    public void processPopperFunc(string popFunc)
	{
        string[] tagArgumentGame;
        

        tagArgumentGame = popFunc.Split('_');
        // A running game whose marker file has vanished has closed without a stop request, so the
        // state is reset here rather than waiting for GameRunCheck.
        if (GameIsRunningState == 2 && !File.Exists(myExeDir + "GameIsRunning.txt"))
        {
            GameIsRunningState = 0;
            // POPLAUNCH never creates a capture mirror, so onGameEnded can throw here; the catch
            // logs the error instead.
            try
            {
                onGameEnded();
            }
            catch
            {
                Debug.Log("Error trying to destroy game mirror");
            }
        }
        if (tagArgumentGame[0].ToUpper() == "POPLAUNCH")
        {
            if (GameIsRunningState != 0) return; //ignore, we're already running something

            // Matches by prefix on the TAGS column; getGameID returns -1 when no row matches, so
            // nothing is launched.
            int gameIDNum = GameObject.Find("PopperInterface").GetComponent<SQLiteObj>().getGameID(tagArgumentGame[1], "TAGS");
            if (gameIDNum > 0)
            {

                Debug.Log("Found Game ID to launch: " + gameIDNum.ToString());
                
                sendPOPMSG(9, gameIDNum);
                GameIsRunningState = 1;

                
                GameRunningTitle = ""; //this will allow us to find the game without the name of the game and just use the startup lua

            }
           
        } else if (tagArgumentGame[0].ToUpper() == "POPRUNLOCAL")
        {
            //popRunMirror_GameTitle_WindowCaptureTitle
            //poprunmirror_lostwolrdspinball_Lost World Pinball
            if (GameIsRunningState != 0) return; //ignore, we're already running something

            
            //create my own game image mirror
            GameRunning = TransformDeepChildExtension.FindDeepChild(GameObject.Find("PopperRoom").transform, popFunc).gameObject;
            // Built from the shader and then filled by copying properties, so the backup is a
            // separate material that the shader change below does not alter.
            mameBackup = new Material(GameRunning.GetComponent<Renderer>().material.shader);
            mameBackup.CopyPropertiesFromMaterial(GameRunning.GetComponent<Renderer>().material);

            // capMode and fps come from the "runlocal" display entry of the loaded configuration.
            SimpleJSON.JSONNode dataRunLocalJSON = GameObject.Find("Loading").GetComponent<LoadConfig>().getDisplayDataJSON("runlocal");

            //hide the existing game.. it's waiting to update to the capturd game
            GameRunning.GetComponent<BoxCollider>().enabled = false;
            // The capture component's target window is located by partialWindowTitle, taken from
            // the third token of the command.
            curRunningMirror = GameRunning.AddComponent<uWindowCapture.UwcWindowTexture>();
            curRunningMirror.scaleControlType = uWindowCapture.WindowTextureScaleControlType.Manual;
            curRunningMirror.partialWindowTitle = tagArgumentGame[2];
            curRunningMirror.type = uWindowCapture.WindowTextureType.Window;
            curRunningMirror.capturePriority = uWindowCapture.CapturePriority.High;
            curRunningMirror.captureMode = (uWindowCapture.CaptureMode)dataRunLocalJSON["capMode"].AsInt;
            curRunningMirror.captureFrameRate =dataRunLocalJSON["fps"].AsInt;
            curRunningMirror.createChildWindows = false;
            //change the shader so it can match the objects lighting better
            GameRunning.GetComponent<Renderer>().material.shader = Shader.Find("uWindowCapture/Unlit");
            
            // A negative texture scale mirrors the image. For example, a command containing
            // "_XFLIP" gives the scale (-1, 1).
            int xflip = 1, yflip = 1;
            if (popFunc.ToUpper().IndexOf("_XFLIP") >= 0)
            {
                xflip = -1;
            }
            if (popFunc.ToUpper().IndexOf("_YFLIP") >= 0)
            {
                yflip = -1;
            }
            if (xflip == -1 || yflip == -1)
            {
                GameRunning.GetComponent<Renderer>().material.mainTextureScale = new Vector2(xflip, yflip);
            }
            // This branch looks the game up by the ROM column, not by TAGS.
            int gameIDNum = GameObject.Find("PopperInterface").GetComponent<SQLiteObj>().getGameID(tagArgumentGame[1], "ROM");
            if (gameIDNum > 0)
            {

                Debug.Log("Found Game ID to launch local: " + gameIDNum.ToString());
                // Deleting an old marker first ensures GameRunCheck reacts only to the file the
                // new game writes.
                if (File.Exists(myExeDir + "GameIsRunning.txt"))
                {
                    File.Delete(myExeDir + "GameIsRunning.txt");
                }

                sendPOPMSG(9, gameIDNum);
                GameIsRunningState = 1;
                GameRunningTitle = tagArgumentGame[2];

                Debug.Log("starting Timer for Game Runing Check");

                // Starting at 10 and dropping by 2 per poll, the counter becomes -2 on the sixth
                // poll, about 12 seconds after launch.
                timeoutCounter = 10;
                InvokeRepeating("GameRunCheck", 2.0f, 2.0f);
            }
            else
            {
                // No game to launch: the spot gets its look and collider back.
                onGameEnded();
            }


        } else if (tagArgumentGame[0].ToUpper() == "POPRUNBAT")
        {
            // Batch-file mirrors are not tracked by GameIsRunningState and keep no material
            // backup. They run alongside any game, and any exception leaves the object as far as
            // it got.
            try
            {
                //check for existing cap object
                GameObject batGameObject = TransformDeepChildExtension.FindDeepChild(GameObject.Find("PopperRoom").transform, popFunc).gameObject;
                // Having a capture component already on the object is what marks the batch file as
                // running.
                if (batGameObject.GetComponent<uWindowCapture.UwcWindowTexture>() != null)
                {
                    //already showing!!
                    Debug.Log("Already Running " + tagArgumentGame[1]);
                    return;
                }

                //create my own game image mirror

                //popRunMirror_GameTitle_WindowCaptureTitle
                //poprunmirror_lostwolrdspinball_Lost World Pinball
                string gameExecutable = tagArgumentGame[1];
                string winCaptureTitle = tagArgumentGame[2];

                // Accepts the executable only if its resolved path lies under the models folder.
                // For example, "..\run.bat" resolves one level above it and is rejected.
                if (!IsInsideFolder("models", "models\\" + gameExecutable))
                {
                    Debug.Log("Batfile outside models folder: " + gameExecutable);
                    return;
                }

                SimpleJSON.JSONNode dataRunLocalJSON = GameObject.Find("Loading").GetComponent<LoadConfig>().getDisplayDataJSON("runlocal");

                uWindowCapture.UwcWindowTexture myNewGameCapturer = batGameObject.gameObject.AddComponent<uWindowCapture.UwcWindowTexture>();
                myNewGameCapturer.scaleControlType = uWindowCapture.WindowTextureScaleControlType.Manual;
                myNewGameCapturer.partialWindowTitle = winCaptureTitle;
                myNewGameCapturer.type = uWindowCapture.WindowTextureType.Window;
                myNewGameCapturer.captureMode = (uWindowCapture.CaptureMode)dataRunLocalJSON["capMode"].AsInt;
                myNewGameCapturer.captureFrameRate = dataRunLocalJSON["fps"].AsInt;

                //change the shader so it can match the objects lighting better
                batGameObject.gameObject.GetComponent<Renderer>().material.shader = Shader.Find("uWindowCapture/Unlit");

                int xflip = 1, yflip = 1;
                if (popFunc.ToUpper().IndexOf("_XFLIP") >= 0)
                {
                    xflip = -1;
                }
                if (popFunc.ToUpper().IndexOf("_YFLIP") >= 0)
                {
                    yflip = -1;
                }
                if (xflip == -1 || yflip == -1)
                {
                    batGameObject.gameObject.GetComponent<Renderer>().material.mainTextureScale = new Vector2(xflip, yflip);
                }

                Debug.Log("running batfile" + gameExecutable);
                // The relative path is resolved against the process's current working directory.
                System.Diagnostics.Process.Start("models\\" + gameExecutable);

            }
            catch (Exception)
            {
            }
        } else if (tagArgumentGame[0].ToUpper() == "POPGOTOROOM")
        {
            //load up a new room.. models/VR_TEST.glb
            if (GameIsRunningState != 0) return; //ignore, we're already running something
            // For example "popGotoRoom_VR_TEST" loads "models/VR_TEST.glb": everything after the
            // first underscore is the room's name.
            string newRoomGLB = "models/" + popFunc.Substring(tagArgumentGame[0].Length + 1) + ".glb";
            GameObject.Find("Loading").GetComponent<LoadConfig>().loadPopperRoom(newRoomGLB);


        } else if (tagArgumentGame[0].ToUpper() == "POPGOTOPOS")
        {
            // The three values are an offset from CameraHomePos, and InvariantCulture makes "1.5"
            // parse the same in every locale. For example, "popGotoPos_1.5_0_2" places the rig at
            // home plus (1.5, 0, 2).
            if (GameIsRunningState != 0) return; //ignore, we're already running something
            //move to a pre-set position
            //popGotoPos_x.xx_y.yy_z.zz
            GameObject.Find("XR Rig").transform.position = new Vector3(float.Parse(tagArgumentGame[1], CultureInfo.InvariantCulture),
                    float.Parse(tagArgumentGame[2], CultureInfo.InvariantCulture), float.Parse(tagArgumentGame[3], CultureInfo.InvariantCulture)) 
                    + GameObject.Find("CameraHomePos").transform.position;
            // Rotation needs seven tokens: the command name, three position values and three Euler
            // angles in degrees.
            if (tagArgumentGame.Length >= 7)
            {
                //one method works better with noteventor, but causes dizziness with our own teleporterr        
                GameObject.Find("XR Rig").transform.rotation = Quaternion.Euler(float.Parse(tagArgumentGame[4], CultureInfo.InvariantCulture), float.Parse(tagArgumentGame[5], CultureInfo.InvariantCulture), float.Parse(tagArgumentGame[6], CultureInfo.InvariantCulture));
                Debug.Log("move to rotation as well");
            }
        } else if (tagArgumentGame[0].ToUpper() == "POPFUNCTION")
        {
            //popFunction_12
            if (GameIsRunningState != 0) return; //ignore, we're already running something
            // Int32.Parse throws if the token is not a whole number.
            sendPOPMSG(8, Int32.Parse(tagArgumentGame[1]));

        } else if (tagArgumentGame[0].ToUpper() == "POPPLAYMP4")
        {
            //popPlayMP4_NoteventorScreen1_Playlists.mp4
            //toggle playback status
            GameRunning = TransformDeepChildExtension.FindDeepChild(GameObject.Find("PopperRoom").transform, popFunc).gameObject;
            // The object is found by the whole command string as its name, and the command only
            // toggles between pause and play.
            VideoPlayer objVideo = GameRunning.GetComponent<VideoPlayer>();
            
            if (objVideo.isPlaying)
            {
                objVideo.Pause();
                    
            } else
            {
                objVideo.Play();
            }
        } else if (tagArgumentGame[0].ToUpper() == "POPPLAYURL")
        {
            //popPlayURL_TestScreen_videoUrl
            //toggle playback status
            GameRunning = TransformDeepChildExtension.FindDeepChild(GameObject.Find("PopperRoom").transform, popFunc).gameObject;
            // Plays whatever VideoPlayer is already configured on the object; the URL part of the
            // command is not read here.
            VideoPlayer objVideo = GameRunning.GetComponent<VideoPlayer>();


            if (objVideo.isPlaying)
            {
                objVideo.Pause();
            }
            else
            {
                objVideo.Play();
            }
        }
    }


    /// <summary>
    /// Passing false forces the state back to idle without calling onGameEnded or stopping
    /// GameRunCheck.
    /// </summary>
    public void hiberateCheck(bool hbState)
	{
        if (hbState == false)
        {
            GameIsRunningState = 0;
            
        }
    }

    /// <summary>
    /// Only a game in state 2 can be stopped. The function-15 message is sent, and GameRunCheck
    /// then waits up to about 12 seconds for the marker file to disappear.
    /// </summary>
    public void stopCurrentGame()
	{
        Debug.Log("Stopping Game");
        //if running properly then close the game
        if (GameIsRunningState != 2)
        {
            return;
        }
        Debug.Log("Msg Sent to Popper to Stop Game");
        //we've been in the game.. check file to verify that it's closed
        GameIsRunningState = 3;
        //close game code
        sendPOPMSG(8, 15);
 
        timeoutCounter = 10;
        InvokeRepeating("GameRunCheck", 2.0f, 2.0f);
    }
    /// <summary>
    /// Runs every 2 seconds while a launch or a stop is pending and cancels itself once that
    /// finishes. On launch timeout it assumes the game is running; on stop timeout it assumes the
    /// game has ended and restores the model.
    /// </summary>
    void GameRunCheck()
    {
        timeoutCounter -= 2;

        //let's wait until we actually run the game
        bool fileExist = File.Exists(myExeDir + "GameIsRunning.txt");
        if (fileExist && GameIsRunningState == 1)
        {
            GameIsRunningState = 2;
            Debug.Log("Game Started up " + GameRunningTitle);
            CancelInvoke("GameRunCheck");

        }
        else if (!fileExist && GameIsRunningState == 3)
        {
            GameIsRunningState = 0;
            Debug.Log("Game ended it seems " + GameRunningTitle);
            onGameEnded();
            CancelInvoke("GameRunCheck");
            
        }
        if (timeoutCounter < 0)
        {
            if (GameIsRunningState == 1)
            {
                GameIsRunningState = 2;
                Debug.Log("ERROR Timeout On Launch?");
                CancelInvoke("GameRunCheck");
            }
            else if (GameIsRunningState == 3)
            {
                GameIsRunningState = 0;
                onGameEnded();
                CancelInvoke("GameRunCheck");
                Debug.Log("ERROR Timeout On closing game");
            }
        }
    }
    /// <summary>
    /// Resolves both paths to absolute form and appends a separator to the base, so "models2\a" is
    /// not taken to be inside "models". The comparison ignores case.
    /// </summary>
    private static bool IsInsideFolder(string baseDir, string path)
    {
        string fullBase = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string fullPath = Path.GetFullPath(path);
        return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
    }
    void TexRemoved(uWindowCapture.UwcWindowTexture whatTex)
	{
        Debug.Log("Texture Removed???");
	}
    /// <summary>
    /// Uppercases the whole command before the tag lookup and does not change GameIsRunningState,
    /// unlike POPLAUNCH.
    /// </summary>
    public void popLaunchGame(string popFunc)
    {
        string[] tagArgumentGame;

        
        tagArgumentGame = popFunc.ToUpper().Split('_');
        
        int gameIDNum = GameObject.Find("PopperInterface").GetComponent<SQLiteObj>().getGameID(tagArgumentGame[1], "TAGS");
        if(gameIDNum>0)
        {

            Debug.Log("Found Game ID to launch: " + gameIDNum.ToString());
            //trigger the game to launch
            sendPOPMSG(9, gameIDNum);
        }

    }








    // Start is called before the first frame update
    void Start()
    {
        // In a standalone build Application.dataPath is the "_Data" folder beside the executable,
        // so its parent is the executable's folder.
        myExeDir = Path.GetDirectoryName(Application.dataPath) + "/";

        sendPOPMSG(11, 0); //establish connection
    }
    void deleteWin(uWindowCapture.UwcWindow window)
	{
	}
    void newWin(uWindowCapture.UwcWindow window)
    {
    }

    // Update is called once per frame
    void Update()
    {

    }




}
