// Stand-in for the third-party height-fog component HeightFogGlobal (visual effect, not rebuilt): a plain holder of its camera.
using UnityEngine;

public class HeightFogGlobal : MonoBehaviour
{
    public Camera mainCamera;
}
