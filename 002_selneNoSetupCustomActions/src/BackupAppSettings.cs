/*
 * Backs up an existing appsettings.json before it is replaced. The caller first asks GetOlderFile
 * whether the app-dir file exists, and only then calls SendAppSettingsToTempPath, which copies
 * that file into the temp folder.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.IO;
namespace selneNo.Setup.CustomActions
{
    public class BackupAppSettings
    {
        public Session _session { get; set; }
        public string _tempPath { get; set; }

        public string _appsettingsInTemp { get; set; }
        public string _appdir { get; set; }

        public BackupAppSettings(Session session, string tempPath, string appsettingsInTemp, string appdir)
        {
            _session = session;
            _tempPath = tempPath;
            _appsettingsInTemp = appsettingsInTemp;
            _appdir = appdir;
        }

        public void SendAppSettingsToTempPath()
        {
            try
            {
                //Delete file if exists
                if (File.Exists(_appsettingsInTemp))
                {
                    _session.Log("File exists deletin it");
                    File.Delete(_appsettingsInTemp);
                    _session.Log("File deleted with sucess");
                }

                File.Copy(_appdir, _tempPath + Path.GetFileName(_appdir));
                _session.Log("File copied to " + _tempPath + Path.GetFileName(_appdir));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns the app-dir path when that file is present and null otherwise; the caller treats
        /// null as a first install.
        /// </summary>
        public string GetOlderFile()
        {
            if (File.Exists(_appdir))
            {
                return _appdir;
            }
            return null;
        }
    }
}
