/*
 * Runs a repeating cycle that switches every NavMeshObstacle in the scene off and then on, raising
 * an event after each change has settled. Each wait lasts intervalDelay, so one cycle takes four
 * delays, 0.4 seconds by default.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Game.Utilities;


namespace Game.Navigation
{
    public class NavigationObstacleManager : Singleton<NavigationObstacleManager>
    {
        [SerializeField] protected float intervalDelay = 0.1f;

        public System.Action obstaclesEnabled;
        public System.Action obstaclesDisabled;

        void Start() 
        {
        }

        protected IEnumerator ObstacleControlLoop()
        {
            while(true)
            {
                NavMeshObstacle[] navMeshObstacles = FindObjectsOfType<NavMeshObstacle>();

                foreach(NavMeshObstacle navigationObstacle in navMeshObstacles)
                {
                    navigationObstacle.enabled = false;
                }

                yield return new WaitForSeconds(intervalDelay);
                // Fires one delay after disabling, then waits another delay before re-enabling.
                obstaclesDisabled?.Invoke();
                yield return new WaitForSeconds(intervalDelay);

                // Obstacles are found again here, so any created during the off phase are switched
                // on as well.
                foreach(NavMeshObstacle navigationObstacle in FindObjectsOfType<NavMeshObstacle>())
                {
                    navigationObstacle.enabled = true;
                }

                yield return new WaitForSeconds(intervalDelay);
                obstaclesEnabled?.Invoke();
                yield return new WaitForSeconds(intervalDelay);
            }
        }

    }
}
