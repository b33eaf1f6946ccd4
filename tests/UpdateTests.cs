using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ValriTro.Tests
{
    public class UpdateTests
    {
        public UpdateTests() { Ui.Reset(); Ui.Server(); }

        [Fact]
        public void ANewerEngineIsInstalledAndTheDataKept()
        {
            Ui.Run(async form =>
            {
                await LocalTests.ChooseLocal(form);
                File.WriteAllText(Path.Combine(Paths.PgData, "mine"), "kept");
                Ui.Server(engine: "1.1.0");
                try { await Ui.CallAsync(form, "CheckUpdates", true); }
                finally { Ui.Server(); }
                await Ui.Engine(form);
            }, DialogResult.Yes);
            Assert.Equal(new[] { Path.Combine(Paths.EngineRoot, "1.1.0") }, Directory.GetDirectories(Paths.EngineRoot));
            Assert.Equal("1.1.0", File.ReadAllText(Path.Combine(Paths.EngineRoot, "current.txt")));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(Paths.PgData, "mine")));
        }

        [Fact]
        public void CheckForUpdatesSaysWhatItFound()
        {
            List<string> said = Ui.Run(async form =>
            {
                await Ui.CallAsync(form, "CheckUpdates", true);
                Ui.Server(shell: "2.1.0");
                try { await Ui.CallAsync(form, "CheckUpdates", true); }
                finally { Ui.StopServer(); }
                try { await Ui.CallAsync(form, "CheckUpdates", true); }
                finally { Ui.Server(); }
            }, DialogResult.OK, DialogResult.No, DialogResult.OK);
            Assert.Equal(new[]
            {
                "You have the latest version (2.0.1).",
                "ValriTro 2.1.0 is available (you have 2.0.1).\n\nDownload the update now?",
                "Could not reach valritro.example to check for updates.",
            }, said);
        }

        [Fact]
        public void TheAutomaticCheckRunsAtMostOnceIn20Hours()
        {
            Json.Save(Paths.Settings, new Dictionary<string, object> { { "lastUpdateCheck", DateTime.UtcNow.Ticks.ToString() } });
            Ui.Server(shell: "2.1.0");
            try
            {
                List<string> said = Ui.Run(async form =>
                {
                    await Ui.CallAsync(form, "CheckUpdates", false);
                    Ui.Get<Dictionary<string, object>>(form, "settings")["lastUpdateCheck"] = DateTime.UtcNow.AddHours(-21).Ticks.ToString();
                    await Ui.CallAsync(form, "CheckUpdates", false);
                }, DialogResult.No);
                Assert.StartsWith("ValriTro 2.1.0 is available", Assert.Single(said));
            }
            finally { Ui.Server(); }
        }

        [Fact]
        public void OnlyAWellFormedEngineFromValritroExampleIsDownloaded()
        {
            string sha = new string('a', 64);
            Ui.Run(async form =>
            {
                foreach (string[] bad in new[]
                {
                    new[] { "1.2.0", "https://evil.example/valritro-engine-1.2.0.zip", sha, "The offline engine download is not available right now." },
                    new[] { "1.2.0", "https://valritro.example/downloads/windows/valritro-engine-1.2.0.zip", "abc", "The offline engine download is not available right now." },
                    new[] { "../1.2.0", "https://valritro.example/downloads/windows/valritro-engine-1.2.0.zip", sha, "Bad engine version." },
                })
                {
                    Dictionary<string, object> eng = new Dictionary<string, object> { { "version", bad[0] }, { "url", bad[1] }, { "sha256", bad[2] } };
                    Exception e = await Assert.ThrowsAsync<Exception>(() => Ui.CallAsync(form, "InstallEngine", eng));
                    Assert.Equal(bad[3], e.Message);
                }
            });
            Assert.False(Directory.Exists(Paths.EngineRoot));
        }

        [Fact]
        public void NewerComparesVersionNumbers()
        {
            Assert.True((bool)Ui.Call(typeof(MainForm), "Newer", "2.0.10", "2.0.9"));
            Assert.False((bool)Ui.Call(typeof(MainForm), "Newer", "2.0.1", "2.0.1"));
            Assert.False((bool)Ui.Call(typeof(MainForm), "Newer", "1.0.0", "2.0.1"));
            Assert.False((bool)Ui.Call(typeof(MainForm), "Newer", null, "2.0.1"));
            Assert.False((bool)Ui.Call(typeof(MainForm), "Newer", "next", "2.0.1"));
        }
    }
}
