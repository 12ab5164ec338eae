/*
 * Runs the in-game chat: a key opens an input field, Enter either broadcasts the text to every
 * client or, for text starting with "/", runs a host-only command locally. Messages become UI
 * entries through CreateEntry, which trims the oldest entries to a line budget, restacks them with
 * PositionEntries and shows the panel. Update and CreateEntry share an inactivity timer; when it
 * reaches fadeTimeOut and no fade is already running, the panel fades out, and ShowMenu cancels
 * any fade in progress. ContentResizer separately grows a RectTransform to fit its children, never
 * below the height it had at Awake.
 */
using UnityEngine;
using Photon.Pun;
using UnityEngine.UI;
using Game.Utilities;
using Game.Settings;
using Game.Audio;
using Game.Player;
using Game.BotFramework;
using Game.TimeManagement;
using Game.StorageUnitFramework;
using Game.NaturalResources;
using Game.Research;
using Game.Networking;
using System.Collections;
using System.Collections.Generic;

namespace Game.UI
{

    public class ChatSystem : Singleton<ChatSystem>
    {
        #region Params
        [Header("References")]
        [SerializeField] protected RectTransform entryContainer;
        [SerializeField] protected InputField inputField;
        [SerializeField] protected PhotonView pView;
        [SerializeField] protected CanvasGroup canvasGroup;

        [Header("Prefabs")]
        [SerializeField] protected GameObject chatEntryPrefab;

        [Header("Settings")]
        [SerializeField] protected int lineLimit = 7;
        /// <summary>
        /// Seconds with no typing and no new entry before the panel starts fading.
        /// </summary>
        [SerializeField] protected float fadeTimeOut = 15f;

        /// <summary>
        /// Oldest first; index 0 is trimmed first, and PositionEntries stacks entries in this order
        /// from the top down.
        /// </summary>
        protected List<ChatMessage> messages = new List<ChatMessage>();
        protected bool isTyping = false;
        protected float inactivityTime = 0f;
        /// <summary>
        /// Non-null only while Fade is running, so Update never starts a second fade over the
        /// first, and ShowMenu knows there is one to stop.
        /// </summary>
        protected Coroutine fadeCoroutine;
        #endregion

        #region Properties
        /// <summary>
        /// Lets other scripts see whether the chat input currently has focus.
        /// </summary>
        public bool pIsTyping { get { return isTyping; } }
        #endregion

        #region Core Methods

        protected virtual void Start()
        {
            // The field stays hidden until the open-chat key is pressed in Update.
            inputField.gameObject.SetActive(false);
        }

        protected virtual void Update()
        {
            // The chat opens only when it is not already open, the game is not paused and no other
            // input field is marked as being typed in.
            if (Input.GetKeyDown(SettingsManager.Instance.pKey_OpenChat) && !isTyping && !PauseMenu.Instance.pIsPaused && !PlayerControl.Instance.pIsTypingInputField)
            {
                isTyping = true;
                inputField.text = string.Empty;
                inputField.gameObject.SetActive(true);
                inputField.Select();
                inputField.ActivateInputField();
                ShowMenu();
                // Marks the shared typing flag, which the open condition above also reads, so the
                // open key cannot fire again while typing.
                PlayerControl.Instance.SetIsTypingInputField(true);
            }
            if (Input.GetKeyDown(KeyCode.Escape) && isTyping && !PauseMenu.Instance.pIsPaused)
            {
                PauseMenu.Instance.anyMenuJustClosed = true;
                Cancel();
            }
            // Typing pins the timer at zero every frame, so the panel can only fade once the field
            // is closed.
            inactivityTime += Time.deltaTime;
            if (isTyping)
                inactivityTime = 0f;
            if (inactivityTime >= fadeTimeOut && fadeCoroutine == null)
                HideMenu();
            // Checked after the Escape handling, so a frame that cancels has already cleared
            // isTyping and does not submit.
            if (Input.GetKeyDown(KeyCode.Return) && isTyping)
                Submit();
        }

        #endregion

        #region Class Methods

		/// <summary>
		/// Closes the input and clears the typing flags before anything is sent, so the field is
		/// hidden even when the text is empty or whitespace and nothing is sent.
		/// </summary>
		protected void Submit()
		{
			isTyping = false;
			PlayerControl.Instance.SetIsTypingInputField(false);

			string name = PlayerControl.Instance.pNetworkedPlayer.pPlayerName;
			string text = inputField.text;
			inputField.gameObject.SetActive(false);

			if (!string.IsNullOrWhiteSpace(text))
			{
				if (text[0].ToString() == "/")
				{
					if (PhotonNetwork.IsMasterClient) // Only the host can issue commands
					{
						ParseCommand(text);
					}
                    else
                    {
                        CreateSystemMessage("Only the host can issue commands");
                    }
				}
				else
				{
					// Targeting All includes the sender, so the sender's own entry also arrives
					// through SubmitMessage_Networked rather than a direct local call.
					pView.RPC("SubmitMessage_Networked", RpcTarget.All, name, text, ColorUtility.ToHtmlStringRGB(Color.white));
				}
			}
		}

