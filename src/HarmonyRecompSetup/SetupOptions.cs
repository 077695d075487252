/*
 * Holds the setup's folder and file paths and yes/no choices as public fields; strings start null
 * and flags false until assigned.
 */
namespace HarmonyRecompSetup
{
    // Build options the wizard collects.
    public sealed class SetupOptions
    {
        public string InstallDir;
        public string GameFile;
        public string DlcDir;         // "-USRDIR" folder for the DLC
        public bool KeepBuildFiles;   // true = keep the recovery progress
        /// <summary>
        /// The two shortcut flags are independent, so both, either or neither may be set.
        /// </summary>
        public bool DesktopShortcut;
        public bool StartMenuShortcut;
    }
}
