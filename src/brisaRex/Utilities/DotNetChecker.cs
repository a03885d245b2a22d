/*
 * Detects installed .NET Framework versions from the setup keys under HKEY_LOCAL_MACHINE. Each
 * public check reads one NDP subkey, or two for version 4, and treats an Install value of 1 as
 * installed. IsDotNetRequiredVersionInstalled accepts 3.5 or either version 4 key.
 */
using System;
using Microsoft.Win32;

namespace brisaRex.Utilities
{
    public static class DotNetChecker
    {
        /// <summary>
        /// Version 4 registers separate Client and Full profile keys, so both are checked.
        /// </summary>
        private static readonly string keyNameDotNet4Client = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Client";
        private static readonly string keyNameDotNet4Full= @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
        private static readonly string keyNameDotNet35 = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5";
        private static readonly string keyNameDotNet30 = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.0";
        private static readonly string keyNameDotNet20 = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v2.0.50727";
        private static readonly string keyNameDotNet11 = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v1.1.4322";

        public static bool IsDotNet4ClientInstalled()
        {
            return IsDotNetInstalled(keyNameDotNet4Client);
        }

        public static bool IsDotNet4FullInstalled()
        {
            return IsDotNetInstalled(keyNameDotNet4Full);
        }

        public static bool IsDotNet4Installed()
        {
            return IsDotNet4ClientInstalled() || IsDotNet4FullInstalled();
        }

        public static bool IsDotNet35Installed()
        {
            return IsDotNetInstalled(keyNameDotNet35);
        }

        public static bool IsDotNet30Installed()
        {
            return IsDotNetInstalled(keyNameDotNet30);
        }

        public static bool IsDotNet20Installed()
        {
            return IsDotNetInstalled(keyNameDotNet20);
        }

        public static bool IsDotNet11Installed()
        {
            return IsDotNetInstalled(keyNameDotNet11);
        }

        public static bool IsDotNetRequiredVersionInstalled()
        {
            return IsDotNet35Installed() || IsDotNet4Installed();
        }

        /// <summary>
        /// A missing key makes OpenSubKey return null, and a missing Install value makes GetValue
        /// return null. Either makes the chained call throw, and the empty catch turns that, like
        /// access errors, into false. The value is compared as text, so a DWORD 1 and a string "1"
        /// both count.
        /// </summary>
        private static bool IsDotNetInstalled(String key)
        {
            try
            {
                using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(key))
                {
                    if (ndpKey.GetValue("Install").ToString() == "1")
                    {
                        return true;
                    }
                }
            }
            catch
            { }

            return false;
        }
    }
}
