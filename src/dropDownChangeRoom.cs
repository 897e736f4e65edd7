using UnityEngine;

/// <summary>
/// The menu's room selector; the menu only holds a reference to it.
/// </summary>
public class dropDownChangeRoom : MonoBehaviour
{
}
