/*
 * Windows Installer custom actions that keep appsettings.json across an upgrade, encrypt proxy
 * credentials held in installer properties, and copy configuration embedded in the setup
 * executable into installer properties. SaveAppSettingsInTemp and CopyAppSettingsFromTempToAppDir
 * build the same temp-folder path: the first stores the installed file there, and the second
 * merges it back into the newly installed one. EncryptProxy reads a Base64 AES key from a file
 * under the system profile, creating the file on first use. Encrypt returns a Base64 JSON envelope
 * with IV and HMAC. SetEmbeddedDataToInstaller passes the setup exe path to DataExtractor and
 * writes the tenant and organization properties.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Microsoft.Deployment.WindowsInstaller;
using System.Security.Cryptography;
using System.Collections.Generic;
using selneNo.Setup.CustomActions.Data;
using selneNo.Setup.CustomActions.Domain;

namespace selneNo.Setup.CustomActions
{
    public class CustomActions
    {
        /// <summary>
        /// UTF-8 is used for the plaintext bytes, the HMAC key and data, and the JSON envelope
        /// alike, so a reader must decode with the same encoding.
        /// </summary>
        private static readonly Encoding _encoding = Encoding.UTF8;

        [CustomAction]
        public static ActionResult CopyAppSettingsFromTempToAppDir(Session session)
        {
            session.Log("Begin Copy app settings in to appdir folder");
            string appdir = Path.Combine(session["APPDIR"], "appsettings.json");
            string path = Path.GetTempPath();
            string appsettingsInTemp = Path.Combine(path, "appsettings.json");

            session.Log("App dir: " + appdir);
            session.Log("Temp path: " + appsettingsInTemp);

            // Both paths must match those built in SaveAppSettingsInTemp. Success is reported
            // whatever the merge outcome, since MergeAppSettings logs its errors instead of
            // throwing them.
            var mergeAppSettings = new MergeAppSettings(session, appsettingsInTemp, appdir);
            mergeAppSettings.CopyFileFromTemp();

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult SaveAppSettingsInTemp(Session session)
        {
            session.Log("Begin Save app settings in temp folder");
            string appDir = Path.Combine(session["APPDIR"], "appsettings.json");
            session.Log("App dir: " + appDir);

            string tempPath = Path.GetTempPath();
            string appsettingsInTemp = Path.Combine(tempPath, "appsettings.json");

            var backupAppSettings = new BackupAppSettings(session, tempPath, appsettingsInTemp, appDir);

            // GetOlderFile returns null when APPDIR holds no appsettings.json, so nothing is
            // backed up.
            if (backupAppSettings.GetOlderFile() != null)
            {
                backupAppSettings.SendAppSettingsToTempPath();
            }
            else
            {
                session.Log("Appsettings was not copied, because is a new installation");
            }

            return ActionResult.Success;
        }


        [CustomAction]
        public static ActionResult EncryptProxy(Session session)
        {
            // The key is fetched before the checkbox test, so this action creates the key file
            // even when the proxy options are off.
            string key = GetAppDatakey(session);

            // PROXYUSER and PROXYPASSWORD are overwritten in place with their encrypted envelopes
            // only when both ENABLEPROXY and AUTHPROXY equal "checked"; otherwise they stay as
            // entered.
            if ((session["ENABLEPROXY"] == "checked") && (session["AUTHPROXY"] == "checked"))
            {
                session.Log("Begin encrypt proxy properties");
                string user = session["PROXYUSER"];
                string password = session["PROXYPASSWORD"];
                session["PROXYUSER"] = Encrypt(user, key);
                session["PROXYPASSWORD"] = Encrypt(password, key);
            }
            return ActionResult.Success;
        }

        public static string GetAppDatakey(Session session)
        {
            session.Log(" Begin get appdatakey");
            string key = string.Empty;

            try
            {

                // Resolves to the Roaming AppData folder of the system profile, e.g.
                // C:\Windows\System32\config\systemprofile\AppData\Roaming, where the key is a
                // file named data in a fixed subfolder.
                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

                string path = Path.Combine(appDataPath, "System32", "config", "systemprofile", "AppData", "Roaming");
                string appdatakeypath = Path.Combine(path, "TORRELIO\\data");

                if (!File.Exists(appdatakeypath))
                {
                    CreateFile(session);
                }

                key = File.ReadAllText(appdatakeypath);
            }
            catch (Exception ex)
            {
                // Any failure, including one inside CreateFile or the read, is only logged, so the
                // caller gets the key as initialised instead of an exception.
                session.Log(" Failed to read key " + ex.Message);
            }

            return key;
        }

        private static void CreateFile(Session session)
        {
            session.Log("File doesnt exists, begin create file");
            try
            {
                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                string path = Path.Combine(appDataPath, "System32", "config", "systemprofile", "AppData", "Roaming");
                string pathkey = Path.Combine(path, "TORRELIO");

                if (!Directory.Exists(pathkey))
                {
                    Directory.CreateDirectory(pathkey);
                }

                // Writes a freshly generated Base64 key. If this fails, the error is logged here,
                // and the read in GetAppDatakey then fails and is logged too.
                File.WriteAllText(Path.Combine(pathkey, "data"), GenerateNewKey());

            }
            catch (Exception ex)
            {

                session.Log("Error when tryng to create file " + ex.Message);
            }

        }

        private static string GenerateNewKey()
        {
            var aes = Aes.Create();
            // A 256-bit key is 32 bytes, so the stored text is 44 Base64 characters.
            aes.KeySize = 256;
            aes.BlockSize = 128;
            aes.Padding = PaddingMode.PKCS7;
            aes.Mode = CipherMode.CBC;

            aes.GenerateKey();

            return Convert.ToBase64String(aes.Key);
        }


        public static string Encrypt(string plainText, string key)
        {
            try
            {
                var aes = Aes.Create();
                aes.KeySize = 256;
                aes.BlockSize = 128;
                aes.Padding = PaddingMode.PKCS7;
                aes.Mode = CipherMode.CBC;

                aes.Key = Convert.FromBase64String(key);
                // A new random 16-byte IV on each call makes two encryptions of the same text
                // differ; the IV travels inside the envelope.
                aes.GenerateIV();

                var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                var plainBytes = _encoding.GetBytes(plainText);
                // PKCS7 pads to whole 16-byte blocks: a 3-byte password becomes 16 bytes of
                // ciphertext (24 Base64 characters), and a 16-byte one becomes 32.
                var encryptedBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
                var base64EncryptText = Convert.ToBase64String(encryptedBytes);
                // The MAC covers the Base64 IV string followed by the Base64 ciphertext string. It
                // is keyed with the UTF-8 bytes of the Base64 key text, not the decoded key, and
                // written as 64 lowercase hex characters.
                string mac = BitConverter.ToString(HmacSHA256(Convert.ToBase64String(aes.IV) + base64EncryptText, key)).Replace("-", "").ToLower();

                var encryptedPayload = new Dictionary<string, object>
                {
                    { "iv", Convert.ToBase64String(aes.IV) },
                    { "value", base64EncryptText },
                    { "mac", mac }
                };

                // The indented JSON object holding iv, value and mac is itself Base64-encoded, so
                // the property ends up holding one opaque Base64 string.
                return Convert.ToBase64String(_encoding.GetBytes(JsonConvert.SerializeObject(encryptedPayload, Formatting.Indented)));

            }
            catch (Exception ex)
            {
                // Failures such as a key that is not valid Base64 or has an invalid AES length
                // surface as a plain Exception that carries the original message.
                throw new Exception("Error encrypting: " + ex.Message);
            }

        }

        private static byte[] HmacSHA256(string data, string key)
        {
            using (HMACSHA256 hmac = new HMACSHA256(_encoding.GetBytes(key)))
            {
                return hmac.ComputeHash(_encoding.GetBytes(data));
            }
        }


        [CustomAction]
        public static ActionResult SetEmbeddedDataToInstaller(Session session)
        {
            try
            {
                // Each step is recorded as a numbered TEMP_LOG_PROP_ session property.
                session.LogThroughTemporaryPropertyCreation("EmbeddedDataManipulatorCA start");

                var fileName = session.GetSetupExePath();
                session.LogThroughTemporaryPropertyCreation($"Path to exe: {fileName}");

                var dataExtractor = new DataExtractor(session);
                var installationInformation = dataExtractor.ExtractData(fileName);

                // DataExtractor returns null both when no data is embedded and when extraction
                // fails, so both cases end here with Success and no tenant or organization set.
                if (installationInformation is null)
                {
                    session.LogThroughTemporaryPropertyCreation("No embedded data found - Ok");
                    session.MarkCaAsExecuted();
                    session.LogThroughTemporaryPropertyCreation("Defined CA as already executed - Ok");
                    session.LogThroughTemporaryPropertyCreation("EmbeddedDataManipulatorCA end - Ok");

                    return ActionResult.Success;
                }

                session.LogThroughTemporaryPropertyCreation("Embedded data found - Success");

                UpdateSessionProperties(session, installationInformation);

                session.MarkCaAsExecuted();
                session.LogThroughTemporaryPropertyCreation("Defined CA as already executed - Success");
                session.LogThroughTemporaryPropertyCreation("EmbeddedDataManipulatorCA end - Success");

                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                // CA_ALREADY_EXECUTED is set on every path, failure included, so the flag shows
                // only that the action ran, not that it succeeded.
                session.MarkCaAsExecuted();
                session.LogThroughTemporaryPropertyCreation($"Embedded data manipulation Exception: {ex}");
                session.LogThroughTemporaryPropertyCreation("Defined CA as already executed - Failure");
                session.LogThroughTemporaryPropertyCreation("EmbeddedDataManipulatorCA end - Failure");
                return ActionResult.Failure;
            }
        }

        private static void UpdateSessionProperties(Session session, EmbeddedData.Domain.InstallerConfiguration installerConfiguration)
        {
            session.LogThroughTemporaryPropertyCreation($"Installer configuration: {installerConfiguration}");

            session.SetTenant(installerConfiguration.Tenant);

            // Guid.ToString() gives the 36-character hyphenated form, e.g.
            // 0f8fad5b-d9cb-469f-a165-70867728950e, which is stored lowercase in ORGANIZATIONNAME;
            // the tenant goes to TENANTNAME unchanged.
            session.SetOrganizationId(installerConfiguration.OrganizationId.ToString().ToLowerInvariant());
        }

        [CustomAction]
        public static ActionResult CallSetEmbeddedDataToInstaller(Session session)
        {
            // Exposes the same logic under a second custom-action entry point.
            return SetEmbeddedDataToInstaller(session);
        }
    }
}
