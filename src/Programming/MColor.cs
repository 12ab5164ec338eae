using UnityEngine;

namespace Game.Programming
{
    /// <summary>
    /// What color to display a color as without a custom Color,
    /// The color is determined by the editor-enum string to Color match in MColorExtensionMethods.cs
    /// Color8 extension Method is used to convert the MColor into its proper Color32 value
    /// </summary>
    public enum MColor
    {
        /// <summary>
        /// White is zero and is the default colour. Per the summary above, colours are matched by
        /// these names, so renaming one breaks the match.
        /// </summary>
        White,

        Black,

        Grey,

        Red,

        Orange,

        Yellow,

        Green,

        Cyan,

        LightBlue,

        DeepBlue,

        Pink,

        Purple
    }
}
