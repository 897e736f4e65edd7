/*
 * Tests the frontend link and the room's spots through the Room harness. Frontend builds the
 * shared fixture: three tagged games, the PUPControlForm window and a game window, a Room.glb of
 * tagged spots, two more room models and a URL file. It then starts the room. Each test selects
 * spots or runs commands, steps frames, and then checks one of these: room.Messages, the state
 * read by State, the spot components, the rig's pose or the settings file.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using uWindowCapture;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using Xunit;

public class FrontendTests
{
    /// <summary>
    /// The title part, Lost World Pinball, becomes the capture's window title, and XFLIP shows up
    /// as a texture scale x of -1 in the run-local test.
    /// </summary>
    const string RunLocal = "POPRUNLOCAL_lostw_Lost World Pinball_XFLIP";

    /// <summary>A frontend with three games, its window and a game window, and a room of spots.</summary>
    static Room Frontend()
    {
        var room = new Room();
        room.Sql("INSERT INTO GAMES VALUES (5, 'lostworld', 'pinball,classic'), (6, 'lostw2', 'pinball,new'), (7, 'mm', 'arcade')");
        room.Desktop("window 0 0 400 300 202020 PUPControlForm", "window 100 100 740 580 ff8000 Lost World Pinball");
        room.Model("Room.glb", "POPLAUNCH_pinball", "POPLAUNCH_zzz", RunLocal + ":mesh:ff0000", "POPFUNCTION_12", "POPFUNCTION_3",
            "POPRUNBAT_run.bat_Title:mesh", "POPGOTOROOM_Other", "POPGOTOROOM_VR_TEST", "POPGOTOPOS_1_0_2", "POPGOTOPOS_1_0_2_0_90_0", "POPPLAYMP4_a.mp4", "POPPLAYURL_u");
        room.Model("Other.glb", "Thing");
        room.Model("VR_TEST.glb", "Test");
        // The file is written before Start, so it exists when the room loads; its name matches the
        // POPPLAYURL_u spot.
        File.WriteAllText("models/u.txt", "http://127.0.0.1/u.mp4");
        room.Start();
        return room;
    }

    static int State => Room.Get<PopInterfaceObj>("PopperInterface").GameIsRunningState;

    [Fact]
    public void HelloGoesToTheFrontendWindowOnlyWhenItIsOpen()
    {
        using (var room = new Room())
        {
            room.Start();
            // With no Desktop call the hello still reaches PUPControlForm. The second room's only
            // window is titled Other, so nothing is sent.
            Assert.Equal("PUPControlForm 1034 11 0\n", room.Messages);
        }
        using (var room = new Room())
        {
            room.Desktop("window 0 0 400 300 202020 Other");
            room.Start();
            Assert.Equal("", room.Messages);
        }
    }

    [Fact]
    public void SelectLaunchSendsTheLastGameWhoseTagsMatchAndIsIgnoredUnlessIdle()
    {
        using (var room = Frontend())
        {
            // No game is tagged zzz, so the state stays at 0.
            room.Run("select POPLAUNCH_zzz");
            Assert.Equal(0, State);
            room.Run("select POPLAUNCH_pinball");
            room.Run("select POPLAUNCH_pinball");
            // Expect one hello, then one launch of game 6. Both lostworld (5) and lostw2 (6) carry
            // the pinball tag, and the later one is sent. The repeated select adds nothing because
            // the state is already 1.
            Assert.Equal("PUPControlForm 1034 11 0\nPUPControlForm 1034 9 6\n", room.Messages);
            Assert.Equal(1, State);
        }
    }

    [Fact]
    public void RunLocalCapturesTheGameWindowAndRunsWhenTheMarkerAppears()
    {
        using (var room = Frontend())
        {
            room.Run("select " + RunLocal);
            var spot = Room.Find(RunLocal);
            Assert.False(spot.GetComponent<BoxCollider>().enabled);
            Assert.Equal(("Lost World Pinball", "uWindowCapture/Unlit", -1f), (spot.GetComponent<UwcWindowTexture>().partialWindowTitle,
                spot.GetComponent<Renderer>().material.shader.name, spot.GetComponent<Renderer>().material.mainTextureScale.x));
            Assert.EndsWith("1034 9 6\n", room.Messages);
            Assert.Equal(1, State);
            File.WriteAllText("GameIsRunning.txt", "");
            // Within 25 frames of GameIsRunning.txt appearing, the state moves from 1 to 2.
            room.Frames(25);
            Assert.Equal(2, State);
        }
    }

    [Fact]
    public void ExitGameStopsItAndRestoresTheSpotAndAQuitGameIsNoticedOnTheNextCommand()
    {
        using (var room = Frontend())
        {
            room.Run("select " + RunLocal);
            room.Frames(130);
            Assert.Equal(2, State);
            room.Run("exitgame");
            Assert.Equal(3, State);
            Assert.EndsWith("1034 8 15\n", room.Messages);
            room.Frames(25);
            var spot = Room.Find(RunLocal);
            // Twenty-five frames after the exit, the state is 0, the collider is back on and the
            // capture component is gone; the material has scale 1, is red again and has no
            // texture.
            Assert.Equal((0, true, null), (State, spot.GetComponent<BoxCollider>().enabled, spot.GetComponent<UwcWindowTexture>()));
            Assert.Equal((1f, Color.red), (spot.GetComponent<Renderer>().material.mainTextureScale.x, spot.GetComponent<Renderer>().material.color));
            Assert.Null(spot.GetComponent<Renderer>().material.mainTexture);

            room.Run("select " + RunLocal);
            File.WriteAllText("GameIsRunning.txt", "");
            room.Frames(25);
            // Deleting the marker makes the game count as quit. This is noticed only on the next
            // command, which still sends its function 3 and drops the capture.
            File.Delete("GameIsRunning.txt");
            room.Run("select POPFUNCTION_3");
            Assert.Equal((0, null), (State, spot.GetComponent<UwcWindowTexture>()));
            Assert.EndsWith("1034 8 3\n", room.Messages);
        }
    }

    [Fact]
    public void RunBatRefusesANameThatDoesNotStayInsideModels()
    {
        using (var room = Frontend())
        {
            room.Run("select POPRUNBAT_run.bat_Title");
            // The refusal is logged, and no capture component is added to the spot.
            Assert.Contains("Batfile outside models folder: run.bat", room.Log.ToString());
            Assert.Null(Room.Get<UwcWindowTexture>("POPRUNBAT_run.bat_Title"));
        }
    }

    [Fact]
    public void GotoRoomLoadsTheRoomAndNamesItInTheMenu()
    {
        using (var room = Frontend())
        {
            room.Run("select POPGOTOROOM_Other");
            room.Frames(3);
            Assert.Equal("Thing", Room.Find("PopperRoom").transform.GetChild(0).name);
            Assert.Equal("Other", Room.Get<Text>("RoomName").text);
            // Everything after POPGOTOROOM_, underscore included, is taken as the room name shown
            // in the menu.
            room.Run("select POPGOTOROOM_VR_TEST");
            room.Frames(3);
            Assert.Equal(("Test", "VR_TEST"), (Room.Find("PopperRoom").transform.GetChild(0).name, Room.Get<Text>("RoomName").text));
        }
    }

    [Fact]
    public void GotoPosMovesTheRigFromHomeAndTurnsItWhenAnglesFollow()
    {
        using (var room = Frontend())
        {
            room.Run("select POPGOTOPOS_1_0_2");
            // A y of 0 in the tag puts the rig at 0.5, and without angles its yaw stays 0.
            Assert.Equal((new Vector3(1, 0.5f, 2), 0f), (Room.Find("XR Rig").transform.position, Room.Find("XR Rig").transform.rotation.eulerAngles.y));
            room.Run("select POPGOTOPOS_1_0_2_0_90_0");
            // Three more numbers set angles; 0_90_0 turns the rig to a yaw of 90.
            Assert.Equal(90f, Room.Find("XR Rig").transform.rotation.eulerAngles.y, 3);
            var culture = CultureInfo.CurrentCulture;
            // The de-DE culture writes decimals with a comma, so 1.5 and 2.25 come out right only
            // if the tag is parsed with the invariant culture; the finally block restores the
            // culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try { room.Run("select POPGOTOPOS_1.5_0_2.25"); }
            finally { CultureInfo.CurrentCulture = culture; }
            Assert.Equal(new Vector3(1.5f, 0.5f, 2.25f), Room.Find("XR Rig").transform.position);
        }
    }

    [Fact]
    public void FunctionSendsItsNumber()
    {
        using (var room = Frontend())
        {
            room.Run("select POPFUNCTION_12");
            Assert.EndsWith("PUPControlForm 1034 8 12\n", room.Messages);
        }
    }

    [Fact]
    public void VideoSpotsTogglePlayback()
    {
        using (var room = Frontend())
        {
            foreach (var spot in new[] { "POPPLAYMP4_a.mp4", "POPPLAYURL_u" })
            {
                room.Run("select " + spot);
                // Each select flips playback: after the first the video is stopped, and after the
                // second it plays.
                Assert.False(Room.Get<VideoPlayer>(spot).isPlaying);
                room.Run("select " + spot);
                Assert.True(Room.Get<VideoPlayer>(spot).isPlaying);
            }
        }
    }

    [Fact]
    public void LaunchCommandSendsTheUpperCasedTagWhateverTheState()
    {
        using (var room = Frontend())
        {
            room.Run("select POPLAUNCH_pinball");
            // This is sent even though the state is already 1 from the pinball launch, with game 7
            // chosen for the tag arc.
            room.Run("launch POPLAUNCH_arc");
            Assert.EndsWith("1034 9 6\nPUPControlForm 1034 9 7\n", room.Messages);
        }
    }

    [Fact]
    public void MenuShowsSettingsOnStartAndExitOnlyWhileAGameIsOn()
    {
        using (var room = Frontend())
        {
            Assert.Equal((100f, true, "Room"), (Room.Get<Slider>("LightSlider").value, Room.Get<Toggle>("WalkAround").isOn, Room.Get<Text>("RoomName").text));
            room.Run("menu");
            Assert.False(Room.Find("ExitGame").activeSelf);
            room.Run("select POPLAUNCH_pinball");
            room.Run("menu");
            Assert.True(Room.Find("ExitGame").activeSelf);
        }
    }

    [Fact]
    public void SaveWritesMenuValuesAndTheRoomIndentedAndKeepsABackup()
    {
        using (var room = Frontend())
        {
            // The file is read before saving; after save, this same text must be in the .bak file.
            var before = File.ReadAllText("PopperVRSettings.json");
            room.Run("lights 30");
            room.Run("walk 0");
            room.Run("select POPGOTOROOM_Other");
            room.Frames(3);
            room.Run("save");
            var saved = File.ReadAllText("PopperVRSettings.json");
            // A newline and one space before each key shows that the JSON is written indented.
            Assert.Contains("\n \"lights\": 30,", saved);
            Assert.Contains("\n \"movement\": 0,", saved);
            Assert.Contains("\n \"ModelRoom\": \"models/Other.glb\",", saved);
            Assert.Equal(before, File.ReadAllText("PopperVRSettings.bak"));
        }
    }
}
