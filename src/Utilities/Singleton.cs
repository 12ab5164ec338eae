using UnityEngine;

namespace Game.Utilities
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        protected static T instance;

        //Found in the scene when asked for before its Awake has run
        public static T Instance
        {
            get
            {
                if (instance == null)
                    instance = FindObjectOfType<T>();
                return instance;
            }
        }

        public static bool InstanceExists { get { return Instance != null; } }

        protected virtual void Awake()
        {
            //The first instance wins; a later duplicate removes itself
            if (instance == null)
            {
                instance = (T)this;
            }
            else if (instance != this)
            {
                Destroy(gameObject);
            }
        }

        protected virtual void OnDestroy()
        {
            if (instance == this)
                instance = null;
        }
    }
}
