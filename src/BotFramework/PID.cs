namespace Game.BotFramework
{
    /// <summary>
    /// PID controller: the output drives actual toward setpoint. Bots use it for their hover height.
    /// </summary>
    public class PID
    {
        protected float pFactor;
        protected float iFactor;
        protected float dFactor;

        protected float integral;
        protected float lastError;
        protected bool hasLastError;

        public PID(float _pFactor, float _iFactor, float _dFactor)
        {
            pFactor = _pFactor;
            iFactor = _iFactor;
            dFactor = _dFactor;
        }

        public float Update(float _setpoint, float _actual, float _deltaTime)
        {
            float error = _setpoint - _actual;
            integral += error * _deltaTime;

            //No derivative on the first step or a zero-length step
            float derivative = hasLastError && _deltaTime > 0f ? (error - lastError) / _deltaTime : 0f;
            lastError = error;
            hasLastError = true;

            return error * pFactor + integral * iFactor + derivative * dFactor;
        }
    }
}
