// Stand-in for the engine's UI, video and XR modules and the XR Interaction Toolkit: data and
// the few behaviours the room's scripts rest on. No headset, decoder or UI is driven.
using System.Linq;
using UnityEngine.XR;

namespace UnityEngine.UI
{
    public class Slider : MonoBehaviour { public float value; }
    public class Toggle : MonoBehaviour { public bool isOn; }
    public class Text : MonoBehaviour { public string text; }
    public class Button : MonoBehaviour { }
}

namespace UnityEngine.UIElements
{
    /// <summary>Only named by a using directive in the scripts.</summary>
    public static class UIElementsNamespace { }
}

namespace TMPro
{
    /// <summary>Only named by a using directive in the scripts.</summary>
    public static class TMProNamespace { }
}

namespace UnityEngine.Video
{
    /// <summary>Play state only; nothing is decoded.</summary>
    public class VideoPlayer : Behaviour
    {
        public string url;
        public bool playOnAwake = true;
        public bool isLooping;
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Pause() => isPlaying = false;
    }
}

namespace UnityEngine.XR
{
    [System.Flags]
    public enum TrackingOriginModeFlags { Unknown = 0, Device = 1, Floor = 2, TrackingReference = 4, Unbounded = 8 }

    public class XRDisplaySubsystem
    {
        public bool running { get; internal set; }
        public bool TryGetDisplayRefreshRate(out float refreshRate) { refreshRate = 90; return running; }
    }

    public class XRInputSubsystem
    {
        public bool TrySetTrackingOriginMode(TrackingOriginModeFlags mode) => true;
        public bool TryRecenter() => true;
    }
}

namespace UnityEngine.XR.Management
{
    public class XRLoader : Object
    {
        internal readonly XRDisplaySubsystem display = new XRDisplaySubsystem();
        readonly XRInputSubsystem input = new XRInputSubsystem();
        public T GetLoadedSubsystem<T>() where T : class => display as T ?? input as T;
    }

    public class XRManagerSettings
    {
        public XRLoader activeLoader { get; private set; }
        public bool isInitializationComplete => activeLoader != null;
        public void InitializeLoaderSync() => activeLoader = new XRLoader { name = "Headset" };
        public void StartSubsystems() { if (activeLoader != null) activeLoader.display.running = true; }
        public void StopSubsystems() { if (activeLoader != null) activeLoader.display.running = false; }
        public void DeinitializeLoader() { StopSubsystems(); activeLoader = null; }
    }

    /// <summary>A headset that starts initialised and running.</summary>
    public class XRGeneralSettings
    {
        public static XRGeneralSettings Instance { get; internal set; } = new XRGeneralSettings();
        public XRManagerSettings Manager { get; } = new XRManagerSettings();
        internal XRGeneralSettings() { Manager.InitializeLoaderSync(); Manager.StartSubsystems(); }
    }
}

namespace UnityEngine.XR.Interaction.Toolkit
{
    public class XRRig : MonoBehaviour
    {
        public TrackingOriginModeFlags trackingOriginMode;
        public GameObject rig;
        public GameObject cameraGameObject;

        /// <summary>Moves the rig so that the camera lands on the point.</summary>
        public bool MoveCameraToWorldLocation(Vector3 worldLocation)
        {
            rig.transform.position += worldLocation - cameraGameObject.transform.position;
            return true;
        }
    }

    public class XRRayInteractor : MonoBehaviour
    {
        public float maxRaycastDistance = 30;

        /// <summary>A ray from this object along forward against the enabled BoxColliders.</summary>
        public bool TryGetCurrent3DRaycastHit(out RaycastHit raycastHit)
        {
            raycastHit = new RaycastHit { distance = float.PositiveInfinity };
            foreach (var box in FindObjectsOfType<BoxCollider>().Where(b => b.enabled))
                if (box.Raycast(transform.position, transform.forward, maxRaycastDistance, out var hit) && hit.distance < raycastHit.distance)
                    raycastHit = hit;
            return raycastHit.collider != null;
        }
    }

    public class XRInteractorLineVisual : MonoBehaviour
    {
        public Gradient invalidColorGradient = new Gradient();
    }
}
