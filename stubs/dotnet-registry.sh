#!/bin/sh
# Stand-in for the .NET Framework 4 setup keys of the Windows registry: writes HKLM
# SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full, Install=1 (DWORD) into Mono's registry
# (/etc/mono/registry) with Mono's csharp REPL; "--remove" deletes that key again.
key='SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full'
if [ "$1" = "--remove" ]; then
    csharp -e "Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(\"$key\", false);"
else
    csharp -e "using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(\"$key\")) { k.SetValue(\"Install\", 1, Microsoft.Win32.RegistryValueKind.DWord); }"
fi
