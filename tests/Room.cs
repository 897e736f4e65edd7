/*
 * Builds a throwaway room for each test. The constructor makes a fresh temp folder and makes it
 * the process's current directory. It then fills the folder with a desktop layout, two empty
 * models and a SQLite database seeded from a stub script. Every relative path used afterwards
 * resolves against that directory, and Start swaps Console.Out for Log, so tests sharing the
 * process must not run in parallel. A test edits Settings, models or the desktop, calls Start,
 * then drives game time with Frames or Until and inspects objects through Find and Get.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Mono.Data.Sqlite;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A room run through Player's scene in a folder of its own: settings, models, desktop.txt and
/// ../PUPDatabase.db; the test steps game time itself.
/// </summary>
public sealed class Room : IDisposable
{
    /// <summary>
    /// The run folder is room-&lt;guid&gt;/run under the temp path, and the database sits one level
    /// up in room-&lt;guid&gt;, so each room gets its own copy.
    /// </summary>
    public readonly string Dir;
    /// <summary>
    /// Receives all console output once Start redirects it, so tests can search its text for
    /// expected messages.
    /// </summary>
    public readonly StringWriter Log = new StringWriter();
    readonly TextWriter console = Console.Out;
    /// <summary>
    /// Start writes these as PopperVRSettings.json, so tests must change keys before calling Start,
    /// because later edits are never written.
    /// </summary>
    public readonly JObject Settings = JObject.Parse(@"{
        ModelCab: 'models/Cab.glb', ModelRoom: 'models/Room.glb', trackMode: 1, trackHomeMode: 1,
        cameraPOS: [0, 0.5, 0], cameraROT: [0, 0, 0], cameraScale: [1, 1, 1], UsePopperWeb: 0, URL: '',
        tunnel: 0, checkrun: 1, checkmsg: 1, movement: 1, hiderays: 0, useGaze: 1, lights: 100,
        displaySetup: [ { PUPID: 'RUNLOCAL', active: 0, capMode: 0, fps: 60 } ] }");

    public Room()
    {
        Dir = Path.Combine(Path.GetTempPath(), "room-" + Guid.NewGuid().ToString("N"), "run");
        Directory.CreateDirectory(Path.Combine(Dir, "models"));
        // Every relative path used below resolves here, so the folder must be current before any
        // file is written.
        Directory.SetCurrentDirectory(Dir);
        // The default desktop is one 1920×1080 monitor and one window; a test that needs another
        // layout calls Desktop again, which replaces the file.
        Desktop("monitor 0 0 1920 1080 000000", "window 0 0 400 300 202020 PUPControlForm");
        Model("Cab.glb");
        Model("Room.glb");
        // Walks up from the test binaries' folder, one parent at a time, until
        // stubs/PUPDatabase.sql is found.
        var sql = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(sql, "stubs/PUPDatabase.sql"))) sql = Path.GetDirectoryName(sql);
        Sql(File.ReadAllText(Path.Combine(sql, "stubs/PUPDatabase.sql")));
    }

    public void Desktop(params string[] lines) => File.WriteAllLines("desktop.txt", lines);

    public void Sql(string sql)
    {
        // Opens a new connection on each call; the whole text runs as one command and returns
        // nothing.
        using (var db = new SqliteConnection("URI=file:../PUPDatabase.db"))
        {
            db.Open();
            using (var command = db.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }
    }

    /// <summary>Writes models/name: nodes "Parent>Name:mesh:RRGGBB:x,y,z" (every part but the name optional).</summary>
    public void Model(string name, params string[] nodes)
    {
        var gltf = JObject.Parse("{ asset: { version: '2.0' }, scene: 0, scenes: [ {} ] }");
        var list = new JArray();
        var materials = new JArray();
        foreach (var spec in nodes)
        {
            // A spec such as "Body>Glass:ff8000:0,1,0" gives the path Body>Glass and then options
            // in any order: "mesh", a colour, or a comma-separated translation.
            var parts = spec.Split(':');
            var path = parts[0].Split('>');
            var node = new JObject { ["name"] = path.Last() };
            foreach (var p in parts.Skip(1))
            {
                if (p == "mesh") node["mesh"] = 0;
                else if (p.Contains(",")) node["translation"] = new JArray(p.Split(',').Select(float.Parse));
                else
                {
                    // A colour becomes a new material with alpha 1; "ff8000" gives base colour 1,
                    // 128/255 ≈ 0.502, 0.
                    materials.Add(JObject.FromObject(new { pbrMetallicRoughness = new { baseColorFactor = new[] { 0, 2, 4 }.Select(i => Convert.ToInt32(p.Substring(i, 2), 16) / 255f).Concat(new[] { 1f }) } }));
                    // Mesh indices run one ahead of materials: the first colour gets mesh 1 using
                    // material 0, because mesh 0 has no material.
                    node["mesh"] = materials.Count;
                }
            }
            // Only the segment before the name counts, and the parent is the first earlier node
            // with that name, so parents must be listed before their children or First throws.
            var parent = path.Length > 1 ? list.Cast<JObject>().First(n => (string)n["name"] == path[path.Length - 2]) : null;
            // Top-level nodes go into the scene's node list; list.Count is the index this node
            // takes once it is added.
            if (parent == null) ((JArray)(gltf["scenes"][0]["nodes"] ?? (gltf["scenes"][0]["nodes"] = new JArray()))).Add(list.Count);
            else ((JArray)(parent["children"] ?? (parent["children"] = new JArray()))).Add(list.Count);
            list.Add(node);
        }
        if (list.Count > 0) gltf["nodes"] = list;
        // The 36 bytes hold one triangle, (0,0,0), (1,0,0), (0,1,0), as float VEC3 positions, and
        // are written only when some node has a mesh.
        var bin = new byte[36];
        if (list.Any(n => n["mesh"] != null))
        {
            Buffer.BlockCopy(new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, 0, bin, 0, 36);
            gltf.Merge(JObject.Parse(@"{ buffers: [ { byteLength: 36 } ], bufferViews: [ { buffer: 0, byteLength: 36 } ],
                accessors: [ { bufferView: 0, componentType: 5126, count: 3, type: 'VEC3', min: [0, 0, 0], max: [1, 1, 0] } ] }"));
            // Range(-1, n+1) yields -1 to n-1: -1 builds mesh 0 without a material, and each i
            // builds mesh i+1 with material i, so two colours make three meshes.
            gltf["meshes"] = new JArray(Enumerable.Range(-1, materials.Count + 1).Select(i => JObject.Parse(
                "{ primitives: [ { attributes: { POSITION: 0 }" + (i >= 0 ? ", material: " + i : "") + " } ] }")));
            if (materials.Count > 0) gltf["materials"] = materials;
        }
        var json = Encoding.UTF8.GetBytes(gltf.ToString(Newtonsoft.Json.Formatting.None));
        // Pads the JSON chunk with spaces to a multiple of four bytes, as GLB requires: 101 bytes
        // get 3 spaces, 100 get none.
        json = json.Concat(Enumerable.Repeat((byte)' ', (4 - json.Length % 4) % 4)).ToArray();
        using (var w = new BinaryWriter(File.Create(Path.Combine("models", name))))
        {
            // The GLB header holds the magic, version 2 and the total length: 12 for the header, 8
            // for the chunk header and the JSON, plus 44 (8 + 36) when a binary chunk follows.
            w.Write(0x46546C67); w.Write(2); w.Write(12 + 8 + json.Length + (gltf["buffers"] != null ? 44 : 0));
            w.Write(json.Length); w.Write(0x4E4F534A); w.Write(json);
            if (gltf["buffers"] != null) { w.Write(36); w.Write(0x004E4942); w.Write(bin); }
        }
    }

    /// <summary>Writes the settings, builds Player's room scene and runs its first frames.</summary>
    public void Start()
    {
        File.WriteAllText("PopperVRSettings.json", Settings.ToString());
        Console.SetOut(Log);
        Engine.Reset();
        Player.BuildRoom();
        // Returns after three 0.1 s frames, so tests begin at 0.3 s of game time.
        Frames(3);
    }

    public void Frames(int count, float deltaTime = 0.1f)
    {
        // Game time advances by deltaTime per frame whatever the real time is, so 25 frames at the
        // default make 2.5 s.
        for (int i = 0; i < count; i++) Engine.Frame(deltaTime);
    }

    /// <summary>Runs frames until the condition holds, for at most some seconds of real time.</summary>
    public bool Until(Func<bool> condition, float seconds = 10)
    {
        // The limit is wall-clock, not game time: each loop runs one 0.1 s frame and sleeps 5 ms.
        var end = DateTime.Now.AddSeconds(seconds);
        while (!condition() && DateTime.Now < end)
        {
            Frames(1);
            System.Threading.Thread.Sleep(5);
        }
        // Checks once more, so a condition that turns true on the last frame still counts after
        // the deadline.
        return condition();
    }

    public void Run(string command) => Player.Apply(command);

    public static GameObject Find(string name) => Player.Lookup(name);
    public static T Get<T>(string name) => Player.Lookup(name).GetComponent<T>();

    public string Messages => File.Exists("postmessage.log") ? File.ReadAllText("postmessage.log") : "";

    /// <summary>
    /// Only restores the console; the temp folders and the current directory stay as they are.
    /// </summary>
    public void Dispose() => Console.SetOut(console);
}
