/*
 * Holds the application's display name, version string and the registry key path it uses.
 */
namespace VisiQuickWebLink
{
    public static class ProgramInfo
    {
        public const string Version = "2.0.54";
        public const string AppName = "VisiQuick WebLink";
        public const string RegistryKeyPath = @"Software\Obbetro Imaging BV\VisiQuick WebLink";
    }
}
