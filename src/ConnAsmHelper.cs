using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Quest.Tuning.Common;
using Quest.Tuning.Common.Business.DebugLog;
using Quest.Tuning.SQLSvr.Connection.Engine;

namespace Quest.Tuning.SQLSvr.ConnectionPoolWrapper
{
    public class ConnAsmHelper
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct OSVERSIONINFOEX
        {
            // The OSVersionInfoSize field must be set to Marshal.SizeOf(typeof(OSVERSIONINFOEX))
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public short wServicePackMajor;
            public short wServicePackMinor;
            public short wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        [DllImportAttribute("kernel32.dll", EntryPoint = "GetVersionEx")]
        private static extern bool GetVersionEx(ref OSVERSIONINFOEX aVersionInfo);

        private const int VER_NT_WORKSTATION = 1;

        public static void Unregister()
        {
            if (FClassesRoot)
            {
                UnregConnAsm(Registry.ClassesRoot);
                return;
            }
            using (RegistryKey classesKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes"))
            {
                UnregConnAsm(classesKey);
            }
        }

        private static void UnregConnAsm(RegistryKey aClassesKey)
        {
            UnregConnAsm(aClassesKey, typeof(Quest.Tuning.SQLSvr.Connection.Engine.ConnEngine));
        }

        private static void UnregConnAsm(RegistryKey aClassesKey, Type type)
        {
            String guid = String.Format("{{{0}}}", Marshal.GenerateGuidForType(type).ToString().ToUpper(CultureInfo.InvariantCulture));
            String progID = Marshal.GenerateProgIdForType(type);

            using (RegistryKey clsid = aClassesKey.CreateSubKey("CLSID"))
            {
                Boolean exist = false;
                using (RegistryKey guidKey = clsid.OpenSubKey(guid))
                {
                    if (guidKey != null)
                    {
                        exist = true;
                        guidKey.Close();
                    }
                }

                if (exist)
                    clsid.DeleteSubKeyTree(guid);
            }

            if (progID != String.Empty)
            {
                Boolean exist = false;
                using (RegistryKey progIdKey = aClassesKey.OpenSubKey(progID))
                {
                    if (progIdKey != null)
                    {
                        exist = true;
                        progIdKey.Close();
                    }
                }

                if (exist)
                    aClassesKey.DeleteSubKeyTree(progID);
            }
        }

        private static Boolean FClassesRoot = false;

        public static Boolean RegInfoExists()
        {
            return RegInfoExists(typeof(Quest.Tuning.SQLSvr.Connection.Engine.ConnEngine));
        }

        public static Boolean RegInfoExists(Type type)
        {
            String guid = String.Format("{{{0}}}", Marshal.GenerateGuidForType(type).ToString().ToUpper(CultureInfo.InvariantCulture));
            if (FClassesRoot)
            {
                using (RegistryKey classesKey = Registry.ClassesRoot)
                {
                    using (RegistryKey clsid = classesKey.CreateSubKey("CLSID"))
                    {
                        using (RegistryKey guidKey = clsid.OpenSubKey(guid))
                        {
                            if (guidKey == null)
                                return false;
                        }
                    }
                }
            }
            else
            {
                using (RegistryKey classesKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes"))
                {
                    using (RegistryKey clsid = classesKey.CreateSubKey("CLSID"))
                    {
                        using (RegistryKey guidKey = clsid.OpenSubKey(guid))
                        {
                            if (guidKey == null)
                                return false;
                        }
                    }
                }
            }
            return true;
        }

        public static void Register()
        {
            try
            {
                OSVERSIONINFOEX osVersionInfo = new OSVERSIONINFOEX();
                osVersionInfo.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX));
                if (GetVersionEx(ref osVersionInfo))
                {
                    if (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 0 &&
                        osVersionInfo.wProductType == VER_NT_WORKSTATION)
                    {
                        if (TryRegToClassesRoot())
                        {
                            FClassesRoot = true;
                            return;
                        }
                    }
                }

                using (RegistryKey classesKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes"))
                {
                    RegConnAsm(classesKey);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to load the connection assembly." + "\n"
                    + ex.Message);
            }
        }

        private static Boolean TryRegToClassesRoot()
        {
            try
            {
                using (RegistryKey classesKey = Registry.ClassesRoot)
                {
                    RegConnAsm(classesKey);
                    return true;
                }
            }
            catch (Exception ex)
            {
                TBaseLogMessage.SendException(LogCategory.CatException, ex);
            }
            return false;
        }

        private static void RegConnAsm(RegistryKey aClassesKey)
        {
            RegConnAsm(aClassesKey, typeof(Quest.Tuning.SQLSvr.Connection.Engine.ConnEngine));
        }

        private static void RegConnAsm(RegistryKey aClassesKey, Type type)
        {
            Assembly asm = Assembly.GetAssembly(type);
            String version = asm.GetName().Version.ToString();
            String typeName = type.FullName == null ? "" : type.FullName;
            String asmFullName = asm.FullName;
            String guid = String.Format("{{{0}}}", Marshal.GenerateGuidForType(type).ToString().ToUpper(CultureInfo.InvariantCulture));
            String progID = Marshal.GenerateProgIdForType(type);

            using (RegistryKey clsid = aClassesKey.CreateSubKey("CLSID"))
            {
                using (RegistryKey guidKey = clsid.CreateSubKey(guid))
                {
                    guidKey.SetValue("", typeName);
                    using (RegistryKey inprocServer32Key = guidKey.CreateSubKey("InprocServer32"))
                    {
                        inprocServer32Key.SetValue("", "mscoree.dll");
                        inprocServer32Key.SetValue("ThreadingModel", "Both");
                        inprocServer32Key.SetValue("Class", type.FullName);
                        inprocServer32Key.SetValue("Assembly", asmFullName);
                        inprocServer32Key.SetValue("RuntimeVersion", asm.ImageRuntimeVersion);
                        inprocServer32Key.SetValue("CodeBase", asm.Location);

                        using (RegistryKey versionKey = inprocServer32Key.CreateSubKey(version))
                        {
                            versionKey.SetValue("Class", type.FullName);
                            versionKey.SetValue("Assembly", asmFullName);
                            versionKey.SetValue("RuntimeVersion", asm.ImageRuntimeVersion);
                            versionKey.SetValue("CodeBase", asm.Location);
                        }

                        if (progID != String.Empty)
                        {
                            using (RegistryKey progidKey = guidKey.CreateSubKey("ProgId"))
                            {
                                progidKey.SetValue("", progID);
                            }
                        }
                    }
                    using (RegistryKey implementedCategoriesKey = guidKey.CreateSubKey("Implemented Categories"))
                    {
                        using (implementedCategoriesKey.CreateSubKey("{62C8FE65-4EBB-45e7-B440-6E39B2CDBF29}"))
                        {
                        }
                    }
                }
            }

            if (progID != String.Empty)
            {
                using (RegistryKey progidKey = aClassesKey.CreateSubKey(progID))
                {
                    progidKey.SetValue("", typeName);
                    using (RegistryKey progidCLSIDKey = progidKey.CreateSubKey("CLSID"))
                    {
                        progidCLSIDKey.SetValue("", guid);
                    }
                }
            }
        }

        public static Boolean IsTraceAPIAvailable
        {
            get
            {
                return ConnEngine.IsTraceAPIAvailable;
            }
        }

        public static String CurrentClientVersion
        {
            get
            {
                return ConnEngine.CurrentClinetVersion;
            }
        }
    }
}
