/*
 * Drives the installer engine end to end through Support.RunEngine on a shown form, in replace,
 * merge, remove and purge modes, and checks both the step history it returns and the files left
 * under the test home. Every test first calls Support.ResetHome, so no files carry over between
 * tests. The Mirror class fixture is shared by all tests and serves the downloads; the failure
 * test deletes one archive from it and rebuilds it in a finally block. Skills placed in the
 * config's skills folder decide which tools the engine downloads.
 */
using System;
using System.IO;
using Xunit;

namespace Quadatec.Setup.Tests
{
    /// <summary>
    /// xUnit builds one Mirror for the whole class and hands it to the constructor, so changes to
    /// its folder affect later tests unless undone.
    /// </summary>
    public class EngineTests : IClassFixture<Mirror>
    {
        /// <summary>
        /// Install runs pass this key, and the tests expect it written unchanged into
        /// providers.quadatec.settings.apiKey.
        /// </summary>
        private const string Key = "sk-engine-test-0001";
        private readonly Mirror mirror;

        public EngineTests(Mirror mirror)
        {
            this.mirror = mirror;
        }

        [Fact]
        public void FreshInstallWritesTheKeyAndInstallsWhatSkillsNeed()
        {
            Support.ResetHome();
            // The manifest mentions python but nothing about PDF or pandoc, so the engine must
            // fetch Python and skip pandoc, as the final two assertions check.
            WizardTests.Skill(Path.Combine(Support.ConfigDir, "skills"), "report", "name: report\nBuilds reports with python.");
            using (var form = Support.ShownForm())
            {
                // An empty reference path means no reference config is given.
                var history = Support.RunEngine(form, Key, "", "replace");
                Assert.Contains("OpenCode Desktop установлен", history);
                Assert.Contains("Готово: python", history);
                Assert.Contains("Настройки сохранены и проверены", history);
            }
            Assert.True(File.Exists(Support.DesktopExe));
            Assert.True(File.Exists(Path.Combine(Support.Home, "Desktop", "OpenCode.lnk")));
            var config = Support.Json(Support.ConfigFile);
            Assert.Equal(Key, Support.Setting(config, "providers", "quadatec", "settings", "apiKey"));
            Assert.Equal("quadatec/cx/gpt-6.2-sol", config["model"]);
            // A fresh install records a baseline: the profile version marker and the
            // opencode.jsonc it was built from, which the profile-update tests treat as the
            // installed profile.
            Assert.Equal("{\"version\": \"1.0.0\"}", File.ReadAllText(Path.Combine(Support.Baseline, "profile.json")).Trim());
            Assert.True(File.Exists(Path.Combine(Support.Baseline, "opencode.jsonc")));
            Assert.True(File.Exists(Path.Combine(Support.Tools, "python", "python.exe")));
            Assert.False(Directory.Exists(Path.Combine(Support.Tools, "pandoc")));
        }

        [Fact]
        public void MergeKeepsTheUsersOwnKeysAndTakesTheReference()
        {
            string input = Support.ResetHome();
            Support.InstallDesktop();
            Directory.CreateDirectory(Support.ConfigDir);
            // The existing config is JSONC with line and block comments and trailing commas, so
            // the merge must accept that dialect; it holds an old key, user-only theme and
            // timeout, and a model the reference overrides.
            File.WriteAllText(Support.ConfigFile, "// mine\n{\n  \"model\": \"mine/own\", /* the reference's wins */\n  \"theme\": \"dark\",\n" +
                "  \"providers\": { \"quadatec\": { \"settings\": { \"apiKey\": \"sk-old-key-0000\", \"timeout\": 30, }, }, },\n}\n");
            string reference = Path.Combine(input, "reference.jsonc");
            // The reference's empty apiKey must not clear the key: the key passed to RunEngine
            // wins over both files.
            File.WriteAllText(reference, "{ \"model\": \"quadatec/cx/gpt-6.2-sol\", \"share\": \"disabled\", \"providers\": { \"quadatec\": { \"settings\": { \"apiKey\": \"\" } } } }");
            using (var form = Support.ShownForm())
                Support.RunEngine(form, Key, reference, "merge");
            var config = Support.Json(Support.ConfigFile);
            // Keys in both files take the reference value, keys only in the user's file survive,
            // and keys only in the reference are added.
            Assert.Equal("quadatec/cx/gpt-6.2-sol", config["model"]);
            Assert.Equal("dark", config["theme"]);
            Assert.Equal("disabled", config["share"]);
            Assert.Equal(30, Support.Setting(config, "providers", "quadatec", "settings", "timeout"));
            Assert.Equal(Key, Support.Setting(config, "providers", "quadatec", "settings", "apiKey"));
            // An upgrade of an existing install records no baseline.
            Assert.False(Directory.Exists(Support.Baseline));
        }

        [Fact]
        public void RemoveKeepsTheConfigurationAndPurgeDeletesIt()
        {
            Support.ResetHome();
            using (var form = Support.ShownForm())
                Support.RunEngine(form, Key, "", "replace");
            // Remove with no key or reference runs only the desktop removal step, so the history
            // is exactly its start and done entries.
            using (var form = Support.ShownForm())
                Assert.Equal(new[] { "Выполняется: desktop removal", "Готово: desktop removal" }, Support.RunEngine(form, "", "", "remove"));
            Assert.False(Directory.Exists(Path.GetDirectoryName(Support.DesktopExe)));
            Assert.False(File.Exists(Path.Combine(Support.Home, "Desktop", "OpenCode.lnk")));
            // Remove deletes the program and its shortcut but keeps the config and the baseline.
            Assert.True(File.Exists(Support.ConfigFile));
            Assert.True(Directory.Exists(Support.Baseline));

            Directory.CreateDirectory(Support.Tools);
            using (var form = Support.ShownForm())
                Support.RunEngine(form, "", "", "purge");
            // Purge removes the config folder, the program's local data folder and the baseline.
            Assert.False(Directory.Exists(Support.ConfigDir));
            Assert.False(Directory.Exists(Path.Combine(Support.LocalData, "OpenCode")));
            Assert.False(Directory.Exists(Support.Baseline));
        }

        [Fact]
        public void FailedDownloadEndsTheEngineWithAnError()
        {
            Support.ResetHome();
            WizardTests.Skill(Path.Combine(Support.ConfigDir, "skills"), "export", "name: export\nExports to PDF.");
            // With this archive gone from the mirror, the download for the PDF-exporting skill
            // fails.
            File.Delete(Path.Combine(mirror.Folder, "pandoc-3.6-windows-x86_64.zip"));
            try
            {
                using (var form = Support.ShownForm())
                {
                    // RunEngine surfaces the failure as InvalidOperationException, yet the form's
                    // history still names the failing tool and the log file records exit code 1.
                    Assert.Throws<InvalidOperationException>(() => Support.RunEngine(form, Key, "", "replace"));
                    Assert.Contains("Ошибка установки: pandoc", Support.History(form));
                    Assert.Contains("engine.exit code=1", File.ReadAllText(Support.Field<string>(form, "logFilePath")));
                }
                // The failure stops the run before settings are saved, so no config file is left
                // behind.
                Assert.False(File.Exists(Support.ConfigFile));
            }
            finally
            {
                // Rebuilds the mirror's files so the shared fixture is complete for the other
                // tests, whether or not the assertions passed.
                mirror.Make();
            }
        }
    }
}
