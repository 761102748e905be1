/*
 * Carries settings from the backed-up appsettings.json into the newly installed one.
 * CopyFileFromTemp parses both files and prunes from the backup each property the new file no
 * longer has. It then merges the pruned backup over the new file and writes the result to the app
 * directory. When no backup exists nothing happens; when a step fails after the backup was parsed,
 * the backup object is written instead.
 */
using Microsoft.Deployment.WindowsInstaller;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;

namespace selneNo.Setup.CustomActions
{
    public class MergeAppSettings
    {
        public Session _session { get; set; }
        public string _appsettingsInTemp { get; set; }

        public string _appsettingsInAppdir { get; set; }

        public MergeAppSettings(Session session, string appsettingsInTemp, string appdir)
        {
            _session = session;
            _appsettingsInTemp = appsettingsInTemp;
            _appsettingsInAppdir = appdir;
        }

        public void CopyFileFromTemp()
        {
            JObject oldFile = null;
            JObject newFile = new JObject();

            try
            {
                if (File.Exists(_appsettingsInTemp))
                {
                    _session.Log("File exists in temp");
                    using (StreamReader file = new StreamReader(_appsettingsInTemp))
                    {
                        oldFile = JObject.Parse(file.ReadToEnd());
                    }

                    // A missing app-dir file throws here, and the catch block then writes the
                    // backup to that path.
                    using (StreamReader file = new StreamReader(_appsettingsInAppdir))
                    {
                        newFile = JObject.Parse(file.ReadToEnd());
                    }

                    // Example: a backup {"A":1,"B":{"X":2,"Z":3}} and a new file
                    // {"A":5,"B":{"X":9,"Y":4},"C":7} prune Z and merge to
                    // {"A":1,"B":{"X":2,"Y":4},"C":7}, so old values win and new keys are added.
                    if (RemovePropertiesOlds(oldFile, newFile))
                    {
                        _session.Log("Properties only from old appsettings removed");

                        // Arrays from the backup replace the new file's arrays whole instead of
                        // being combined.
                        JsonMergeSettings options = new JsonMergeSettings
                        {
                            MergeArrayHandling = MergeArrayHandling.Replace
                        };

                        newFile.Merge(oldFile, options);

                        _session.Log("Merge happened with success");

                        WriteNewAppSettings(newFile, _appsettingsInAppdir);

                        _session.Log("Write appsettings merged with success");
                    }
                    else
                    {
                        _session.Log("Appsettings cannot be removed, write appsettings old");

                        WriteNewAppSettings(oldFile, _appsettingsInAppdir);
                    }
                }
            }
            catch (Exception ex)
            {
                _session.Log("Exception while trying to deserialize and read appsettings: " + ex.Message + ", write appsettings old");
                // When the old file itself could not be parsed there is nothing to write, and the new
                // file stays as installed.
                if (oldFile != null)
                {
                    WriteNewAppSettings(oldFile, _appsettingsInAppdir);
                }
            }

        }

        /// <summary>
        /// Recursively deletes from the old tree each object property the new tree lacks. A nested
        /// property whose two values differ in type is left as it is, because the nested false
        /// result is ignored; only a top-level type mismatch returns false.
        /// </summary>
        private bool RemovePropertiesOlds(JToken tokenAppSetOld, JToken tokenAppSetNew)
        {
            if (tokenAppSetOld.Type != tokenAppSetNew.Type)
            {
                _session.Log($"Different types: {tokenAppSetOld.Type} and {tokenAppSetNew.Type}");
                return false;
            }
            if (tokenAppSetOld is JObject objOld && tokenAppSetNew is JObject objNew)
            {
                // ToList takes a snapshot because prop.Remove changes the collection being
                // enumerated.
                foreach (var prop in objOld.Properties().ToList())
                {
                    var correspondingProp = objNew.Property(prop.Name);
                    if (correspondingProp == null)
                    {
                        prop.Remove();
                    }
                    else
                    {
                        RemovePropertiesOlds(prop.Value, correspondingProp.Value);
                    }
                }
            }
            return true;
        }

        private void WriteNewAppSettings(JObject appSettings, string path)
        {
            try
            {
                // Overwrites the target with indented JSON; a write failure is only logged, so
                // callers are not told of it.
                string output = JsonConvert.SerializeObject(appSettings, Formatting.Indented);
                File.WriteAllText(path, output);
                _session.Log("Serialize appsettings with success");
            }
            catch (Exception ex)
            {
                _session.Log("Exception while trying to serialize appsettings: " + ex.Message);
            }
        }
    }
}
