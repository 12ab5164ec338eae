/*
 * Forwards a click to ResearchInterface with the research group name stored on this UI object.
 */
using UnityEngine;
using Game.Utilities;

namespace Game.UI
{
    public class ResearchGroupUIDesignator : MonoBehaviour
    {
        public string linkedResearchGroupName = string.Empty;


        public void Clicked()
        {
            Singleton<ResearchInterface>.Instance.ResearchBoxClicked(linkedResearchGroupName);
        }
    }
}
