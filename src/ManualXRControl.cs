using UnityEngine.XR.Management;

/// <summary>
/// Starts and stops the headset by hand through the XR management settings.
/// </summary>
public class ManualXRControl
{
    public void startXR()
    {
        XRManagerSettings manager = XRGeneralSettings.Instance.Manager;
        if (manager.activeLoader == null)
        {
            manager.InitializeLoaderSync();
        }
        manager.StartSubsystems();
    }

    public void stopXR()
    {
        XRManagerSettings manager = XRGeneralSettings.Instance.Manager;
        manager.StopSubsystems();
        manager.DeinitializeLoader();
    }
}
