/*
 * Exercises the room scene end to end. Each test builds a Room, shapes its models, desktop.txt and
 * displaySetup, and calls Start. It then asserts on scene objects, components, Log text and files
 * in the run folder. Screen builds displaySetup entries, MediaRoom prepares a cabinet media
 * screen, and Serve runs a minimal WebSocket server on a background thread for the web-link test.
 * Node names in the models carry the behaviour under test, so the expected values are traced from
 * those names and the settings.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Sigtrap.VrTunnellingPro;
using uWindowCapture;
using UnityEngine;
using UnityEngine.Video;
using UnityEngine.XR;
using UnityEngine.XR.Management;
using Xunit;

public class RoomTests
{
    /// <summary>
    /// Builds one displaySetup entry with capMode 1 and fps 30; PUPID is an object so tests can
    /// pass plain numbers, and the monitor goes under the key montiorNumber.
    /// </summary>
    static JObject Screen(object pupid, int active, int monitor = 0, int invertX = 0, int invertY = 0) =>
        JObject.FromObject(new { PUPID = pupid, active, capMode = 1, fps = 30, invertX, invertY, montiorNumber = monitor });

    /// <summary>
    /// These bytes are written as shot.png, and tests expect a 64 by 48 texture from that file.
    /// </summary>
    static readonly byte[] Png = { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 0, 0, 64, 0, 0, 0, 48 };

    [Fact]
    public void StartLoadsModelsAppliesSettingsAndMovesCameraHome()
    {
        using (var room = new Room())
        {
            // Body has a mesh and Glass as its child, and Legs is a second top-level node, so
            // PopperCab's children are Body and Legs in that order.
            room.Model("Cab.glb", "Body:mesh", "Body>Glass", "Legs");
            // A missing room model is expected to log an error and leave no PopperRoom, while the
            // rest of the start-up still completes.
            room.Settings["ModelRoom"] = "models/Missing.glb";
            // tunnel 40 is expected to appear as effectCoverage 0.4, that is 40/100.
            room.Settings["tunnel"] = 40;
            room.Settings["movement"] = 0;
            room.Settings["hiderays"] = 1;
            room.Settings["useGaze"] = 0;
            room.Start();

            Assert.Equal("Body, Legs", string.Join(", ", Room.Find("PopperCab").transform.Cast<Transform>().Select(t => t.name)));
            Assert.Equal("Glass", Room.Find("PopperCab/Body").transform.GetChild(0).name);
            Assert.Null(Room.Find("PopperRoom"));
            Assert.Contains("error loading room modelname not found models/Missing.glb", room.Log.ToString());
            Assert.Contains("Loaded/Started", room.Log.ToString());
            Assert.Equal(0.4f, Room.Get<Tunnelling>("Main Camera").effectCoverage, 3);
            Assert.False(Room.Find("Locomotion System").activeSelf);
            Assert.False(Room.Get<globalStuff>("Globals").walkAroundMode);
            Assert.True(Room.Get<LineVisualCheck>("RightHand Controller").alwaysOff);
            Assert.False(Room.Find("HMD").activeSelf);
            Assert.False(Room.Get<globalStuff>("Globals").useGaze);
            // The expected camera height is cameraPOS y 0.5 plus 1.3461; the same offset appears
            // with trackHomeMode 1 below.
            Assert.Equal(0.5f + 1.3461f, Room.Find("Main Camera").transform.position.y, 3);
        }
    }

    [Fact]
    public void ScreensBecomeDesktopWindowAndMediaMirrors()
    {
        using (var room = new Room())
        {
            // The second monitor starts at x 1920, and window widths are right minus left, so
            // POPSCREEN1 is 740 − 100 = 640.
            room.Desktop("monitor 0 0 1920 1080 000000", "monitor 1920 0 3840 1080 000000",
                "window 2000 0 3024 768 203040 POPSCREEN3", "window 100 100 740 580 ff8000 POPSCREEN1");
            room.Model("Cab.glb", "POPPER0:mesh", "POPPER1:mesh", "POPPER2:mesh", "POPPER3:mesh");
            // The entries are PUPID 3 on monitor -1 with invertX, PUPID 1 with invertY, PUPID 2 on
            // monitor 0, and PUPID 0 with invertY. The assertions show active 2 as a desktop, 3 as
            // a window capture and 1 as media.
            room.Settings["displaySetup"] = new JArray(Screen(3, 2, -1, invertX: 1), Screen(1, 3, invertY: 1), Screen(2, 2, 0), Screen(0, 1, invertY: 1));
            room.Start();

            var desktop = Room.Get<UwcWindowTexture>("POPPER3");
            // Monitor -1 is expected to resolve to desktop index 1, the second monitor, whose
            // 1920-pixel width and invertX flip (scale x -1) are checked next.
            Assert.Equal((WindowTextureType.Desktop, 1), (desktop.type, desktop.desktopIndex));
            Assert.Equal((1920, -1f), (desktop.GetComponent<Renderer>().material.mainTexture.width, desktop.GetComponent<Renderer>().material.mainTextureScale.x));
            Assert.Equal(0, Room.Get<UwcWindowTexture>("POPPER2").desktopIndex);
            var window = Room.Get<UwcWindowTexture>("POPPER1");
            Assert.Equal((WindowTextureType.Window, "POPSCREEN1", "uWindowCapture/Unlit"), (window.type, window.partialWindowTitle, window.GetComponent<Renderer>().material.shader.name));
            Assert.Equal((640, -1f), (window.GetComponent<Renderer>().material.mainTexture.width, window.GetComponent<Renderer>().material.mainTextureScale.y));
            var media = Room.Get<VideoPlayer>("POPPER0");
            // The media screen is expected to loop models/default.mp4 under the run folder and to
            // be turned 180° about y.
            Assert.Equal((Path.Combine(room.Dir, "models/default.mp4"), true, true), (media.url, media.isLooping, media.isPlaying));
            Assert.Equal(180f, media.transform.rotation.eulerAngles.y, 3);
        }
    }

    [Fact]
    public void LightsTakeTypeColourAndDimmedIntensityFromTheirNames()
    {
        using (var room = new Room())
        {
            // Names read POPLIGHT_type_colour_value, with the prefix matched in any case; 150 is
            // expected to give OriginalIntensity 1.5, which lights 50 halves to 0.75.
            room.Model("Room.glb", "POPLIGHT_SPOT_FF8000_150", "popLight_dir_0000ff_2000", "POPLIGHT_POINT_FFFFFF_0");
            room.Settings["lights"] = 50;
            room.Start();

            var spot = Room.Get<Light>("POPLIGHT_SPOT_FF8000_150");
            Assert.Equal((LightType.Spot, 0.75f, 1.5f), (spot.type, spot.intensity, spot.GetComponent<myLightInfo>().OriginalIntensity));
            Assert.Equal(new Color32(255, 128, 0, 255), (Color32)spot.color);
            Assert.Equal((LightType.Directional, 8f), (Room.Get<Light>("popLight_dir_0000ff_2000").type, Room.Get<Light>("popLight_dir_0000ff_2000").intensity));
            Assert.Equal(0.1f, Room.Get<Light>("POPLIGHT_POINT_FFFFFF_0").intensity);
        }
    }

    [Fact]
    public void DimmerRescalesEveryLightFromItsOriginalIntensity()
    {
        using (var room = new Room())
        {
            room.Model("Room.glb", "POPLIGHT_SPOT_FF8000_150", "POPLIGHT_DIR_0000FF_2000", "POPLIGHT_POINT_FFFFFF_0");
            room.Start();
            // The dimmer works from OriginalIntensity, so the spot gets 1.5 × 0.4 = 0.6.
            room.Run("lights 40");

            Assert.Equal(0.6f, Room.Get<Light>("POPLIGHT_SPOT_FF8000_150").intensity, 4);
            Assert.Equal(8f, Room.Get<Light>("POPLIGHT_DIR_0000FF_2000").intensity);
            Assert.Equal(0.5f, Room.Get<Light>("POPLIGHT_POINT_FFFFFF_0").intensity);
        }
    }

    [Fact]
    public void LaunchSpotsGetColliders()
    {
        using (var room = new Room())
        {
            // Each name uses one launch prefix and is expected to get a BoxCollider.
            var spots = new[] { "popLaunch_x", "POPRUNLOCAL_r_t", "POPGOTOROOM_a", "POPGOTOPOS_1_2_3", "POPFUNCTION_1", "POPPLAYMP4_a.mp4", "POPPLAYURL_u", "POPRUNBAT_b_t" };
            // Plain has no prefix and XPOPLAUNCH_y has one only after its first character, so
            // neither should get a collider.
            room.Model("Room.glb", spots.Concat(new[] { "Plain", "XPOPLAUNCH_y" }).ToArray());
            room.Start();

            Assert.All(spots, s => Assert.NotNull(Room.Get<BoxCollider>(s)));
            Assert.Null(Room.Get<BoxCollider>("Plain"));
            Assert.Null(Room.Get<BoxCollider>("XPOPLAUNCH_y"));
        }
    }

    [Fact]
    public void WindowCapturesAndVideoSpotsFollowTheirNames()
    {
        using (var room = new Room())
        {
            // The window is 330 − 10 = 320 pixels wide, and its title contains the partial title
            // "7" taken from POPWINTITLE_7.
            room.Desktop("window 10 10 330 250 00ff00 Game 7 Window");
            room.Model("Room.glb", "POPWINTITLE_7:mesh", "POPPLAYMP4_intro.mp4_NOLOOP_NOAUTO", "POPPLAYMP4_loop.mp4", "POPPLAYURL_stream", "POPPLAYURL_missing");
            // POPPLAYURL_stream takes its URL from models/stream.txt; POPPLAYURL_missing has no
            // such file, so it is expected to get no VideoPlayer and a log line instead.
            File.WriteAllText("models/stream.txt", "http://127.0.0.1/v.mp4");
            // PUPID 7 pairs with POPWINTITLE_7 here, and its invertX is expected to show as scale
            // x -1.
            room.Settings["displaySetup"] = new JArray(Screen(7, 0, invertX: 1));
            room.Start();

            var capture = Room.Get<UwcWindowTexture>("POPWINTITLE_7");
            Assert.Equal(("7", 320, -1f), (capture.partialWindowTitle, capture.GetComponent<Renderer>().material.mainTexture.width, capture.GetComponent<Renderer>().material.mainTextureScale.x));
            var intro = Room.Get<VideoPlayer>("POPPLAYMP4_intro.mp4_NOLOOP_NOAUTO");
            // The _NOLOOP and _NOAUTO suffixes are expected to turn off looping and autoplay and
            // to be dropped from the file name intro.mp4.
            Assert.Equal((Path.Combine(room.Dir, "models/intro.mp4"), false, false), (intro.url, intro.isLooping, intro.isPlaying));
            Assert.Equal((true, true), (Room.Get<VideoPlayer>("POPPLAYMP4_loop.mp4").isLooping, Room.Get<VideoPlayer>("POPPLAYMP4_loop.mp4").isPlaying));
            Assert.Equal(("http://127.0.0.1/v.mp4", true), (Room.Get<VideoPlayer>("POPPLAYURL_stream").url, Room.Get<VideoPlayer>("POPPLAYURL_stream").isPlaying));
            Assert.Null(Room.Get<VideoPlayer>("POPPLAYURL_missing"));
            Assert.Contains("missing.txt FILE NOT FOUND!!!! POPPLAYURL_missing", room.Log.ToString());
        }
    }

    /// <summary>The media screen is PUPID 0 at the last displaySetup position, in the cabinet only.</summary>
    static Room MediaRoom()
    {
        // Created without using, so the caller's using disposes it.
        var room = new Room();
        room.Model("Cab.glb", "POPPER0:mesh");
        room.Model("Room.glb", "POPPER3:mesh");
        room.Settings["displaySetup"] = new JArray(Screen(3, 2), Screen(1, 2), Screen(2, 2), Screen(0, 1));
        room.Start();
        // Written after Start into the now-current run folder, so tests can refer to it by its
        // relative name.
        File.WriteAllBytes("shot.png", Png);
        return room;
    }

    [Fact]
    public void GameSelectFileChangesTheMediaScreen()
    {
        using (var room = MediaRoom())
        {
            var screen = Room.Get<VideoPlayer>("POPPER0");
            // An image in mFile0 is expected to show as a texture on POPPER0 and to disable its
            // VideoPlayer.
            File.WriteAllText("curmenujson.json", "{\"mFile0\": \"shot.png\"}");
            room.Frames(5);
            // Within five frames the room is expected to consume curmenujson.json and leave
            // curmenujson.vr behind.
            Assert.True(File.Exists("curmenujson.vr") && !File.Exists("curmenujson.json"));
            Assert.Equal((64, 48), (screen.GetComponent<Renderer>().material.mainTexture.width, screen.GetComponent<Renderer>().material.mainTexture.height));
            Assert.False(screen.isPlaying || screen.enabled);

            File.WriteAllText("curmenujson.json", "{\"mFile0\": \"game.mp4\"}");
            room.Frames(5);
            Assert.Equal(("game.mp4", true, true), (screen.url, screen.enabled, screen.isPlaying));

            // Sets url by hand, then resends the same game.mp4; the url staying other.mp4 shows
            // that an unchanged selection is not applied again.
            screen.url = "other.mp4";
            File.WriteAllText("curmenujson.json", "{\"mFile0\": \"game.mp4\"}");
            room.Frames(5);
            Assert.Equal("other.mp4", screen.url);
        }
    }

    /// <summary>A WebSocket server on 127.0.0.1 that sends each client one message, then closes.</summary>
    static void Serve(TcpListener listener, params string[] messages)
    {
        // Each message gets its own connection: accept, handshake, one frame, close, so the client
        // must reconnect to receive the next message.
        foreach (var message in messages)
            using (var client = listener.AcceptTcpClient())
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream);
                string line, key = "";
                // Reads the request headers up to the blank line and keeps the Sec-WebSocket-Key
                // value.
                while ((line = reader.ReadLine()) != "")
                    if (line.StartsWith("Sec-WebSocket-Key:")) key = line.Substring(18).Trim();
                // The accept key is Base64 of SHA-1 over the client key plus the fixed WebSocket
                // GUID, as the handshake requires.
                var accept = System.Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                var body = Encoding.UTF8.GetBytes(message);
                // Sends the 101 response and then one unmasked final text frame whose length fits
                // in a single byte, so each message must stay under 126 bytes.
                var frames = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n")
                    .Concat(new byte[] { 0x81, (byte)body.Length }).Concat(body).ToArray();
                stream.Write(frames, 0, frames.Length);
                // Gives the client time to read the message before the close frame with status
                // 1000 arrives.
                Thread.Sleep(500);
                stream.Write(new byte[] { 0x88, 2, 0x03, 0xE8 }, 0, 4);
                Thread.Sleep(300);
            }
    }

    [Fact]
    public void WebLinkMessagesSelectMediaAndReconnectAfterClose()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = "ws://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
        // A background thread cannot keep the test process alive if it stays blocked in an accept.
        var server = new Thread(() => Serve(listener, "{\"mFile0\": \"shot.png\"}", "{\"mFile0\": \"web.mp4\"}")) { IsBackground = true };
        server.Start();
        using (var room = new Room())
        {
            room.Model("Cab.glb", "POPPER0:mesh");
            room.Settings["displaySetup"] = new JArray(Screen(0, 1));
            room.Settings["UsePopperWeb"] = 1;
            room.Settings["URL"] = url;
            File.WriteAllBytes("shot.png", Png);
            room.Start();

            // The first message is the image, so the video player is expected to be disabled and a
            // 64-pixel-wide texture shown.
            Assert.True(room.Until(() => !Room.Get<VideoPlayer>("POPPER0").enabled));
            Assert.Equal(64, Room.Get<Renderer>("POPPER0").material.mainTexture.width);
            Assert.True(room.Until(() => Room.Get<VideoPlayer>("POPPER0").url == "web.mp4"));
            // Two messages need two connections, hence two opens.
            Assert.Equal(2, Regex.Matches(room.Log.ToString(), "Connection open!").Count);
        }
        // Waits for both connections to finish, then stops the listener, so the second room has no
        // server to connect to.
        server.Join();
        listener.Stop();
        using (var room = new Room())
        {
            room.Settings["UsePopperWeb"] = 1;
            room.Settings["URL"] = url;
            room.Start();
            // 250 frames of 0.1 s make 25 s of game time, which holds the first close plus the
            // retries at 2, 12 and 22 s, four closes in all.
            for (int i = 0; i < 250; i++) { room.Frames(1); Thread.Sleep(5); }
            // With the server gone it retries 2 s after the first close, then every 10 s.
            Assert.Equal(4, Regex.Matches(room.Log.ToString(), "Connection closed!").Count);
        }
    }

    [Fact]
    public void HibernateStopsXrAndVideosWhileGameRunsAndResumes()
    {
        using (var room = new Room())
        {
            room.Model("Room.glb", "POPPLAYMP4_a.mp4", "POPPLAYMP4_b.mp4_NOAUTO");
            room.Start();
            // Both state 2 and gamerunning.txt are set before the 25 frames (2.5 s of game time)
            // run.
            Room.Get<PopInterfaceObj>("PopperInterface").GameIsRunningState = 2;
            File.WriteAllText("gamerunning.txt", "");
            room.Frames(25);

            // While hibernating, the frame rate is expected to be 1, the XR Rig off, no XR loader
            // active and the autoplay video stopped.
            Assert.Equal((1, false), (Application.targetFrameRate, Room.Find("XR Rig").activeSelf));
            Assert.Null(XRGeneralSettings.Instance.Manager.activeLoader);
            Assert.False(Room.Get<VideoPlayer>("POPPLAYMP4_a.mp4").isPlaying);

            // Deleting the file should wake the room within 12 frames: frame rate back to -1, XR
            // display running, the autoplay video playing, the NOAUTO one still stopped and the
            // state reset to 0.
            File.Delete("gamerunning.txt");
            room.Frames(12);
            Assert.Equal((-1, true), (Application.targetFrameRate, Room.Find("XR Rig").activeSelf));
            Assert.True(XRGeneralSettings.Instance.Manager.activeLoader.GetLoadedSubsystem<XRDisplaySubsystem>().running);
            Assert.True(Room.Get<VideoPlayer>("POPPLAYMP4_a.mp4").isPlaying);
            Assert.False(Room.Get<VideoPlayer>("POPPLAYMP4_b.mp4_NOAUTO").isPlaying);
            Assert.Equal(0, Room.Get<PopInterfaceObj>("PopperInterface").GameIsRunningState);
        }
    }

    /// <summary>
    /// Each row gives the trackHomeMode, the object that home is expected to move and that object's
    /// expected position. Mode 1 puts Main Camera at x and z 0 and y 2 + 1.3461 = 3.3461, and modes
    /// 2 to 4 use cameraPOS (1,2,3). Mode 5 leaves the XR Rig at the origin under HeadSpot, which
    /// itself takes cameraPOS.
    /// </summary>
    [Theory]
    [InlineData(1, "Main Camera", 0, 3.3461f, 0)]
    [InlineData(2, "XR Rig", 1, 2, 3)]
    [InlineData(3, "Main Camera", 1, 2, 3)]
    [InlineData(4, "XR Rig", 1, 2, 3)]
    [InlineData(5, "XR Rig", 0, 0, 0)]
    public void HomeMovesTheRigByTrackHomeMode(int mode, string moved, float x, float y, float z)
    {
        using (var room = new Room())
        {
            room.Settings["trackHomeMode"] = mode;
            room.Settings["cameraPOS"] = new JArray(1, 2, 3);
            room.Settings["cameraROT"] = new JArray(0, 90, 0);
            room.Start();
            // Moves the rig away first, so home has to move it back.
            room.Run("pos XR Rig 7 7 7");
            room.Run("home");

            Assert.Equal(new Vector3(x, y, z), Room.Find(moved).transform.position);
            if (mode == 5) Assert.Equal(("HeadSpot", new Vector3(1, 2, 3)), (Room.Find("XR Rig").transform.parent.name, Room.Find("HeadSpot").transform.position));
            // Only mode 2 is checked for taking cameraROT's 90° turn about y.
            if (mode == 2) Assert.Equal(90f, Room.Find("XR Rig").transform.rotation.eulerAngles.y, 3);
        }
    }
}
