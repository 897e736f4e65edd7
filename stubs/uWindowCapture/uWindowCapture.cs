// Stand-in for the uWindowCapture library (a capture device): the desktop is the one that
// desktop.txt in the working directory describes ("monitor L T R B RRGGBB",
// "window L T R B RRGGBB TITLE", "cursor X Y"), each window or monitor one colour.
// A window texture's material gets a texture of its window's size and colour.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace uWindowCapture
{
    public enum WindowTextureType { Window = 0, Desktop = 1, Child = 2 }
    public enum WindowTextureScaleControlType { BaseScale = 0, FixedWidth = 1, FixedHeight = 2, Manual = 3 }
    public enum CaptureMode { None = -1, PrintWindow = 0, BitBlt = 1, WindowsGraphicsCapture = 2, Auto = 3 }
    public enum CapturePriority { High = 0, Middle = 1, Low = 2 }

    public struct Point { public int x, y; }

    public class UwcWindow
    {
        public int id { get; internal set; }
        public string title { get; internal set; }
        public int x { get; internal set; }
        public int y { get; internal set; }
        public int width { get; internal set; }
        public int height { get; internal set; }
        internal Color32 colour;
        internal bool Holds(int px, int py) => px >= x && py >= y && px < x + width && py < y + height;

        /// <summary>The window's colour at a point inside it, nothing outside.</summary>
        public Color GetPixel(int px, int py) => Holds(px + x, py + y) ? colour : Color.clear;

        /// <summary>A w x h block from px, py; false when it leaves the window.</summary>
        public bool GetPixels(Color32[] colors, int px, int py, int w, int h)
        {
            if (px < 0 || py < 0 || px + w > width || py + h > height || colors.Length < w * h) return false;
            for (int i = 0; i < w * h; i++) colors[i] = colour;
            return true;
        }
        public override string ToString() => title + " " + width + "x" + height + " at " + x + "," + y;
    }

    /// <summary>Reads desktop.txt when asked; each window or monitor keeps one UwcWindow.</summary>
    static class Desktop
    {
        static readonly Dictionary<string, UwcWindow> known = new Dictionary<string, UwcWindow>();
        internal static List<UwcWindow> windows = new List<UwcWindow>(), monitors = new List<UwcWindow>();
        internal static Point cursor = new Point { x = -1, y = -1 };

        internal static void Read()
        {
            windows = new List<UwcWindow>();
            monitors = new List<UwcWindow>();
            cursor = new Point { x = -1, y = -1 };
            if (!File.Exists("desktop.txt")) return;
            foreach (var line in File.ReadAllLines("desktop.txt"))
            {
                var p = line.Trim().Split(new[] { ' ' }, 7);
                int N(int i) => int.Parse(p[i], CultureInfo.InvariantCulture);
                if (p[0] == "cursor" && p.Length >= 3) cursor = new Point { x = N(1), y = N(2) };
                if ((p[0] != "window" && p[0] != "monitor") || p.Length < 6) continue;
                var list = p[0] == "window" ? windows : monitors;
                var key = p[0] == "window" ? "window " + (p.Length > 6 ? p[6] : "") : "monitor " + list.Count;
                if (!known.TryGetValue(key, out var w)) known[key] = w = new UwcWindow { id = known.Count + 1 };
                var rgb = int.Parse(p[5], NumberStyles.HexNumber);
                w.title = p.Length > 6 ? p[6] : "";
                w.x = N(1); w.y = N(2); w.width = N(3) - N(1); w.height = N(4) - N(2);
                w.colour = new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
                list.Add(w);
            }
        }
    }

    public static class UwcManager
    {
        /// <summary>The first window holding the cursor.</summary>
        public static UwcWindow cursorWindow
        {
            get { Desktop.Read(); return Desktop.windows.FirstOrDefault(w => w.Holds(Desktop.cursor.x, Desktop.cursor.y)); }
        }
    }

    public static class Lib
    {
        public static Point GetCursorPosition() { Desktop.Read(); return Desktop.cursor; }
    }

    public struct RayCastResult
    {
        public bool hit;
        public UwcWindowTexture texture;
        public Vector3 position, normal;
        public Vector2 windowCoord, desktopCoord;
    }

    public class UwcWindowTexture : MonoBehaviour
    {
        public WindowTextureType type = WindowTextureType.Window;
        public string partialWindowTitle = "";
        public int desktopIndex;
        public WindowTextureScaleControlType scaleControlType = WindowTextureScaleControlType.BaseScale;
        public float scalePer1000Pixel = 1;
        /// <summary>
        /// This stub never reads the capture mode, priority, frame rate, cursor drawing or
        /// child-window fields, while the library uses them to drive capture.
        /// </summary>
        public CaptureMode captureMode = CaptureMode.WindowsGraphicsCapture;
        public CapturePriority capturePriority = CapturePriority.Middle;
        public int captureFrameRate = 30;
        public bool drawCursor = true;
        public bool createChildWindows = true;
        public UwcWindow window { get; private set; }

        /// <summary>Finds the window (or monitor) each frame and shows its size and colour.</summary>
        void Update()
        {
            Desktop.Read();
            window = type == WindowTextureType.Desktop
                ? Desktop.monitors.ElementAtOrDefault(desktopIndex)
                : Desktop.windows.FirstOrDefault(w => w.title.Contains(partialWindowTitle));
            var renderer = GetComponent<Renderer>();
            if (window == null || renderer == null) return;
            var tex = renderer.material.mainTexture as Texture2D;
            if (tex == null || tex.width != window.width || tex.height != window.height || tex.GetPixel(0, 0) != (Color)window.colour)
            {
                tex = new Texture2D(window.width, window.height);
                tex.SetPixels32(Enumerable.Repeat(window.colour, window.width * window.height).ToArray());
                renderer.material.mainTexture = tex;
            }
            if (scaleControlType == WindowTextureScaleControlType.BaseScale)
                transform.localScale = new Vector3(window.width * scalePer1000Pixel / 1000, window.height * scalePer1000Pixel / 1000, 1);
        }

        public void RequestWindowUpdate() => Update();

        /// <summary>The nearest window texture quad (a unit square facing along z) that the ray hits.</summary>
        public static RayCastResult RayCast(Vector3 from, Vector3 dir, float distance, LayerMask layerMask)
        {
            // The layerMask argument is ignored and no colliders are used: each window texture
            // whose window was found is tested as a flat quad. The library instead casts a physics
            // ray against colliders on the given layers.
            var best = new RayCastResult();
            float bestDistance = distance;
            foreach (var t in FindObjectsOfType<UwcWindowTexture>().Where(t => t.window != null))
            {
                Vector3 o = t.transform.InverseTransformPoint(from), d = t.transform.InverseTransformPoint(from + dir) - o;
                if (System.Math.Abs(d.z) < 1e-9f) continue;
                float s = -o.z / d.z;
                var p = o + d * s;
                if (s < 0 || s > bestDistance || System.Math.Abs(p.x) > 0.5f || System.Math.Abs(p.y) > 0.5f) continue;
                bestDistance = s;
                var w = t.window;
                var coord = new Vector2((int)((p.x + 0.5f) * w.width), (int)((0.5f - p.y) * w.height));
                best = new RayCastResult
                {
                    hit = true, texture = t, position = from + dir * s, normal = -t.transform.forward,
                    windowCoord = coord, desktopCoord = new Vector2(w.x + coord.x, w.y + coord.y),
                };
            }
            return best;
        }
    }

    /// <summary>One child UwcWindowTexture per window of the desktop.</summary>
    public class UwcWindowTextureManager : MonoBehaviour
    {
        public Dictionary<int, UwcWindowTexture> windows { get; } = new Dictionary<int, UwcWindowTexture>();

        void Update()
        {
            Desktop.Read();
            // Entries are only added here: a window that drops out of desktop.txt keeps its child
            // and its entry, while the library's manager removes the texture of a closed window.
            foreach (var w in Desktop.windows.Where(w => !windows.ContainsKey(w.id)))
            {
                var go = new GameObject(w.title);
                go.transform.SetParent(transform, false);
                go.AddComponent<MeshRenderer>();
                var texture = go.AddComponent<UwcWindowTexture>();
                texture.partialWindowTitle = w.title;
                texture.RequestWindowUpdate();
                windows[w.id] = texture;
            }
        }
    }
}
