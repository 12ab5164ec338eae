// Stand-in for the third-party MeleeWeaponTrail and Thruster effect scripts (visual effects, not rebuilt): plain holders, nothing is drawn.
using UnityEngine;

public class MeleeWeaponTrail : MonoBehaviour
{
    [SerializeField] bool _emit = true;

    public bool Emit { get { return _emit; } set { _emit = value; } }
}

public class Thruster : MonoBehaviour
{
    public float thrusterLength = 1f;
}
