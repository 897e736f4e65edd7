/*
 * Each frame, while the cursor is over the captured window, reads the single pixel under it and
 * tints this object's material with that color.
 */
using UnityEngine;

namespace uWindowCapture
{
    public class UwcGetPixelExample : MonoBehaviour 
    {
    [SerializeField] UwcWindowTexture uwcTexture;

    Material material_;

    void Start()
    {
        material_ = GetComponent<Renderer>().material;
    }

    void Update()
    {
        var window = uwcTexture.window;
        if (window == null) return;

        if (UwcManager.cursorWindow == window)
        {
            // Desktop cursor position minus the window origin gives window-local pixels. For
            // example, a cursor at (500, 300) over a window at (400, 200) gives (100, 100).
            var p = Lib.GetCursorPosition();
            var offsetX = p.x - window.x;
            var offsetY = p.y - window.y;

            // This is very slow! use UwcGetPixelsExample for better performance.
            material_.color = window.GetPixel(offsetX, offsetY);
        }
    }
    }
}
