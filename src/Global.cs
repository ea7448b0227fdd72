/*
 * Holds process-wide update settings set from command-line switches, plus the FTP server base
 * address.
 */
namespace AFCG_Updater
{
    class Global
    {
        public static bool fileSkip = true;
        public static bool allMissing = false;
        public static bool noImages = false;
        public static string server = System.Environment.GetEnvironmentVariable("AFCG_SERVER") ?? "ftp://updates.example/AFCG/";
    }
}
