using System;
using System.IO;

namespace ValriTro
{
    internal static class Paths
    {
        // Overridable through environment variables
        private static string Override(string name, string fallback)
        {
            string v = Environment.GetEnvironmentVariable(name);
            return (string.IsNullOrEmpty(v)) ? fallback : v;
        }

        public static readonly string UserData = Override("TRIPLE_USER_DATA",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Triple"));

        // Per-user local state (engine, WebView2, settings.json)
        public static readonly string Local = Override("TRIPLE_LOCAL_DIR",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValriTro"));

        public static readonly string EngineRoot = Path.Combine(Local, "engine");
        public static readonly string WebData = Path.Combine(Local, "WebView2");
        public static readonly string Settings = Path.Combine(Local, "settings.json");

        public static readonly string Config = Path.Combine(UserData, "config.json");
        public static readonly string PgData = Path.Combine(UserData, "pgdata");
        public static readonly string Logs = Path.Combine(UserData, "logs");
        public static readonly string Backups = Path.Combine(UserData, "backups");
    }
}
