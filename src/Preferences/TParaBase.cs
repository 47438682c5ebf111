namespace Quest.Tuning.Preferences
{
    public class TParaBase
    {
        /// <summary>
        /// The parameters that the connection pool keeps.
        /// </summary>
        public enum SSParameterKey
        {
            ApplicationName = 0,
            ConnectionTimeout = 1,
            AutoReconnect = 2
        }
    }
}
