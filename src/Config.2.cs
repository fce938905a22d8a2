namespace LantaRex
{
    // ===========================================================
    // CẤU HÌNH
    // ===========================================================
    public static class Config
    {
        // URL chứa version.json
        public const string VersionUrl = "https://game-launcher.example/launcher/version.json";

        // URL thư mục chứa các chunk
        public const string FilesUrl = "https://game-launcher.example/launcher";

        // Tên game EXE
        public const string GameExe = "TALRETECRoleplay.exe";

        // Tên updater EXE
        public const string UpdaterExe = "VelroRio.exe";

        // Tên settings file
        public const string SettingsFile = "talretec_settings.json";

        // URL gói release theo tên file
        public static string BuildPackageUrl(string packageName) => $"{FilesUrl}/{packageName}";
    }
}
