using UnityEngine;

/// <summary>
/// Scene-wide flags and references, set in the inspector; it has no behaviour of its own.
/// </summary>
public class globalStuff : MonoBehaviour
{
    public bool walkAroundMode = true;
    public GameObject curMenu;
    public GameObject curXRRig;
    public bool useGaze = true;

    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
