/*
 * Shows a green light while the merger's first machine output can accept items, and red otherwise.
 * The check runs every frame and passes an empty string as its argument.
 */
using Game.EntityFramework;
using Game.Manufacturing;
using Game.Networking;
using Photon.Pun;
using UnityEngine;

namespace Game.ObjectScripts
{
    public class ItemMerger : PlaceableObject
    {
        [Header("References")]
        [SerializeField] protected UniversalLight uniLight;

        protected override void Update()
        {
            base.Update();
            if (machOuts[0].CanAcceptItems(""))
            {
                uniLight.SetColor(UniversalLight.Color.Green);
            }
            else
            {
                uniLight.SetColor(UniversalLight.Color.Red);
            }
        }
    }
}
