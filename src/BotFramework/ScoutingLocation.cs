/*
 * Declares an empty component; RobotsManager keys custom scout points by its instances.
 */
using UnityEngine;
using TMPro;
using Game.Player;
using Game.Research;
using Game.Utilities;

namespace Game.BotFramework
{
    public class ScoutingLocation : MonoBehaviour
    {
    }
}
