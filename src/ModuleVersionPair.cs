/*
 * Pairs a module name with its version string, set through the constructor or directly.
 */
using System;

namespace Quest.Tuning.SQLSvr.ConnectionPoolWrapper
{
    public struct ModuleVersionPair
    {
        public string Module;
        public string Version;
        public ModuleVersionPair(string aModule, string aVersion)
        {
            Module = aModule;
            Version = aVersion;
        }
    }
}
