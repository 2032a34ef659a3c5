// Stand-in for the phone system's API: the application settings, loaded from PBX_CONFIG together with
// PhoneSystem.Root.
namespace TCX.Configuration
{
    public sealed class ApplicationConfiguration
    {
        public static ApplicationConfiguration Instance => PhoneSystem.Loaded().configuration;

        public string DBConnectionString { get; set; }
        public LogSettings Log { get; } = new LogSettings();

        public sealed class LogSettings
        {
            public string Folder { get; set; }
        }
    }
}
