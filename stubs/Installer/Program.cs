// Stands in for the Email Manager's installer, which the add-in's update check downloads and starts with its track's
// runParams: it appends the arguments it was started with to `installed.txt` beside itself and prints them, nothing more.
// stubs/Services serves it at the Beta track's url (/update/installer.exe).
using System;
using System.IO;

namespace Installer;

public static class Program
{
    public static int Main(string[] args)
    {
        string line = string.Join(" ", args);
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "installed.txt"), line + Environment.NewLine);
        Console.WriteLine(line);
        return 0;
    }
}
