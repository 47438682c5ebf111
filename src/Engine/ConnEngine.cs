using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Quest.Tuning.SQLSvr.Connection.Engine
{
    /// <summary>
    /// The connection engine that ConnAsmHelper registers for COM, so that the pool can create it.
    /// </summary>
    [ComVisible(true)]
    [Guid("6A1F3C52-9B7E-4D08-A2C4-3E5D7F9B1C60")]
    public class ConnEngine
    {
        private const string TRACEAPI_ASSEMBLY = "Microsoft.SqlServer.ConnectionInfoExtended";

        private static readonly Dictionary<int, SqlConnection> FConnections = new Dictionary<int, SqlConnection>();

        /// <summary>
        /// The engine's open connection for the handle, or null.
        /// </summary>
        public static SqlConnection FindConnection(int aHandle)
        {
            SqlConnection tmpConn;
            lock (FConnections)
            {
                if (FConnections.TryGetValue(aHandle, out tmpConn) && tmpConn.State != System.Data.ConnectionState.Closed)
                    return tmpConn;
            }
            return null;
        }

        /// <summary>
        /// Whether SQL Server's trace API assembly loads here.
        /// </summary>
        public static bool IsTraceAPIAvailable
        {
            get
            {
                try
                {
#pragma warning disable 618
                    return Assembly.LoadWithPartialName(TRACEAPI_ASSEMBLY) != null;
#pragma warning restore 618
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public static string CurrentClinetVersion
        {
            get
            {
                return typeof(SqlConnection).Assembly.GetName().Version.ToString();
            }
        }
    }
}
