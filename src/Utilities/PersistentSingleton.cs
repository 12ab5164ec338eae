namespace Game.Utilities
{
    public class PersistentSingleton<T> : Singleton<T> where T : Singleton<T>
    {
        protected override void Awake()
        {
            base.Awake();

            //Survives scene loads; a duplicate from a reloaded scene has removed itself
            if (instance == this)
            {
                DontDestroyOnLoad(gameObject);
            }
        }
    }
}
