/*
 * Swings the object along x between its start and a point 21 units further, easing at both ends.
 */
using UnityEngine;

namespace Drareria.SunRays
{
    public class MoveCameraBetweenZones : MonoBehaviour
    {
        public float speed = 10f;
        private Vector3 m_From;
        private Vector3 m_To;

        void Start()
        {
            m_From = transform.position;
            m_To = transform.position + new Vector3(21f, 0f, 0f);
        }

        void Update()
        {
            var theta = Mathf.Cos(Time.time * speed);
            // Maps cosine's -1..1 onto 0..1; at time zero this is 1, so the object starts at
            // m_From.
            var percentage = (theta + 1f) / 2f;
            var percentage2 = Mathf.SmoothStep(0, 1, percentage);
            transform.position = Vector3.Lerp(m_To, m_From, percentage2);
        }
    }
}
