/*
 * Outlines a hand-picked list of separate objects through a single Outlinable instead of the
 * outline host's child renderers.
 */
using System.Collections.Generic;

using UnityEngine;
using EPOOutline;

namespace Game.Interaction
{
    public class InteractableObject_SeveralOutlines : InteractableObject
    {
        [Header("Several outline settings")]
        public List<GameObject> objectsToOutline = new List<GameObject>();

        /// <summary>
        /// Builds the outline from listed targets only, so the host object's own children are not
        /// added.
        /// </summary>
        public override void AddOutline()
        {
            if(objectToOutline != null)
            {
                outlineEffect = objectToOutline.gameObject.AddComponent<Outlinable>();
            }
            else
            {
                outlineEffect = gameObject.AddComponent<Outlinable>();
            }

            outlineEffect.OutlineParameters.Color = outlineColor;
            outlineEffect.OutlineParameters.FillPass.Shader = Resources.Load<Shader>("Easy performant outline/Shaders/Fills/ColorFill");
            outlineEffect.OutlineParameters.FillPass.SetColor("_PublicColor", new Color32(outlineColor.r, outlineColor.g, outlineColor.b, 50));

            for(int i = 0; i < objectsToOutline.Count; i++)
            {
                // Null list entries are skipped; each other entry contributes its MeshRenderer.
                if (objectsToOutline[i] != null)
                {
                    outlineEffect.TryAddTarget(new OutlineTarget(objectsToOutline[i].GetComponent<MeshRenderer>(), 0));
                }
            }

            // Runs over all targets the Outlinable holds, so each one reads its cutout from the
            // material's _MainTex.
            for(int i = 0; i < outlineEffect.OutlineTargets.Count; i++)
            {
                outlineEffect.OutlineTargets[i].CutoutTextureName = "_MainTex";
            }
        }
    }
}
