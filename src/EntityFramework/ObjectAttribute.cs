/*
 * Serializable display data for one object attribute: an icon, text, and a normal and a dark-mode
 * colour. An omitted dark colour (the default all-zero Color) falls back to the normal colour, and
 * GetColor picks between the two.
 */
using System;
using UnityEngine;

namespace Game.EntityFramework {
    [Serializable]
    public class ObjectAttribute {
        public Sprite icon;
        public string text;
        public Color color;
        public Color darkColor;

        public ObjectAttribute(Sprite _icon, string _text, Color _color, Color _darkColor = new Color()) {
            icon = _icon;
            text = _text;
            color = _color;

            if (_darkColor != new Color())
                darkColor = _darkColor;
            else
                darkColor = color;
        }

        public Color GetColor(bool darkMode = false) {
            if (darkMode)
                return darkColor;
            else
                return color;
        }
    }
}
