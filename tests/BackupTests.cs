using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace ValriTro.Tests
{
    public class BackupTests
    {
        public BackupTests() { Ui.Reset(); Ui.Server(); }

        [Fact]
        public void BackUpZipsTheDataWhileTheEngineIsStopped()
        {
            string zip = Path.Combine(Ui.Root, "saved.zip");
            var said = Ui.Run(async form =>
            {
                await LocalTests.ChooseLocal(form);
                Process before = Ui.Get<Process>(form, "engine");
                await Ui.CallAsync(form, "Backup");
                Assert.True(before.HasExited);
                await Ui.Engine(form);
            }, zip, DialogResult.OK);
            Assert.Equal("Backup saved:\n" + zip, said[1]);
            Assert.Contains("pgdata/PG_VERSION\n", Ui.Sh("bsdtar -tf " + zip));
        }

        [Fact]
        public void RestoreReplacesTheDataOrRefusesAnotherZip()
        {
            string zip = Path.Combine(Ui.Root, "backup.zip"), other = Path.Combine(Ui.Root, "other.zip");
            var said = Ui.Run(async form =>
            {
                await LocalTests.ChooseLocal(form);
                File.WriteAllText(Path.Combine(Paths.PgData, "mine"), "old");
                Ui.Sh("bsdtar -a -cf " + zip + " -C " + Paths.UserData + " pgdata && bsdtar -a -cf " + other + " -C " + Paths.UserData + " config.json");
                File.Delete(Path.Combine(Paths.PgData, "mine"));
                File.WriteAllText(Path.Combine(Paths.PgData, "new"), "new");
                await Ui.CallAsync(form, "Restore");
                await Ui.Engine(form);
                Assert.Equal("old", File.ReadAllText(Path.Combine(Paths.PgData, "mine")));
                Assert.False(File.Exists(Path.Combine(Paths.PgData, "new")));
                Directory.Delete(Paths.EngineRoot, true); // as after a failed engine download: Restore gets it again
                await Ui.CallAsync(form, "Restore");
                await Ui.Engine(form);
            }, zip, DialogResult.Yes, DialogResult.OK, other, DialogResult.Yes, DialogResult.OK);
            Assert.Equal("Backup restored.", said[2]);
            Assert.Equal("The restore failed: That file is not a ValriTro backup.\nYour data was left as it was.", said[5]);
            Assert.Equal("old", File.ReadAllText(Path.Combine(Paths.PgData, "mine")));
            Assert.Equal(new[] { Paths.PgData }, Directory.GetDirectories(Paths.UserData, "pgdata*"));
        }

        [Fact]
        public void FoldersOpenInExplorer()
        {
            string bin = Path.Combine(Ui.Root, "explorer");
            string log = Path.Combine(bin, "log");
            Directory.CreateDirectory(bin);
            File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\necho \"$@\" >> " + log + "\n");
            Ui.Sh("chmod +x " + Path.Combine(bin, "explorer.exe"));
            string path = System.Environment.GetEnvironmentVariable("PATH");
            System.Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                Ui.Run(async form =>
                {
                    await Ui.Until(() => Ui.Page(form) != null);
                    Ui.Menu(form, "Open backups folder");
                    Ui.Menu(form, "Open log folder");
                    Ui.Call(form, "Show", Pages.Error("x", true));
                    Ui.Click(form, "Open log folder");
                    await Ui.Until(() => File.Exists(log) && File.ReadAllLines(log).Length == 3);
                });
            }
            finally { System.Environment.SetEnvironmentVariable("PATH", path); }
            // The three explorer.exe processes may write in any order.
            string[] opened = File.ReadAllLines(log);
            System.Array.Sort(opened, System.StringComparer.Ordinal);
            Assert.Equal(new[] { Paths.Backups, Paths.Logs, Paths.Logs }, opened);
        }
    }
}
