using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace ValriTro.Tests
{
    public class ShellTests
    {
        public ShellTests() { Ui.Reset(); }

        [Fact]
        public void OnlineChoiceIsSavedAndOpensTheDashboard()
        {
            Ui.Run(async form =>
            {
                await Ui.Choice(form);
                Ui.Click(form, "Use ValriTro online");
                Assert.Equal("https://valritro.example/dashboard", Ui.Page(form));
            });
            Dictionary<string, object> config = Json.Load(Paths.Config);
            Assert.Equal("cloud", Json.Str(config, "mode"));
            Assert.Equal("https://valritro.example", Json.Str(config, "cloudUrl"));
        }

        [Fact]
        public void SavedCloudModeIsUsedButAnHttpCloudUrlIsNotFollowed()
        {
            Json.Save(Paths.Config, new Dictionary<string, object> { { "mode", "cloud" }, { "cloudUrl", "http://evil.example" } });
            Ui.Run(async form =>
            {
                await Ui.Until(() => Ui.Page(form) != null);
                Assert.Equal("https://valritro.example/dashboard", Ui.Page(form));
            });
        }

        [Fact]
        public void SwitchToLocalAnsweredNoChangesNothing()
        {
            Json.Save(Paths.Config, new Dictionary<string, object> { { "mode", "cloud" } });
            List<string> said = Ui.Run(async form =>
            {
                await Ui.Until(() => Ui.Page(form) != null);
                await Ui.CallAsync(form, "SwitchMode");
                Assert.Equal("cloud", Ui.Get<string>(form, "mode"));
                Assert.Equal("https://valritro.example/dashboard", Ui.Page(form));
            }, DialogResult.No);
            Assert.StartsWith("Keep data on this computer instead?", Assert.Single(said));
            Assert.Equal("cloud", Json.Str(Json.Load(Paths.Config), "mode"));
        }

        [Fact]
        public void ZoomStaysBetweenHalfAndTwoAndAHalf()
        {
            Ui.Run(async form =>
            {
                await Ui.Until(() => Ui.Page(form) != null);
                for (int i = 0; i < 30; i++) Ui.Call(form, "Zoom", 0.1);
                Assert.Equal(2.5, Ui.Web(form).ZoomFactor, 6);
                for (int i = 0; i < 30; i++) Ui.Call(form, "Zoom", -0.1);
                Assert.Equal(0.5, Ui.Web(form).ZoomFactor, 6);
            });
        }

        [Fact]
        public void PageMessagesCountOnlyFromOwnPagesAndForeignLinksLeave()
        {
            Ui.Run(async form =>
            {
                await Ui.Until(() => Ui.Page(form) != null);
                Ui.Call(form, "OnPageMessage", null, new CoreWebView2WebMessageReceivedEventArgs("https://evil.example/", "online"));
                Assert.Null(Ui.Get<string>(form, "mode"));
                Assert.False(File.Exists(Paths.Config));
                foreach (string stays in new[] { "https://app.valritro.example/x", "http://localhost:5000/", "https://accounts.google.com/o" })
                {
                    CoreWebView2NewWindowRequestedEventArgs e = new CoreWebView2NewWindowRequestedEventArgs(stays);
                    Ui.Call(form, "OnNewWindow", null, e);
                    Assert.False(e.Handled, stays);
                }
                foreach (string leaves in new[] { "https://evil.example/", "not a uri" })
                {
                    CoreWebView2NewWindowRequestedEventArgs e = new CoreWebView2NewWindowRequestedEventArgs(leaves);
                    Ui.Call(form, "OnNewWindow", null, e);
                    Assert.True(e.Handled, leaves);
                }
            });
        }

        [Fact]
        public void WindowBoundsAreSavedAndComeBackOnAScreen()
        {
            Dictionary<string, object> settings = Json.Load(Paths.Settings);
            settings["window"] = new Dictionary<string, object> { { "x", 100 }, { "y", 50 }, { "w", 1000 }, { "h", 700 } };
            Json.Save(Paths.Settings, settings);
            Ui.Run(async form =>
            {
                await Ui.Until(() => Ui.Page(form) != null);
                Assert.Equal(new Rectangle(100, 50, 1000, 700), form.Bounds);
                form.Bounds = new Rectangle(20000, 20000, 1000, 700);
            });
            Assert.Equal("20000", Json.Str(Json.Obj(Json.Load(Paths.Settings), "window"), "x"));
            Ui.Run(async form =>
            {
                await Ui.Until(() => Ui.Page(form) != null);
                Rectangle area = Screen.PrimaryScreen.WorkingArea;
                Assert.Equal(area.X + 40, form.Left);
                Assert.Equal(area.Y + 30, form.Top);
            });
        }
    }
}
