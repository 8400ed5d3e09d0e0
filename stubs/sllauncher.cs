// Stand-in for Silverlight's out-of-browser launcher, sllauncher.exe, which is not this project's
// and does not run here: it prints the arguments it got, so that the /emulate, /install and
// /uninstall calls of the launcher can be seen.
using System;

class SlLauncher
{
    static void Main(string[] args)
    {
        Console.WriteLine("sllauncher " + string.Join(" ", args));
    }
}
