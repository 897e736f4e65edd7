// The host example: builds the room scene (or, with "uwc TITLE", the capture examples' scene)
// as the engine's scene would hold it, starts it, then runs frames at
// Application.targetFrameRate on real time and applies each line of standard input, one a frame.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Sigtrap.VrTunnellingPro;
using uWindowCapture;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.XR;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.Management;

public static class Player
{
    /// <summary>
    /// Returns 0 only after a quit command, whether typed or queued at the end of input; otherwise
    /// the frame loop never ends.
    /// </summary>
    public static int Main(string[] args)
    {
        // Reset clears the scene's root list, the invoke timers and the XR settings, so it must
        // come before building: objects made earlier would drop out of the scene, and status needs
        // the XR settings it installs.
        Engine.Reset();
        // With "uwc" first and a second argument, the capture scene is built for that title;
        // anything else, including "uwc" alone, builds the room.
        if (args.Length > 1 && args[0] == "uwc") BuildCapture(args[1]); else BuildRoom();
        var lines = new ConcurrentQueue<string>();
        // Console.ReadLine blocks, so input is read on its own background thread and handed over
        // through the concurrent queue, and that thread does not keep the process alive after Main
        // returns. When input ends, a final "quit" shuts down the same way a typed quit does.
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) lines.Enqueue(line);
            lines.Enqueue("quit");
        }) { IsBackground = true }.Start();
        var clock = Stopwatch.StartNew();
        var last = clock.Elapsed;
        while (true)
        {
            // At most one command is taken per frame, and it is applied before that frame runs, so
            // the same frame's Start and Update calls see its changes; lines that arrive faster
            // wait in the queue.
            if (lines.TryDequeue(out var command) && !Apply(command)) return 0;
            var now = clock.Elapsed;
            // deltaTime is the real time since the previous frame began, including sleep and
            // command handling; the first frame gets only the moments since the clock started.
            Engine.Frame((float)(now - last).TotalSeconds);
            last = now;
            // Reset leaves targetFrameRate at -1, which, like 0, falls back to 60. At 30, a frame
            // that took 10 ms sleeps about 23 ms to fill its 33.3 ms; a frame over budget does not
            // sleep, and the next one starts at once.
            float fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
            var wait = TimeSpan.FromSeconds(1 / fps) - (clock.Elapsed - now);
            if (wait > TimeSpan.Zero) Thread.Sleep(wait);
        }
    }

    /// <summary>An object by name or path "A/B/C", made with its parents when it is not there.</summary>
    static GameObject Make(string path)
    {
        Transform parent = null;
        // Each part is looked up one level at a time: the first among the scene's roots, the rest
        // as direct children of the previous one. A missing level is created, so the same path
        // always gives the same object.
        foreach (var part in path.Split('/'))
        {
            var t = parent == null ? SceneManager.GetSceneAt(0).GetRootGameObjects().FirstOrDefault(g => g.name == part)?.transform : parent.Find(part);
            if (t == null)
            {
                t = new GameObject(part).transform;
                // Local values are kept, and with a null parent the new object stays a root.
                t.SetParent(parent, false);
            }
            parent = t;
        }
        return parent.gameObject;
    }

    /// <summary>An object by name or path, inactive ones too.</summary>
    public static GameObject Lookup(string path)
    {
        // Only the first part is searched through the whole scene, at every depth and including
        // inactive objects; the rest is resolved below each match with Transform.Find. For
        // "Menu/LightSlider", each Menu is tried in root order, depth first, and the first with a
        // direct child LightSlider wins.
        var parts = path.Split(new[] { '/' }, 2);
        foreach (var root in SceneManager.GetSceneAt(0).GetRootGameObjects())
            foreach (var t in root.GetComponentsInChildren<Transform>(true).Where(x => x.name == parts[0]))
            {
                var found = parts.Length == 1 ? t : t.Find(parts[1]);
                if (found != null) return found.gameObject;
            }
        return null;
    }

    /// <summary>Sets a [SerializeField] field as the scene file would.</summary>
    static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);

    /// <summary>
    /// Each AddComponent runs Awake at once, before the fields below are wired; Start runs on the
    /// first Frame, after every reference is in place.
    /// </summary>
    public static void BuildRoom()
    {
        var globals = Make("Globals").AddComponent<globalStuff>();
        Make("PopperInterface").AddComponent<PopInterfaceObj>();
        // Make finds the object from the line above, so both components share PopperInterface,
        // where Apply looks them up.
        Make("PopperInterface").AddComponent<SQLiteObj>();
        var loading = Make("Loading").AddComponent<LoadConfig>();
        var menu = Make("Menu").AddComponent<mySettings>();
        menu.lightSlider = Make("Menu/LightSlider").AddComponent<Slider>();
        menu.walkAround = Make("Menu/WalkAround").AddComponent<Toggle>();
        menu.curRoomNameLabel = Make("Menu/RoomName").AddComponent<Text>();
        menu.ExitGamebut = Make("Menu/ExitGame").AddComponent<Button>();
        menu.changeRoom = Make("Menu/RoomSelect").AddComponent<dropDownChangeRoom>();
        var rig = Make("XR Rig").AddComponent<XRRig>();
        rig.rig = rig.gameObject;
        rig.cameraGameObject = Make("XR Rig/Camera Offset/Main Camera");
        rig.cameraGameObject.AddComponent<Tunnelling>();
        Make("XR Rig/Camera Offset/HMD");
        var hand = Make("XR Rig/Camera Offset/RightHand Controller");
        hand.AddComponent<XRRayInteractor>();
        hand.AddComponent<XRInteractorLineVisual>();
        hand.AddComponent<LineVisualCheck>();
        Make("XR Rig/Locomotion System");
        Make("HeadSpot");
        // These cross-references need both objects to exist, so they are set last.
        globals.curMenu = menu.gameObject;
        globals.curXRRig = rig.gameObject;
        loading.CurMenu = menu.gameObject;
    }

    public static void BuildCapture(string title)
    {
        // The Window stays at the origin, so the points from (0,0,-1) to (0,0,1) set below lie on
        // either side of it along z.
        var window = Make("Window");
        window.AddComponent<MeshRenderer>();
        var texture = window.AddComponent<UwcWindowTexture>();
        texture.partialWindowTitle = title;
        var pixel = Make("GetPixel");
        pixel.AddComponent<MeshRenderer>();
        // Set reaches the field through reflection, whether or not it is public, so both pixel
        // examples read the one Window texture.
        Set(pixel.AddComponent<UwcGetPixelExample>(), "uwcTexture", texture);
        var pixels = Make("GetPixels");
        pixels.AddComponent<MeshRenderer>();
        Set(pixels.AddComponent<UwcGetPixelsExample>(), "uwcTexture", texture);
        var manager = Make("Manager");
        manager.transform.position = new Vector3(0, 5, 0);
        manager.AddComponent<UwcWindowTextureManager>();
        manager.AddComponent<UwcHorizontalLayouter>();
        var ray = Make("RayCast").AddComponent<UwcRayCastExample>();
        var from = Make("From").transform;
        var to = Make("To").transform;
        from.position = new Vector3(0, 0, -1);
        to.position = new Vector3(0, 0, 1);
        Set(ray, "from", from);
        Set(ray, "to", to);
    }

    /// <summary>Applies one command as the scene's controller ray or menu would; false for quit.</summary>
    public static bool Apply(string line)
    {
        // Splitting at the first space only keeps the argument whole, spaces included; a blank
        // line leaves an empty command word, which falls to the unknown-command case.
        var words = line.Trim().Split(new[] { ' ' }, 2);
        var arg = words.Length > 1 ? words[1] : "";
        // Both are looked up on every command so they follow the current scene; if one is missing,
        // the case that uses it throws, and the catch prints it as failed.
        var popper = Lookup("PopperInterface")?.GetComponent<PopInterfaceObj>();
        var menu = Lookup("Menu")?.GetComponent<mySettings>();
        try
        {
            switch (words[0])
            {
                case "select": popper.processPopperFunc(arg); break;
                case "launch": popper.popLaunchGame(arg); break;
                case "exitgame": popper.stopCurrentGame(); break;
                case "menu": menu.onToggle(true); break;
                case "lights":
                    // Invariant culture makes "0.5" parse the same under any locale; a number that
                    // cannot be parsed throws and is reported as failed.
                    menu.lightSlider.value = float.Parse(arg, CultureInfo.InvariantCulture);
                    Lookup("Loading").GetComponent<LoadConfig>().setDimmerValue(menu.lightSlider.value);
                    break;
                // Only the exact argument "1" turns walking on; anything else turns it off.
                case "walk": menu.walkAround.isOn = arg == "1"; break;
                case "save": menu.SaveSettings(); break;
                case "home": Lookup("Loading").GetComponent<LoadConfig>().moveCameraHome(); break;
                case "pos":
                case "rot":
                    // The last three words are x y z, and everything before them, joined back with
                    // spaces, is the path. So "pos XR Rig 0 1.6 0" gives n 5, v (0, 1.6, 0) and
                    // path "XR Rig". Both commands set world values, rot as Euler degrees; fewer
                    // than three numbers throws.
                    var p = arg.Split(' ');
                    var n = p.Length;
                    var v = new Vector3(float.Parse(p[n - 3], CultureInfo.InvariantCulture), float.Parse(p[n - 2], CultureInfo.InvariantCulture), float.Parse(p[n - 1], CultureInfo.InvariantCulture));
                    var t = Lookup(string.Join(" ", p.Take(n - 3))).transform;
                    if (words[0] == "pos") t.position = v; else t.rotation = Quaternion.Euler(v.x, v.y, v.z);
                    break;
                case "inspect": Console.WriteLine(Inspect(arg)); break;
                case "status":
                    // The display counts as running only when an active loader has a running
                    // display subsystem; with no loader or no subsystem, status prints stopped.
                    var display = XRGeneralSettings.Instance.Manager.activeLoader?.GetLoadedSubsystem<XRDisplaySubsystem>();
                    Console.WriteLine("targetFrameRate " + Application.targetFrameRate + " runInBackground " + Application.runInBackground +
                        " XR " + (display != null && display.running ? "running" : "stopped"));
                    break;
                case "quit":
                    // OnApplicationQuit reaches only enabled, active behaviours, and no frame
                    // follows it, because Main returns on false.
                    Engine.Broadcast("OnApplicationQuit");
                    return false;
                default: Console.WriteLine("unknown command: " + line); break;
            }
        }
        catch (Exception e)
        {
            // The whole exception is printed, stack trace included, and the loop goes on.
            Console.WriteLine(words[0] + " failed: " + e);
        }
        return true;
    }

    static string Show(object value)
    {
        // Unity objects are checked first, so a destroyed one prints "null" through its bool
        // conversion. A Texture2D with width prints its size and first pixel; a 256 by 128 texture
        // gives "256x128 " followed by the colour at (0, 0).
        if (value is UnityEngine.Object o) return !o ? "null" : o is Texture2D tex ? tex.width + "x" + tex.height + (tex.width > 0 ? " " + tex.GetPixel(0, 0) : "") : o.name;
        // Collections print only their count, such as "[3]".
        if (value is ICollection list) return "[" + list.Count + "]";
        return value?.ToString() ?? "null";
    }

    /// <summary>Active state, transform, material, components with their public and [SerializeField] fields, children.</summary>
    public static string Inspect(string name)
    {
        var go = Lookup(name);
        if (go == null) return name + ": not found";
        var t = go.transform;
        var text = new StringBuilder();
        text.AppendLine(go.name + ": active " + go.activeSelf + " (in hierarchy " + go.activeInHierarchy + ")");
        text.AppendLine("  position " + t.position + " rotation " + t.rotation.eulerAngles + " scale " + t.localScale);
        var renderer = go.GetComponent<Renderer>();
        if (renderer != null)
        {
            var m = renderer.material;
            text.AppendLine("  material shader " + m.shader?.name + " color " + m.color + " texture " + (m.mainTexture ? Show(m.mainTexture) : "none") + " scale " + m.mainTextureScale);
        }
        // DeclaredOnly, together with the walk up the base types, lists each field once, under the
        // class that declares it.
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        foreach (var c in go.GetComponents<Component>().Where(c => !(c is Transform) && !(c is Renderer)))
        {
            text.Append("  " + c.GetType().Name + ":");
            if (c is Behaviour b) text.Append(" enabled=" + b.enabled);
            // The walk stops at whichever of MonoBehaviour, Behaviour or Component it reaches
            // first, so the engine's own members are left out; enabled is printed separately
            // above.
            for (var type = c.GetType(); type != typeof(MonoBehaviour) && type != typeof(Behaviour) && type != typeof(Component); type = type.BaseType)
            {
                // Fields that are not public show only with [SerializeField]. GetGetMethod without
                // arguments returns only a public getter, so properties without one are skipped,
                // as are indexers. A getter that throws ends the whole inspect, which Apply
                // reports as failed.
                foreach (var f in type.GetFields(flags).Where(f => f.IsPublic || f.IsDefined(typeof(SerializeField), false)))
                    text.Append(" " + f.Name + "=" + Show(f.GetValue(c)));
                foreach (var prop in type.GetProperties(flags).Where(prop => prop.GetGetMethod() != null && prop.GetIndexParameters().Length == 0))
                    text.Append(" " + prop.Name + "=" + Show(prop.GetValue(c)));
            }
            text.AppendLine();
        }
        // Enumerating a Transform gives its direct children.
        text.Append("  children: " + string.Join(", ", t.Cast<Transform>().Select(x => x.name)));
        return text.ToString();
    }
}
