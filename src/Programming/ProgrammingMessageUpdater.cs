/*
 * Keeps a MessageDisplayer's prompt showing the key currently bound to toggle programming mode.
 * The text is rebuilt on Start and whenever SettingsManager reports a controls change, and
 * OnDestroy unsubscribes.
 */
using UnityEngine;
using Game.Interaction;
using Game.Utilities;
using Game.Settings;

namespace Game.Programming
{
    public class ProgrammingMessageUpdater : MonoBehaviour
    {
        public MessageDisplayer msg;

        protected void Start()
        {
            UpdateMessage();
            Singleton<SettingsManager>.Instance.onControlsChange += UpdateMessage;
        }
        protected void OnDestroy()
        {
            Singleton<SettingsManager>.Instance.onControlsChange -= UpdateMessage;
        }

        protected void UpdateMessage()
        {
            msg.SetMessage("Press '" + Singleton<SettingsManager>.Instance.pKey_ToggleProgramming + "' to enable programming mode");
        }
    }
}
