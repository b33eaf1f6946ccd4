using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace ValriTro.Tests
{
    public class LocalTests
    {
        public LocalTests() { Ui.Reset(); Ui.Server(); }

        internal static async System.Threading.Tasks.Task ChooseLocal(MainForm form)
        {
            await Ui.Choice(form);
            Ui.Click(form, "Keep data on this computer");
            await Ui.Engine(form);
        }

        [Fact]
        public void KeepingDataHereInstallsAndStartsTheEngine()
        {
            Ui.Run(ChooseLocal);
            Assert.Equal("local", Json.Str(Json.Load(Paths.Config), "mode"));
            Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(Paths.EngineRoot, "current.txt")));
            Assert.True(File.Exists(Path.Combine(Paths.PgData, "PG_VERSION")));
        }

        [Fact]
        public void FailedDownloadsShowTheErrorPageAndTryAgainWorks()
        {
            byte[] zip = File.ReadAllBytes(Ui.EngineZip);
            Ui.Run(async form =>
            {
                await Ui.Choice(form);
                File.AppendAllText(Ui.EngineZip, "damaged");
                try
                {
                    Ui.Click(form, "Keep data on this computer");
                    await Ui.Until(() => Ui.Page(form).Contains("The download was damaged (checksum mismatch)."));
                }
                finally { File.WriteAllBytes(Ui.EngineZip, zip); }
                Ui.StopServer();
                try
                {
                    Ui.Click(form, "Try again");
                    await Ui.Until(() => Ui.Page(form).Contains("Could not download the offline engine from valritro.example."));
                }
                finally { Ui.Server(); }
                Ui.Click(form, "Try again");
                await Ui.Engine(form);
            });
            Assert.False(Directory.Exists(Path.Combine(Paths.EngineRoot, "1.0.0.installing")));
        }

        [Fact]
        public void LaterStartsUseTheSavedModeOrTheDataFolder()
        {
            Ui.Run(ChooseLocal);
            Ui.Run(Ui.Engine);
            File.Delete(Paths.Config);
            Ui.Run(async form =>
            {
                await Ui.Engine(form);
                Assert.Equal("local", Ui.Get<string>(form, "mode"));
            });
        }

        [Fact]
        public void ClosingStopsTheEngineAndAnEngineThatStopsByItselfIsReported()
        {
            Process engine = null;
            Ui.Run(async form =>
            {
                await ChooseLocal(form);
                Process.Start("pkill", "-P " + Ui.Get<Process>(form, "engine").Id).WaitForExit();
                await Ui.Until(() => Ui.Page(form).Contains("The offline engine stopped unexpectedly."));
                string script = Path.Combine(Paths.EngineRoot, "1.0.0", "engine", "engine.js"), good = File.ReadAllText(script);
                File.WriteAllText(script, "throw new Error(\"broken\");");
                Ui.Click(form, "Try again");
                await Ui.Until(() => Ui.Page(form).Contains("The offline engine could not start."));
                File.WriteAllText(script, good);
                Ui.Click(form, "Try again");
                await Ui.Engine(form);
                engine = Ui.Get<Process>(form, "engine");
            });
            Assert.True(engine.HasExited);
        }

        [Fact]
        public void SwitchingGoesBothWays()
        {
            List<string> said = Ui.Run(async form =>
            {
                await ChooseLocal(form);
                Process engine = Ui.Get<Process>(form, "engine");
                await Ui.CallAsync(form, "SwitchMode");
                Assert.Equal("https://valritro.example/dashboard", Ui.Page(form));
                Assert.True(engine.HasExited);
                Assert.Equal("cloud", Json.Str(Json.Load(Paths.Config), "mode"));
                await Ui.CallAsync(form, "SwitchMode");
                await Ui.Engine(form);
            }, DialogResult.Yes, DialogResult.Yes);
            Assert.Equal(2, said.Count);
            Assert.StartsWith("Switch to ValriTro online?", said[0]);
            Assert.StartsWith("Keep data on this computer instead?", said[1]);
            Assert.Equal("local", Json.Str(Json.Load(Paths.Config), "mode"));
        }
    }
}
