using System.IO;
using System.Windows.Forms;
using brisaRex.Utilities;

namespace brisaRex
{
    /// <summary>
    /// Общие настройки программы обновления: app.config, сохраненные настройки пользователя и
    /// папка установки.
    /// </summary>
    public static class UpdaterConfiguration
    {
        public static readonly AppConfigSettings appConfig = new AppConfigSettings();

        public static readonly Settings settings = new Settings();

        /// <summary>
        /// The registered install folder once installed, else the folder the exe runs from; both
        /// end with a separator. The registry writes '\' separators, which are made the platform's.
        /// </summary>
        public static string AppPath
        {
            get
            {
                string location = RegistryEditor.BrisaRexInstallLocation();
                if (string.IsNullOrEmpty(location))
                    location = Application.StartupPath + Path.DirectorySeparatorChar;
                return location.Replace('\\', Path.DirectorySeparatorChar);
            }
        }
    }
}
