using System;

namespace Quest.Tuning.SQLSvr.ConnLib
{
    /// <summary>
    /// A connection failure; CancelledCheckProfile tells a cancelled profile check from a failure.
    /// </summary>
    public class ConnException : Exception
    {
        public bool CancelledCheckProfile = false;

        public ConnException(string aMessage)
            : base(aMessage)
        {
        }
    }
}
