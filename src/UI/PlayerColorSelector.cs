/*
 * Lets the player step through ten fixed colour names, showing the current name and applying that
 * colour index to a body model. The index is stored in PlayerPrefs under "PlayerColorIndex": Awake
 * writes 0 if no value exists, and Start applies the stored value. Back and Forward wrap around
 * the list and save the new index.
 */
using Game.Utilities;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Game.UI
{
    public class PlayerColorSelector : Singleton<PlayerColorSelector>
    {
        [SerializeField] protected Text colorText;
        [SerializeField] protected GameObject playerBody;
        protected List<string> colors = new List<string>();
        protected int colorIndex;

        protected override void Awake()
        {
            base.Awake();
            colors.Add("White");
            colors.Add("Black");
            colors.Add("Red");
            colors.Add("Orange");
            colors.Add("Yellow");
            colors.Add("Green");
            colors.Add("Cyan");
            colors.Add("Blue");
            colors.Add("Purple");
            colors.Add("Pink");

            if (!PlayerPrefs.HasKey("PlayerColorIndex"))
            {
                PlayerPrefs.SetInt("PlayerColorIndex", 0);
            }
        }

        protected virtual void Start()
        {
            SetColor(PlayerPrefs.GetInt("PlayerColorIndex"));
        }

        /// <summary>
        /// Applies an index without saving it; the index must be between 0 and 9.
        /// </summary>
        public void SetColor(int index)
        {
            colorIndex = index;
            colorText.text = colors[index];
            CharacterColorUtility.Instance.ApplyColorToBody(playerBody, index);
        }

        /// <summary>
        /// Wraps from the first colour to the last, so 0 becomes 9 ("Pink").
        /// </summary>
        public void Back()
        {
            if (colorIndex == 0)
            {
                colorIndex = colors.Count - 1;
            }
            else
            {
                colorIndex--;
            }

            colorText.text = colors[colorIndex];
            SaveColorIndex();
            CharacterColorUtility.Instance.ApplyColorToBody(playerBody, colorIndex);
        }

        public void Forward()
        {
            // Wraps from the last colour back to 0 ("White").
            if (colorIndex == colors.Count - 1)
            {
                colorIndex = 0;
            }
            else
            {
                colorIndex++;
            }

            colorText.text = colors[colorIndex];
            SaveColorIndex();
            CharacterColorUtility.Instance.ApplyColorToBody(playerBody, colorIndex);
        }

        protected void SaveColorIndex()
        {
            PlayerPrefs.SetInt("PlayerColorIndex", colorIndex);
        }
    }
}
