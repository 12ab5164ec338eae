/*
 * Alternates items between a left and a right output and lights the side that will be used next.
 * The master client owns the choice: GetCurrentOutput returns the current side and flips it, then
 * sends the new side to the other clients. A client that is not the master asks the master for the
 * current side in Start.
 */
using Game.EntityFramework;
using Game.Manufacturing;
using Game.Networking;
using Photon.Pun;
using UnityEngine;

namespace Game.ObjectScripts
{
    public class ItemSplitter : PlaceableObject
    {
        [Header("References")]
        [SerializeField] protected UniversalLight leftLight;
        [SerializeField] protected UniversalLight rightLight;

        private int currentOutput; // 0 = left, 1 = right

        protected override void Start()
        {
            base.Start();

            UpdateVisuals();

            if (!PhotonNetwork.IsMasterClient)
            {
                // The master replies to this player only, by calling SetCurrentOutput on it.
                pView.RPC("SendDataToClient", RpcTarget.MasterClient, PhotonNetwork.LocalPlayer.ActorNumber);
            }
        }

        [PunRPC]
        protected void SendDataToClient(int plrIndex)
        {
            pView.RPC("SetCurrentOutput", PhotonNetwork.CurrentRoom.GetPlayer(plrIndex), currentOutput);
        }

        [PunRPC]
        protected void SetCurrentOutput(int output)
        {
            currentOutput = output;
            UpdateVisuals();
        }

        public int GetCurrentOutput()
        {
            // Returns the side before switching: if 0 is current, the caller gets 0 and the next
            // call gets 1. On other clients the side is returned without being switched.
            int toReturn = currentOutput;
            SwitchOutput();
            return toReturn;
        }

        protected void SwitchOutput()
        {
            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }

            if (currentOutput == 0)
            {
                currentOutput = 1;
            }
            else
            {
                currentOutput = 0;
            }

            // The other clients receive the new side so that their lights match.
            pView.RPC("SetCurrentOutput", RpcTarget.Others, currentOutput);

            UpdateVisuals();
        }

        protected void UpdateVisuals()
        {
            if (currentOutput == 0)
            {
                rightLight.SetColor(UniversalLight.Color.Off);
                leftLight.SetColor(UniversalLight.Color.Green);
            }
            else
            {
                rightLight.SetColor(UniversalLight.Color.Green);
                leftLight.SetColor(UniversalLight.Color.Off);
            }
        }
    }
}
