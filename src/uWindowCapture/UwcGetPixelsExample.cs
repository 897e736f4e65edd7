/*
 * Copies a w by h block of the captured window, starting at x and y, into its own texture every
 * frame and shows that texture on this object's material.
 */
using UnityEngine;

namespace uWindowCapture
{

    public class UwcGetPixelsExample : MonoBehaviour 
    {
    [SerializeField] UwcWindowTexture uwcTexture;
    [SerializeField] int x = 100;
    [SerializeField] int y = 100;
    [SerializeField] int w = 64;
    [SerializeField] int h = 32;
    public Texture2D texture;

    Color32[] colors;

    void CreateTextureIfNeeded()
    {
        // Rebuilds the buffer and texture whenever w or h changes, because SetPixels32 needs
        // exactly w*h colors. At 64 by 32 that is 2048 colors.
        if (!texture || texture.width != w || texture.height != h)
        {
            colors = new Color32[w * h];
            texture = new Texture2D(w, h, TextureFormat.RGBA32, false);
            GetComponent<Renderer>().material.mainTexture = texture;
        }
    }

    void Start()
    {
        CreateTextureIfNeeded();
    }

    void Update()
    {
        CreateTextureIfNeeded();

        var window = uwcTexture.window;
        if (window == null) return;
        // A width of 0 means nothing has been captured yet, so there are no pixels to read.
        if (window.width == 0) return;

        // The texture is updated only when the read succeeds; otherwise the previous image stays.
        if (window.GetPixels(colors, x, y, w, h))
        {
            texture.SetPixels32(colors);
            texture.Apply();
        }
    }
    }
}
