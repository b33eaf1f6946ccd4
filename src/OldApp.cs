using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace ValriTro
{
    internal static class OldApp
    {
        public class Entry { public string Name, Version, Exe, Args; }

        // HKCU/HKLM Uninstall key whose DisplayName starts with "Triple " followed by a digit
        public static Entry Find()
        {
            foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
                foreach (string path in new[] { @"Software\Microsoft\Windows\CurrentVersion\Uninstall",
                                                @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
                {
                    try
                    {
                        using (RegistryKey u = root.OpenSubKey(path))
                        {
                            if (u == null) continue;
                            foreach (string name in u.GetSubKeyNames())
                            {
                                using (RegistryKey k = u.OpenSubKey(name))
                                {
                                    if (k == null) continue;
                                    string display = k.GetValue("DisplayName") as string;
                                    if (display == null || !System.Text.RegularExpressions.Regex.IsMatch(display, @"^Triple \d"))
                                        continue;
                                    string uninstall = (k.GetValue("QuietUninstallString") as string)
                                        ?? (k.GetValue("UninstallString") as string) + " /S";
                                    string exe, args;
                                    if (!SplitCommand(uninstall, out exe, out args)) continue;
                                    if (!File.Exists(exe)) continue;
                                    if (!args.Contains("/S")) args = (args + " /S").Trim();
                                    return new Entry
                                    {
                                        Name = display,
                                        Version = k.GetValue("DisplayVersion") as string ?? "",
                                        Exe = exe,
                                        Args = args
                                    };
                                }
                            }
                        }
                    }
                    catch { }
                }
            return null;
        }

        // `"C:\path\Unins.exe" /S` or `C:\path\Unins.exe /S`
        private static bool SplitCommand(string cmd, out string exe, out string args)
        {
            exe = null; args = "";
            if (string.IsNullOrWhiteSpace(cmd)) return false;
            cmd = cmd.Trim();
            if (cmd.StartsWith("\""))
            {
                int end = cmd.IndexOf('"', 1);
                if (end < 0) return false;
                exe = cmd.Substring(1, end - 1);
                args = cmd.Substring(end + 1).Trim();
            }
            else
            {
                int sp = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                if (sp < 0) return false;
                exe = cmd.Substring(0, sp + 4);
                args = cmd.Substring(sp + 4).Trim();
            }
            return true;
        }

        public static bool Running()
        {
            try { return Process.GetProcessesByName("Triple").Length > 0; }
            catch { return false; }
        }
    }
}
