/*
 * Stretches a renderer's main texture along V in step with t.localScale.z and scrolls its V offset
 * on a repeating timer, giving a surface that slides along an object whose length can change.
 */
using Game.EntityFramework;
using Game.Welding;
using UnityEngine;

namespace Game.Utilities
{
    public class AutoUVScaler : MonoBehaviour
    {
        public float tileFactor = 1f;
        public float slideSpeed = 1f;
        public float fps = 30f;

        public MeshRenderer rend;
        public Transform t;

        // Use this for initialization
        void Start()
        {
            InvokeRepeating("Animate", 0f, 1f / 30f);
        }

        // Scrolls and scales the texture, called 30 times per second
        void Animate()
        {
            if (rend != null)
            {
                rend.material.mainTextureScale = new Vector2(1f, tileFactor * t.localScale.z);
                // Each tick adds slideSpeed / fps to the V offset, e.g. 1/30 with the default
                // values, while the U offset stays at 0.
                rend.material.mainTextureOffset = new Vector2(0,
                                        rend.material.mainTextureOffset.y + 1f / fps * slideSpeed);
            }
        }
    }
}
