/*
 * STAND-IN for steam.exe: starts the Steam client stand-in, the program steam in the Steam folder
 * that the registry names (the launcher may start this file by a path with backslashes).
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

static class SteamExe
{
    static void Main()
    {
        string folder = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null);
        Process.Start(new ProcessStartInfo(Path.Combine(folder, "steam")) { UseShellExecute = false, WorkingDirectory = folder });
    }
}
