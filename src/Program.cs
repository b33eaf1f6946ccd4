using System;
using System.Threading;
using System.Windows.Forms;

namespace ValriTro
{
    internal static class Program
    {
        public const string Version = "2.0.1";
        public const string Site = "https://updates.example";
        public const string Manifest = Site + "/downloads/windows/valritro-windows.json";

        [STAThread]
        static void Main(string[] args)
        {
            bool createdNew;
            using (var mutex = new Mutex(true, "ValriTro.Desktop.Single", out createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show("ValriTro is already open.", "ValriTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
        }
    }
}
