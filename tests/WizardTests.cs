/*
 * Exercises the setup wizard form directly: ProcessInputFiles sorting dropped paths into skills, a
 * reference config and errors; the detect screen's key and mode choices on an existing install;
 * PerformLiveAnalysis building dependency rows from pending skills; and ExportJournals zipping run
 * logs. Skill, also used by EngineTests, writes a skill folder whose SKILL.md gives the name and
 * the text the form reads tool needs from. Each test resets the home through Support first, and
 * none runs the engine.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Quadatec.Setup.Tests
{
    public class WizardTests
    {
        /// <summary>Writes a skill folder holding only its SKILL.md.</summary>
        internal static string Skill(string parent, string folder, string manifest)
        {
            // Returns the full folder path so callers can drop the folder itself as input.
            string dir = Directory.CreateDirectory(Path.Combine(parent, folder)).FullName;
            File.WriteAllText(Path.Combine(dir, "SKILL.md"), manifest);
            return dir;
        }

        [Fact]
        public void DroppedFilesBecomeSkillsAndReferenceConfig()
        {
            string input = Support.ResetHome();
            string alpha = Skill(input, "alpha", "name: alpha\nRuns a python script.");
            string beta = Path.Combine(input, "beta-skill.zip");
            // Passing true puts the beta folder inside the zip, so the manifest sits one level
            // down; its name is written in quotes.
            ZipFile.CreateFromDirectory(Skill(Path.Combine(input, "zipped"), "beta", "name: \"beta\"\nExport to PDF."), beta, CompressionLevel.Fastest, true);
            string noManifest = Path.Combine(input, "readme.zip");
            // A zip of an empty folder has no SKILL.md, so it is rejected.
            ZipFile.CreateFromDirectory(Directory.CreateDirectory(Path.Combine(input, "readme")).FullName, noManifest);
            string config = Path.Combine(input, "reference.jsonc");
            File.WriteAllText(config, "{}");
            string notes = Path.Combine(input, "notes.txt");
            File.WriteAllText(notes, "notes");

            using (var form = new SetupWizardForm())
            {
                form.Show();
                // Five inputs: a skill folder, a skill zip, a .jsonc taken as the reference
                // config, a text file and a zip without a manifest; the last two become errors, in
                // input order.
                form.ProcessInputFiles(new[] { alpha, beta, config, notes, noManifest }, null, false);
                // Each entry shows Name, NeedsPython, NeedsPandoc and IsDirectory: the folder
                // mentions python, the zip mentions PDF.
                Assert.Equal(new[] { "alpha:True:False:True", "beta:False:True:False" },
                    form.ValidatedSkills.Select(s => s.Name + ":" + s.NeedsPython + ":" + s.NeedsPandoc + ":" + s.IsDirectory));
                Assert.Equal(config, Support.Field<string>(form, "customConfigFile"));
                Assert.Equal(2, form.LastValidationErrors.Count);
                Assert.Contains("notes.txt", form.LastValidationErrors[0]);
                Assert.Contains("readme.zip", form.LastValidationErrors[1]);
                // The upgrade drop label sums up the config plus the skill count and names.
                Assert.Equal("✓ Конфиг + Навыки (2): alpha, beta", Support.Field<Label>(form, "lblDropUpgrade").Text);

                // The same name in another case replaces the earlier skill.
                string again = Skill(Path.Combine(input, "again"), "alpha", "name: ALPHA\nPlain notes only.");
                // ALPHA matches alpha ignoring case, so the old entry is dropped and the new one
                // appended at the end with its own path and casing.
                form.ProcessInputFiles(new[] { again }, null, false);
                Assert.Empty(form.LastValidationErrors);
                Assert.Equal(new[] { "beta", "ALPHA" }, form.ValidatedSkills.Select(s => s.Name));
                Assert.Equal(again, form.ValidatedSkills[1].SourcePath);

                // Find searches the whole control tree and may return several buttons of that
                // name; exactly one must be visible.
                Button cancel = form.Controls.Find("cancelPendingSkills", true).Cast<Button>().Single(b => b.Visible);
                cancel.PerformClick();
                Assert.Empty(form.ValidatedSkills);
                Assert.False(cancel.Visible);
                // Clearing the pending skills hides the button and puts the skills drop label back
                // to its initial text.
                Assert.Equal("📁 Папка / ZIP навыков\nПеретащите папку сюда", Support.Field<Label>(form, "lblDropSkills").Text);
            }
        }

        [Fact]
        public void DetectScreenKeepsTheKeyAndModeChoicesApart()
        {
            Support.ResetHome();
            Support.InstallDesktop();
            Directory.CreateDirectory(Support.ConfigDir);
            File.WriteAllText(Support.ConfigFile, "{ \"providers\": { \"quadatec\": { \"settings\": { \"apiKey\": \"sk-old-key-0000\" } } } }");
            using (var form = new SetupWizardForm())
            {
                form.Show();
                Assert.True(Support.Field<Panel>(form, "screenDetect").Visible);
                // With an existing install and config the form opens on the detect screen, and the
                // key defaults to the one already in the config.
                Assert.Equal("sk-old-key-0000", Support.Call(form, "SelectedGatewayKey"));

                Support.Field<RadioButton>(form, "rbNewKey").PerformClick();
                Support.Field<TextBox>(form, "txtNewKeyUpgrade").Text = "sk-new-key-0001";
                Assert.True(Support.Field<RadioButton>(form, "rbMergeConfig").Checked);
                // The key choice and the config mode are separate radio groups, so switching from
                // merge to replace must keep the new key.
                Support.Field<RadioButton>(form, "rbReplaceConfig").PerformClick();
                Assert.Equal("sk-new-key-0001", Support.Call(form, "SelectedGatewayKey"));
            }
        }

        [Fact]
        public void AnalysisListsTheToolsThatPendingSkillsNeed()
        {
            string input = Support.ResetHome();
            using (var form = new SetupWizardForm())
            {
                form.PerformLiveAnalysis();
                // With no skills pending, the second row reports the environment ready and no tool
                // rows appear.
                Assert.Equal(new[] { "PowerShell / .NET Runtime|Уже установлено в системе", "Системное окружение OpenCode|Готово к работе" }, Rows(form));

                form.ProcessInputFiles(new[] { Skill(input, "plain", "name: plain\nJust notes here.") }, null, false);
                form.PerformLiveAnalysis();
                // A skill needing no tools gets one row saying so.
                Assert.Equal("Переданные навыки (plain)|Не требуют сторонних утилит", Rows(form)[1]);

                form.ProcessInputFiles(new[] { Skill(input, "docs", "name: docs\nConverts docx with pandoc.") }, null, false);
                form.PerformLiveAnalysis();
                // Tool rows name the skills that need them; plain needs nothing and is not listed.
                Assert.Equal(new[] { "PowerShell / .NET Runtime|Уже установлено в системе",
                    "Python 3 (Portable) — требуется для: docs|Требуется доустановка",
                    "Pandoc (Portable) — требуется для: docs|Требуется доустановка" }, Rows(form));
                // A tool still missing gets a checkbox as its row's first control, and an
                // installed one a label.
                Assert.IsType<CheckBox>(form.DepContainer.Controls[1].Controls[0]);

                // A portable Python in the per-user tools folder counts as installed.
                string python = Directory.CreateDirectory(Path.Combine(Support.Tools, "python")).FullName;
                File.WriteAllText(Path.Combine(python, "python.exe"), "#!/bin/sh\n");
                form.PerformLiveAnalysis();
                Assert.Equal("Python 3 (Portable) — требуется для: docs|Уже установлено в системе", Rows(form)[1]);
                Assert.IsType<Label>(form.DepContainer.Controls[1].Controls[0]);
            }
        }

        private static string[] Rows(SetupWizardForm form)
        {
            // Each row reads as its first two children's text, name and status, joined by a bar.
            return form.DepContainer.Controls.Cast<Control>().Select(row => row.Controls[0].Text + "|" + row.Controls[1].Text).ToArray();
        }

        [Fact]
        public void SavedJournalsHoldOnlyTheRunLogs()
        {
            string input = Support.ResetHome();
            using (var form = new SetupWizardForm())
            {
                // The form created its own log in this folder when it was constructed.
                string journals = Path.Combine(Support.LocalData, "Quadatec", "InstallerJournal");
                string own = Path.GetFileName(Support.Field<string>(form, "logFilePath"));
                string earlier = Guid.NewGuid().ToString("N") + ".log";
                File.WriteAllText(Path.Combine(journals, earlier), "earlier run\n");
                // Only logs named like the earlier one belong in the archive, so notes.log must be
                // skipped.
                File.WriteAllText(Path.Combine(journals, "notes.log"), "not a journal\n");
                string destination = Path.Combine(input, "journals.zip");
                // An existing archive at the destination is replaced.
                File.WriteAllText(destination, "an older archive");

                // ExportJournals is a static member reached through Support.Call.
                Support.Call(typeof(SetupWizardForm), "ExportJournals", journals, destination);

                using (var zip = ZipFile.OpenRead(destination))
                {
                    Assert.Equal(new[] { earlier, own }.OrderBy(n => n), zip.Entries.Select(e => e.FullName).OrderBy(n => n));
                    using (var reader = new StreamReader(zip.GetEntry(own).Open()))
                        Assert.Contains("installer.start version=1.2.33.0", reader.ReadToEnd());
                }
                // Nothing but the archive is left in the input folder.
                Assert.Equal(new[] { destination }, Directory.GetFiles(input));
            }
        }
    }
}
