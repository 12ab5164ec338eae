using UnityEngine;

namespace Game.Utilities
{
    /// <summary>
    /// Colours a player body (or its ragdoll) with the player colour picked by index, in the order
    /// of PlayerColorSelector: White, Black, Red, Orange, Yellow, Green, Cyan, Blue, Purple, Pink.
    /// </summary>
    public class CharacterColorUtility : Singleton<CharacterColorUtility>
    {
        [SerializeField] protected Color[] colors = new Color[]
        {
            new Color(0.9f, 0.9f, 0.9f),
            new Color(0.1f, 0.1f, 0.1f),
            new Color(0.8f, 0.1f, 0.1f),
            new Color(1f, 0.5f, 0f),
            new Color(1f, 0.85f, 0.1f),
            new Color(0.2f, 0.7f, 0.2f),
            new Color(0.1f, 0.8f, 0.85f),
            new Color(0.15f, 0.3f, 0.9f),
            new Color(0.5f, 0.2f, 0.8f),
            new Color(1f, 0.45f, 0.7f)
        };

        public void ApplyColorToBody(GameObject _body, int _colorIndex)
        {
            //An unknown index leaves the body as it is
            if (_body == null || _colorIndex < 0 || _colorIndex >= colors.Length)
                return;

            foreach (Renderer rend in _body.GetComponentsInChildren<Renderer>())
            {
                rend.material.color = colors[_colorIndex];
            }
        }
    }
}
