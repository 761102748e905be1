/*
 * Tests the installer custom actions against a `Session` filled by hand. On upgrade, user values
 * in appsettings.json are kept through a backup in the temp folder, and a fresh install makes no
 * backup. `EncryptProxy` turns the proxy credentials into base64 JSON payloads with iv, value and
 * hex MAC that decrypt with the key file it writes. `SetEmbeddedDataToInstaller` reads tenant and
 * organization from a base64 block between markers in the setup executable.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Deployment.WindowsInstaller;
using Newtonsoft.Json.Linq;
using selneNo.Setup.CustomActions.EmbeddedData.Domain;
using Xunit;

namespace selneNo.Setup.CustomActions.Tests
{
    // One class, so the tests that share the temp folder's appsettings.json never run at once.
    public class CustomActionsTests
    {
        /// <summary>
        /// The backup path: the tests write it to feed `CopyAppSettingsFromTempToAppDir` and check
        /// it to see what `SaveAppSettingsInTemp` left.
        /// </summary>
        private static readonly string TempSettings = Path.Combine(Path.GetTempPath(), "appsettings.json");

        private static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void Upgrade_KeepsUserValues_TakesNewKeys_DropsOldOnlyKeys()
        {
            var appDir = NewFolder();
            var settings = Path.Combine(appDir, "appsettings.json");
            // Newtonsoft's parser accepts the single-quoted JSON used throughout these tests.
            File.WriteAllText(settings, "{'Server':{'Port':9000,'Gone':true,'Hosts':['a','b']},'OldOnly':1,'Level':'Debug'}");
            var session = new Session();
            session["APPDIR"] = appDir;

            Assert.Equal(ActionResult.Success, CustomActions.SaveAppSettingsInTemp(session));
            // The new version's file replaces the user's file before the backup is merged back in.
            File.WriteAllText(settings, "{'Server':{'Port':8080,'Cache':false,'Hosts':['c']},'Level':'Information','NewKey':'x'}");
            Assert.Equal(ActionResult.Success, CustomActions.CopyAppSettingsFromTempToAppDir(session));

            // Worked merge: `Port` keeps the user's 9000, `Cache` and `NewKey` come from the new
            // file, `Gone` and `OldOnly` are dropped, `Level` stays Debug, and the `Hosts` array
            // is kept whole as ['a','b'] rather than merged.
            var expected = JObject.Parse("{'Server':{'Port':9000,'Cache':false,'Hosts':['a','b']},'Level':'Debug','NewKey':'x'}");
            Assert.True(JToken.DeepEquals(expected, JObject.Parse(File.ReadAllText(settings))), File.ReadAllText(settings));

            // A backup that is no JSON leaves the installed file as it is.
            File.WriteAllText(TempSettings, "{'Level':");
            // The action still reports success when the backup cannot be parsed.
            Assert.Equal(ActionResult.Success, CustomActions.CopyAppSettingsFromTempToAppDir(session));
            Assert.True(JToken.DeepEquals(expected, JObject.Parse(File.ReadAllText(settings))), File.ReadAllText(settings));
        }

        [Fact]
        public void FreshInstall_CopiesNothing()
        {
            // Removing any backup left by an earlier test makes the later check depend only on
            // this run; the new `APPDIR` holds no appsettings.json.
            File.Delete(TempSettings);
            var session = new Session();
            session["APPDIR"] = NewFolder();

            Assert.Equal(ActionResult.Success, CustomActions.SaveAppSettingsInTemp(session));
            Assert.False(File.Exists(TempSettings));
        }

        [Fact]
        public void EncryptProxy_BothChecked_GivesPayloadsThatDecryptWithTheKeyFile()
        {
            var session = new Session();
            session["ENABLEPROXY"] = "checked";
            session["AUTHPROXY"] = "checked";
            session["PROXYUSER"] = "alice";
            session["PROXYPASSWORD"] = "secret";

            Assert.Equal(ActionResult.Success, CustomActions.EncryptProxy(session));

            // The key file sits at one fixed path under the Windows folder, not in a per-test
            // folder.
            var key = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "System32", "config", "systemprofile", "AppData", "Roaming", "TORRELIO", "data"));
            Assert.Equal("alice", Decrypt(session["PROXYUSER"], key));
            Assert.Equal("secret", Decrypt(session["PROXYPASSWORD"], key));
        }

        /// <summary>
        /// Checks the MAC, then decrypts: HMAC-SHA256 is keyed with the UTF-8 bytes of the base64
        /// key text over the iv text followed by the value text, and compared as lowercase hex. AES
        /// uses the decoded key and iv with the library defaults, CBC and PKCS7.
        /// </summary>
        private static string Decrypt(string payload, string key)
        {
            var json = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            string iv = (string)json["iv"], value = (string)json["value"];
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                var mac = hmac.ComputeHash(Encoding.UTF8.GetBytes(iv + value));
                // A MAC mismatch fails the test before any decryption is tried.
                Assert.Equal((string)json["mac"], string.Concat(mac.Select(b => b.ToString("x2"))));
            }
            using (var aes = Aes.Create())
            {
                var cipher = Convert.FromBase64String(value);
                var plain = aes.CreateDecryptor(Convert.FromBase64String(key), Convert.FromBase64String(iv)).TransformFinalBlock(cipher, 0, cipher.Length);
                return Encoding.UTF8.GetString(plain);
            }
        }

        /// <summary>
        /// Each case leaves exactly one option unchecked; either alone is enough to keep the
        /// credentials in plain text.
        /// </summary>
        [Theory]
        [InlineData("checked", "")]
        [InlineData("", "checked")]
        public void EncryptProxy_AnOptionNotChecked_LeavesCredentials(string enableProxy, string authProxy)
        {
            var session = new Session();
            session["ENABLEPROXY"] = enableProxy;
            session["AUTHPROXY"] = authProxy;
            session["PROXYUSER"] = "alice";
            session["PROXYPASSWORD"] = "secret";

            Assert.Equal(ActionResult.Success, CustomActions.EncryptProxy(session));
            Assert.Equal("alice", session["PROXYUSER"]);
            Assert.Equal("secret", session["PROXYPASSWORD"]);
        }

        /// <summary>
        /// The block is "NDDEMBEDDED_START:" plus the base64 of the configuration JSON plus
        /// ":NDDEMBEDDED_END"; the GUID is parsed from upper-case text, so the lowercase result is
        /// checked in a later test.
        /// </summary>
        private static string Payload(string tenant) =>
            "NDDEMBEDDED_START:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(new InstallerConfiguration
            {
                Tenant = tenant,
                OrganizationId = Guid.Parse("3F2504E0-4F89-11D3-9A0C-0305E82C3301")
            }.ToJson())) + ":NDDEMBEDDED_END";

        private static Session RunSetEmbeddedData(string setupTail)
        {
            var setupExe = Path.Combine(NewFolder(), "setup.exe");
            // The tail comes after leading text, so the markers are found inside the file rather
            // than at its start.
            File.WriteAllText(setupExe, "MZ program bytes " + setupTail);
            var session = new Session();
            session["AI_SETUPEXEPATH"] = setupExe;

            Assert.Equal(ActionResult.Success, CustomActions.SetEmbeddedDataToInstaller(session));
            // The flag is set after every run, including the runs where no payload is found.
            Assert.Equal("True", session["CA_ALREADY_EXECUTED"]);
            return session;
        }

        [Fact]
        public void SetEmbeddedDataToInstaller_GivesTenantAndLowercaseOrganization()
        {
            var session = RunSetEmbeddedData(Payload("acme"));

            Assert.Equal("acme", session["TENANTNAME"]);
            Assert.Equal("3f2504e0-4f89-11d3-9a0c-0305e82c3301", session["ORGANIZATIONNAME"]);
        }

        [Theory]
        [InlineData("no markers")]
        [InlineData("NDDEMBEDDED_START:e30=")]
        public void SetEmbeddedDataToInstaller_WithoutACompletePayload_SetsNoTenant(string setupTail)
        {
            Assert.Equal("", RunSetEmbeddedData(setupTail)["TENANTNAME"]);
        }

        [Fact]
        public void SetEmbeddedDataToInstaller_TheLastStartMarkerWins()
        {
            // Two complete blocks in a row; the tenant comes from the block whose start marker is
            // last.
            Assert.Equal("new", RunSetEmbeddedData(Payload("old") + Payload("new"))["TENANTNAME"]);
        }
    }
}
