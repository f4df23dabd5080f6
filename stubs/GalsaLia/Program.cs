// Stands in for the GalsaLia desktop program: GalsaLia.exe with GALSALIA.INI beside it, which the on-premise
// add-in finds through HKCR\galsalia\DefaultIcon and starts to file the emails it saved as .msg files.
//
//   GalsaLia.exe --register      registers this GalsaLia.exe as installed: HKCR\galsalia\DefaultIcon = its full path
//   GalsaLia.exe --unregister    removes HKCR\galsalia
//   GalsaLia.exe /H EMSAYSHI     (the 2-way method) answers every pending entry under
//                                HKCU\Software\ixsalia\GalsaLia Email Manager\ that has no "Return Value" yet
//   GalsaLia.exe /A "file" ...   (the original method) answers the pending entries whose "Temp File Path" is a given file
//
// The answer is the entry's "Return Value": the saved file's name, or "filed" when the entry has no file (the add-in
// takes any value other than HNEMRTS as filed), or HNEMRTS (the filing wizard was cancelled) while a file named
// `cancel` is beside GalsaLia.exe.
// Each answer is printed and appended to `filed.txt` beside GalsaLia.exe as
// "filed|cancelled <TAB> entry <TAB> Original Email ID <TAB> Temp File Path".
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace GalsaLia.Stub;

public static class Program
{
    const string PendingKey = @"Software\ixsalia\GalsaLia Email Manager\";
    const string Cancelled = "HNEMRTS";

    static string ExePath => typeof(Program).Assembly.Location;
    static string Folder => Path.GetDirectoryName(ExePath);

    public static int Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "--register")
        {
            using (var key = Registry.ClassesRoot.CreateSubKey(@"galsalia\DefaultIcon"))
                key.SetValue("", ExePath);
            Console.WriteLine(@"HKCR\galsalia\DefaultIcon = " + ExePath);
            return 0;
        }
        if (args.Length == 1 && args[0] == "--unregister")
        {
            Registry.ClassesRoot.DeleteSubKeyTree("galsalia", false);
            Console.WriteLine(@"HKCR\galsalia removed");
            return 0;
        }

        bool all = false;
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].Equals("/H", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length && args[i + 1] == "EMSAYSHI")
                { all = true; i++; }
            else if (args[i].Equals("/A", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                files.Add(args[++i]);
            else
            {
                Console.Error.WriteLine("usage: GalsaLia.exe --register | --unregister | /H EMSAYSHI | /A \"file\" [/A \"file\" ...]");
                return 1;
            }
        }
        if (!all && files.Count == 0)
            return 0; // started plainly: nothing to file

        bool cancel = File.Exists(Path.Combine(Folder, "cancel"));
        using (var pending = Registry.CurrentUser.OpenSubKey(PendingKey, true))
        {
            if (pending == null)
                return 0;
            foreach (var name in pending.GetSubKeyNames())
            {
                using var entry = pending.OpenSubKey(name, true);
                if (entry == null || entry.GetValue("Return Value") != null)
                    continue;
                string file = entry.GetValue("Temp File Path") as string ?? "";
                if (!all && !files.Contains(file))
                    continue;
                string answer = cancel ? Cancelled : file.Length > 0 ? Path.GetFileName(file) : "filed";
                entry.SetValue("Return Value", answer, RegistryValueKind.String);
                string line = string.Join("\t", cancel ? "cancelled" : "filed", name, entry.GetValue("Original Email ID"), file);
                Console.WriteLine(line);
                File.AppendAllText(Path.Combine(Folder, "filed.txt"), line + Environment.NewLine);
            }
        }
        return 0;
    }
}
