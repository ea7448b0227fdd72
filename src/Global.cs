namespace AFCG_Updater
{
    class Global
    {
        public static bool fileSkip = true;
        public static bool allMissing = false;
        public static bool noImages = false;
    }
}
