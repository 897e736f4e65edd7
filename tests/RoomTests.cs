using System.Linq;
using Sigtrap.VrTunnellingPro;
using UnityEngine;
using Xunit;

public class RoomTests
{
    [Fact]
    public void StartLoadsModelsAppliesSettingsAndMovesCameraHome()
    {
        using (var room = new Room())
        {
            room.Model("Cab.glb", "Body:mesh", "Body>Glass", "Legs");
            room.Settings["ModelRoom"] = "models/Missing.glb";
            room.Settings["tunnel"] = 40;
            room.Settings["movement"] = 0;
            room.Settings["hiderays"] = 1;
            room.Settings["useGaze"] = 0;
            room.Start();

            Assert.Equal("Body, Legs", string.Join(", ", Room.Find("PopperCab").transform.Cast<Transform>().Select(t => t.name)));
            Assert.Equal("Glass", Room.Find("PopperCab/Body").transform.GetChild(0).name);
            Assert.Null(Room.Find("PopperRoom"));
            Assert.Contains("error loading room modelname not found models/Missing.glb", room.Log.ToString());
            Assert.EndsWith("Loaded/Started", room.Log.ToString().Split('\n').Select(l => l.Trim()).First(l => l.StartsWith("Loaded")));
            Assert.Equal(0.4f, Room.Find("Main Camera").GetComponent<Tunnelling>().effectCoverage, 3);
            Assert.False(Room.Find("Locomotion System").activeSelf);
            Assert.False(Room.Find("Globals").GetComponent<globalStuff>().walkAroundMode);
            Assert.True(Room.Find("RightHand Controller").GetComponent<LineVisualCheck>().alwaysOff);
            Assert.False(Room.Find("HMD").activeSelf);
            Assert.False(Room.Find("Globals").GetComponent<globalStuff>().useGaze);
            Assert.Equal(0.5f + 1.3461f, Room.Find("Main Camera").transform.position.y, 3);
        }
    }
}
