using UnityEngine;

/// <summary>
/// Holds a light's intensity value; this class never sets or reads it itself.
/// </summary>
public class myLightInfo : MonoBehaviour
{
    public float OriginalIntensity;
    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
