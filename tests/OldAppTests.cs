using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ValriTro.Tests
{
    public class OldAppTests
    {
        const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ValriTroTestTriple";
        readonly string dir = Path.Combine(Ui.Root, "Triple app");

        public OldAppTests()
        {
            Ui.Reset("local");
            Ui.Server();
            Directory.CreateDirectory(dir);
        }

        static void Key(string display, string uninstall, string quiet = null)
        {
            Registry.CurrentUser.DeleteSubKeyTree(Uninstall, false);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Uninstall))
            {
                k.SetValue("DisplayName", display);
                k.SetValue("UninstallString", uninstall);
                if (quiet != null) k.SetValue("QuietUninstallString", quiet);
            }
        }

        // An uninstaller that notes its arguments and, when it removes, removes itself.
        string Uninstaller(string name, bool removes)
        {
            string exe = Path.Combine(dir, name);
            File.WriteAllText(exe, "#!/bin/sh\necho \"$@\" > \"" + exe + ".args\"\n" + (removes ? "rm -f \"$0\"\n" : ""));
            Ui.Sh("chmod +x \"" + exe + "\"");
            return exe;
        }

        [Fact]
        public void TheOlderAppIsOfferedOnceOnALocalStartAndANoIsKept()
        {
            Key("Triple 1.9.0", "\"" + Uninstaller("Uninstall Triple.exe", true) + "\"");
            try
            {
                List<string> said = Ui.Run(Ui.Engine, DialogResult.No);
                Assert.StartsWith("The older Triple 1.9.0 app is still installed on this computer.", Assert.Single(said));
                Assert.Empty(Ui.Run(Ui.Engine));
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(Uninstall, false); }
        }

        [Fact]
        public void AYesRunsTheQuietUninstallerUnlessTripleIsOpen()
        {
            try
            {
                string exe = Uninstaller("Uninstall Triple.exe", false);
                Key("Triple 1.9.0", "\"" + exe + "\"");
                File.Copy("/bin/sleep", Path.Combine(dir, "Triple"));
                Ui.Sh("chmod +x \"" + Path.Combine(dir, "Triple") + "\"");
                using (Process triple = Process.Start(Path.Combine(dir, "Triple"), "60"))
                {
                    List<string> open = Ui.Run(Ui.Engine, DialogResult.Yes, DialogResult.OK);
                    triple.Kill();
                    Assert.StartsWith("The older Triple app is open.", open[1]);
                }
                Assert.False(File.Exists(exe + ".args"));

                List<string> kept = Ui.Run(Ui.Engine, DialogResult.Yes, DialogResult.OK);
                Assert.StartsWith("The older Triple app could not be removed automatically.", kept[1]);
                Assert.Equal("/S\n", File.ReadAllText(exe + ".args"));

                Uninstaller("Uninstall Triple.exe", true);
                List<string> removed = Ui.Run(Ui.Engine, DialogResult.Yes, DialogResult.OK);
                Assert.Equal("The older Triple app was removed. Your data is unchanged.", removed[1]);
                Assert.False(File.Exists(exe));
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(Uninstall, false); }
        }

        [Fact]
        public void FindTakesOnlyTripleWithAnUninstallerThatExists()
        {
            try
            {
                string quoted = Uninstaller("Uninstall Triple.exe", false), plain = Uninstaller("unins000.exe", false);
                Key("Triple Tools", plain);
                Assert.Null(OldApp.Find());
                Key("Triple 1.9.0", plain + " /norestart", "\"" + quoted + "\" /quiet");
                OldApp.Entry e = OldApp.Find();
                Assert.Equal(quoted, e.Exe);
                Assert.Equal("/quiet /S", e.Args);
                Key("Triple 1.9.0", plain);
                e = OldApp.Find();
                Assert.Equal(plain, e.Exe);
                Assert.Equal("/S", e.Args);
                Key("Triple 1.9.0", Path.Combine(dir, "gone.exe"));
                Assert.Null(OldApp.Find());
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(Uninstall, false); }
        }
    }
}
