// Stand-in for glTFast's GltfAsset: SharpGLTF.Core reads the file, and the default scene's nodes
// become child objects of the asset's object (names, hierarchy, local transforms, and a
// MeshRenderer coloured by the base colour for each node with a mesh). No mesh is drawn.
using System.Threading.Tasks;
using SharpGLTF.Schema2;
using UnityEngine;

namespace GLTFast
{
    public class GltfAsset : MonoBehaviour
    {
        /// <summary>Loads in a later frame, as the real loader does; false for a file it cannot read.</summary>
        public async Task<bool> Load(string url)
        {
            await Task.Yield();
            ModelRoot model;
            try
            {
                model = ModelRoot.Load(url);
            }
            catch (System.Exception e)
            {
                Debug.Log("glTF load failed " + url + ": " + e.Message);
                return false;
            }
            foreach (var node in model.DefaultScene?.VisualChildren ?? new Node[0]) Build(node, transform);
            return true;
        }

        static void Build(Node node, Transform parent)
        {
            var go = new GameObject(node.Name ?? "Node");
            go.transform.SetParent(parent, false);
            var t = node.LocalTransform;
            go.transform.localPosition = new Vector3(t.Translation.X, t.Translation.Y, t.Translation.Z);
            go.transform.localRotation = new Quaternion(t.Rotation.X, t.Rotation.Y, t.Rotation.Z, t.Rotation.W);
            go.transform.localScale = new Vector3(t.Scale.X, t.Scale.Y, t.Scale.Z);
            if (node.Mesh != null)
            {
                var renderer = go.AddComponent<MeshRenderer>();
                var channel = node.Mesh.Primitives[0].Material?.FindChannel("BaseColor");
                if (channel.HasValue)
                {
                    var c = channel.Value.Parameter;
                    renderer.material.color = new Color(c.X, c.Y, c.Z, c.W);
                }
            }
            foreach (var child in node.VisualChildren) Build(child, go.transform);
        }
    }
}
