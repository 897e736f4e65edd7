/*
 * Places every window texture the manager holds side by side along local X each frame, spacing
 * them by their X scale so neighbouring edges meet.
 */
using UnityEngine;

namespace uWindowCapture
{
    [UnityEngine.RequireComponent(typeof(UwcWindowTextureManager))]
    public class UwcHorizontalLayouter : MonoBehaviour
    {
    UwcWindowTextureManager manager_;

    void Awake()
    {
        manager_ = GetComponent<UwcWindowTextureManager>();
    }

    void Update()
    {
        var pos = Vector3.zero;
        foreach (var pair in manager_.windows)
        {
            var t = pair.Value;
            var w = t.transform.localScale.x;
            // Each window's center sits half its width past the previous edge. For example, widths
            // 2 and 4 give centers at 1 and 4.
            pos += new Vector3(w * .5f, 0, 0);
            t.transform.localPosition = pos;
            pos += new Vector3(w * .5f, 0, 0);
        }
    }
    }
}
