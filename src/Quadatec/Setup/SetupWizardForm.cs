/*
 * Runs a multi-screen installer wizard for a desktop app and its configuration. The constructor
 * probes for an installed executable and an existing config file, taking any saved API key from
 * it, then builds six panels that ShowScreen switches between by index 1 to 6. The user enters a
 * key, a reference config and dropped skill folders or zips on screen 1 or 2; the key is checked
 * by GatewayKeyCheck, screen 3 lists tool needs, and StartExecution installs or uninstalls on a
 * background thread that updates the UI through Invoke. RunEngine starts PowerShell, feeds it
 * embedded scripts and parameters over standard input, and reads prefixed status lines back;
 * profile-update mode adds a reply protocol and can start SelfUpdate, which downloads, hash-checks
 * and relaunches a newer installer. Every event is appended under a lock to a per-run journal
 * file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Drawing;
using System.IO.Compression;

namespace Quadatec.Setup
{
    /// <summary>
    /// The window is both the application's only form and the host of all install, uninstall and
    /// update logic; Main creates one instance and Application.Run keeps it until it is closed.
    /// </summary>
    public class SetupWizardForm : Form
    {
        // Components declarations
        private Panel headerPanel;
        private Label titleLabel;
        private Label subtitleLabel;
        private Panel contentPanel;
        private Panel footerPanel;
        private Button btnCancel;
        private Button btnBack;
        private Button btnNext;

        // Screens
        private Panel screenDetect;
        /// <summary>
        /// rbUpgrade and rbUninstall are the only radio buttons placed directly in screenDetect, so
        /// they form one exclusive pair; the radios inside upgradeOptionsPanel and modeGroup belong
        /// to separate groups.
        /// </summary>
        private RadioButton rbUpgrade;
        private RadioButton rbUninstall;
        private Panel upgradeOptionsPanel;
        /// <summary>
        /// Keep-key and new-key share upgradeOptionsPanel as parent, so they exclude each other but
        /// stay independent of the merge/replace pair.
        /// </summary>
        private RadioButton rbKeepKey;
        private RadioButton rbNewKey;
        private TextBox txtNewKeyUpgrade;
        private Label lblDropUpgrade;
        /// <summary>
        /// Read by StartExecution: when the app is installed and this is checked the engine gets
        /// mode "merge", otherwise "replace".
        /// </summary>
        private RadioButton rbMergeConfig;
        private RadioButton rbReplaceConfig;
        /// <summary>
        /// Read by StartExecution to choose "purge" over "remove"; the rbUpgrade handler enables it
        /// only while uninstall is selected.
        /// </summary>
        private CheckBox chkPurgeData;

        private Panel screenInstall;
        private TextBox txtApiKey;
        private Button btnShowHideKey;
        /// <summary>
        /// Although declared with the install-screen fields, this drop zone is built and shown on
        /// the detect screen.
        /// </summary>
        private Panel dropZoneUpgrade;
        private Panel dropZoneConfig;
        private Label lblDropConfig;
        private Panel dropZoneSkills;
        private Label lblDropSkills;

        private Panel screenAnalysis;
        private Label lblAnalysisStatus;
        private Label lblAnalysisDetail;
        /// <summary>
        /// Emptied and refilled each time screen 3 is shown, with one docked row per dependency.
        /// </summary>
        private Panel pnlDepContainer;

        private Panel screenProgress;
        private Label lblProgressStage;
        private Label lblProgressDetail;
        /// <summary>
        /// Collects the described engine steps during a run; the error screen shows its last eight
        /// entries.
        /// </summary>
        private ListBox progressHistory;
        private ProgressBar progressBar;
        private Label lblProgressPercent;

        private Panel screenError;
        private Label lblErrorTitle;
        private Label lblErrorDesc;
        private TextBox txtErrorDetails;
        private Button btnOpenLog;
        private Button btnCopyError;
        private Button btnRetry;

        private Panel screenSuccess;
        private Panel dirBox;
        private Panel summaryBox;
        private Label lblWorkspaceDir;
        private Button btnOpenFolder;
        private Label lblSummaryInfo;
        private Button btnLaunch;
        private Button btnCloseSuccess;

        // State data
        private bool isAlreadyInstalled = false;
        /// <summary>
        /// Set by StartExecution so that screens 4, 5 and 6 can word their titles for uninstall or
        /// install.
        /// </summary>
        private bool isUninstallExecuted = false;
        /// <summary>
        /// Remembered from chkPurgeData at the start of an uninstall, because the progress and
        /// success texts differ for a full purge.
        /// </summary>
        private bool lastUninstallPurged = false;
        /// <summary>
        /// Lives in the header; ShowScreen enables it only on screen 1 when the app is installed,
        /// so a profile update cannot start during another run.
        /// </summary>
        private Button checkUpdates;
        /// <summary>
        /// True when the process was started with /apply-update; it triggers the automatic profile
        /// update on Shown and adds the installer-updated prefix to result messages.
        /// </summary>
        private readonly bool autoUpdateOnStart;
        /// <summary>
        /// Set for the duration of VerifySelectedKeyAsync; BtnNext_Click returns at once while it
        /// is true, so a second click cannot start a parallel check.
        /// </summary>
        private bool keyCheckInProgress;
        /// <summary>
        /// Holds the apiKey found in the existing config, or "" when there is no config, no key or
        /// the file could not be parsed.
        /// </summary>
        private string detectedKey = "";
        /// <summary>
        /// Path of the reference config passed to the engine; filled from the existing config at
        /// startup, from dropped or browsed .json/.jsonc files, or by the fallback in
        /// BtnNext_Click.
        /// </summary>
        private string customConfigFile = "";
        /// <summary>
        /// Skills accepted by ProcessInputFiles, kept unique by name ignoring case; a later drop
        /// with the same name replaces the earlier entry.
        /// </summary>
        private List<DetectedSkill> validatedSkills = new List<DetectedSkill>();
        /// <summary>
        /// 1 detect, 2 install, 3 analysis, 4 progress, 5 error, 6 success; BtnNext_Click and
        /// BtnBack_Click branch on it.
        /// </summary>
        private int currentScreenIndex = 1;
        /// <summary>
        /// A new GUID-named file per run; ExportJournals later collects only files named this way.
        /// </summary>
        private string logFilePath = "";
        /// <summary>
        /// Replaced on every ProcessInputFiles call with that call's errors, so callers passing
        /// showDialog false can read them afterwards.
        /// </summary>
        public List<string> LastValidationErrors = new List<string>();
        /// <summary>
        /// Serializes appends from the UI thread and worker threads, and keeps SaveJournals from
        /// zipping a file while a line is being written.
        /// </summary>
        private readonly object journalLock = new object();

        /// <summary>
        /// Windows Forms requires a single-threaded apartment on the UI thread, and clipboard and
        /// file dialogs depend on it.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Only the exact argument "/apply-update" turns on automatic update mode; SelfUpdate
            // starts the new installer with that argument.
            Application.Run(new SetupWizardForm(args != null && Array.IndexOf(args, "/apply-update") >= 0));
        }

        /// <summary>
        /// Without arguments the form behaves as a normal interactive install with no automatic
        /// update.
        /// </summary>
        public SetupWizardForm() : this(false)
        {
        }

        public SetupWizardForm(bool autoUpdate)
        {
            autoUpdateOnStart = autoUpdate;
            // Detection must run before the screens are built, because the builders read
            // detectedKey and customConfigFile to set initial texts, checked states and the
            // prefilled key.
            DetectInstalledEnvironment();
            InitializeSetupWindow();
            // An installed app opens on the detect screen, a fresh machine on the key and files
            // screen.
            ShowScreen(isAlreadyInstalled ? 1 : 2);
            // A relaunch after a self-update continues the profile update as soon as the window is
            // shown, but only when OpenCode is installed. RunProfileUpdate needs the controls, the
            // log path and, for the Invoke calls in RunEngine, the window handle.
            if (autoUpdateOnStart && isAlreadyInstalled) Shown += (s, e) => { WriteJournal("self-update.continue profile-update"); RunProfileUpdate(); };
        }

        private void InitializeSetupWindow()
        {
            this.Text = "Установщик Quadatec v" + typeof(SetupWizardForm).Assembly.GetName().Version.ToString(3);
            this.ClientSize = new Size(700, 560);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Font = new Font("Segoe UI", 9F, FontStyle.Regular);
            this.BackColor = Color.FromArgb(243, 243, 243);

            try
            {
                Assembly a = Assembly.GetExecutingAssembly();
                // A missing resource gives a null stream and the default icon stays; any error
                // while loading the icon is ignored.
                using (Stream iconStream = a.GetManifestResourceStream("Quadatec.Icon"))
                {
                    if (iconStream != null) { this.Icon = new Icon(iconStream); }
                }
            }
            catch {}

            // Log initialization
            string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quadatec", "InstallerJournal");
            // The journal folder is shared by every run; an exception here propagates out of the
            // constructor.
            Directory.CreateDirectory(logDir);
            // The "N" format gives 32 hex digits without dashes, the exact shape ExportJournals
            // checks with Guid.TryParseExact.
            logFilePath = Path.Combine(logDir, Guid.NewGuid().ToString("N") + ".log");
            // The first journal line records the full four-part assembly version.
            WriteJournal("installer.start version=" + typeof(SetupWizardForm).Assembly.GetName().Version);

            // Header panel
            headerPanel = new Panel() { Dock = DockStyle.Top, Height = 65, BackColor = Color.White, Padding = new Padding(24, 12, 24, 8) };
            titleLabel = new Label() { Text = "Установщик Quadatec", Font = new Font("Segoe UI", 12F, FontStyle.Bold), AutoSize = true, Location = new Point(24, 12) };
            subtitleLabel = new Label() { Text = "Быстрая настройка окружения и моделей Obtavan", ForeColor = Color.FromArgb(100, 100, 100), AutoSize = true, Location = new Point(25, 38) };
            headerPanel.Controls.Add(titleLabel);
            headerPanel.Controls.Add(subtitleLabel);

            // Footer panel
            footerPanel = new Panel() { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.FromArgb(243, 243, 243), Padding = new Padding(20, 12, 20, 12) };
            btnCancel = new Button() { Text = "Выйти из установщика", Size = new Size(160, 32), Location = new Point(480, 14) };
            btnCancel.Click += (s, e) => this.Close();
            // Its click handler decides per screen between uninstall, key verification and
            // starting the install.
            btnNext = new Button() { Text = "Далее", Size = new Size(110, 32), Location = new Point(355, 14), BackColor = Color.FromArgb(0, 103, 192), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnNext.FlatAppearance.BorderSize = 0;
            btnNext.Click += BtnNext_Click;
            btnBack = new Button() { Text = "Назад", Size = new Size(95, 32), Location = new Point(245, 14), Visible = false };
            btnBack.Click += BtnBack_Click;
            footerPanel.Controls.Add(btnCancel);
            footerPanel.Controls.Add(btnNext);
            footerPanel.Controls.Add(btnBack);
            Button btnSaveLogs = new Button { Text = "Сохранить журналы…", Size = new Size(175, 32), Location = new Point(20, 14) };
            // Available on every screen, so journals can be exported even after a failure.
            btnSaveLogs.Click += (s, e) => SaveJournals();
            footerPanel.Controls.Add(btnSaveLogs);
            checkUpdates = new Button { Text = "Проверить обновления", Size = new Size(175, 26), Location = new Point(490, 34) };
            // Set again by ShowScreen; this first value only matters until the first ShowScreen
            // call a few steps later.
            checkUpdates.Enabled = isAlreadyInstalled;
            // Starts the profile-update path of RunEngine instead of an install.
            checkUpdates.Click += (s, e) => RunProfileUpdate();
            headerPanel.Controls.Add(checkUpdates);
            // Position bottom action buttons from the current window width.
            footerPanel.Resize += (s, e) =>
            {
                // Buttons are right-aligned 25 px from the edge with 15 px gaps; at a 700 px wide
                // footer, Cancel (160) sits at 515, Next (110) at 390 and Back (95) at 280.
                int right = footerPanel.ClientSize.Width - 25;
                btnCancel.Location = new Point(right - btnCancel.Width, 14);
                btnNext.Location = new Point(btnCancel.Left - 15 - btnNext.Width, 14);
                btnBack.Location = new Point(btnNext.Left - 15 - btnBack.Width, 14);
            };

            // Content Panel
            contentPanel = new Panel() { Dock = DockStyle.Fill, Padding = new Padding(24, 16, 24, 16) };
            
            // contentPanel is added before the footer and header, so it is docked last and fills
            // only the area they leave.
            this.Controls.Add(contentPanel);
            this.Controls.Add(footerPanel);
            this.Controls.Add(headerPanel);

            // Build all wizard screens
            BuildScreenDetect();
            BuildScreenInstall();
            BuildScreenAnalysis();
            BuildScreenProgress();
            BuildScreenError();
            BuildScreenSuccess();
        }

        #region Environment Detection

        /// <summary>
        /// Sets isAlreadyInstalled from the executable's presence and, independently, loads the key
        /// from an existing config; neither step depends on the other.
        /// </summary>
        private void DetectInstalledEnvironment()
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string programExe = Path.Combine(localAppData, "Programs", "ai.opencode.desktop", "OpenCode.exe");
            // The per-user install location is checked first; only when it is absent is the
            // Program Files location used for the check.
            if (!File.Exists(programExe))
            {
                string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                programExe = Path.Combine(pf, "OpenCode", "OpenCode.exe");
            }

            string configDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "opencode");
            isAlreadyInstalled = File.Exists(programExe);

            string jsoncPath = Path.Combine(configDir, "opencode.jsonc");
            string jsonPath = Path.Combine(configDir, "opencode.json");
            // opencode.jsonc takes precedence over opencode.json when both exist.
            string existingCfg = File.Exists(jsoncPath) ? jsoncPath : (File.Exists(jsonPath) ? jsonPath : null);

            if (existingCfg != null)
            {
                // The path is kept even if parsing below fails, so the existing file still serves
                // as the default reference config.
                customConfigFile = existingCfg;
                try
                {
                    string cfgText = File.ReadAllText(existingCfg);
                    // Turns JSONC into JSON: each match is a string literal, a block comment or a
                    // line comment; strings are returned unchanged and comments become a space, so
                    // a "//" inside a string such as "a//b" survives because the string
                    // alternative consumes it first.
                    cfgText = Regex.Replace(cfgText, @"(?s)""(?:\\.|[^""\\])*""|/\*.*?\*/|//[^\r\n]*", m => m.Value.StartsWith("\"") ? m.Value : " ");
                    // Removes trailing commas before } or ], again skipping string literals, so
                    // [1,2,] becomes [1,2] while a string containing ",]" is left alone.
                    cfgText = Regex.Replace(cfgText, @"(?s)""(?:\\.|[^""\\])*""|,(?=\s*[}\]])", m => m.Value == "," ? "" : m.Value);
                    var serializer = new JavaScriptSerializer();
                    // JSON objects come back as Dictionary<string, object>, which ConfigObject
                    // relies on; a top-level array or invalid JSON throws and is swallowed below.
                    var obj = serializer.Deserialize<Dictionary<string, object>>(cfgText);
                    var providers = ConfigObject(obj, "providers");
                    // The key is looked up at providers.quadatec.settings.apiKey, then at
                    // providers.Obtavan.settings.apiKey. A missing level yields null and no key.
                    var quadatec = ConfigObject(providers, "quadatec") ?? ConfigObject(providers, "Obtavan");
                    var quadatecSettings = ConfigObject(quadatec, "settings");
                    object apiKeyObj;
                    if (quadatecSettings != null && quadatecSettings.TryGetValue("apiKey", out apiKeyObj))
                    {
                        // A non-string apiKey value, such as a number, yields an empty key.
                        this.detectedKey = apiKeyObj as string ?? "";
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Null-tolerant step down one level of parsed JSON: returns null when parent is null, the
        /// name is missing, or the value is not an object, so chained calls never throw.
        /// </summary>
        private static Dictionary<string, object> ConfigObject(Dictionary<string, object> parent, string name)
        {
            object value;
            return parent != null && parent.TryGetValue(name, out value) ? value as Dictionary<string, object> : null;
        }

        #endregion

        #region Screens Builders

        /// <summary>
        /// Builds screen 1, shown only when the app is installed: the keep/replace key choice, a
        /// drop zone for config and skill zips, the merge/replace mode and the uninstall option.
        /// </summary>
        private void BuildScreenDetect()
        {
            screenDetect = new Panel() { Dock = DockStyle.Fill, Visible = false };

            rbUpgrade = new RadioButton() { Text = "Обновить конфигурацию, модели и навыки", Checked = true, Location = new Point(10, 10), AutoSize = true, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
            Label lblUpgradeDescription = new Label() { Text = "Обновление ключа доступа, подключение свежих скиллов и безопасное слияние параметров.", ForeColor = Color.Gray, Location = new Point(30, 32), AutoSize = true };
            upgradeOptionsPanel = new Panel() { Location = new Point(25, 60), Size = new Size(610, 268), BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White, Padding = new Padding(12) };

            Label lblKeysUpgrade = new Label() { Text = "Ключ доступа:", Font = new Font("Segoe UI", 9.0F, FontStyle.Bold), Location = new Point(12, 10), AutoSize = true };
            bool hasKey = !string.IsNullOrEmpty(detectedKey);
            // MaskApiKey returns a fixed run of asterisks, so the label never shows any part of
            // the saved key.
            string maskedKeyUpgrade = MaskApiKey(detectedKey);
            string keyLabelUpgrade = hasKey ? "Использовать ранее добавленный ключ " + maskedKeyUpgrade : "Ключ не найден в конфигурации";

            // Without a saved key this option is disabled and unchecked, which leaves the new-key
            // option checked and its text box enabled.
            rbKeepKey = new RadioButton() { Text = keyLabelUpgrade, Checked = hasKey, Enabled = hasKey, Location = new Point(15, 32), AutoSize = true };
            if (!hasKey) rbKeepKey.ForeColor = Color.Gray;

            rbNewKey = new RadioButton() { Text = "Ввести ключ доступа:", Checked = !hasKey, Location = new Point(15, 55), AutoSize = true };
            txtNewKeyUpgrade = new TextBox() { Location = new Point(165, 53), Width = 315, Enabled = !hasKey };
            // The text box follows the new-key option, and focus moves there when the user
            // switches to it.
            rbNewKey.CheckedChanged += (s, e) => { txtNewKeyUpgrade.Enabled = rbNewKey.Checked; if (rbNewKey.Checked) txtNewKeyUpgrade.Focus(); };

            Label lblConfigUpgrade = new Label() { Text = "Эталонный файл конфигурации (обязательно):", Font = new Font("Segoe UI", 9.0F, FontStyle.Bold), Location = new Point(12, 85), AutoSize = true };
            dropZoneUpgrade = new Panel() { Location = new Point(15, 105), Size = new Size(575, 94), BackColor = Color.FromArgb(240, 246, 252), BorderStyle = BorderStyle.FixedSingle, AllowDrop = true };
            lblDropUpgrade = new Label() { Text = "📁 Перетащите сюда opencode.jsonc или архив навыков (.zip)", Location = new Point(10, 11), AutoSize = true, ForeColor = Color.FromArgb(0, 103, 192) };
            lblDropUpgrade.AutoSize = false; lblDropUpgrade.Size = new Size(465, 45); lblDropUpgrade.AutoEllipsis = true;
            Button btnBrowseUpgrade = new Button() { Text = "Обзор...", Size = new Size(80, 26), Location = new Point(485, 19) };
            btnBrowseUpgrade.Click += (s, e) => BrowseUpgradeFiles();
            dropZoneUpgrade.Controls.Add(lblDropUpgrade);
            dropZoneUpgrade.Controls.Add(btnBrowseUpgrade);
            // Dropped files go through ProcessInputFiles, which also refreshes this label.
            SetupDropTarget(dropZoneUpgrade, lblDropUpgrade);
            // Places a hidden cancel button that UpdateFilesLabel shows once at least one skill is
            // selected.
            AddPendingSkillControls(dropZoneUpgrade, 410, 54);

            Label lblModeUpgrade = new Label() { Text = "Режим обновления настроек:", Font = new Font("Segoe UI", 9.0F, FontStyle.Bold), Location = new Point(12, 210), AutoSize = true };
            // The mode choice has its own container: radio buttons that share a parent uncheck each
            // other, and the key choice above must stay independent of it.
            Panel modeGroup = new Panel() { Location = new Point(15, 234), Size = new Size(575, 24) };
            rbMergeConfig = new RadioButton() { Text = "Объединить со старыми", Checked = true, Location = new Point(0, 0), AutoSize = true };
            rbReplaceConfig = new RadioButton() { Text = "Заменить новым файлом целиком", Location = new Point(215, 0), AutoSize = true };
            modeGroup.Controls.Add(rbMergeConfig);
            modeGroup.Controls.Add(rbReplaceConfig);

            upgradeOptionsPanel.Controls.Add(lblKeysUpgrade);
            upgradeOptionsPanel.Controls.Add(rbKeepKey);
            upgradeOptionsPanel.Controls.Add(rbNewKey);
            upgradeOptionsPanel.Controls.Add(txtNewKeyUpgrade);
            upgradeOptionsPanel.Controls.Add(lblConfigUpgrade);
            upgradeOptionsPanel.Controls.Add(dropZoneUpgrade);
            upgradeOptionsPanel.Controls.Add(lblModeUpgrade);
            upgradeOptionsPanel.Controls.Add(modeGroup);

            // Shares screenDetect with rbUpgrade, so choosing it unchecks the upgrade option.
            rbUninstall = new RadioButton() { Text = "Удалить OpenCode Desktop", Location = new Point(10, 342), AutoSize = true, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
            Label lblUninstallDesc = new Label() { Text = "Полное удаление приложения с корректным закрытием запущенных процессов.", ForeColor = Color.Gray, Location = new Point(30, 364), AutoSize = true };
            chkPurgeData = new CheckBox() { Text = "Удалить также локальные настройки OpenCode", Location = new Point(30, 386), AutoSize = true, ForeColor = Color.FromArgb(196, 43, 28) };

            // Selecting either of the two top-level radios flips rbUpgrade, so this one handler
            // covers both: it enables the upgrade options or the purge box and turns Next into a
            // red "delete" button for uninstall.
            rbUpgrade.CheckedChanged += (s, e) =>
            {
                upgradeOptionsPanel.Enabled = rbUpgrade.Checked;
                chkPurgeData.Enabled = rbUninstall.Checked;
                btnNext.Text = rbUninstall.Checked ? "Удалить" : "Далее";
                btnNext.BackColor = rbUninstall.Checked ? Color.FromArgb(196, 43, 28) : Color.FromArgb(0, 103, 192);
            };

            screenDetect.Controls.Add(rbUpgrade);
            screenDetect.Controls.Add(lblUpgradeDescription);
            screenDetect.Controls.Add(upgradeOptionsPanel);
            screenDetect.Controls.Add(rbUninstall);
            screenDetect.Controls.Add(lblUninstallDesc);
            screenDetect.Controls.Add(chkPurgeData);

            contentPanel.Controls.Add(screenDetect);
        }

        /// <summary>
        /// Builds screen 2 for a fresh install: the masked key box, an optional config drop zone
        /// and a skills drop zone.
        /// </summary>
        private void BuildScreenInstall()
        {
            screenInstall = new Panel() { Dock = DockStyle.Fill, Visible = false };

            Label lblApiKey = new Label() { Text = "Персональный ключ доступа:", Font = new Font("Segoe UI", 9.0F, FontStyle.Bold), Location = new Point(10, 10), AutoSize = true };
            // PasswordChar hides the key while typing; the show/hide button toggles it.
            txtApiKey = new TextBox() { Location = new Point(12, 32), Width = 480, Height = 28, PasswordChar = '•' };
            // Prefilled when a config with a key was found, even though the app itself is not
            // installed.
            if (!string.IsNullOrEmpty(detectedKey)) txtApiKey.Text = detectedKey;
            
            btnShowHideKey = new Button() { Text = "Показать", Location = new Point(500, 31), Size = new Size(85, 26) };
            btnShowHideKey.Click += (s, e) =>
            {
                // Setting PasswordChar to '\0' shows the text in plain form.
                if (txtApiKey.PasswordChar == '•') { txtApiKey.PasswordChar = '\0'; btnShowHideKey.Text = "Скрыть"; }
                else { txtApiKey.PasswordChar = '•'; btnShowHideKey.Text = "Показать"; }
            };

            Label lblInitialCfg = new Label() { Text = "Файл конфигурации (необязательно, по умолчанию встроенный):", Font = new Font("Segoe UI", 9.0F, FontStyle.Bold), ForeColor = Color.FromArgb(0, 103, 192), Location = new Point(10, 75), AutoSize = true };
            dropZoneConfig = new Panel() { Location = new Point(12, 98), Size = new Size(285, 132), BackColor = Color.FromArgb(240, 246, 252), BorderStyle = BorderStyle.FixedSingle, AllowDrop = true };
            // A config found at startup is shown as already chosen, in green.
            string configText = !string.IsNullOrEmpty(customConfigFile) ? "✓ " + Path.GetFileName(customConfigFile) + " (эталон)" : "📄 opencode.jsonc / opencode.json\nПеретащите сюда эталонный файл";
            Color configColor = !string.IsNullOrEmpty(customConfigFile) ? Color.FromArgb(16, 124, 16) : Color.FromArgb(0, 103, 192);
            lblDropConfig = new Label() { Text = configText, Location = new Point(10, 12), AutoSize = true, ForeColor = configColor };
            Button btnBrowseCfg = new Button() { Text = "Обзор", Location = new Point(210, 42), Size = new Size(65, 25) };
            btnBrowseCfg.Click += (s, e) => BrowseConfigFile();
            dropZoneConfig.Controls.Add(lblDropConfig);
            dropZoneConfig.Controls.Add(btnBrowseCfg);
            SetupDropTarget(dropZoneConfig, lblDropConfig);

            Label lblSkillsOptional = new Label() { Text = "Кастомные навыки (опционально):", Font = new Font("Segoe UI", 9.0F, FontStyle.Bold), Location = new Point(310, 75), AutoSize = true };
            dropZoneSkills = new Panel() { Location = new Point(312, 98), Size = new Size(285, 132), BackColor = Color.FromArgb(242, 249, 244), BorderStyle = BorderStyle.FixedSingle, AllowDrop = true };
            lblDropSkills = new Label() { Text = "📁 Папка / ZIP навыков\nПеретащите папку сюда", Location = new Point(10, 12), AutoSize = true, ForeColor = Color.FromArgb(16, 124, 16) };
            Button btnBrowseSkills = new Button() { Text = "Обзор", Location = new Point(210, 42), Size = new Size(65, 25) };
            btnBrowseSkills.Click += (s, e) => BrowseSkillsFolder();
            dropZoneSkills.Controls.Add(lblDropSkills);
            dropZoneSkills.Controls.Add(btnBrowseSkills);
            SetupDropTarget(dropZoneSkills, lblDropSkills);

            screenInstall.Controls.Add(lblApiKey);
            screenInstall.Controls.Add(txtApiKey);
            screenInstall.Controls.Add(btnShowHideKey);
            screenInstall.Controls.Add(lblInitialCfg);
            screenInstall.Controls.Add(dropZoneConfig);
            screenInstall.Controls.Add(lblSkillsOptional);
            screenInstall.Controls.Add(dropZoneSkills);

            // After the controls are added, both browse buttons move to the same height and both
            // labels get a fixed size with ellipsis, so long file names do not cover the buttons.
            btnBrowseCfg.Top = btnBrowseSkills.Top = 66;
            lblDropConfig.AutoSize = lblDropSkills.AutoSize = false;
            lblDropConfig.Size = lblDropSkills.Size = new Size(260, 48);
            lblDropConfig.AutoEllipsis = lblDropSkills.AutoEllipsis = true;
            // The skills zone gets its own cancel button, found later by name together with the
            // one on the detect screen.
            AddPendingSkillControls(dropZoneSkills, 116, 66);
            dropZoneConfig.Controls.Add(btnBrowseCfg);
            dropZoneSkills.Controls.Add(btnBrowseSkills);

            contentPanel.Controls.Add(screenInstall);
        }

        /// <summary>
        /// Builds screen 3; its rows are filled by PerformLiveAnalysis whenever ShowScreen(3) runs.
        /// </summary>
        private void BuildScreenAnalysis()
        {
            screenAnalysis = new Panel() { Dock = DockStyle.Fill, Visible = false };

            lblAnalysisStatus = new Label() { Text = "Проверка валидности файлов и системных инструментов...", Font = new Font("Segoe UI", 10.0F, FontStyle.Bold), Location = new Point(10, 10), AutoSize = true };
            lblAnalysisDetail = new Label() { Text = "Пожалуйста, подождите, идет сопоставление зависимостей...", ForeColor = Color.Gray, Location = new Point(12, 35), AutoSize = true };

            pnlDepContainer = new Panel() { Location = new Point(12, 70), Size = new Size(585, 250), BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White, Padding = new Padding(12), AutoScroll = true };

            screenAnalysis.Controls.Add(lblAnalysisStatus);
            screenAnalysis.Controls.Add(lblAnalysisDetail);
            screenAnalysis.Controls.Add(pnlDepContainer);

            contentPanel.Controls.Add(screenAnalysis);
        }

        /// <summary>
        /// Builds screen 4: stage title, current-step text, a bar that is switched between Blocks
        /// and Marquee, a status label and the scrolling step history.
        /// </summary>
        private void BuildScreenProgress()
        {
            screenProgress = new Panel() { Dock = DockStyle.Fill, Visible = false };
            Color textColor = Color.FromArgb(24, 39, 62), mutedColor = Color.FromArgb(65, 81, 105);
            Panel stepPanel = new Panel() { Location = new Point(12, 12), Size = new Size(580, 160), BackColor = Color.FromArgb(235, 243, 252) };
            lblProgressStage = new Label() { Text = "Установка OpenCode", Font = new Font("Segoe UI", 15F, FontStyle.Bold), ForeColor = textColor, Location = new Point(16, 10), AutoSize = true };
            // RunEngine and UpdateProgress overwrite this with each step; AutoEllipsis cuts long
            // step texts.
            lblProgressDetail = new Label() { Text = "Подготовка рабочего каталога…", Font = new Font("Segoe UI", 11F), ForeColor = textColor, Location = new Point(16, 48), Size = new Size(548, 47), AutoEllipsis = true, AccessibleName = "Текущая операция" };
            progressBar = new ProgressBar() { Location = new Point(16, 102), Size = new Size(548, 12), Minimum = 0, Maximum = 100, AccessibleName = "Прогресс установки" };
            lblProgressPercent = new Label() { Text = "Подготовка", Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = mutedColor, Location = new Point(16, 123), AutoSize = true };
            stepPanel.Controls.AddRange(new Control[] { lblProgressStage, lblProgressDetail, progressBar, lblProgressPercent });
            screenProgress.Controls.Add(stepPanel);
            screenProgress.Controls.Add(new Label() { Text = "Журнал операций", Location = new Point(12, 188), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = mutedColor });
            // The horizontal scrollbar lets long step lines be read in full.
            progressHistory = new ListBox() { Location = new Point(12, 212), Size = new Size(580, 132), AccessibleName = "Журнал операций", HorizontalScrollbar = true, BackColor = Color.White, ForeColor = textColor };

            screenProgress.Controls.Add(progressHistory);
            contentPanel.Controls.Add(screenProgress);
        }

        /// <summary>
        /// Builds screen 5; ShowScreen fills the details box when the screen is shown.
        /// </summary>
        private void BuildScreenError()
        {
            screenError = new Panel() { Dock = DockStyle.Fill, Visible = false };

            lblErrorTitle = new Label() { Text = "Сбой при установке или настройке", Font = new Font("Segoe UI", 11F, FontStyle.Bold), ForeColor = Color.FromArgb(196, 43, 28), Location = new Point(10, 15), AutoSize = true };
            lblErrorDesc = new Label() { Text = "В процессе выполнения произошла ошибка. Подробности представлены ниже:", Location = new Point(12, 40), AutoSize = true };
            txtErrorDetails = new TextBox() { Location = new Point(12, 65), Size = new Size(585, 160), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 8.5F), BackColor = Color.FromArgb(253, 245, 245), ForeColor = Color.FromArgb(80, 0, 0) };

            btnOpenLog = new Button() { Text = "Открыть журнал ошибок", Location = new Point(12, 235), Size = new Size(160, 32) };
            // Opens the current run's journal in Notepad, or tells the user it does not exist yet.
            btnOpenLog.Click += (s, e) => { if (File.Exists(logFilePath)) Process.Start("notepad.exe", logFilePath); else MessageBox.Show("Файл журнала еще не создан.", "Журнал ошибок", MessageBoxButtons.OK, MessageBoxIcon.Information); };

            btnCopyError = new Button() { Text = "Копировать ошибку", Location = new Point(180, 235), Size = new Size(140, 32) };
            // Clipboard errors, such as the clipboard being held by another process, are ignored.
            btnCopyError.Click += (s, e) => { if (!string.IsNullOrEmpty(txtErrorDetails.Text)) { try { Clipboard.SetText(txtErrorDetails.Text); MessageBox.Show("Текст ошибки скопирован в буфер обмена.", "Копирование", MessageBoxButtons.OK, MessageBoxIcon.Information); } catch {} } };

            btnRetry = new Button() { Text = "Повторить попытку", Location = new Point(330, 235), Size = new Size(140, 32), BackColor = Color.FromArgb(0, 103, 192), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnRetry.FlatAppearance.BorderSize = 0;
            // Returns to the first input screen for the detected state; the entered key, config
            // and skill list are kept.
            btnRetry.Click += (s, e) => ShowScreen(isAlreadyInstalled ? 1 : 2);

            screenError.Controls.Add(lblErrorTitle);
            screenError.Controls.Add(lblErrorDesc);
            screenError.Controls.Add(txtErrorDetails);
            screenError.Controls.Add(btnOpenLog);
            screenError.Controls.Add(btnCopyError);
            screenError.Controls.Add(btnRetry);

            contentPanel.Controls.Add(screenError);
        }

        /// <summary>
        /// Builds screen 6; ShowScreen switches its layout between install and uninstall results.
        /// </summary>
        private void BuildScreenSuccess()
        {
            screenSuccess = new Panel() { Dock = DockStyle.Fill, Visible = false };

            dirBox = new Panel() { Location = new Point(12, 15), Size = new Size(585, 65), BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Padding = new Padding(12, 8, 12, 8) };
            Label lblWorkspacePath = new Label() { Text = "РАБОЧАЯ ПАПКА ПО УМОЛЧАНИЮ:", Font = new Font("Segoe UI", 7.5F, FontStyle.Bold), ForeColor = Color.Gray, Location = new Point(10, 8), AutoSize = true };
            // The same folder StartExecution creates as the workspace.
            lblWorkspaceDir = new Label() { Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents", "OpenCode"), Font = new Font("Consolas", 9.5F, FontStyle.Bold), Location = new Point(10, 26), AutoSize = true };
            btnOpenFolder = new Button() { Text = "Открыть папку", Location = new Point(460, 16), Size = new Size(110, 30) };
            // The folder is created on demand, so the button works even if it was removed after
            // install.
            btnOpenFolder.Click += (s, e) => { string wd = lblWorkspaceDir.Text; if (!Directory.Exists(wd)) Directory.CreateDirectory(wd); Process.Start("explorer.exe", wd); };
            dirBox.Controls.Add(lblWorkspacePath);
            dirBox.Controls.Add(lblWorkspaceDir);
            dirBox.Controls.Add(btnOpenFolder);

            summaryBox = new Panel() { Location = new Point(12, 95), Size = new Size(585, 130), BackColor = Color.FromArgb(241, 248, 243), BorderStyle = BorderStyle.FixedSingle, Padding = new Padding(12) };
            lblSummaryInfo = new Label() { Text = "✓ Ключ доступа: Сохранен и проверен\n✓ Конфигурация: Применена эталонная структура с моделями Obtavan\n✓ Навыки и инструменты: Superpowers, Matt Pocock, Document Skills\n✓ Ярлык: Создан на Рабочем столе и в меню «Пуск»", Font = new Font("Segoe UI", 9.5F, FontStyle.Regular), Location = new Point(14, 14), Size = new Size(550, 130), ForeColor = Color.FromArgb(20, 20, 20) };
            summaryBox.Controls.Add(lblSummaryInfo);

            btnLaunch = new Button() { Text = "Запустить OpenCode Desktop", Location = new Point(12, 245), Size = new Size(240, 38), BackColor = Color.FromArgb(0, 103, 192), ForeColor = Color.White, Font = new Font("Segoe UI", 10F, FontStyle.Bold), FlatStyle = FlatStyle.Flat };
            btnLaunch.FlatAppearance.BorderSize = 0;
            // Looks only in the per-user install path; when no executable is there, the form still
            // closes.
            btnLaunch.Click += (s, e) => { string exePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ai.opencode.desktop", "OpenCode.exe"); if (File.Exists(exePath)) Process.Start(exePath); this.Close(); };

            // Hidden after install; ShowScreen shows it only after an uninstall, where the launch
            // button is hidden.
            btnCloseSuccess = new Button() { Text = "Завершить работу", Location = new Point(12, 210), Size = new Size(200, 38), BackColor = Color.FromArgb(0, 103, 192), ForeColor = Color.White, Font = new Font("Segoe UI", 10F, FontStyle.Bold), FlatStyle = FlatStyle.Flat, Visible = false };
            btnCloseSuccess.FlatAppearance.BorderSize = 0;
            btnCloseSuccess.Click += (s, e) => this.Close();

            screenSuccess.Controls.Add(dirBox);
            screenSuccess.Controls.Add(summaryBox);
            screenSuccess.Controls.Add(btnLaunch);
            screenSuccess.Controls.Add(btnCloseSuccess);

            contentPanel.Controls.Add(screenSuccess);
        }

        #endregion

        #region Logic and Handlers

        /// <summary>
        /// Makes a panel accept file drops from Explorer; the label is passed on so
        /// ProcessInputFiles can refresh it.
        /// </summary>
        private void SetupDropTarget(Panel p, Label lbl)
        {
            // Only file drops get the Copy effect; anything else keeps the default None effect and
            // cannot be dropped.
            p.DragEnter += (s, e) => { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
            p.DragDrop += (s, e) =>
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files != null && files.Length > 0) ProcessInputFiles(files, lbl);
            };
        }

        /// <summary>
        /// Sorts each path: directories are validated as skill folders, .json/.jsonc files become
        /// the config (the last one wins, unchecked here), .zip files are validated as skill
        /// archives, other files add an error, and paths that exist as neither file nor folder are
        /// skipped without a message.
        /// </summary>
        public void ProcessInputFiles(string[] paths, Label targetLabel, bool showDialog = true)
        {
            if (paths == null || paths.Length == 0) return;
            var errors = new List<string>();
            foreach (string path in paths)
            {
                if (Directory.Exists(path))
                {
                    string validationError;
                    DetectedSkill skill;
                    if (ValidateSkillDirectory(path, out skill, out validationError))
                    {
                        // Replacing by name ignoring case means dropping "Docs" and then "docs"
                        // leaves only the second entry.
                        validatedSkills.RemoveAll(s => s.Name.Equals(skill.Name, StringComparison.OrdinalIgnoreCase));
                        validatedSkills.Add(skill);
                    }
                    else
                    {
                        errors.Add(validationError);
                    }
                }
                else if (File.Exists(path))
                {
                    string ext = Path.GetExtension(path).ToLowerInvariant();
                    if (ext == ".jsonc" || ext == ".json")
                    {
                        customConfigFile = path;
                    }
                    else if (ext == ".zip")
                    {
                        string validationError;
                        DetectedSkill skill;
                        if (ValidateSkillZip(path, out skill, out validationError))
                        {
                            validatedSkills.RemoveAll(s => s.Name.Equals(skill.Name, StringComparison.OrdinalIgnoreCase));
                            validatedSkills.Add(skill);
                        }
                        else
                        {
                            errors.Add(validationError);
                        }
                    }
                    else
                    {
                        errors.Add("Файл '" + Path.GetFileName(path) + "' не является поддерживаемым форматом (ожидается .zip с навыком или .json/.jsonc с конфигурацией).");
                    }
                }
            }

            // A copy is stored so later changes to the local list cannot affect what callers read.
            LastValidationErrors = new List<string>(errors);
            if (errors.Count > 0)
            {
                if (showDialog)
                {
                    // All errors from one drop are shown together in a single dialog, separated by
                    // blank lines.
                    MessageBox.Show(string.Join("\n\n", errors.ToArray()), "Проверка файлов навыков", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            // The labels are refreshed even when some inputs failed, so valid items from the same
            // drop still show.
            UpdateFilesLabel(targetLabel);
        }

        /// <summary>
        /// Accepts an archive as a skill if some entry name ends with SKILL.md and that manifest
        /// has at least 10 characters; the name and tool needs come from the manifest text and file
        /// types, and any error opening the archive becomes the error message.
        /// </summary>
        private bool ValidateSkillZip(string zipPath, out DetectedSkill skill, out string errorMessage)
        {
            skill = null;
            errorMessage = null;
            if (!File.Exists(zipPath))
            {
                errorMessage = "Файл архива не найден.";
                return false;
            }

            try
            {
                using (var archive = ZipFile.OpenRead(zipPath))
                {
                    ZipArchiveEntry manifest = null;
                    bool hasPython = false;
                    foreach (var entry in archive.Entries)
                    {
                        // A .py file anywhere in the archive marks the skill as needing Python.
                        if (entry.FullName.EndsWith(".py", StringComparison.OrdinalIgnoreCase))
                            hasPython = true;
                        // Any entry whose name ends in SKILL.md, ignoring case, counts; if several
                        // match, the last one in archive order is used.
                        if (entry.FullName.EndsWith("SKILL.md", StringComparison.OrdinalIgnoreCase))
                            manifest = entry;
                    }

                    if (manifest == null)
                    {
                        errorMessage = "В архиве '" + Path.GetFileName(zipPath) + "' не найден манифест SKILL.md.\nФайл не является навыком OpenCode и был пропущен.";
                        return false;
                    }

                    string content;
                    using (var reader = new StreamReader(manifest.Open(), Encoding.UTF8))
                    {
                        content = reader.ReadToEnd();
                    }

                    // Blank manifests and ones shorter than 10 characters are rejected as damaged.
                    if (string.IsNullOrWhiteSpace(content) || content.Length < 10)
                    {
                        errorMessage = "Манифест SKILL.md в архиве '" + Path.GetFileName(zipPath) + "' пуст или поврежден.";
                        return false;
                    }

                    // Parse skill name from YAML frontmatter
                    string skillName = Path.GetFileNameWithoutExtension(zipPath).Replace("-skill", "").Trim();
                    // The first line starting with "name:" anywhere in the manifest wins; for
                    // name: "docx" the surrounding spaces and quotes are trimmed, giving docx.
                    var nameMatch = Regex.Match(content, @"(?m)^name:\s*([^\r\n]+)");
                    if (nameMatch.Success)
                    {
                        string declaredName = nameMatch.Groups[1].Value.Trim(new char[] { ' ', '"', '\'' });
                        if (!string.IsNullOrEmpty(declaredName))
                            skillName = declaredName;
                    }

                    // A whole-word mention of python, py, docx, xlsx or pptx, in any case, also
                    // marks Python as needed, so a manifest that only says "edits DOCX files"
                    // counts.
                    bool needsPython = hasPython || Regex.IsMatch(content, @"(?i)\b(python|python3|py|docx|xlsx|pptx)\b");
                    // A whole-word mention of pandoc, pdf or conversion marks Pandoc as needed.
                    bool needsPandoc = Regex.IsMatch(content, @"(?i)\b(pandoc|pdf|conversion)\b");

                    skill = new DetectedSkill
                    {
                        Name = skillName,
                        SourcePath = zipPath,
                        NeedsPython = needsPython,
                        NeedsPandoc = needsPandoc,
                        IsDirectory = false
                    };
                    
                    return true;
                }
            }
            catch (Exception ex)
            {
                errorMessage = "Не удалось открыть архив '" + Path.GetFileName(zipPath) + "': " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Same acceptance rules as the zip check, but SKILL.md is searched in all subfolders and
        /// the first file returned is used as the manifest.
        /// </summary>
        private bool ValidateSkillDirectory(string dirPath, out DetectedSkill skill, out string errorMessage)
        {
            skill = null;
            errorMessage = null;
            string[] searchResults = Directory.GetFiles(dirPath, "SKILL.md", SearchOption.AllDirectories);
            if (searchResults.Length == 0)
            {
                errorMessage = "В папке '" + Path.GetFileName(dirPath) + "' не найден манифест SKILL.md.\nПапка не является навыком OpenCode.";
                return false;
            }

            string manifestPath = searchResults[0];
            string content = File.ReadAllText(manifestPath);
            if (string.IsNullOrWhiteSpace(content) || content.Length < 10)
            {
                errorMessage = "Манифест SKILL.md в папке '" + Path.GetFileName(dirPath) + "' пуст или поврежден.";
                return false;
            }

            // Parse skill name from YAML frontmatter
            string skillName = Path.GetFileName(dirPath);
            var nameMatch = Regex.Match(content, @"(?m)^name:\s*([^\r\n]+)");
            if (nameMatch.Success)
            {
                string declaredName = nameMatch.Groups[1].Value.Trim(new char[] { ' ', '"', '\'' });
                if (!string.IsNullOrEmpty(declaredName))
                    skillName = declaredName;
            }

            // Python files anywhere under the folder, at any depth, mark the skill as needing
            // Python.
            bool hasPythonFiles = Directory.GetFiles(dirPath, "*.py", SearchOption.AllDirectories).Length > 0;
            bool needsPython = hasPythonFiles || Regex.IsMatch(content, @"(?i)\b(python|python3|py|docx|xlsx|pptx)\b");
            bool needsPandoc = Regex.IsMatch(content, @"(?i)\b(pandoc|pdf|conversion)\b");

            skill = new DetectedSkill
            {
                Name = skillName,
                SourcePath = dirPath,
                NeedsPython = needsPython,
                NeedsPandoc = needsPandoc,
                IsDirectory = true
            };
            
            return true;
        }

        /// <summary>
        /// Builds one summary from customConfigFile and validatedSkills and writes it to every drop
        /// label that exists, so the result is the same whichever label is passed, including null.
        /// </summary>
        private void UpdateFilesLabel(Label targetLabel)
        {
            string info = "";
            // A config counts only if the file still exists at the time of the refresh.
            bool hasConfig = !string.IsNullOrEmpty(customConfigFile) && File.Exists(customConfigFile);
            int skillCount = validatedSkills.Count;
            var names = new List<string>();
            foreach (var s in validatedSkills) { names.Add(s.Name); }
            
            // Chooses the text by case: config only, one skill with its source file name, several
            // skills, config plus skills, or the drop prompt; for a config and skills "a" and "b"
            // it reads "Конфиг + Навыки (2): a, b".
            if (hasConfig && skillCount == 0) info = "✓ Конфигурация: " + Path.GetFileName(customConfigFile);
            else if (!hasConfig && skillCount == 1) info = "✓ Навык: " + names[0] + " (" + Path.GetFileName(validatedSkills[0].SourcePath) + ")";
            else if (!hasConfig && skillCount > 1) info = "✓ Навыки (" + skillCount + "): " + string.Join(", ", names.ToArray());
            else if (hasConfig && skillCount > 0) info = "✓ Конфиг + Навыки (" + skillCount + "): " + string.Join(", ", names.ToArray());
            else info = "📁 Перетащите сюда opencode.jsonc или архивы навыков (.zip)";

            // Green when anything is selected, blue when the zone is still empty.
            Color color = (hasConfig || skillCount > 0) ? Color.FromArgb(16, 124, 16) : Color.FromArgb(0, 103, 192);

            // Update Upgrade view label
            if (lblDropUpgrade != null)
            {
                lblDropUpgrade.Text = info;
                lblDropUpgrade.ForeColor = color;
            }

            // Update Install view labels
            if (lblDropConfig != null)
            {
                // The install-screen config label is only changed when a config is present; it is
                // not reset here.
                if (hasConfig)
                {
                    lblDropConfig.Text = "✓ " + Path.GetFileName(customConfigFile);
                    lblDropConfig.ForeColor = Color.FromArgb(16, 124, 16);
                }
            }
            if (lblDropSkills != null)
            {
                // The skills label shows only a count, not the names.
                lblDropSkills.Text = skillCount > 0 ? "✓ Навыков выбрано: " + skillCount : "📁 Папка / ZIP навыков\nПеретащите папку сюда";
                lblDropSkills.ForeColor = Color.FromArgb(16, 124, 16);
            }

            // Searches the whole form recursively, so both cancel buttons, on the detect and
            // install screens, stay in step with the skill count.
            foreach (Control control in this.Controls.Find("cancelPendingSkills", true))
            {
                Button cancel = (Button)control;
                cancel.Visible = skillCount > 0;
            }
        }

        /// <summary>
        /// Adds the "cancel skills" button; its fixed Name is how UpdateFilesLabel finds every copy
        /// of it.
        /// </summary>
        private void AddPendingSkillControls(Control parent, int x, int y)
        {
            Button cancel = new Button() { Name = "cancelPendingSkills", Text = "Отменить добавление",
                AccessibleName = "Отменить добавление всех навыков", Location = new Point(x, y), Size = new Size(151, 26), Visible = false };
            // Clears only the skills; a chosen config stays, and the labels are refreshed from the
            // emptied list.
            cancel.Click += (sender, args) => { validatedSkills.Clear(); UpdateFilesLabel(null); };
            parent.Controls.Add(cancel);
        }

        /// <summary>
        /// Format check only, with no network call: the key must be non-blank, start with "sk-" and
        /// have at least 10 characters, so "sk-1234567" passes and "sk-123" fails.
        /// </summary>
        private static bool TestGatewayKey(string key)
        {
            return !string.IsNullOrWhiteSpace(key) && key.StartsWith("sk-") && key.Length >= 10;
        }

        /// <summary>
        /// Single-file picker for the install screen; the result goes through the same
        /// ProcessInputFiles path as a drop.
        /// </summary>
        private void BrowseConfigFile()
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Multiselect = false;
                dialog.Filter = "Файлы конфигурации (*.jsonc;*.json)|*.jsonc;*.json|Все файлы (*.*)|*.*";
                dialog.Title = "Выберите эталонный файл конфигурации (opencode.jsonc / opencode.json)";
                if (dialog.ShowDialog() == DialogResult.OK)
                    ProcessInputFiles(new string[] { dialog.FileName }, lblDropConfig);
            }
        }

        /// <summary>
        /// Multi-select picker for the detect screen, accepting a config and skill archives in one
        /// pick.
        /// </summary>
        private void BrowseUpgradeFiles()
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Multiselect = true;
                dialog.Filter = "Файлы OpenCode (*.json;*.jsonc;*.zip)|*.json;*.jsonc;*.zip|Архивы навыков (*.zip)|*.zip|Конфигурация (*.json;*.jsonc)|*.json;*.jsonc|Все файлы (*.*)|*.*";
                dialog.Title = "Выберите эталонный файл конфигурации или архив навыков";
                if (dialog.ShowDialog() == DialogResult.OK)
                    ProcessInputFiles(dialog.FileNames, lblDropUpgrade);
            }
        }

        /// <summary>
        /// Only files can be picked here; skill folders reach ProcessInputFiles only by drag and
        /// drop.
        /// </summary>
        private void BrowseSkillsFolder()
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Multiselect = true;
                dialog.Filter = "Архивы навыков (*.zip)|*.zip|Все файлы (*.*)|*.*";
                if (dialog.ShowDialog() == DialogResult.OK)
                    ProcessInputFiles(dialog.FileNames, lblDropSkills);
            }
        }

        /// <summary>
        /// Single place that switches screens: it shows exactly one panel, sets button visibility
        /// and the header texts for the index, and for some screens does work (3 runs the analysis,
        /// 5 fills the error details).
        /// </summary>
        private void ShowScreen(int idx)
        {
            currentScreenIndex = idx;
            // Limits update checks to the detect screen of an installed app.
            if (checkUpdates != null) checkUpdates.Enabled = isAlreadyInstalled && idx == 1;

            screenDetect.Visible = idx == 1;
            screenInstall.Visible = idx == 2;
            screenAnalysis.Visible = idx == 3;
            screenProgress.Visible = idx == 4;
            screenError.Visible = idx == 5;
            screenSuccess.Visible = idx == 6;

            // Back appears on the analysis screen, and on the install screen only when the app is
            // installed.
            btnBack.Visible = (idx == 2 && isAlreadyInstalled) || idx == 3;
            btnNext.Visible = idx == 1 || idx == 2 || idx == 3;
            // Cancel is hidden on the progress screen so a running operation cannot be left; on
            // screen 6 it reappears below as a Close button.
            btnCancel.Visible = idx != 4 && idx != 6;

            if (idx == 1)
            {
                titleLabel.Text = "Обнаружен OpenCode Desktop";
                subtitleLabel.Text = "Выберите режим обновления конфигурации или удаление программы";
                // Restores the delete/next label that matches the current radio choice when
                // returning to this screen.
                btnNext.Text = rbUninstall.Checked ? "Удалить" : "Далее";
                btnCancel.Text = "Выйти из установщика";
            }
            else if (idx == 2)
            {
                titleLabel.Text = "Параметры OpenCode Desktop";
                subtitleLabel.Text = "Ввод персонального ключа доступа и выбор эталонной конфигурации";
                btnNext.Text = "Далее";
                btnCancel.Text = "Выйти из установщика";
            }
            else if (idx == 3)
            {
                titleLabel.Text = "Анализ навыков и инструментов";
                subtitleLabel.Text = "Проверка целостности манифестов и сопоставление системного окружения";
                btnNext.Text = "Установить";
                btnCancel.Text = "Отмена";
                // Re-running the analysis on each visit reflects skills added or removed since the
                // last visit.
                PerformLiveAnalysis();
            }
            else if (idx == 4)
            {
                if (isUninstallExecuted)
                {
                    // The purge flag, set before this screen is shown, chooses between
                    // full-cleanup and app-removal wording.
                    titleLabel.Text = lastUninstallPurged ? "Выполняется полная очистка" : "Выполняется удаление OpenCode Desktop";
                    subtitleLabel.Text = "Пожалуйста, подождите завершения всех операций...";
                    lblProgressStage.Text = lastUninstallPurged ? "Очистка компонентов OpenCode..." : "Удаление приложения OpenCode Desktop...";
                }
                else
                {
                    titleLabel.Text = "Выполняется установка";
                    subtitleLabel.Text = "Пожалуйста, подождите завершения всех операций";
                    lblProgressStage.Text = "Установка OpenCode";
                }
            }
            else if (idx == 5)
            {
                titleLabel.Text = isUninstallExecuted ? "Сбой при удалении OpenCode Desktop" : "Сбой при установке или настройке";
                subtitleLabel.Text = "Подробности ошибки представлены ниже и сохранены в журнал";
                if (txtErrorDetails != null)
                {
                    var recent = new List<string>();
                    foreach (string item in progressHistory.Items) recent.Add(item);
                    // Keeps the last eight entries: with 12 items, the first four are removed and
                    // items 5 to 12 remain.
                    if (recent.Count > 8) recent.RemoveRange(0, recent.Count - 8);
                    txtErrorDetails.Text = "Операция не завершена. Технические подробности — в журнале.\r\n\r\n" + string.Join("\r\n", recent.ToArray());
                }
                btnCancel.Text = "Выход";
            }
            else if (idx == 6)
            {
                if (isUninstallExecuted)
                {
                    bool purged = lastUninstallPurged;
                    titleLabel.Text = purged ? "Полная очистка успешно выполнена" : "Удаление успешно завершено";
                    subtitleLabel.Text = purged ? "Приложение OpenCode Desktop, конфигурация и пользовательские данные удалены" : "Приложение OpenCode Desktop успешно удалено с вашего устройства";
                    if (dirBox != null) dirBox.Visible = false;
                    if (btnLaunch != null) btnLaunch.Visible = false;
                    // After uninstall the workspace box and launch button are hidden, the close
                    // button appears and the summary moves up and grows.
                    if (btnCloseSuccess != null) { btnCloseSuccess.Location = new Point(12, 210); btnCloseSuccess.Visible = true; }
                    if (summaryBox != null) { summaryBox.Location = new Point(12, 25); summaryBox.Size = new Size(585, 160); }
                    if (purged)
                        lblSummaryInfo.Text = "✓ Приложение OpenCode Desktop удалено с устройства\n✓ Конфигурационные файлы (~/.config/opencode) удалены\n✓ Установленные навыки и расширения очищены\n✓ Ярлыки на Рабочем столе и в меню «Пуск» удалены\n✓ Временные файлы и кэш очищены";
                    else
                        lblSummaryInfo.Text = "✓ Приложение OpenCode Desktop успешно удалено\n✓ Ярлыки на Рабочем столе и в меню «Пуск» удалены\n✓ Пользовательские настройки и навыки сохранены (~/.config/opencode)\nℹ Вы можете повторно установить приложение в любое время";
                }
                else
                {
                    titleLabel.Text = "Установка успешно завершена";
                    subtitleLabel.Text = "Все компоненты настроены и готовы к работе";
                    if (dirBox != null) dirBox.Visible = true;
                    if (btnLaunch != null) btnLaunch.Visible = true;
                    if (btnCloseSuccess != null) btnCloseSuccess.Visible = false;
                    if (summaryBox != null) { summaryBox.Location = new Point(12, 95); summaryBox.Size = new Size(585, 130); }
                    // The install summary is set again here because a previous uninstall run may
                    // have replaced it.
                    lblSummaryInfo.Text = "✓ Ключ доступа: Сохранен и проверен\n✓ Конфигурация: Применена эталонная структура с моделями Obtavan\n✓ Навыки и инструменты: Superpowers, Matt Pocock, Document Skills\n✓ Ярлык: Создан на Рабочем столе и в меню «Пуск»";
                }
                // Relabels Cancel as Close and shows it, since ShowScreen hid it for screen 6
                // above.
                btnCancel.Text = "Закрыть";
                btnCancel.Visible = true;
            }
        }

        /// <summary>
        /// On a fresh install the key comes from the install screen; when installed, from the saved
        /// key unless the new-key option is checked. This matches BtnNext_Click, because with no
        /// saved key the new-key option is checked and the keep option disabled.
        /// </summary>
        private string SelectedGatewayKey()
        {
            return !isAlreadyInstalled ? txtApiKey.Text.Trim() : !rbNewKey.Checked ? detectedKey : txtNewKeyUpgrade.Text.Trim();
        }

        /// <summary>
        /// Checks the format, then asks GatewayKeyCheck to accept the key while Next is disabled.
        /// After the await the result is dropped, with no message, if the form closed, the screen
        /// changed, the key text changed or uninstall was chosen meanwhile; a rejection shows a
        /// warning. Returns true only for an accepted, still current key.
        /// </summary>
        private async Task<bool> VerifySelectedKeyAsync()
        {
            string key = SelectedGatewayKey();
            if (!TestGatewayKey(key))
            {
                MessageBox.Show(this, "Проверьте формат ключа доступа (sk-…).",
                    "Неверный формат ключа", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // The screen index and key are captured before the await so the comparison afterwards
            // can tell whether the user moved on.
            int screen = currentScreenIndex;
            string originalNext = btnNext.Text;
            keyCheckInProgress = true;
            btnNext.Enabled = false;
            btnNext.Text = "Проверяем ключ…";
            try
            {
                GatewayKeyCheckResult result = await GatewayKeyCheck.CheckAsync(key);
                if (IsDisposed || Disposing || currentScreenIndex != screen ||
                    key != SelectedGatewayKey() ||
                    (screen == 1 && rbUninstall.Checked))
                    return false;
                if (result == GatewayKeyCheckResult.Accepted)
                    return true;
                // Rejected and ModelDenied have their own messages; every other non-accepted
                // result is reported as a connection problem.
                string message = result == GatewayKeyCheckResult.Rejected
                    ? "Шлюз Quadatec отклонил ключ. Проверьте его или введите другой."
                    : result == GatewayKeyCheckResult.ModelDenied
                        ? "У ключа нет доступа к проверяемой модели."
                        : "Не удалось подтвердить доступ через шлюз Quadatec. Проверьте подключение и повторите попытку.";
                MessageBox.Show(this, message, "Проверка ключа Quadatec",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            finally
            {
                keyCheckInProgress = false;
                // The button is only touched if the form still exists, since the check may finish
                // after the window was closed.
                if (!IsDisposed && !Disposing)
                {
                    btnNext.Text = originalNext;
                    btnNext.Enabled = true;
                }
            }
        }

        /// <summary>
        /// async void because it is an event handler; the keyCheckInProgress guard stops re-entry
        /// while a verification is awaited.
        /// </summary>
        private async void BtnNext_Click(object sender, EventArgs e)
        {
            if (keyCheckInProgress) return;
            if (currentScreenIndex == 1) // Upgrade vs Uninstall Detect screen
            {
                if (rbUninstall.Checked)
                {
                    // Uninstall needs explicit confirmation; answering No leaves the user on the
                    // detect screen.
                    var res = MessageBox.Show("Вы действительно хотите удалить OpenCode Desktop?", "Подтверждение удаления", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (res == DialogResult.Yes)
                    {
                        StartExecution(true);
                    }
                }
                else
                {
                    // Uses the typed key when the new-key option is checked or no key was saved;
                    // an empty result stops here before any network check.
                    string keyToUse = rbNewKey.Checked || string.IsNullOrEmpty(detectedKey) ? txtNewKeyUpgrade.Text.Trim() : detectedKey;
                    if (string.IsNullOrEmpty(keyToUse))
                    {
                        MessageBox.Show("В установленном OpenCode не найден ключ доступа.\nПожалуйста, введите персональный ключ доступа (sk-...).", "Требуется ключ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        txtNewKeyUpgrade.Focus();
                        return;
                    }

                    // An upgrade needs a reference config; without a chosen or still existing one,
                    // the user's own .jsonc, then .json, is used, and only when neither exists is
                    // the user asked for a file.
                    if (string.IsNullOrEmpty(customConfigFile) || !File.Exists(customConfigFile))
                    {
                        string userConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "opencode", "opencode.jsonc");
                        if (!File.Exists(userConfigPath)) userConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "opencode", "opencode.json");
                        
                        if (File.Exists(userConfigPath))
                            customConfigFile = userConfigPath;
                        else
                        {
                            MessageBox.Show("Пожалуйста, укажите эталонный файл конфигурации (opencode.jsonc или opencode.json).\nЕго структура будет сохранена как эталон.", "Требуется файл конфигурации", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                    }
                    if (await VerifySelectedKeyAsync())
                        ShowScreen(3); // Dependency analysis
                }
            }
            else if (currentScreenIndex == 2) // Install screen
            {
                // The install screen checks emptiness and format locally first, so those cases get
                // specific messages before VerifySelectedKeyAsync runs its own format check and
                // the gateway check.
                string key = txtApiKey.Text.Trim();
                if (string.IsNullOrEmpty(key))
                {
                    MessageBox.Show("Пожалуйста, введите персональный ключ доступа (sk-...).", "Требуется ключ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    txtApiKey.Focus();
                    return;
                }
                if (!TestGatewayKey(key))
                {
                    MessageBox.Show("Недопустимый формат ключа доступа.\nКлюч должен начинаться с 'sk-' и содержать не менее 10 символов.", "Неверный ключ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    txtApiKey.Focus();
                    return;
                }
                if (await VerifySelectedKeyAsync())
                    ShowScreen(3);
            }
            else if (currentScreenIndex == 3) // Analysis screen -> Start Install
            {
                // From the analysis screen Next starts the install; the key was already verified
                // on the way in.
                StartExecution(false);
            }
        }

        /// <summary>
        /// Goes back one logical step: from analysis to the input screen for the detected state,
        /// and from the install screen to detect when installed.
        /// </summary>
        private void BtnBack_Click(object sender, EventArgs e)
        {
            if (currentScreenIndex == 3) ShowScreen(isAlreadyInstalled ? 1 : 2);
            else if (currentScreenIndex == 2 && isAlreadyInstalled) ShowScreen(1);
        }

        /// <summary>
        /// These accessors return the live list and controls, not copies, so changes through them
        /// act on the wizard's own state.
        /// </summary>
        public List<DetectedSkill> ValidatedSkills { get { return validatedSkills; } }
        public Panel DepContainer { get { return pnlDepContainer; } }
        public Label AnalysisStatusLabel { get { return lblAnalysisStatus; } }
        public Label AnalysisDetailLabel { get { return lblAnalysisDetail; } }

        /// <summary>
        /// Rebuilds the dependency list from validatedSkills: with no skills only the base rows
        /// appear; otherwise skills needing Python or Pandoc are grouped and the tool is checked,
        /// and a single "no extra tools" row covers skills that need neither.
        /// </summary>
        public void PerformLiveAnalysis()
        {
            pnlDepContainer.Controls.Clear();
            if (validatedSkills.Count == 0)
            {
                lblAnalysisStatus.Text = "Дополнительные инструменты не требуются";
                lblAnalysisDetail.Text = "Для выбранного режима используются стандартные системные компоненты.";
                AddDepRow("PowerShell / .NET Runtime", "Уже установлено в системе", true, false);
                AddDepRow("Системное окружение OpenCode", "Готово к работе", true, false);
                return;
            }
            
            var required = new List<string>(); 
            var requiredPandoc = new List<string>();
            var skillNames = new List<string>();

            foreach (var s in validatedSkills)
            {
                skillNames.Add(s.Name);
                if (s.NeedsPython) required.Add(s.Name);
                if (s.NeedsPandoc) requiredPandoc.Add(s.Name);
            }

            lblAnalysisStatus.Text = "Анализ требований переданных навыков (" + validatedSkills.Count + ")...";
            lblAnalysisDetail.Text = "Обнаружены навыки: " + string.Join(", ", skillNames.ToArray());

            // Always required OpenCode / PowerShell
            AddDepRow("PowerShell / .NET Runtime", "Уже установлено в системе", true, false);

            // Python check
            if (required.Count > 0)
            {
                // Looks on PATH first, then in the per-user tools folder the engine is expected to
                // use.
                bool pythonInstalled = IsToolInstalled("python.exe");
                string statusText = pythonInstalled ? "Уже установлено в системе" : "Требуется доустановка";
                string depItem = "Python 3 (Portable) — требуется для: " + string.Join(", ", required.ToArray());
                // A missing tool gets a checkable row, checked by default; an installed one gets a
                // plain label.
                AddDepRow(depItem, statusText, pythonInstalled, !pythonInstalled);
            }

            // Pandoc check
            if (requiredPandoc.Count > 0)
            {
                bool pandocInstalled = IsToolInstalled("pandoc.exe");
                string statusText = pandocInstalled ? "Уже установлено в системе" : "Требуется доустановка";
                string depItem = "Pandoc (Portable) — требуется для: " + string.Join(", ", requiredPandoc.ToArray());
                AddDepRow(depItem, statusText, pandocInstalled, !pandocInstalled);
            }

            if (required.Count == 0 && requiredPandoc.Count == 0)
            {
                AddDepRow("Переданные навыки (" + string.Join(", ", skillNames.ToArray()) + ")", "Не требуют сторонних утилит", true, false);
            }
        }

        /// <summary>
        /// Counts a tool as present if a non-empty file with that name is in a PATH folder whose
        /// path does not contain "windowsapps" (ignoring case), or else if it exists in the local
        /// tools folder, for python.exe that is LocalAppData\OpenCode\tools\python\python.exe.
        /// </summary>
        private bool IsToolInstalled(string exeName)
        {
            string systemPath = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (var p in systemPath.Split(';'))
            {
                if (!string.IsNullOrEmpty(p) && Directory.Exists(p))
                {
                    string fp = Path.Combine(p, exeName);
                    if (File.Exists(fp))
                    {
                        try
                        {
                            var fi = new FileInfo(fp);
                            // File errors while checking one PATH entry skip that entry and do not
                            // end the search.
                            if (fi.Length > 0 && !fp.ToLowerInvariant().Contains("windowsapps")) return true;
                        }
                        catch { }
                    }
                }
            }
            string localPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OpenCode", "tools", Path.GetFileNameWithoutExtension(exeName), exeName);
            return File.Exists(localPath);
        }

        /// <summary>
        /// Adds one row to pnlDepContainer with the item on the left and a 190 px status on the
        /// right; checkable rows use a bold checkbox, others a label that is grey and italic when
        /// the item is not installed.
        /// </summary>
        private void AddDepRow(string name, string status, bool isInstalled, bool isCheckable)
        {
            Panel row = new Panel() { Dock = DockStyle.Top, Height = 48, Padding = new Padding(4) };
            if (isCheckable)
            {
                CheckBox chk = new CheckBox() { Text = name, Checked = true, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9.0F, FontStyle.Bold) };
                row.Controls.Add(chk);
            }
            else
            {
                Label lbl = new Label() { Text = name, Dock = DockStyle.Fill, AutoEllipsis = true, ForeColor = isInstalled ? Color.Black : Color.Gray, Font = new Font("Segoe UI", 9.0F, isInstalled ? FontStyle.Regular : FontStyle.Italic) };
                row.Controls.Add(lbl);
            }
            // Status colour: green when installed, amber when missing but checkable, grey
            // otherwise.
            Label lblStatus = new Label() { Text = status, Dock = DockStyle.Right, Width = 190, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold), ForeColor = isInstalled ? Color.FromArgb(16, 124, 16) : (isCheckable ? Color.FromArgb(157, 93, 0) : Color.Gray) };
            row.Controls.Add(lblStatus);
            pnlDepContainer.Controls.Add(row);
        }

        /// <summary>
        /// Reads every UI value (purge, key, config path, mode) on the UI thread before starting
        /// the worker, so the worker never reads controls. Uninstall uses mode purge or remove;
        /// install uses merge only for an installed app with merge chosen, and replace otherwise.
        /// </summary>
        private void StartExecution(bool isUninstall)
        {
            bool purge = chkPurgeData != null && chkPurgeData.Checked;
            string key = SelectedGatewayKey();
            string config = customConfigFile;
            string mode = isUninstall ? (purge ? "purge" : "remove") : (isAlreadyInstalled && rbMergeConfig != null && rbMergeConfig.Checked ? "merge" : "replace");
            isUninstallExecuted = isUninstall;
            lastUninstallPurged = purge;
            // The history is cleared before screen 4 appears so the error screen later shows only
            // this run's steps.
            progressHistory.Items.Clear();
            ShowScreen(4);

            Thread executionThread = new Thread(() =>
            {
                try
                {
                    if (isUninstall)
                    {
                        UpdateProgress(20, "Закрытие запущенных процессов OpenCode...");
                        // Running app processes are closed first, because files in use cannot be
                        // deleted.
                        TerminateOpenCodeProcesses();

                        UpdateProgress(50, "Удаление файлов приложения, конфигурации и ярлыков...");
                        // Uninstall passes no key or config; RunEngine also skips extracting a
                        // profile for these modes.
                        RunEngine("", "", purge ? "purge" : "remove");

                        // Clean leftover shortcuts manually
                        string desktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "OpenCode.lnk");
                        if (File.Exists(desktopShortcut)) File.Delete(desktopShortcut);
                        string startMenuShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "OpenCode.lnk");
                        if (File.Exists(startMenuShortcut)) File.Delete(startMenuShortcut);
                        string vendorStartMenuShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Anomaly Innovations", "OpenCode.lnk");
                        if (File.Exists(vendorStartMenuShortcut)) File.Delete(vendorStartMenuShortcut);

                        UpdateProgress(100, purge ? "Полная очистка успешно завершена." : "Удаление успешно завершено.");
                        WriteJournal(purge ? "OpenCode и пользовательские данные полностью удалены." : "OpenCode успешно удален с устройства.");
                    }
                    else
                    {
                        UpdateProgress(15, "Настройка постоянного рабочего пространства...");
                        // Same folder the success screen shows and opens.
                        string ws = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents", "OpenCode");
                        Directory.CreateDirectory(ws);

                        UpdateProgress(35, "Развертывание навыков и инструментов...");
                        string dest = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "opencode", "skills");
                        Directory.CreateDirectory(dest);

                        foreach (var skill in validatedSkills)
                        {
                            // SkillDestination throws for a name that would resolve outside the
                            // skills folder, which ends the run on the error screen.
                            string normalDest = SkillDestination(dest, skill.Name);
                            if (skill.IsDirectory)
                            {
                                // A folder skill is copied over the destination without clearing
                                // it first, so files already there that the source lacks remain.
                                CopyDirectory(skill.SourcePath, normalDest);
                            }
                            else
                            {
                                // A zip skill replaces its destination folder completely before
                                // extracting.
                                if (Directory.Exists(normalDest)) Directory.Delete(normalDest, true);
                                Directory.CreateDirectory(normalDest);
                                ZipFile.ExtractToDirectory(skill.SourcePath, normalDest);

                                // Flatten nested directory if zip file had subfolder
                                string nestedDir = Path.Combine(normalDest, Path.GetFileName(normalDest));
                                if (Directory.Exists(nestedDir) && File.Exists(Path.Combine(nestedDir, "SKILL.md")))
                                {
                                    foreach (string file in Directory.GetFiles(nestedDir))
                                        File.Copy(file, Path.Combine(normalDest, Path.GetFileName(file)), true);
                                    foreach (string subDir in Directory.GetDirectories(nestedDir))
                                        CopyDirectory(subDir, Path.Combine(normalDest, Path.GetFileName(subDir)));
                                    Directory.Delete(nestedDir, true);
                                }
                            }
                            // The journal records only that a skill was installed, not its name or
                            // path.
                            WriteJournal("local-skill.installed");
                        }

                        UpdateProgress(35, "Запуск установки OpenCode и зависимостей...");
                        // The background service is stopped before the engine runs; this step
                        // never fails the install.
                        StopOpenCodeService();
                        // Throws when the engine fails, which sends the run to the catch below and
                        // the error screen.
                        RunEngine(key, config, mode);
                        UpdateProgress(100, "Все компоненты настроены и готовы к работе.");
                        // Runs only after a successful engine step; an exception here also ends on
                        // the error screen.
                        SaveInstallerShortcut();
                        WriteJournal("installer.install.success");
                    }

                    Thread.Sleep(300);
                    // Invoke is needed because ShowScreen touches controls that belong to the UI
                    // thread.
                    this.Invoke((Action)(() => ShowScreen(6)));
                }
                catch (Exception ex)
                {
                    // Only the HResult is journaled, so paths and secrets stay out of the log.
                    try { WriteJournal("installer.error hresult=" + ex.HResult); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                    // The handle check avoids Invoke on a window that was already closed.
                    if (!this.IsDisposed && this.IsHandleCreated) this.Invoke((Action)(() => ShowScreen(5)));
                }
            });
            // A background thread does not keep the process running after the window closes.
            executionThread.IsBackground = true;
            executionThread.Start();
        }

        /// <summary>
        /// Returns a fixed eight asterisks for any non-empty key, so neither its length nor any
        /// character appears; an empty or null key gives an empty string.
        /// </summary>
        private static string MaskApiKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return string.Empty;
            return "********";
        }

        /// <summary>
        /// Appends one line with a UTC ISO 8601 timestamp ("o" format); the file is opened and
        /// closed on each call, and IO errors reach the caller.
        /// </summary>
        private void WriteJournal(string entry)
        {
            lock (journalLock)
            {
                File.AppendAllText(logFilePath, DateTime.UtcNow.ToString("o") + " " + entry + Environment.NewLine);
            }
        }

        private void SaveJournals()
        {
            using (var dialog = new SaveFileDialog { Filter = "ZIP (*.zip)|*.zip", FileName = "quadatec-journals.zip", DefaultExt = "zip" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Holding the journal lock while zipping means no line can be half written
                    // into a file being archived.
                    lock (journalLock) ExportJournals(Path.GetDirectoryName(logFilePath), dialog.FileName);
                }
                catch (IOException) { MessageBox.Show(this, "Не удалось сохранить журналы. Выберите другую папку.", "Установщик Quadatec"); }
                catch (UnauthorizedAccessException) { MessageBox.Show(this, "Не удалось сохранить журналы. Выберите другую папку.", "Установщик Quadatec"); }
            }
        }

        /// <summary>
        /// Writes the archive to a temporary file in the destination folder first, adding only .log
        /// files whose names are GUIDs in "N" format and which are not reparse points, then puts it
        /// in place with File.Replace or File.Move; the temporary file is deleted in all cases.
        /// </summary>
        private static void ExportJournals(string journalDirectory, string destination)
        {
            string temp = Path.Combine(Path.GetDirectoryName(destination), Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // FileMode.CreateNew fails instead of overwriting if a file with the temporary
                // name already exists.
                using (var output = new FileStream(temp, FileMode.CreateNew))
                using (var archive = new ZipArchive(output, ZipArchiveMode.Create))
                    foreach (string file in Directory.GetFiles(journalDirectory, "*.log"))
                    {
                        Guid id;
                        if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "N", out id) &&
                            (File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0)
                            archive.CreateEntryFromFile(file, Path.GetFileName(file));
                    }
                // File.Replace is used when the destination exists, File.Move otherwise, since a
                // move cannot overwrite.
                if (File.Exists(destination)) File.Replace(temp, destination, null);
                else File.Move(temp, destination);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Runs the setup engine in PowerShell and talks to it over pipes. Standard input gets five
        /// base64 script sources, the base64 key and config path, the mode and the profile path,
        /// then either the profile-update extras and version or "existing"/"fresh". Standard output
        /// is read line by line until QUADATEC_ENGINE_DONE, and a non-zero exit code or a missing
        /// exit within 10 s throws.
        /// </summary>
        private void RunEngine(string key, string config, string mode)
        {
            // The wrapper dot-sources five scripts read from standard input; on any error it
            // prints a FAIL step and the DONE marker and exits with code 1, so the reading loop
            // always ends.
            string script = "$ErrorActionPreference='Stop'; $ProgressPreference='SilentlyContinue'; try { " +
                "function Read-InputLine { [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String([Console]::ReadLine())) }; " +
                ". ([scriptblock]::Create((Read-InputLine))); . ([scriptblock]::Create((Read-InputLine))); . ([scriptblock]::Create((Read-InputLine))); " +
                ". ([scriptblock]::Create((Read-InputLine))); . ([scriptblock]::Create((Read-InputLine))); " +
                "$key=[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String([Console]::ReadLine())); " +
                "$config=[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String([Console]::ReadLine())); $mode=[Console]::ReadLine(); $profile=[Console]::ReadLine(); " +
                "if ($mode -eq 'profile-update') { . ([scriptblock]::Create((Read-InputLine))); Invoke-QuadatecInteractiveProfileUpdate -LegacyPackage $profile -SettingsJson (Read-InputLine) -InstallerVersion ([Console]::ReadLine()) | Out-Null; [Console]::WriteLine('QUADATEC_ENGINE_DONE'); exit 0 }; " +
                "$recordBaseline=[Console]::ReadLine() -eq 'fresh'; Invoke-QuadatecSetup @{Key=$key;Config=$config;Mode=$mode;Profile=$profile;RecordBaseline=$recordBaseline;Status={param($message) [Console]::WriteLine('QUADATEC_STEP: ' + $message)}}; [Console]::WriteLine('QUADATEC_ENGINE_DONE'); exit 0 } " +
                "catch { [Console]::WriteLine('QUADATEC_STEP: FAIL engine'); [Console]::WriteLine('QUADATEC_ENGINE_DONE'); exit 1 }";

            // -EncodedCommand expects base64 of UTF-16LE text, which Encoding.Unicode produces.
            var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe"),
                "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)));
            psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardInput = true; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;

            string profilePath = "";
            try
            {
                // Install and update modes copy an embedded profile zip to a new temp file;
                // profile-update uses the legacy profile resource, and uninstall modes send an
                // empty path.
                if (mode != "remove" && mode != "purge")
                {
                    profilePath = Path.Combine(Path.GetTempPath(), "quadatec-" + Guid.NewGuid().ToString("N") + ".zip");
                    using (var profile = typeof(SetupWizardForm).Assembly.GetManifestResourceStream(mode == "profile-update" ? "Quadatec.LegacyProfile" : "Quadatec.Profile"))
                    using (var output = new FileStream(profilePath, FileMode.CreateNew)) profile.CopyTo(output);
                }

                using (var process = Process.Start(psi))
                {
                    // The bar turns into a marquee until a download line gives a measurable
                    // fraction.
                    this.Invoke((Action)(() => { progressBar.Style = ProgressBarStyle.Marquee; lblProgressPercent.Text = "В работе"; }));
                    // Draining standard error in the background keeps a full error pipe from
                    // blocking the child while only standard output is read.
                    process.StandardError.ReadToEndAsync();
                    // The order must match the five Read-InputLine dot-source calls at the start
                    // of the script.
                    string[] sources = new string[] { "Quadatec.Desktop", "Quadatec.Removal", "Quadatec.Engine", "Quadatec.Dependencies", "Quadatec.ReleaseChannel" };
                    foreach (var source in sources)
                        using (var stream = typeof(SetupWizardForm).Assembly.GetManifestResourceStream(source))
                        using (var reader = new StreamReader(stream)) process.StandardInput.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(reader.ReadToEnd())));
                    // A null key or config path is sent as an empty string, which is what
                    // uninstall and profile update pass.
                    process.StandardInput.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(key ?? "")));
                    process.StandardInput.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(config ?? "")));
                    process.StandardInput.WriteLine(mode ?? "");
                    process.StandardInput.WriteLine(profilePath);
                    // A missing resource is sent as the text {} so the script still receives both
                    // lines it reads.
                    if (mode == "profile-update")
                        foreach (var source in new[] { "Quadatec.ProfileUpdate", "Quadatec.ChannelSettings" })
                            using (var stream = typeof(SetupWizardForm).Assembly.GetManifestResourceStream(source))
                            using (var reader = stream == null ? null : new StreamReader(stream))
                                process.StandardInput.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(reader == null ? "{}" : reader.ReadToEnd())));
                    // In profile-update mode standard input stays open, because the engine may
                    // later need a reply to an offer; other modes close it after the last line to
                    // end the input.
                    if (mode == "profile-update") { process.StandardInput.WriteLine(typeof(SetupWizardForm).Assembly.GetName().Version); process.StandardInput.Flush(); }
                    else { process.StandardInput.WriteLine(isAlreadyInstalled ? "existing" : "fresh"); process.StandardInput.Close(); }
                    string line;
                    while ((line = process.StandardOutput.ReadLine()) != null)
                    {
                        if (line == "QUADATEC_ENGINE_DONE") break;
                        // An app offer must have exactly three tokens, version, relative path and
                        // hash, with a parsable version; SelfUpdate then runs on this worker
                        // thread and, when it succeeds, exits the application.
                        if (mode == "profile-update" && line.StartsWith("QUADATEC_APP: ", StringComparison.Ordinal))
                        {
                            string[] offered = line.Substring("QUADATEC_APP: ".Length).Split(' ');
                            Version parsedVersion;
                            bool valid = offered.Length == 3 && Version.TryParse(offered[0], out parsedVersion);
                            WriteJournal("self-update.offer version=" + (valid ? offered[0] : "invalid"));
                            if (valid) SelfUpdate(offered[0], offered[1], offered[2]);
                            continue;
                        }
                        // The version pair must parse; the question is asked on the UI thread with
                        // No as the default button, and the answer "apply-stop" or "defer" is
                        // written before standard input is closed, so only one offer per run can
                        // be answered.
                        if (mode == "profile-update" && line.StartsWith("QUADATEC_OFFER: ", StringComparison.Ordinal))
                        {
                            string[] versions = line.Substring("QUADATEC_OFFER: ".Length).Split(' ');
                            Version current, offered;
                            bool valid = versions.Length == 2 &&
                                         Version.TryParse(versions[0], out current) && Version.TryParse(versions[1], out offered);
                            bool apply = valid && (bool)this.Invoke((Func<bool>)(() => MessageBox.Show(this,
                                "Доступна новая конфигурация: " + versions[0] + " → " + versions[1] + ".\n\n" +
                                "Ключ и ваши настройки сохранятся. На время обновления закройте OpenCode (если он запущен). Обновить?",
                                "Установщик Quadatec", MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2) == DialogResult.Yes));
                            WriteJournal(apply ? "profile-update.confirmed" : "profile-update.deferred");
                            process.StandardInput.WriteLine(apply ? "apply-stop" : "defer");
                            process.StandardInput.Close();
                        }
                        else if (mode == "profile-update" && line.StartsWith("QUADATEC_RESULT: ", StringComparison.Ordinal))
                        {
                            string result = line.Substring("QUADATEC_RESULT: ".Length);
                            // Only the first word is journaled, and only when it is one of the
                            // known statuses, so no other engine text enters the log.
                            string status = result.Split(' ')[0];
                            if (Array.IndexOf(new string[] { "running", "unconfigured", "incompatible", "installed", "current", "unchanged" }, status) >= 0)
                                WriteJournal("profile-update.result status=" + status);
                            // On "installed" the installer shortcut is refreshed; if that fails
                            // the user is told and the summary message for this result is skipped.
                            if (status == "installed")
                            {
                                try { SaveInstallerShortcut(); WriteJournal("installer.shortcut.saved"); }
                                catch (Exception shortcutError)
                                {
                                    WriteJournal("installer.shortcut.error hresult=" + shortcutError.HResult);
                                    this.Invoke((Action)(() => MessageBox.Show(this,
                                        "Профиль обновлён, но ярлык в меню «Пуск» сохранить не удалось.", "Установщик Quadatec")));
                                    continue;
                                }
                            }
                            string selfUpdated = autoUpdateOnStart ? "Установщик обновлён до версии " + typeof(SetupWizardForm).Assembly.GetName().Version + ". " : "";
                            // "running" is matched on the first word, "unconfigured" and
                            // "incompatible" on the whole result, and installing needs a version
                            // after "installed ", so "installed 3.2" reports profile 3.2; any
                            // other result gives the no-updates message.
                            string message = status == "running"
                                ? "OpenCode сейчас работает — возможно, выполняется задача агента. " +
                                  "Закройте OpenCode и нажмите «Проверить обновления» ещё раз."
                                : result == "unconfigured" ? "Канал обновлений не настроен в этой сборке."
                                : result == "incompatible" ? "Для нового профиля нужна более новая версия установщика."
                                : result.StartsWith("installed ", StringComparison.Ordinal)
                                    ? selfUpdated + "Конфигурация приведена к актуальному профилю " + result.Substring("installed ".Length).Trim() + ". " +
                                      "Ключ и ваши настройки сохранены. Теперь можно запустить OpenCode."
                                    : selfUpdated + "У вас последняя версия — обновлений нет.";
                            this.Invoke((Action)(() => MessageBox.Show(this, message, "Установщик Quadatec")));
                        }
                        else if (line.StartsWith("QUADATEC_STEP: ", StringComparison.Ordinal))
                        {
                            string detail = line.Substring("QUADATEC_STEP: ".Length);
                            // The key is replaced by its mask before the text reaches the journal
                            // or the screen.
                            if (!string.IsNullOrEmpty(key)) detail = detail.Replace(key, MaskApiKey(key));
                            string eventKind = detail.Split(' ')[0];
                            // Only known step kinds are journaled, and the step is reduced by
                            // JournalStep to a fixed name, so free text from the engine stays out
                            // of the log.
                            if (Array.IndexOf(new string[] { "BEGIN", "OK", "FAIL", "INSTALL", "VERIFY", "EXTRACT", "DOWNLOAD", "DEPENDENCIES", "SKIP" }, eventKind) >= 0)
                                WriteJournal("engine." + eventKind + " step=" + JournalStep(detail, eventKind));
                            if (!this.IsDisposed && this.IsHandleCreated) this.Invoke((Action)(() =>
                            {
                                string[] parts = detail.Split(' ');
                                long downloaded, total;
                                // Progress lines look like "DOWNLOAD <name> <bytes> <total>";
                                // 52428800 of 104857600 bytes shows "50.0 МБ из 100.0 МБ" and sets
                                // the bar to 50, while a total of 0 switches the bar to marquee.
                                if (parts.Length == 4 && parts[0] == "DOWNLOAD" &&
                                    long.TryParse(parts[2], out downloaded) && long.TryParse(parts[3], out total))
                                {
                                    lblProgressDetail.Text = string.Format("{0} · скачивание · {1:F1} МБ", parts[1], downloaded / 1048576.0);
                                    if (total > 0)
                                    {
                                        lblProgressDetail.Text += string.Format(" из {0:F1} МБ", total / 1048576.0);
                                        progressBar.Style = ProgressBarStyle.Blocks;
                                        progressBar.Value = (int)Math.Max(0, Math.Min(100, 100.0 * downloaded / total));
                                    }
                                    else progressBar.Style = ProgressBarStyle.Marquee;
                                    return;
                                }
                                // Dependency check counts go to the small status label and are not
                                // added to the history.
                                if (detail.StartsWith("DEPENDENCIES ", StringComparison.Ordinal))
                                {
                                    lblProgressPercent.Text = "Проверено: " + detail.Substring("DEPENDENCIES ".Length);
                                    return;
                                }
                                progressBar.Style = ProgressBarStyle.Marquee;
                                string description = DescribeSetupStep(detail);
                                lblProgressDetail.Text = description;
                                // Items.Add returns the new index, and setting TopIndex to it
                                // scrolls the list so the latest step stays in view.
                                progressHistory.TopIndex = progressHistory.Items.Add(
                                    DateTime.Now.ToString("HH:mm:ss") + "  " + description);
                            }));
                        }
                    }
                    // After the DONE marker or the end of output the process gets 10 s to exit
                    // before a timeout is thrown.
                    if (!process.WaitForExit(10000)) throw new TimeoutException("Quadatec engine did not exit after closing its protocol.");
                    WriteJournal("engine.exit code=" + process.ExitCode);
                    // A failed engine raises here; callers catch it and show the error screen.
                    if (process.ExitCode != 0) throw new InvalidOperationException("Quadatec engine failed (exit code " + process.ExitCode + ").");
                }
            }
            finally { if (profilePath.Length != 0 && File.Exists(profilePath)) File.Delete(profilePath); }
        }

        /// <summary>
        /// Reads the channel base URI from the embedded channel settings and downloads relativePath
        /// resolved against it, without redirects or cookies. The file must match the given SHA-256
        /// hex digest; it then becomes setup-quadatec-v&lt;version&gt;.exe in the installer folder,
        /// the running installer is copied to a .bak beside it, and the new file is started with
        /// /apply-update before the app exits. On any error the user is told and screen 1 returns.
        /// </summary>
        private void SelfUpdate(string newVersion, string relativePath, string sha256)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quadatec", "Installer");
            string downloaded = Path.Combine(Path.GetTempPath(), "quadatec-selfupdate-" + Guid.NewGuid().ToString("N") + ".exe");
            try
            {
                string json;
                using (var resource = typeof(SetupWizardForm).Assembly.GetManifestResourceStream("Quadatec.ChannelSettings"))
                using (var reader = new StreamReader(resource)) json = reader.ReadToEnd();
                // The first "uri" string value in the settings text is used; no other JSON
                // structure is parsed.
                var match = new Regex("\"uri\"\\s*:\\s*\"([^\"]+)\"").Match(json);
                if (!match.Success) throw new InvalidOperationException("Channel settings missing uri");
                var baseUri = new Uri(match.Groups[1].Value);
                // The OR adds TLS 1.2 to the allowed protocols and keeps any already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
                using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(10) })
                using (var request = new HttpRequestMessage(HttpMethod.Get, new Uri(baseUri, relativePath)))
                {
                    request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                    // The calls block with .Result, which is acceptable here because this runs on
                    // the engine worker thread.
                    using (var response = client.SendAsync(request).Result)
                    using (var body = response.Content.ReadAsStreamAsync().Result)
                    using (var output = new FileStream(downloaded, FileMode.CreateNew)) body.CopyTo(output);
                }
                using (var sha = SHA256.Create())
                    using (var file = new FileStream(downloaded, FileMode.Open, FileAccess.Read))
                    {
                        // The digest is turned into lowercase hex without dashes and compared with
                        // the expected value lowercased, so the case of the given hash does not
                        // matter.
                        string computed = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
                        if (computed != sha256.ToLowerInvariant()) throw new InvalidOperationException("Downloaded installer hash mismatch");
                    }
                Directory.CreateDirectory(dir);
                string source = Application.ExecutablePath;
                string target = Path.Combine(dir, "setup-quadatec-v" + newVersion + ".exe");
                string backup = Path.Combine(dir, "setup-quadatec-v" + newVersion + ".bak");
                // An old backup and any existing target are removed first, since File.Move cannot
                // overwrite.
                if (File.Exists(backup)) File.Delete(backup);
                if (String.Equals(source, target, StringComparison.OrdinalIgnoreCase) && File.Exists(target)) File.Delete(target);
                if (File.Exists(target)) File.Delete(target);
                // The verified file is moved, not copied, so nothing is left for the finally block
                // to delete.
                File.Move(downloaded, target);
                // Previous versions are deliberately recoverable from the installer directory.
                if (!String.Equals(source, target, StringComparison.OrdinalIgnoreCase) && File.Exists(source))
                    File.Copy(source, backup, true);
                WriteJournal("self-update.download.ok version=" + newVersion);
                // The /apply-update switch makes the new installer continue the profile update as
                // soon as its window is shown.
                var start = new ProcessStartInfo(target, "/apply-update") { UseShellExecute = false };
                Process.Start(start);
                // Application.Exit must run on the UI thread, hence Invoke.
                this.Invoke((Action)(() => Application.Exit()));
            }
            catch (Exception error)
            {
                // Only the HResult is journaled, like the other error entries.
                WriteJournal("self-update.error hresult=" + error.HResult);
                this.Invoke((Action)(() => MessageBox.Show(this,
                    "Не удалось скачать обновление установщика. Проверьте подключение и повторите попытку позже.",
                    "Установщик Quadatec")));
                // Returning to screen 1 re-enables the update button so the user can try again.
                this.Invoke((Action)(() => ShowScreen(1)));
            }
            finally { try { if (File.Exists(downloaded)) File.Delete(downloaded); } catch { } }
        }

        private void RunProfileUpdate()
        {
            // Enabled only while the detect/uninstall screen is visible, so the
            // engine never runs alongside the install/uninstall execution path.
            checkUpdates.Enabled = false;
            // Screen 4 shows the engine's steps; the null key and config are sent to the engine as
            // empty strings.
            ShowScreen(4);
            Thread updateThread = new Thread(() =>
            {
                try
                {
                    WriteJournal("profile-update.begin");
                    RunEngine(null, null, "profile-update");
                    WriteJournal("profile-update.finished");
                    // On success the wizard goes back to the detect screen, which also re-enables
                    // the update button.
                    if (!this.IsDisposed && this.IsHandleCreated)
                        this.Invoke((Action)(() => ShowScreen(1)));
                }
                catch (Exception error)
                {
                    WriteJournal("profile-update.error hresult=" + error.HResult);
                    if (!this.IsDisposed && this.IsHandleCreated)
                        this.Invoke((Action)(() => ShowScreen(5)));
                }
            });
            // As with the install thread, a background thread does not keep the process alive.
            updateThread.IsBackground = true;
            updateThread.Start();
        }

        /// <summary>
        /// Copies the running installer to a versioned file in the per-user installer folder and
        /// points the Start menu shortcut "Quadatec.lnk" at that copy. The copy is skipped when
        /// already running from that file, since copying a file onto itself fails.
        /// </summary>
        private static void SaveInstallerShortcut()
        {
            string installerDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quadatec", "Installer");
            Directory.CreateDirectory(installerDir);
            string installerPath = Path.Combine(installerDir, "setup-quadatec-" + typeof(SetupWizardForm).Assembly.GetName().Version + ".exe");
            if (!string.Equals(Application.ExecutablePath, installerPath, StringComparison.OrdinalIgnoreCase))
                File.Copy(Application.ExecutablePath, installerPath, true);
            // The shell object is created by ProgID with late binding; a missing ProgID throws.
            dynamic shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
            // SpecialFolder.Programs is the current user's Start menu Programs folder, so no
            // elevation is needed.
            dynamic shortcut = shell.CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Quadatec.lnk"));
            // Save writes the .lnk file; any COM error propagates to the caller.
            shortcut.TargetPath = installerPath; shortcut.Description = "Установщик Quadatec"; shortcut.Save();
        }

        /// <summary>
        /// Sets a fixed percentage on the UI thread, clamped to at most 100, switches the bar to
        /// Blocks, then pauses the worker 150 ms; Invoke blocks until the UI has applied the
        /// change.
        /// </summary>
        private void UpdateProgress(int percent, string detail)
        {
            this.Invoke((Action)(() =>
            {
                progressBar.Style = ProgressBarStyle.Blocks;
                progressBar.Value = Math.Min(percent, 100);
                lblProgressPercent.Text = progressBar.Value + "%";
                lblProgressDetail.Text = detail;
            }));
            Thread.Sleep(150);
        }

        /// <summary>
        /// Maps a step line to a fixed journal name: for DOWNLOAD, VERIFY or EXTRACT the first word
        /// after the kind is the dependency, otherwise the word after "dependency". "DOWNLOAD
        /// python 12 34" gives "dependency.python", "BEGIN configuration write" gives
        /// "configuration write", and unmatched text gives "other".
        /// </summary>
        private static string JournalStep(string detail, string eventKind)
        {
            // A line that is only the kind, such as "OK", has no remainder and is recorded as
            // "other".
            if (detail.Length <= eventKind.Length) return "other";
            string remainder = detail.Substring(eventKind.Length + 1);
            string[] parts = remainder.Split(' ');
            string dependency = (eventKind == "DOWNLOAD" || eventKind == "VERIFY" || eventKind == "EXTRACT") ? parts[0] :
                (parts.Length > 1 && parts[0] == "dependency") ? parts[1] : "";
            // Only dependencies from this fixed list are named in the journal; an unknown one
            // falls through to the generic "dependency" step.
            if (Array.IndexOf(new[] { "python", "pandoc", "node", "libreoffice", "poppler", "zip", "tesseract", "qpdf" }, dependency) >= 0)
                return "dependency." + dependency;
            // A step matches when the remainder equals it or starts with it followed by a space,
            // so "skill" does not match "skills registered".
            foreach (string step in new[] { "desktop removal", "configuration removal", "API key format check",
                "embedded profile", "OpenCode Desktop", "configuration write", "configuration parsed", "workspace",
                "office file smoke tests", "OpenCode skill registration", "skills registered", "dependency", "skill", "engine" })
                if (remainder == step || remainder.StartsWith(step + " ", StringComparison.Ordinal)) return step;
            return "other";
        }

        /// <summary>
        /// Turns an engine step into a user-facing Russian line. Exact and specific prefixes are
        /// tested before the generic BEGIN, OK and dependency prefixes, so "FAIL dependency
        /// libreoffice" gets its own text; "INSTALL dependency pandoc 3.1" becomes "Устанавливаем:
        /// pandoc", and unknown kinds such as SKIP are shown unchanged.
        /// </summary>
        private static string DescribeSetupStep(string detail)
        {
            // 7 and 8 are the lengths of "VERIFY " and "EXTRACT ".
            if (detail.StartsWith("VERIFY ", StringComparison.Ordinal)) return detail.Substring(7) + " · проверяем загруженный файл";
            if (detail.StartsWith("EXTRACT ", StringComparison.Ordinal)) return detail.Substring(8) + " · распаковываем файлы";
            if (detail == "BEGIN embedded profile extraction") return "Подготавливаем встроенный профиль";
            if (detail.StartsWith("OK embedded profile ", StringComparison.Ordinal)) return "Встроенный профиль подготовлен";
            if (detail == "BEGIN OpenCode Desktop installation") return "Устанавливаем OpenCode Desktop";
            if (detail == "OK OpenCode Desktop executable found") return "OpenCode Desktop установлен";
            if (detail == "BEGIN configuration write") return "Применяем настройки OpenCode";
            if (detail == "OK configuration parsed after writing") return "Настройки сохранены и проверены";
            if (detail == "BEGIN office file smoke tests") return "Проверяем работу с DOCX, PDF, PPTX и XLSX";
            if (detail.StartsWith("OK office file smoke tests", StringComparison.Ordinal)) return "Проверки четырёх форматов пройдены";
            if (detail == "BEGIN OpenCode skill registration check") return "Проверяем, что OpenCode загрузил навыки";
            if (detail.StartsWith("OK skills registered in OpenCode", StringComparison.Ordinal)) return "OpenCode видит все навыки профиля";
            if (detail == "INSTALL Node.js from the official portable archive") return "Скачиваем и проверяем архив Node.js";
            if (detail == "FAIL dependency libreoffice") return "Не удалось установить LibreOffice. Подробности — в журнале.";
            if (detail.StartsWith("BEGIN dependency ", StringComparison.Ordinal))
                return "Проверяем: " + detail.Substring("BEGIN dependency ".Length);
            if (detail.StartsWith("INSTALL dependency ", StringComparison.Ordinal))
                return "Устанавливаем: " + detail.Substring("INSTALL dependency ".Length).Split(' ')[0];
            if (detail.StartsWith("OK dependency ", StringComparison.Ordinal))
                return "Готово: " + detail.Substring("OK dependency ".Length).Split(' ')[0];
            if (detail.StartsWith("FAIL dependency ", StringComparison.Ordinal))
                return "Ошибка установки: " + detail.Substring("FAIL dependency ".Length);
            if (detail.StartsWith("BEGIN ", StringComparison.Ordinal))
                return "Выполняется: " + detail.Substring("BEGIN ".Length);
            if (detail.StartsWith("OK ", StringComparison.Ordinal))
                return "Готово: " + detail.Substring("OK ".Length);
            return detail;
        }

        /// <summary>
        /// Any error reading HasExited counts as exited, so callers never try to kill a process
        /// they cannot inspect.
        /// </summary>
        private static bool SafeHasExited(Process proc)
        {
            try { return proc.HasExited; }
            catch { return true; }
        }

        /// <summary>
        /// Reading MainModule can fail for protected or other-bitness processes; every failure
        /// gives null.
        /// </summary>
        private static string SafeGetProcessPath(Process proc)
        {
            try { return proc != null && proc.MainModule != null ? proc.MainModule.FileName : null; }
            catch (Win32Exception) { return null; }
            catch (InvalidOperationException) { return null; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Closes running app processes in the current session whose name is one of three known
        /// names and whose executable, when it can be read, lies under one of the known install
        /// folders. Each gets a window close and 2 s to exit, then a kill with 3 s to exit.
        /// </summary>
        private void TerminateOpenCodeProcesses()
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string[] locations = new string[]
            {
                Path.Combine(localAppData, "Programs", "ai.opencode.desktop"),
                Path.Combine(localAppData, "Programs", "@opencode-aidesktop"),
                Path.Combine(localAppData, "Programs", "OpenCode"),
                Path.Combine(programFiles, "OpenCode"),
                Path.Combine(programFiles, "Anomaly Innovations", "OpenCode"),
                !string.IsNullOrEmpty(programFilesX86) ? Path.Combine(programFilesX86, "OpenCode") : ""
            };

            int currentSessionId = 0;
            // If the session id cannot be read it stays 0, which turns the session filter off
            // below.
            try { currentSessionId = Process.GetCurrentProcess().SessionId; } catch { }

            foreach (var proc in Process.GetProcesses())
            {
                using (proc)
                {
                try
                {
                    // The installer never closes itself.
                    if (proc.Id == Process.GetCurrentProcess().Id) continue;

                    try
                    {
                        if (currentSessionId != 0 && proc.SessionId != currentSessionId) continue;
                    }
                    catch { }

                    string pName = proc.ProcessName;
                    bool isOpenCodeName = pName.Equals("OpenCode", StringComparison.OrdinalIgnoreCase) ||
                                          pName.Equals("OpenCode.Desktop", StringComparison.OrdinalIgnoreCase) ||
                                          pName.Equals("opencode-cli", StringComparison.OrdinalIgnoreCase);
                    if (!isOpenCodeName) continue;

                    string filePath = SafeGetProcessPath(proc);
                    // When the path cannot be read, the name alone decides; when it can, it must
                    // start with one of the install folders.
                    if (!string.IsNullOrEmpty(filePath))
                    {
                        bool isOpenCodePath = false;
                        foreach (string loc in locations)
                        {
                            if (!string.IsNullOrEmpty(loc) && filePath.StartsWith(loc, StringComparison.OrdinalIgnoreCase))
                            {
                                isOpenCodePath = true;
                                break;
                            }
                        }
                        if (!isOpenCodePath) continue;
                    }

                    // Try graceful window close
                    try
                    {
                        // CloseMainWindow returns false for a process without a main window, which
                        // goes straight to the kill step.
                        if (proc.CloseMainWindow())
                        {
                            if (proc.WaitForExit(2000))
                                continue;
                        }
                    }
                    catch { }

                    // Graceful close failed — force-kill the single enumerated instance
                    {
                        try
                        {
                            if (!SafeHasExited(proc))
                            {
                                proc.Kill();
                                proc.WaitForExit(3000);
                            }
                        }
                        catch { }
                    }
                }
                catch (Win32Exception) { }
                catch (InvalidOperationException) { }
                catch (Exception)
                {
                    // An unexpected error is rethrown only if the process is still running; errors
                    // for processes that have exited are ignored.
                    if (!SafeHasExited(proc)) throw;
                }
                }
            }
        }

        /// <summary>
        /// Finds the CLI in a fixed version folder under Roaming, else in the first version folder
        /// under Roaming or Local that holds it, and runs "service stop" with up to 5 s to finish.
        /// Every failure, including a missing CLI, is swallowed so the install continues.
        /// </summary>
        private void StopOpenCodeService()
        {
            try
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // appData = Roaming. Version dir name varies (e.g., 2.4.3-x64).
                string cliExe = Path.Combine(appData, "ai.opencode.desktop", "cli", "2.4.3-x64", "opencode-cli.exe");
                if (!File.Exists(cliExe))
                {
                    // Search for any version directory
                    string[] searchRoots = new string[] { appData, localAppData };
                    foreach (string root in searchRoots)
                    {
                        string cliDir = Path.Combine(root, "ai.opencode.desktop", "cli");
                        if (Directory.Exists(cliDir))
                        {
                            string[] versionDirs = Directory.GetDirectories(cliDir);
                            foreach (string verDir in versionDirs)
                            {
                                string candidate = Path.Combine(verDir, "opencode-cli.exe");
                                if (File.Exists(candidate))
                                {
                                    cliExe = candidate;
                                    break;
                                }
                            }
                            // Ends the root search as soon as one root gave a CLI.
                            if (File.Exists(cliExe)) break;
                        }
                    }
                }
                if (!File.Exists(cliExe)) return;
                using (Process sp = new Process())
                {
                    sp.StartInfo = new ProcessStartInfo(cliExe, "service stop") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                    sp.Start();
                    sp.WaitForExit(5000);
                }
            }
            catch { }
        }

        /// <summary>
        /// Resolves a skill's folder and rejects names that leave the skills root: with root
        /// ...\skills\, "pdf" gives ...\skills\pdf, while "..\x" resolves outside and "" or "."
        /// resolves to the root itself, and both throw.
        /// </summary>
        private static string SkillDestination(string skillsRoot, string name)
        {
            // The trailing separator stops a sibling such as ...\skills2 from passing the prefix
            // test.
            string root = Path.GetFullPath(skillsRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string target = Path.GetFullPath(Path.Combine(root, name)).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase) || target.Length <= root.Length)
                throw new InvalidOperationException("Skill name does not resolve to a folder inside the skills directory.");
            return target;
        }

        /// <summary>
        /// Recursive copy that overwrites files of the same name and leaves files already in the
        /// destination that the source lacks.
        /// </summary>
        private void CopyDirectory(string sourceDir, string destinationDir)
        {
            Directory.CreateDirectory(destinationDir);
            foreach (string file in Directory.GetFiles(sourceDir)) File.Copy(file, Path.Combine(destinationDir, Path.GetFileName(file)), true);
            foreach (string dir in Directory.GetDirectories(sourceDir)) CopyDirectory(dir, Path.Combine(destinationDir, Path.GetFileName(dir)));
        }

        #endregion
    }
}
