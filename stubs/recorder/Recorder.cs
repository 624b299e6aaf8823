/*
 * STAND-IN for the game (DayZ_BE.exe) and for the launcher's installer: records the arguments it
 * was started with, one a line, in $HOME/stand-in-args/<its file name>.txt, and ends.
 */
using System;
using System.IO;

static class Recorder
{
    static void Main(string[] args)
    {
        string folder = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "stand-in-args");
        Directory.CreateDirectory(folder);
        string name = Path.GetFileName(typeof(Recorder).Assembly.Location);
        File.WriteAllLines(Path.Combine(folder, name + ".txt"), args);
    }
}
