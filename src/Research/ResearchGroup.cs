/*
 * Holds one research group: its name, three resource amounts, a list of asset paths without
 * duplicates, and the groups that must be unlocked before it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Game.Research
{
    public class ResearchGroup
    {
        public bool isUnlocked;
        public int blueAmount;
        public int orangeAmount;
        public int purpleAmount;

        public List<string> constituentItems = new List<string>();

        public string groupName = string.Empty;

        protected List<ResearchGroup> prereqs = new List<ResearchGroup>();
        public ResearchGroup(string _groupName, int _blueAmount, int _orangeAmount, int _purpleAmount)
        {
            groupName = _groupName;
            blueAmount = _blueAmount;
            orangeAmount = _orangeAmount;
            purpleAmount = _purpleAmount;
        }

        /// <summary>
        /// A path that is already present is not added again, so the list stays free of duplicates.
        /// </summary>
        public void AddItem(string assetPath)
        {
            if (!constituentItems.Contains(assetPath))
            {
                constituentItems.Add(assetPath);
            }
        }

        public void AddPrerequisite(ResearchGroup req)
        {
            prereqs.Add(req);
        }

        /// <summary>
        /// True only when every prerequisite has isUnlocked set, so a group with no prerequisites
        /// always passes; AddPrerequisite accepts duplicates, which do not change the result.
        /// </summary>
        public bool PrereqsMet()
        {
            for (int i = 0; i < prereqs.Count; i++)
            {
                if (!prereqs[i].isUnlocked)
                    return false;
            }
            return true;
        }
    }
}
