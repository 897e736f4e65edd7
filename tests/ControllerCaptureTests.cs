/*
 * Checks the right-hand controller's ray line and the capture example scene through the Room
 * harness. The line test moves and turns the hand, steps frames, and reads the line's enabled flag
 * and the first colour key of its invalid gradient. Capture builds the shared desktop and scene
 * for the other tests.
 */
using System.Linq;
using uWindowCapture;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;
using Xunit;

public class ControllerCaptureTests
{
    const string Hand = "XR Rig/Camera Offset/RightHand Controller";
    /// <summary>
    /// This matches the ff8000 window colour: bytes 255, 128, 0 become 1, 0.502, 0, and the stub
    /// compares colours exactly.
    /// </summary>
    static readonly Color Orange = new Color32(255, 128, 0, 255);

    [Fact]
    public void RayLineShowsOnMoveHidesWhenStillFollowsOverridesAndIsGreenOnAHit()
    {
        using (var room = new Room())
        {
            room.Model("Room.glb", "POPLAUNCH_x:0,0,5");
            room.Start();
            var line = Room.Get<XRInteractorLineVisual>("RightHand Controller");
            var check = Room.Get<LineVisualCheck>("RightHand Controller");
            Assert.Equal((false, Color.red), (line.enabled, line.invalidColorGradient.colorKeys[0].color));

            room.Run("pos " + Hand + " 0 0 0.2");
            room.Frames(1);
            Assert.Equal((true, Color.green), (line.enabled, line.invalidColorGradient.colorKeys[0].color));
            // A yaw of 90 turns forward (0, 0, 1) into (1, 0, 0), away from the spot, so the
            // gradient goes back to red.
            room.Run("rot " + Hand + " 0 90 0");
            room.Frames(1);
            Assert.Equal(Color.red, line.invalidColorGradient.colorKeys[0].color);
            room.Frames(52);
            Assert.False(line.enabled);

            // A lineOverride of 2 forces the line on and 1 forces it off. A value of 0 hands
            // control back to movement, and alwaysOff hides the line even while the hand moves.
            check.lineOverride = 2;
            room.Frames(1);
            Assert.True(line.enabled);
            check.lineOverride = 1;
            room.Frames(1);
            Assert.False(line.enabled);
            check.lineOverride = 0;
            room.Run("pos " + Hand + " 1 1 1");
            room.Frames(1);
            Assert.True(line.enabled);
            check.alwaysOff = true;
            room.Run("pos " + Hand + " 2 2 2");
            room.Frames(1);
            Assert.False(line.enabled);
        }
    }

    /// <summary>Player's capture examples' scene, on two windows of different colours and sizes.</summary>
    static Room Capture(string cursor)
    {
        var room = new Room();
        // Lost World is 640x480 at (100, 100), and POPSCREEN2 is 1024x768 at (800, 0).
        room.Desktop("monitor 0 0 1920 1080 000000", "window 100 100 740 580 ff8000 Lost World", "window 800 0 1824 768 203040 POPSCREEN2", cursor);
        Engine.Reset();
        Player.BuildCapture("Lost World");
        room.Frames(2);
        return room;
    }

    [Fact]
    public void GetPixelTintsTheObjectOnlyWhileTheCursorIsOverTheWindow()
    {
        using (var room = Capture("cursor 300 200"))
        {
            Assert.Equal(Orange, Room.Get<Renderer>("GetPixel").material.color);
            // The new desktop puts the cursor at x 900, past Lost World's right edge at 740, so
            // the white set next is not tinted back.
            room.Desktop("window 100 100 740 580 ff8000 Lost World", "cursor 900 200");
            Room.Get<Renderer>("GetPixel").material.color = Color.white;
            room.Frames(2);
            Assert.Equal(Color.white, Room.Get<Renderer>("GetPixel").material.color);
        }
    }

    [Fact]
    public void GetPixelsCopiesABlockOfTheWindow()
    {
        using (var room = Capture("cursor 0 0"))
        {
            var texture = (Texture2D)Room.Get<Renderer>("GetPixels").material.mainTexture;
            Assert.Equal((64, 32, Orange), (texture.width, texture.height, texture.GetPixel(63, 31)));
        }
    }

    [Fact]
    public void HorizontalLayouterPutsWindowTexturesEdgeToEdge()
    {
        using (var room = Capture("cursor 0 0"))
        {
            var windows = Room.Find("Manager").transform.Cast<Transform>().ToList();
            Assert.Equal(new[] { "Lost World", "POPSCREEN2" }, windows.Select(w => w.name));
            // At 1 unit per 1000 pixels the windows are 0.64 and 1.024 wide, and each centre sits
            // half its own width past the previous window's edge.
            Assert.Equal(0.32f, windows[0].localPosition.x, 4);
            Assert.Equal(0.64f + 0.512f, windows[1].localPosition.x, 4);
        }
    }

    [Fact]
    public void RayCastGivesTheWindowAndDesktopPixelItHitsOrMinusOne()
    {
        using (var room = Capture("cursor 0 0"))
        {
            string Coords() => Player.Inspect("RayCast").Split('\n')[2];
            // The ray hits Lost World's centre: half of 640x480 gives (320, 240), and adding the
            // window origin (100, 100) gives (420, 340).
            Assert.EndsWith("windowCoord=(320.00, 240.00) desktopCoord=(420.00, 340.00)", Coords().Trim());
            room.Run("pos From 5 5 -1");
            room.Frames(1);
            Assert.EndsWith("windowCoord=(-1.00, -1.00) desktopCoord=(-1.00, -1.00)", Coords().Trim());
        }
    }
}
