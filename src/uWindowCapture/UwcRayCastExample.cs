/*
 * Casts a ray each frame from one transform toward another and, on a hit with a captured window
 * texture, records the hit point in window and desktop coordinates. The line is drawn red on a hit
 * and yellow on a miss.
 */
using UnityEngine;

namespace uWindowCapture
{
    public class UwcRayCastExample : MonoBehaviour
    {
        [SerializeField] Transform from;
        [SerializeField] Transform to;
        [SerializeField] LayerMask layerMask;
        [SerializeField] Vector2 windowCoord;
        [SerializeField] Vector2 desktopCoord;
        void Update()
        {
            var d = to.position - from.position;
            var dir = d.normalized;
            // The distance between the transforms limits the cast, so windows beyond the target
            // are ignored.
            var dist = d.magnitude;
            var result = UwcWindowTexture.RayCast(from.position, dir, dist, layerMask);
            if (result.hit)
            {
                Debug.DrawLine(from.position, to.position, Color.red);
                Debug.DrawRay(result.position, result.normal, Color.green);
                this.windowCoord = result.windowCoord;
                this.desktopCoord = result.desktopCoord;
            }
            else
            {
                Debug.DrawLine(from.position, to.position, Color.yellow);
                // (-1, -1) marks that the last cast hit no window.
                this.windowCoord = new Vector2(-1, -1);
                this.desktopCoord = new Vector2(-1, -1);
            }
        }
    }
}
