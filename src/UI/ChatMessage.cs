/*
 * Holds one chat entry: the sender name, the message text, the RectTransform that shows it, and a
 * line count starting at one.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Photon.Pun;
using Game.Utilities;

namespace Game.UI
{
    public class ChatMessage
    {
        public string name;
        public string message;

        public RectTransform chatEntry;

        public int lineCount = 1;
        //Constructor

        public ChatMessage(string _name, string _message, RectTransform _chatEntry)
        {
            name = _name;
            message = _message;
            chatEntry = _chatEntry;
        }
    }
}
