/*
 * Shows or hides this object's XR ray line depending on recent movement, and recolors its invalid
 * gradient each frame. Update decides visibility: alwaysOff wins, then lineOverride, then a
 * movement timer. LateUpdate then sets the invalid gradient green when the ray has a 3D hit and
 * red otherwise.
 */
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

public class LineVisualCheck : MonoBehaviour
{
    Vector3 lastPosition;

    float lastMoveTime;

    /// <summary>
    /// Cached visibility, so the line visual is only toggled when the state actually changes.
    /// </summary>
    bool lineStatus;

    /// <summary>
    /// Value 1 forces the line off and 2 forces it on. Any other positive value freezes the current
    /// state. Zero or less lets movement decide.
    /// </summary>
    public int lineOverride;
    public bool alwaysOff;

    private Gradient mGreen;
    private Gradient mRed;

    void Start()
    {
        lastPosition = transform.position;

        GetComponent<XRInteractorLineVisual>().enabled = false;

        lastMoveTime = 0f;

        mGreen = new Gradient { colorKeys = new GradientColorKey[] { new GradientColorKey(Color.green, 0), new GradientColorKey(Color.green, 1) }, alphaKeys = new GradientAlphaKey[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) } };
        mRed = new Gradient { colorKeys = new GradientColorKey[] { new GradientColorKey(Color.red, 0), new GradientColorKey(Color.red, 1) }, alphaKeys = new GradientAlphaKey[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) } };
    }

    void Update()
    {
        // alwaysOff hides the line, also when it was showing, and keeps it hidden.
        if (alwaysOff)
        {
            GetComponent<XRInteractorLineVisual>().enabled = false;
            lineStatus = false;
            return;
        }

        if (lineOverride > 0)
        {
            if (lineOverride == 1 && lineStatus)
            {
                GetComponent<XRInteractorLineVisual>().enabled = false;
                lineStatus = false;
            }
            else if (lineOverride == 2 && !lineStatus)
            {
                GetComponent<XRInteractorLineVisual>().enabled = true;
                lineStatus = true;
            }

            return;
        }


        lastMoveTime += Time.deltaTime;

        // lastPosition moves only when this passes, so slow drift adds up. Three frames of 0.02
        // each total 0.06 and show the line.
        if (Vector3.Distance(transform.position, lastPosition) > 0.05)
        {
            if (!lineStatus)
            {
                lineStatus = true;

                GetComponent<XRInteractorLineVisual>().enabled = true;
            }

            lastMoveTime = 0f;
            lastPosition = transform.position;
        }

        // The line hides after more than 5 seconds without a qualifying move. Resetting
        // lastPosition means a fresh 0.05 move is needed to show it again.
        if (lastMoveTime > 5f && lineStatus)
        {
            GetComponent<XRInteractorLineVisual>().enabled = false;
            lineStatus = false;
            lastPosition = transform.position;
        }
    }

    void LateUpdate()
    {
        if (alwaysOff)
            return;

        RaycastHit hit;

        if (GetComponent<XRRayInteractor>().TryGetCurrent3DRaycastHit(out hit))
            GetComponent<XRInteractorLineVisual>().invalidColorGradient = mGreen;
        else
            GetComponent<XRInteractorLineVisual>().invalidColorGradient = mRed;
    }
}
