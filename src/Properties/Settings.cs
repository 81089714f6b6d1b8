using System;

namespace TerProAdmModule.Properties
{
    /// <summary>
    /// The module's settings: hub notifications on or off, and how long to wait after a failed hub
    /// connection attempt before the next one.
    /// </summary>
    public sealed class Settings
    {
        public static Settings Default { get; } = new Settings();

        public bool enableSignalR { get; set; } = true;

        public TimeSpan reconnectSignalRCooldown { get; set; } = TimeSpan.FromSeconds(30);
    }
}
