// Stand-in for VR Tunnelling Pro's comfort vignette: its coverage is kept, nothing is drawn.
using UnityEngine;

namespace Sigtrap.VrTunnellingPro
{
    public class Tunnelling : MonoBehaviour
    {
        public float effectCoverage = 0.75f;
    }
}
