/*
 * The installer's and the key window's jobs: Program.Install, KeyForm's save button, removal and
 * the rules that Credentials.Save applies to what the window sends. The test command points
 * LocalApplicationData at a temporary folder, so Install never touches the user's own copy.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace SubtitulosEnEspanol.Tests {
    public class SetupTests {
        /// <summary>
        /// Walks the tree depth-first, each control before its children, so controls inside nested
        /// containers are found too.
        /// </summary>
        static IEnumerable<Control> All(Control parent) { return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child))); }

        [Fact]
        public void InstallWritesTheManifestAndRegistersIt() {
            const string KeyPath = @"Software\Google\Chrome\NativeMessagingHosts\" + Program.HostName;
            object previous;
            // Keeps the current default value (null if the key or value is missing) so the finally
            // block can restore it.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath)) previous = key == null ? null : key.GetValue("");
            try {
                // An id that is not 32 letters from a to p is refused with the code
                // "installation".
                Assert.Equal("installation", Assert.Throws<HostError>(() => Program.Install("not-an-id")).Code);
                Program.Install("abcdefghijklmnopabcdefghijklmnop");
                string manifest = Path.Combine(Program.Root, Program.HostName + ".json");
                var written = (Dictionary<string, object>)Program.Json.DeserializeObject(File.ReadAllText(manifest));
                Assert.Equal(Path.Combine(Program.Root, "Conector.exe"), written["path"]);
                Assert.True(File.Exists((string)written["path"]));
                // The fixed origin comes first, then the given id's origin, each with a trailing
                // slash.
                Assert.Equal(new object[] { "chrome-extension://lkmeiocpmbfngmhaghepbhjbpabcikdo/", "chrome-extension://abcdefghijklmnopabcdefghijklmnop/" }, written["allowed_origins"]);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath)) Assert.Equal(manifest, key.GetValue(""));
            } finally {
                // The registry is the user's own, so the earlier registration is put back.
                if (previous == null) Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
                else using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath)) key.SetValue("", previous);
            }
        }

        [Fact]
        public void KeyWindowSavesTheKeyAndRegionAndRemovalDeletesThem() {
            Credentials keys = HostTests.NewKeys();
            using (var form = new KeyForm(keys, "azure")) {
                form.Show();
                All(form).Single(control => control.AccessibleName == "Clave API").Text = " azure-key-1 ";
                All(form).Single(control => control.AccessibleName == "Región del recurso de Azure").Text = "WestEurope";
                All(form).OfType<Button>().Single(button => button.Text == "Guardar clave").PerformClick();
            }
            Credential stored = keys.Read("azure");
            Assert.Equal("azure-key-1", stored.Key);
            Assert.Equal("westeurope", stored.Location);
            // After Remove, Read returns null rather than throwing.
            keys.Remove("azure");
            Assert.Null(keys.Read("azure"));
        }

        [Fact]
        public void SaveRejectsBadKeysAndRegions() {
            Credentials keys = HostTests.NewKeys();
            // Refused in turn: a key with spaces, a key that is too short, azureSpeech with no
            // region, and a region containing a space.
            Assert.Throws<HostError>(() => keys.Save("deepl", new Credential { Key = "two words here", Location = "" }));
            Assert.Throws<HostError>(() => keys.Save("deepl", new Credential { Key = "short", Location = "" }));
            Assert.Throws<HostError>(() => keys.Save("azureSpeech", new Credential { Key = "speech-key-1", Location = "" }));
            Assert.Throws<HostError>(() => keys.Save("azure", new Credential { Key = "azure-key-1", Location = "west europe" }));
            // Plain azure accepts an empty region and stores it as an empty string.
            keys.Save("azure", new Credential { Key = "azure-key-1", Location = "" });
            Assert.Equal("", keys.Read("azure").Location);
        }
    }
}
