/*
 * Wraps a native pooling library that takes its input and gives its output through temporary files
 * identified by a number. Execute(string) writes the XML to a fresh temp file, passes that file's
 * hexadecimal number to the native Execute, then reads and deletes the reply file whose number the
 * native call returns. MainHandle forwards a handle to the library and is write-only.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using Quest.Tuning.Common.Business.DebugLog;

namespace Quest.Tuning.SQLSvr.ConnectionPoolWrapper
{
    public class ConnectionPoolClass
    {
        /// <summary>
        /// Native entry point: receives the number of the temp file that holds the request and
        /// returns the number of the reply file, or zero or less when there is no reply.
        /// </summary>
        [DllImport("ConnPoolLib.dll", EntryPoint = "Execute", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int Execute(int aFileNumber);

        [DllImport("ConnPoolLib.dll", EntryPoint = "SetMainHandle", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern void SetMainHandle(int aHandle);

        private void LoadDLL()
        {
        }

        public ConnectionPoolClass()
        {
        }

        private void SetHandle(int aHandle)
        {
            SetMainHandle(aHandle);
        }

        private int ConnPoolExecute(int aFileNumber)
        {
            return Execute(aFileNumber);
        }

        /// <summary>
        /// Write-only: each assignment is passed straight to the native SetMainHandle.
        /// </summary>
        public int MainHandle
        {
            set
            {
                SetHandle(value);
            }
        }

        public string Execute(string aXml)
        {

            TBaseLogMessage.SendLog(LogCategory.Debug, "Execute --- aXML = " + aXml);
            string srcFile = Path.GetTempFileName();
            // GetTempFileName yields names such as "tmpA1B2.tmp"; dropping the first three
            // characters and then the extension leaves "A1B2".
            string srcFileNumber = Path.GetFileName(srcFile).Remove(0, 3);
            int lastIndex = srcFileNumber.LastIndexOf('.');
            if (lastIndex > -1)
                srcFileNumber = srcFileNumber.Remove(lastIndex);

            int iFileNumber;
            // The remaining text is read as hexadecimal, so "A1B2" becomes 41394; a name that does
            // not parse returns an empty string without writing the file.
            if (int.TryParse(srcFileNumber, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out iFileNumber))
            {
                File.WriteAllText(srcFile, aXml);
                // The request must be written before this call, because the library reads it from
                // the file that carries this number.
                iFileNumber = ConnPoolExecute(iFileNumber);
                if (iFileNumber > 0)
                {
                    // Rebuilds the reply file name from the returned number in lowercase hex, e.g.
                    // 41394 gives "tmpa1b2.tmp" in the temp folder; the reply is deleted once it
                    // has been read.
                    srcFile = String.Format("{0}tmp{1}.tmp", Path.GetTempPath(), iFileNumber.ToString("x"));
                    string result = File.ReadAllText(srcFile);
                    File.Delete(srcFile);
                    return result;
                }
                else
                    return string.Empty;
            }
            else
                return string.Empty;
        }
    }
}
