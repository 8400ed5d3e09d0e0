// Stand-in for Silverlight's installer, Silverlight.exe, which is not this project's: like the real
// one, it leaves Version 5.x under HKLM\Software\Microsoft\Silverlight in the registry it runs with
// (under Mono, HKLM lies in MONO_REGISTRY_PATH).
using System;
using Microsoft.Win32;

class SilverlightSetup
{
    static void Main(string[] args)
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Silverlight"))
        {
            key.SetValue("Version", "5.1.50918.0");
        }
        Console.WriteLine("Silverlight " + string.Join(" ", args) + ": Version 5.1.50918.0 recorded");
    }
}
