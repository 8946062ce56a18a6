/*
 * Tests the installer's profile-update flow against a local release channel. The Channel fixture
 * loads the separately configured build of the installer, reads the channel address from its
 * embedded ChannelSettings resource, and serves a temp folder on that port; Publish writes a
 * profile package and a channel.json offering it. Each test shows a form of that build, runs
 * RunEngine in profile-update mode or Main with /apply-update, and answers every message box
 * through a WinForms timer while collecting their texts. The user's config and the baseline, the
 * last installed profile, then show whether a three-way merge ran or nothing changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace Quadatec.Setup.Tests
{
    /// <summary>
    /// The release channel that the channel-configured build of the installer (tests/bin/.../channel/)
    /// reads, served at the address that build embeds.
    /// </summary>
    public sealed class Channel : IDisposable
    {
        /// <summary>
        /// The wizard type of the channel build rather than of the build the tests reference, so
        /// forms made from it use the embedded channel.
        /// </summary>
        public readonly Type FormType;
        /// <summary>
        /// A fresh folder per fixture, deleted again in Dispose.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "quadatec-channel-" + Guid.NewGuid().ToString("N"));
        private readonly Server server;

        public Channel()
        {
            // Loads the channel build by its exact path next to the test binaries.
            Assembly configured = Assembly.LoadFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "channel", "setup-quadatec.exe"));
            FormType = configured.GetType("Quadatec.Setup.SetupWizardForm");
            string settings = new StreamReader(configured.GetManifestResourceStream("Quadatec.ChannelSettings")).ReadToEnd();
            // Only the port of the embedded uri is used: the server listens on it, so the build's
            // requests reach this folder.
            var uri = new Uri((string)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(settings)["uri"]);
            Directory.CreateDirectory(Folder);
            server = Server.Folder(Folder, uri.Port);
        }

        /// <summary>Publishes a profile package and a channel.json that offers it, and an installer whose hash is "00".</summary>
        public void Publish(string version, string config, string needsInstaller = "1.2.33", string sha256 = null, string installer = "1.2.33")
        {
            // The profile is staged in a folder, zipped as profile-<version>.zip, and the staging
            // folder removed; an older zip of the same version is deleted first because
            // CreateFromDirectory will not overwrite a file.
            string source = Directory.CreateDirectory(Path.Combine(Folder, "profile")).FullName;
            File.WriteAllText(Path.Combine(source, "profile.json"), "{\"version\": \"" + version + "\"}");
            File.WriteAllText(Path.Combine(source, "opencode.jsonc"), config);
            string package = Path.Combine(Folder, "profile-" + version + ".zip");
            File.Delete(package);
            ZipFile.CreateFromDirectory(source, package);
            Directory.Delete(source, true);
            // Unless a hash is passed in, the package's SHA-256 is advertised as hex with the
            // dashes removed, so "AB-CD" becomes "ABCD"; passing another value makes verification
            // of the download fail.
            using (var sha = SHA256.Create())
                sha256 = sha256 ?? BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(package))).Replace("-", "");
            // The profile's installer field is the lowest installer version the profile accepts;
            // the default 1.2.33 matches this build, while 1.3.0 withholds the offer.
            File.WriteAllText(Path.Combine(Folder, "channel.json"), "{\"installer\": {\"version\": \"" + installer + "\", \"path\": \"setup-quadatec.exe\", \"sha256\": \"00\"}, " +
                "\"profile\": {\"version\": \"" + version + "\", \"path\": \"profile-" + version + ".zip\", \"sha256\": \"" + sha256 + "\", \"installer\": \"" + needsInstaller + "\"}}");
        }

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(Folder, true);
        }
    }

    public class ProfileUpdateTests : IClassFixture<Channel>
    {
        /// <summary>
        /// Base and Newer differ only in model and theme, so a merge result shows which side each
        /// key came from.
        /// </summary>
        private const string Base = "{ \"model\": \"quadatec/cx/gpt-6.2-sol\", \"theme\": \"light\", \"providers\": { \"quadatec\": { \"settings\": { \"apiKey\": \"\" } } } }";
        private const string Newer = "{ \"model\": \"quadatec/cx/gpt-6.3-sol\", \"theme\": \"dark\", \"providers\": { \"quadatec\": { \"settings\": { \"apiKey\": \"\" } } } }";
        private const string Latest = "У вас последняя версия — обновлений нет.";
        private readonly Channel channel;

        public ProfileUpdateTests(Channel channel)
        {
            this.channel = channel;
        }

        /// <summary>
        /// Makes the call while a timer gives every message box the answer, and returns the messages shown.
        /// </summary>
        private static List<string> Answering(DialogResult answer, Action call)
        {
            // The timer ticks through the message loop a modal box keeps running, so it can find
            // each open box, read its text from the private msgbox_text field and close it by
            // setting DialogResult.
            var messages = new List<string>();
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (sender, args) =>
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(open => open.GetType().Name == "MessageBoxForm").ToArray())
                    {
                        messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box));
                        box.DialogResult = answer;
                    }
                };
                timer.Start();
                // The call runs synchronously here; the timer is disposed once it returns, so it
                // never answers boxes of later calls.
                call();
            }
            return messages;
        }

        /// <summary>Runs the engine in profile-update mode as RunProfileUpdate does.</summary>
        private static List<string> CheckForUpdates(Form form, DialogResult answer)
        {
            return Answering(answer, () => Support.Call(form, "RunEngine", null, null, "profile-update"));
        }

        private Form ConfiguredForm()
        {
            // Created through Activator because the type belongs to the channel build and cannot
            // be named at compile time.
            var form = (Form)Activator.CreateInstance(channel.FormType);
            form.Show();
            return form;
        }

        /// <summary>An install of profile 1.0.0 whose user changed the model and holds a key.</summary>
        private static void InstalledProfile()
        {
            Support.ResetHome();
            Directory.CreateDirectory(Support.Baseline);
            File.WriteAllText(Path.Combine(Support.Baseline, "profile.json"), "{\"version\": \"1.0.0\"}");
            File.WriteAllText(Path.Combine(Support.Baseline, "opencode.jsonc"), Base);
            Directory.CreateDirectory(Support.ConfigDir);
            // The user's config differs from the baseline in model and has a key filled in, so a
            // correct merge keeps both.
            File.WriteAllText(Support.ConfigFile, Base.Replace("quadatec/cx/gpt-6.2-sol", "mine/own-model").Replace("\"apiKey\": \"\"", "\"apiKey\": \"sk-user-key-0001\""));
        }

        [Fact]
        public void BuildWithoutChannelSaysItIsNotConfigured()
        {
            Support.ResetHome();
            // The test build has no channel, so the only message says the channel is not
            // configured.
            using (var form = Support.ShownForm())
                Assert.Equal(new[] { "Канал обновлений не настроен в этой сборке." }, CheckForUpdates(form, DialogResult.OK));
        }

        [Fact]
        public void NoOfferWhenCurrentOrWhenTheInstallerIsTooOld()
        {
            // Without a baseline the installed profile is the legacy package the build embeds: 1.0.0.
            Support.ResetHome();
            channel.Publish("1.0.0", Newer);
            using (var form = ConfiguredForm())
                Assert.Equal(new[] { Latest }, CheckForUpdates(form, DialogResult.Yes));

            // The offer needs installer 1.3.0, newer than this build, so it is withheld with a
            // message asking for a newer installer.
            channel.Publish("1.1.0", Newer, needsInstaller: "1.3.0");
            using (var form = ConfiguredForm())
                Assert.Equal(new[] { "Для нового профиля нужна более новая версия установщика." }, CheckForUpdates(form, DialogResult.Yes));
        }

        [Fact]
        public void OfferDeferredChangesNothingAndAppliedMergesThreeWays()
        {
            InstalledProfile();
            string before = File.ReadAllText(Support.ConfigFile);
            channel.Publish("1.1.0", Newer);
            using (var form = ConfiguredForm())
            {
                // Answering No defers the offer: the latest-version message follows it and the log
                // records status unchanged.
                var messages = CheckForUpdates(form, DialogResult.No);
                Assert.StartsWith("Доступна новая конфигурация: 1.0.0 → 1.1.0.", messages[0]);
                Assert.Equal(Latest, messages[1]);
                Assert.Contains("profile-update.result status=unchanged", File.ReadAllText(Support.Field<string>(form, "logFilePath")));
            }
            Assert.Equal(before, File.ReadAllText(Support.ConfigFile));

            using (var form = ConfiguredForm())
                Assert.StartsWith("Конфигурация приведена к актуальному профилю 1.1.0.", CheckForUpdates(form, DialogResult.Yes)[1]);
            var config = Support.Json(Support.ConfigFile);
            // Three-way merge against the baseline: the model the user changed keeps the user's
            // value, the theme the user left alone takes the new profile's, and the key survives.
            Assert.Equal("mine/own-model", config["model"]);
            Assert.Equal("dark", config["theme"]);
            Assert.Equal("sk-user-key-0001", Support.Setting(config, "providers", "quadatec", "settings", "apiKey"));
            // The baseline moves to 1.1.0 only after the applied update.
            Assert.Equal("{\"version\": \"1.1.0\"}", File.ReadAllText(Path.Combine(Support.Baseline, "profile.json")));
        }

        [Fact]
        public void RelaunchAfterSelfUpdateContinuesTheProfileUpdate()
        {
            Support.ResetHome();
            Support.InstallDesktop();
            channel.Publish("1.0.0", Newer);
            // Main runs its own message loop until the wizard closes, so a second timer checks the
            // log and closes the window.
            var messages = Answering(DialogResult.OK, () =>
            {
                // The window closes once the update is over (or after a minute), so Main returns.
                var watch = System.Diagnostics.Stopwatch.StartNew();
                using (var close = new Timer { Interval = 100 })
                {
                    close.Tick += (sender, args) =>
                    {
                        foreach (Form wizard in Application.OpenForms.Cast<Form>().Where(open => open.GetType() == channel.FormType).ToArray())
                        {
                            string log = File.ReadAllText(Support.Field<string>(wizard, "logFilePath"));
                            // Since && binds tighter than ||, this reads: error, or finished while
                            // on screen index 1, or more than a minute elapsed.
                            if (log.Contains("profile-update.error") || log.Contains("profile-update.finished") && Support.Field<int>(wizard, "currentScreenIndex") == 1 || watch.Elapsed.TotalMinutes > 1)
                                wizard.Close();
                        }
                    };
                    close.Start();
                    // The /apply-update argument makes Main continue with the profile update; with
                    // 1.0.0 published nothing is newer, so one message follows.
                    Support.Call(channel.FormType, "Main", (object)new[] { "/apply-update" });
                }
            });
            // A single box carries both the installer version notice and the latest-version text.
            Assert.Equal(new[] { "Установщик обновлён до версии 1.2.33.0. " + Latest }, messages);
        }

        [Fact]
        public void DownloadsWithAnotherHashChangeNothing()
        {
            InstalledProfile();
            string before = File.ReadAllText(Support.ConfigFile);
            // A hash of 64 zeros cannot match the package, so the update throws and neither the
            // config nor the baseline changes.
            channel.Publish("1.1.0", Newer, sha256: new string('0', 64));
            using (var form = ConfiguredForm())
                Assert.Throws<InvalidOperationException>(() => CheckForUpdates(form, DialogResult.Yes));
            Assert.Equal(before, File.ReadAllText(Support.ConfigFile));
            Assert.Equal("{\"version\": \"1.0.0\"}", File.ReadAllText(Path.Combine(Support.Baseline, "profile.json")));

            // A newer installer is downloaded and checked, and one with another hash is not started.
            channel.Publish("1.1.0", Newer, installer: "1.2.34");
            using (var form = ConfiguredForm())
            {
                Assert.Equal(new[] { "Не удалось скачать обновление установщика. Проверьте подключение и повторите попытку позже." },
                    CheckForUpdates(form, DialogResult.Yes));
                Assert.Contains("self-update.offer version=1.2.34", File.ReadAllText(Support.Field<string>(form, "logFilePath")));
            }
            // No file for the failed installer is left in the per-user installer folder.
            Assert.False(File.Exists(Path.Combine(Support.LocalData, "Quadatec", "Installer", "setup-quadatec-v1.2.34.exe")));
        }
    }
}
