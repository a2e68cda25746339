using System.Configuration;

namespace IxneRen
{
    /// <summary>
    /// BI settings. AppId, GameId, PackageName and ServerUrl are read from the appSettings of the
    /// program's config file; every member can be set by a caller.
    /// </summary>
    public static class EpBiConfig
    {
        /// <summary>Timeout of each POST, in milliseconds.</summary>
        public static int TimeOut { get; set; } = 5000;

        /// <summary>When true, each send appends one line to EpBi.log in the temp folder.</summary>
        public static bool EnableWriteLog { get; set; }

        /// <summary>Set by the installer's --adjust option.</summary>
        public static bool EnableAdjust { get; set; }

        public static string AppId { get; set; } = Setting("AppId");

        public static string GameId { get; set; } = Setting("GameId");

        public static string PackageName { get; set; } = Setting("PackageName");

        public static string PlatformName { get; set; } = "pc";

        /// <summary>Where the events are posted.</summary>
        public static string ServerUrl { get; set; } = Setting("ServerUrl");

        private static string Setting(string name)
        {
            return ConfigurationManager.AppSettings[name] ?? string.Empty;
        }
    }
}
