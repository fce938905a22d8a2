namespace LantaRex
{
    // ===========================================================
    // CẤU HÌNH
    // ===========================================================
    public static partial class Config
    {
        // Tên game EXE
        public const string GameExe = "TALRETECRoleplay.exe";

        // Tên updater EXE
        public const string UpdaterExe = "VelroRio.exe";
    }
}
