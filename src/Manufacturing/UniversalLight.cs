/*
 * Shows a status lamp in one of four states by swapping the mesh material and setting the colour
 * and on/off state of a Light component.
 */
using UnityEngine;

namespace Game.Manufacturing
{
    public class UniversalLight : MonoBehaviour
    {
        /// <summary>
        /// This enum named Color hides UnityEngine.Color inside the class, which is why the light
        /// colours are stored as Color32, assigned to the Light through Unity's implicit
        /// conversion.
        /// </summary>
        public enum Color { Off, Red, Orange, Green };
        public Color color;

        [Header("References")]
        [SerializeField] protected MeshRenderer lightRend;
        [SerializeField] protected Light light;
        [Header("Materials")]
        [SerializeField] protected Material offMat;
        [SerializeField] protected Material redMat;
        [SerializeField] protected Material orangeMat;
        [SerializeField] protected Material greenMat;
        [Header("Settings")]
        [SerializeField] protected Color32 redLightColor;
        [SerializeField] protected Color32 orangeLightColor;
        [SerializeField] protected Color32 greenLightColor;

        protected virtual void Start()
        {
        }

        /// <summary>
        /// Stores the state first; Off disables the Light and leaves its last colour in place,
        /// while every other state sets the colour before enabling the light. A value outside the
        /// four changes only the stored field.
        /// </summary>
        public void SetColor(Color col)
        {
            color = col;
            if (color == Color.Off)
            {
                light.enabled = false;
                lightRend.material = offMat;
            }
            else if (color == Color.Red)
            {
                light.color = redLightColor;
                light.enabled = true;
                lightRend.material = redMat;
            }
            else if (color == Color.Orange)
            {
                light.color = orangeLightColor;
                light.enabled = true;
                lightRend.material = orangeMat;
            }
            else if (color == Color.Green)
            {
                light.color = greenLightColor;
                light.enabled = true;
                lightRend.material = greenMat;
            }
        }
    }
}
