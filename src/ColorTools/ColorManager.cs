/*
 * Maps each MColor value to a fixed, fully opaque Color32 through a chain of equality checks. The
 * map sits on a singleton, so callers reach it through Singleton<ColorManager>.
 */
using UnityEngine;
using Game.Utilities;
using Game.Programming;

namespace Game.ColorTools
{
    public class ColorManager : Singleton<ColorManager>
    {
        /// <summary>
        /// Checks twelve values in order and returns on the first match. For example, MColor.Orange
        /// yields (255, 125, 45, 255), and every branch uses alpha 255.
        /// </summary>
        public Color32 GetColor32(MColor color)
        {
            if (color == MColor.White)
            {
                return new Color32(255, 255, 255, 255);
            }
            else if (color == MColor.Black)
            {
                return new Color32(0, 0, 0, 255);
            }
            else if (color == MColor.Grey)
            {
                // Grey uses 125 per channel, slightly under the 127.5 midpoint of the byte range.
                return new Color32(125, 125, 125, 255);
            }
            else if (color == MColor.Red)
            {
                return new Color32(255, 0, 0, 255);
            }
            else if (color == MColor.Orange)
            {
                return new Color32(255, 125, 45, 255);
            }
            else if (color == MColor.Yellow)
            {
                return new Color32(255, 255, 0, 255);
            }
            else if (color == MColor.Green)
            {
                return new Color32(50, 255, 0, 255);
            }
            else if (color == MColor.Cyan)
            {
                return new Color32(0, 255, 255, 255);
            }
            else if (color == MColor.LightBlue)
            {
                return new Color32(0, 175, 255, 255);
            }
            else if (color == MColor.DeepBlue)
            {
                return new Color32(0, 90, 255, 255);
            }
            else if (color == MColor.Purple)
            {
                return new Color32(175, 0, 255, 255);
            }
            else if (color == MColor.Pink)
            {
                return new Color32(255, 0, 255, 255);
            }

            // Any value the chain above doesn't handle logs a warning and falls back to opaque
            // white. The caller still gets a color rather than an exception.
            Debug.LogWarning("Color not found!");
            return new Color32(255, 255, 255, 255);
        }
    }
}