		/// <summary>
		/// Drops the leading slash, splits on single spaces and lowercases every word; results are
		/// reported only to the host because CreateSystemMessage is called without replicate. Two
		/// spaces in a row produce an empty word, so "/settime  1200" sees an empty parameters[1]
		/// and is rejected.
		/// </summary>
		protected void ParseCommand(string message)
		{
			Debug.Log("Parsing command: " + message);

			message = message.Remove(0,1);
			List<string> parameters = new List<string>(message.Split(' '));
			for (int i = 0; i < parameters.Count; i++)
			{
				parameters[i] = parameters[i].ToLower();
			}

            // A bare "/" gives an empty key, which falls through to the not-recognized message.
            string key = parameters[0];
			switch(key)
			{
				case "settime":
					if (parameters.Count < 2)
					{
						CreateSystemMessage("Invalid time format - please use 24-hour format");
					}
					else if (parameters[1] == "morning") 
					{
						TimeManager.Instance.SetTime(600);
						CreateSystemMessage("Time set to 600");
					}
					else if (parameters[1] == "midday" || parameters[1] == "noon" || parameters[1] == "day") 
					{
						TimeManager.Instance.SetTime(1200);
						CreateSystemMessage("Time set to 1200");
					}
					else if (parameters[1] == "afternoon" || parameters[1] == "evening") 
					{
						TimeManager.Instance.SetTime(1600);
						CreateSystemMessage("Time set to 1600");
					}
					else if (parameters[1] == "night") 
					{
						TimeManager.Instance.SetTime(2359);
						CreateSystemMessage("Time set to 2359");
					}
					else if (parameters[1] == "midnight") 
					{
						TimeManager.Instance.SetTime(2359);
						CreateSystemMessage("Time set to 2359");
					}
					else
					{
						// Custom times must be all digits and parse as an int, e.g. "1730" passes
						// because 30 minutes is not above 60; an empty word passes IsDigitsOnly
						// but fails TryParse.
						bool valid = true;
						int num = 0;
						if (IsDigitsOnly(parameters[1]))
						{
						}
						else 
						{
							valid = false;
						}
						if (int.TryParse(parameters[1], out num)) 
						{
							// The last two digits are minutes: "1275" gives 75 and is rejected;
							// values above 2400 are rejected too.
							if (num % 100 > 60)
							{
								valid = false;
							}
							if (num > 2400)
							{
								valid = false;
							}
							if (num < 0)
							{
								valid = false;
							}
						}
						else
						{
							valid = false;
						}
						if (valid)
						{
							TimeManager.Instance.SetTime(num);
							CreateSystemMessage("Time set to " + num);
						}
						else
						{
							CreateSystemMessage("Invalid time format - please use 24-hour format");
						}
					}
					break;
				case "killbots":
					RobotsManager.Instance.KillAllBots();
					CreateSystemMessage("Success - all enemy bots have been destroyed");	
					break;
				case "replenishresources":
					NaturalResourceManager.Instance.ReplenishResources();
					CreateSystemMessage("Success - all natural resources have been fully replenished");	
					break;
				case "teleport":
				{
					// Needs exactly three numbers after the command; each is clamped to ±10000, so
					// "/teleport 5 20000 0" moves the local player to 5 10000 0.
					bool valid = false;
					if (parameters.Count == 4)
					{
						float x = 0f;
						float y = 0f;
						float z = 0f;
						if (float.TryParse(parameters[1], out x) && float.TryParse(parameters[2], out y) && float.TryParse(parameters[3], out z))
						{
							valid = true;
							x = Mathf.Clamp(x, -10000, 10000);
							y = Mathf.Clamp(y, -10000, 10000);
							z = Mathf.Clamp(z, -10000, 10000);
							PlayerMovement.Instance.transform.position = new Vector3(x, y, z);
							CreateSystemMessage("Teleported to " + x + " " + y + " " + z);
						}
					}
					if (!valid)
					{
						CreateSystemMessage("Invalid position format: please type coordinates as X Y Z");
					}
					break;
				}
				case "kick":
					if (parameters.Count == 1)
					{
						CreateSystemMessage("Please specify which player to kick");
					}
					else
					{
						// The remaining words are rejoined with single spaces, so names containing
						// spaces work, but the name passed to the lookup is already lowercased.
						string playerName = string.Empty;
						for (int i = 1; i < parameters.Count; i++)
						{
							if (i == 1)
							{
								playerName = parameters[i];
							}
							else
							{
								playerName = playerName + " " + parameters[i];
							}
						}
						List<NetworkedPlayer> players = NetworkedGameManager.Instance.GetPlayerByName(playerName);
						if (players.Count > 0)
						{
							if (players.Count == 1)
							{
                                // A single match that belongs to this client is the host itself,
                                // which is refused rather than kicked.
                                if (!players[0].photonView.IsMine)
                                {
                                    players[0].KickFromGame("Kicked from game by host");
                                }
                                else
                                {
                                    CreateSystemMessage("You cannot kick yourself from the game");
                                }
							}
							else
							{
								CreateSystemMessage("Several players match the description '" + playerName + "'");
							}
						}
						else
						{
							CreateSystemMessage("Cannot find player '" + playerName + "'");
						}
					}
					break;
				case "startmusic":
					if (!MusicManager.Instance.isPlaying)
					{
						MusicManager.Instance.PlayTrack();
						CreateSystemMessage("Success - music is now playing");
					}
					else
					{
						CreateSystemMessage("Music is already playing");
					}
					break;
				case "stopmusic":
					if (MusicManager.Instance.isPlaying)
					{
						MusicManager.Instance.StopTrack();
						CreateSystemMessage("Success - music is no longer playing");
					}
					else
					{
						CreateSystemMessage("There is no music currently playing");
					}
					break;
				case "clearitems":
					StorageUnitManager.Instance.DestroyAllStorageUnits();
					CreateSystemMessage("Success - all items have been removed");	
					break;
				case "unlock":
					if (parameters.Count == 1)
					{
						CreateSystemMessage("Please specify which research to unlock");
					}
					else
					{
						// Joins the remaining words the same way as for kick; on success the group
						// is fetched again only to show its stored display name.
						string researchName = string.Empty;
						for (int i = 1; i < parameters.Count; i++)
						{
							if (i == 1)
							{
								researchName = parameters[i];
							}
							else
							{
								researchName = researchName + " " + parameters[i];
							}
						}
						if (ResearchManager.Instance.GetResearchGroup(researchName) != null)
						{
							ResearchManager.Instance.UnlockResearch(researchName);
							CreateSystemMessage("Success - '" + ResearchManager.Instance.GetResearchGroup(researchName).groupName + "' is now unlocked");
						}
						else
						{
							CreateSystemMessage("Cannot find research called '" + researchName + "'");
						}
					}
					break;
				default:
					CreateSystemMessage("Command '" + key + "' not recognized");
					break;
			}
		}

