/*
 * One shared Settings, built at type load, reads the application config once.
 */
using System;
using System.Configuration;
using System.IO;

namespace Torritix.Services.PHome.Setting
{
    public class Settings
    {
        private static Settings ourInstance = new Settings();

        private Settings()
        {
            // Without the key, InstallDir stays null.
            var installDir = ConfigurationManager.AppSettings["InstallDir"];
            if (installDir != null)
            {
                // A relative value is resolved against the application's base directory rather
                // than the working directory, so "../svc" under base "app/bin" gives "app/svc".
                InstallDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, installDir));
            }
        }

        public static Settings GetInstance()
        {
            return ourInstance;
        }

        public string InstallDir { get; private set; }
    }
}