		/// <summary>
		/// Accepts only ASCII '0'–'9'; an empty string has no characters to reject and returns
		/// true.
		/// </summary>
		public bool IsDigitsOnly(string str)
		{
			foreach (char c in str)
			{
				if (c < '0' || c > '9')
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Discards the typed text without sending; the field is cleared the next time chat opens.
		/// </summary>
		protected void Cancel()
		{
			isTyping = false;
			PlayerControl.Instance.SetIsTypingInputField(false);
			inputField.gameObject.SetActive(false);
		}

		/// <summary>
		/// With replicate the message goes through the same RPC as player chat and appears for
		/// everyone; without it only this client sees it. Both paths use the same fixed system
		/// color.
		/// </summary>
		public void CreateSystemMessage(string message, bool replicate = false)
		{
			if (replicate)
			{
				pView.RPC("SubmitMessage_Networked", RpcTarget.All, "SYSTEM", message, ColorUtility.ToHtmlStringRGB(new Color32(255, 180, 25, 255)));
			}
			else
			{
				CreateEntry("SYSTEM", message, new Color32(255, 180, 25, 255));
			}
		}

        [PunRPC]
        protected void SubmitMessage_Networked(string name, string message, string hexColor)
        {
			Color color = Color.white;
			// The hex string from ToHtmlStringRGB is turned back into a Color; the entry is built
			// with white when this call does not assign a color.
			ColorUtility.TryParseHtmlString(hexColor, out color);
			CreateEntry(name, message, color);
        }

        /// <summary>
        /// Builds a UI entry from the prefab's "Name" and "Message" children, records it, trims the
        /// history to lineLimit, restacks and resets the fade timer.
        /// </summary>
        protected void CreateEntry(string name, string message, Color32 color)
        {
            RectTransform entry = Instantiate(chatEntryPrefab, entryContainer).GetComponent<RectTransform>();
            entry.transform.Find("Name").GetComponent<Text>().text = "[" + name + "]";
            entry.transform.Find("Message").GetComponent<Text>().text = message;
            entry.transform.Find("Name").GetComponent<Text>().color = color;
            entry.transform.Find("Message").GetComponent<Text>().color = color;

            // Starts the message just right of the bracketed name, 7.5 units after the name's
            // preferred width.
            entry.transform.Find("Message").GetComponent<RectTransform>().offsetMin = new Vector2(entry.transform.Find("Name").GetComponent<Text>().preferredWidth + 7.5f, -20);

            ChatMessage msg = new ChatMessage(name, message, entry);
			// Any message taller than 18 units is treated as exactly two lines; longer wraps still
			// count as 2.
			if (entry.transform.Find("Message").GetComponent<Text>().preferredHeight > 18) 
			{
				msg.lineCount = 2;
			}
			else
			{
				msg.lineCount = 1;
			}

			int totalLineCount = 0;
			for (int i = 0; i < messages.Count; i++)
			{
				totalLineCount = totalLineCount + messages[i].lineCount;
			}

			// Removes one oldest message per excess line, e.g. limit 7, existing 6 lines and a new
			// 2-line entry gives 1 removal; a removed 2-line entry frees more than needed.
			if (totalLineCount + msg.lineCount > lineLimit)
			{
				int linesToDelete = (totalLineCount + msg.lineCount) - lineLimit;
				for (int i = 0; i < linesToDelete; i++)
				{
					Destroy(messages[0].chatEntry.gameObject);
					messages.RemoveAt(0);
				}
			}

            messages.Add(msg);

            PositionEntries();

			// Resetting the timer and showing the panel means any new message, including remote
			// ones, interrupts a fade.
			inactivityTime = 0f;
			ShowMenu();
        }

		/// <summary>
		/// Stacks entries downward: each is centered half its height below the running offset,
		/// which then grows by height × √lineCount. With height 20, a 1-line entry sits at -10 and
		/// the next starts 20 down; a following 2-line entry sits at -30 and adds about 28.3.
		/// </summary>
		protected void PositionEntries()
		{
			float y = 0f;
			for (int i = 0; i < messages.Count; i++)
			{
				messages[i].chatEntry.anchoredPosition = new Vector2(messages[i].chatEntry.anchoredPosition.x, (-y) - (messages[i].chatEntry.rect.height / 2f));
				y = y + (messages[i].chatEntry.rect.height * Mathf.Sqrt(messages[i].lineCount));
			}
		}

        protected void ShowMenu()
        {
			// Stopping the coroutine by itself would leave fadeCoroutine set and block later fades
			// in Update, so it is nulled here.
			if (fadeCoroutine != null)
			{
				StopCoroutine(fadeCoroutine);
				fadeCoroutine = null;
			}
			canvasGroup.alpha = 1f;
            entryContainer.gameObject.SetActive(true);
        }

        protected void HideMenu()
        {
			fadeCoroutine = StartCoroutine(Fade());
        }

		/// <summary>
		/// Lerps alpha from 1 to 0 over 1.5 seconds, then hides the container.
		/// </summary>
		protected IEnumerator Fade()
		{
			float fadeTime = 1.5f;
			for (float i = 0f; i < fadeTime; i += Time.deltaTime)
			{
				canvasGroup.alpha = Mathf.Lerp(1f, 0f, i / fadeTime);
				yield return new WaitForEndOfFrame();
			}
			fadeCoroutine = null;
			// Alpha is restored after the container is deactivated, so the next ShowMenu reveals
			// it fully opaque.
			canvasGroup.alpha = 1f;
			entryContainer.gameObject.SetActive(false);
		}

        #endregion
    }

    /// <summary>
    /// Sets its own height to childHeight × child count, but never below the height captured in
    /// Awake.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class ContentResizer : MonoBehaviour
    {
        public float childHeight;
        public float childGap;

        RectTransform rect;
        float minHeight;
        float width;

        void Awake()
        {
            // Width and minimum height are read once here; ResizeContent always keeps this width.
            this.rect = this.GetComponent<RectTransform>();
            width = this.rect.sizeDelta.x;
            minHeight = this.rect.sizeDelta.y;
        }

        public void ResizeContent()
        {
            // E.g. childHeight 30 with 5 children gives 150, used if it exceeds the starting
            // height; with 2 children (60) the starting height is kept.
            if (childHeight * gameObject.transform.childCount > minHeight)
            {
                this.rect.sizeDelta = new Vector2(width, childHeight * gameObject.transform.childCount);
            }
            else
            {
                this.rect.sizeDelta = new Vector2(width, minHeight);
            }
        }

    }
}
