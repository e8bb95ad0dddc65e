/*
 * Builds a settings window for a weather-dependent alarm: the user searches for a region, picks
 * smart or fixed wake-up rules, weekdays and speech settings, and applies them as scheduled tasks.
 * Search results are held in geoResults, which lines up index for index with the combo box, and a
 * pick is stored in selectedGeo until the next apply. Applying copies the controls onto the saved
 * config, validates it, saves it to disk, and then runs a task operation. That operation runs
 * in-process when already elevated; otherwise it relaunches this executable elevated and reads
 * back a result file. The status box is filled on a thread-pool thread and posted back with
 * BeginInvoke. Closing the window hides it to the tray; only the tray's exit item ends the
 * program.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace WeatherAlarmApp
{
    /// <summary>
    /// 设置主窗口：选择地区、闹钟规则、叫醒日与播报参数，并注册计划任务。
    /// </summary>
    public class MainForm : Form
    {
        private TextBox txtRegion;
        private Button btnSearch;
        private ComboBox cboGeo;
        private Label lblRegionInfo;
        private RadioButton rbSmart;
        private RadioButton rbFixed;
        private Panel pnlSmart;
        private Panel pnlFixed;
        private NumericUpDown numWindowStart;
        private NumericUpDown numWindowEnd;
        private DateTimePicker dtpRain;
        private DateTimePicker dtpClear;
        private DateTimePicker dtpFixed;
        /// <summary>
        /// Seven boxes indexed 0 to 6 in the order of the names array, Monday first; they are
        /// copied one to one to and from cfg.Weekdays.
        /// </summary>
        private CheckBox[] chkDays;
        private NumericUpDown numRepeat;
        private NumericUpDown numInterval;
        private NumericUpDown numVolume;
        private NumericUpDown numRate;
        private CheckBox chkAlarmSound;
        private Button btnApply;
        private Button btnPause;
        private Button btnTest;
        private Button btnLog;
        private Button btnFolder;
        private Button btnLegacy;
        private Label lblStatus;
        private NotifyIcon trayIcon;
        /// <summary>
        /// Set only when a real search result is picked in the combo box. Null means the saved
        /// region stays as it is, because BuildConfigFromControls touches the region fields only
        /// when this is non-null; apply and load both reset it to null.
        /// </summary>
        private GeoResult selectedGeo;
        /// <summary>
        /// Set only by the tray menu's exit item; while false, a user close hides the window
        /// instead of closing it.
        /// </summary>
        private bool reallyExit;
        private Font uiFont;
        /// <summary>
        /// Index i of cboGeo's items maps to geoResults[i]. While this list is empty, the combo box
        /// holds only a text line, and OnGeoSelected's bounds check ignores that line.
        /// </summary>
        private List<GeoResult> geoResults = new List<GeoResult>();

        private static readonly Color AccentColor = Color.FromArgb(37, 99, 235);
        private static readonly Color DarkText = Color.FromArgb(30, 41, 59);
        private static readonly Color GrayText = Color.FromArgb(100, 116, 139);

        public MainForm()
        {
            uiFont = CreateUiFont();
            InitializeWindow();
            BuildHeader();
            BuildRegionGroup();
            BuildRuleGroup();
            BuildWeekdayGroup();
            BuildSpeakGroup();
            BuildButtons();
            BuildStatus();
            CreateTray();
            // Must run after every Build method, because it writes into the controls they create;
            // its final UpdateModePanels call needs both mode panels to exist.
            LoadConfigIntoControls();
            // The legacy notice starts hidden; only RefreshStatus's background query shows it, and
            // only when it finds old tasks.
            btnLegacy.Visible = false;
            // A failure to set the icon is ignored so the window still opens.
            try { Icon = SystemIcons.Application; }
            catch { }
        }

        // ------------------------------------------------------------
        //  界面构建
        // ------------------------------------------------------------

        private static Font CreateUiFont()
        {
            // Tries two named font families in turn and falls back to the generic sans-serif
            // family; if a Font constructor throws for a missing family, the exception is
            // swallowed and the next family is tried.
            try { return new Font(new FontFamily("Microsoft YaHei UI"), 9f); }
            catch { }
            try { return new Font(new FontFamily("Microsoft YaHei"), 9f); }
            catch { }
            return new Font(FontFamily.GenericSansSerif, 9f);
        }

        private void InitializeWindow()
        {
            this.Text = "天气条件闹钟";
            // Declaring the layout at 96 DPI with DPI scaling lets the hard-coded pixel bounds
            // used below grow on higher-DPI screens.
            this.AutoScaleDimensions = new SizeF(96f, 96f);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.Font = uiFont;
            // Every group, button and label below is placed at absolute coordinates inside this
            // 640×670 area, so moving one block means shifting the blocks beneath it.
            ClientSize = new Size(640, 670);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            this.BackColor = Color.White;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The status query runs here rather than in the constructor, because its result comes
            // back through BeginInvoke, which needs the window handle that exists once the form is
            // shown.
            RefreshStatus();
        }

        private void BuildHeader()
        {
            Panel header = new Panel();
            header.SetBounds(0, 0, 640, 62);
            header.BackColor = Color.FromArgb(30, 58, 138);
            this.Controls.Add(header);

            Label title = new Label();
            title.Text = "天气条件闹钟";
            title.Font = new Font(uiFont.FontFamily, 15f, FontStyle.Bold);
            title.ForeColor = Color.White;
            title.AutoSize = true;
            title.SetBounds(18, 9, 300, 30);
            header.Controls.Add(title);

            Label subtitle = new Label();
            subtitle.Text = "按早上出门时段的天气，自动安排叫醒时间";
            subtitle.ForeColor = Color.FromArgb(203, 213, 225);
            subtitle.AutoSize = true;
            subtitle.SetBounds(20, 37, 460, 20);
            header.Controls.Add(subtitle);

            Label version = new Label();
            version.Text = "v1.0.0";
            version.ForeColor = Color.FromArgb(148, 163, 184);
            version.TextAlign = ContentAlignment.MiddleRight;
            version.AutoSize = false;
            version.SetBounds(534, 37, 92, 20);
            header.Controls.Add(version);
        }

        private GroupBox CreateGroup(string title, int x, int y, int width, int height)
        {
            GroupBox group = new GroupBox();
            // The two leading spaces set the caption text apart from the frame line.
            group.Text = "  " + title;
            // The bold caption font would be inherited by children that set no font, which is why
            // the helpers below pass uiFont explicitly.
            group.Font = new Font(uiFont.FontFamily, 9.5f, FontStyle.Bold);
            group.ForeColor = Color.FromArgb(51, 65, 85);
            group.SetBounds(x, y, width, height);
            group.BackColor = Color.White;
            this.Controls.Add(group);
            return group;
        }

        private Label CreateLabel(Control parent, string text, int x, int y, int width, int height, Font font, Color color)
        {
            Label label = new Label();
            label.Text = text;
            label.AutoSize = true;
            label.SetBounds(x, y, width, height);
            // A null font leaves the label on its parent's font, which inside a group box is the
            // bold caption font.
            if (font != null) label.Font = font;
            label.ForeColor = color;
            parent.Controls.Add(label);
            return label;
        }

        private Button CreateButton(Control parent, string text, int x, int y, int width, int height, bool primary)
        {
            Button button = new Button();
            button.Text = text;
            button.SetBounds(x, y, width, height);
            button.FlatStyle = FlatStyle.Flat;
            // Primary buttons are borderless and filled with the accent color; the others get a
            // thin gray border on a light background.
            button.FlatAppearance.BorderSize = primary ? 0 : 1;
            button.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            button.BackColor = primary ? AccentColor : Color.FromArgb(248, 250, 252);
            button.ForeColor = primary ? Color.White : DarkText;
            button.Cursor = Cursors.Hand;
            button.Font = uiFont;
            parent.Controls.Add(button);
            return button;
        }

        private NumericUpDown CreateNumeric(Control parent, int x, int y, int width, int min, int max, int value)
        {
            NumericUpDown numeric = new NumericUpDown();
            numeric.SetBounds(x, y, width, 24);
            numeric.Minimum = min;
            numeric.Maximum = max;
            // Value is assigned after the limits, and NumericUpDown throws for a value outside
            // them, so callers must pass a value within min and max.
            numeric.Value = value;
            numeric.Font = uiFont;
            parent.Controls.Add(numeric);
            return numeric;
        }

        private DateTimePicker CreateTimePicker(Control parent, int x, int y, string time)
        {
            DateTimePicker picker = new DateTimePicker();
            picker.SetBounds(x, y, 90, 25);
            picker.Format = DateTimePickerFormat.Custom;
            picker.CustomFormat = "HH:mm";
            // With the HH:mm format and spin buttons, only the time of day can be edited; the date
            // part stays today's and is dropped again when read back with ToString("HH:mm").
            picker.ShowUpDown = true;
            TimeSpan span;
            // An unparsable string falls back to 07:00; "07:30" parses to 7 h 30 min, so the
            // picker shows today at 07:30.
            if (!TimeSpan.TryParse(time, out span))
            {
                span = TimeSpan.FromHours(7d);
            }
            picker.Value = DateTime.Today.Add(span);
            picker.Font = uiFont;
            parent.Controls.Add(picker);
            return picker;
        }

        private void BuildRegionGroup()
        {
            GroupBox group = CreateGroup("① 地区（闹钟按所选地区的天气判断）", 12, 72, 616, 110);
            CreateLabel(group, "搜索地区：", 12, 25, 74, 20, uiFont, DarkText);

            txtRegion = new TextBox();
            txtRegion.SetBounds(86, 22, 318, 26);
            txtRegion.Font = new Font(uiFont.FontFamily, 10f);
            // A default only; LoadConfigIntoControls replaces it with the saved region name.
            txtRegion.Text = "徐州";
            txtRegion.KeyDown += (sender, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    // Suppressing the key stops Enter from reaching the text box; the search then
                    // runs as if the button were clicked.
                    e.SuppressKeyPress = true;
                    DoSearch();
                }
            };
            group.Controls.Add(txtRegion);

            btnSearch = CreateButton(group, "搜索", 412, 20, 80, 30, false);
            btnSearch.Click += (sender, e) => DoSearch();

            cboGeo = new ComboBox();
            cboGeo.SetBounds(12, 54, 592, 26);
            // DropDownList allows no free text, so the selected index is the only link back into
            // geoResults.
            cboGeo.DropDownStyle = ComboBoxStyle.DropDownList;
            cboGeo.Font = uiFont;
            // This also fires when code sets SelectedIndex. After a search has assigned
            // SelectedIndex = 0, the first result therefore becomes selectedGeo without any click.
            cboGeo.SelectedIndexChanged += (sender, e) => OnGeoSelected();
            group.Controls.Add(cboGeo);

            lblRegionInfo = CreateLabel(group, "", 12, 84, 592, 18, new Font(uiFont.FontFamily, 8f), GrayText);
            lblRegionInfo.AutoSize = false;
            // Mono keeps the size that AutoSize gave the empty label; .NET restores the one above.
            lblRegionInfo.Size = new Size(592, 18);
        }

        private void BuildRuleGroup()
        {
            GroupBox group = CreateGroup("② 闹钟规则", 12, 190, 616, 180);

            rbSmart = new RadioButton();
            rbSmart.Text = "智能模式：早上出门时段有雨/雪就提前叫醒（推荐）";
            rbSmart.SetBounds(12, 22, 580, 20);
            rbSmart.Checked = true;
            rbSmart.Font = uiFont;
            rbSmart.ForeColor = DarkText;
            // Only this button's change is handled: the two radio buttons share a group, so
            // checking either one flips rbSmart and fires this handler.
            rbSmart.CheckedChanged += (sender, e) => UpdateModePanels();
            group.Controls.Add(rbSmart);

            rbFixed = new RadioButton();
            rbFixed.Text = "固定模式：每天都按同一个时间叫醒";
            rbFixed.SetBounds(12, 44, 580, 20);
            rbFixed.Font = uiFont;
            rbFixed.ForeColor = DarkText;
            group.Controls.Add(rbFixed);

            // The smart and fixed panels sit at the same spot in the group; UpdateModePanels keeps
            // one visible and the other hidden.
            pnlSmart = new Panel();
            pnlSmart.SetBounds(8, 68, 600, 106);
            pnlSmart.BackColor = Color.White;
            group.Controls.Add(pnlSmart);

            CreateLabel(pnlSmart, "判断时段：", 2, 8, 72, 20, uiFont, DarkText);
            // The start hour runs from 0 to 23 and the end hour from 1 to 24; ValidateConfig also
            // requires end > start. The defaults are 7 and 9.
            numWindowStart = CreateNumeric(pnlSmart, 76, 4, 52, 0, 23, 7);
            CreateLabel(pnlSmart, "点 至", 132, 8, 34, 20, uiFont, DarkText);
            numWindowEnd = CreateNumeric(pnlSmart, 168, 4, 52, 1, 24, 9);
            CreateLabel(pnlSmart, "点（只看这段时间的逐小时预报）", 224, 8, 360, 20, uiFont, GrayText);

            CreateLabel(pnlSmart, "有雨/雪 →", 2, 38, 66, 20, uiFont, DarkText);
            dtpRain = CreateTimePicker(pnlSmart, 70, 34, "07:30");
            CreateLabel(pnlSmart, "叫醒", 164, 38, 32, 20, uiFont, DarkText);
            CreateLabel(pnlSmart, "无雨/雪 →", 200, 38, 66, 20, uiFont, DarkText);
            dtpClear = CreateTimePicker(pnlSmart, 268, 34, "08:00");
            CreateLabel(pnlSmart, "叫醒", 362, 38, 32, 20, uiFont, DarkText);
            CreateLabel(pnlSmart, "提示：时间可直接输入，也可用上下箭头调整", 2, 76, 480, 18, new Font(uiFont.FontFamily, 8f), GrayText);

            pnlFixed = new Panel();
            pnlFixed.SetBounds(8, 68, 600, 40);
            pnlFixed.BackColor = Color.White;
            group.Controls.Add(pnlFixed);

            CreateLabel(pnlFixed, "每天叫醒时间：", 2, 10, 92, 20, uiFont, DarkText);
            dtpFixed = CreateTimePicker(pnlFixed, 96, 6, "07:30");
            CreateLabel(pnlFixed, "（固定模式不判断天气）", 192, 10, 220, 20, uiFont, GrayText);
        }

        private void BuildWeekdayGroup()
        {
            GroupBox group = CreateGroup("③ 叫醒日", 12, 378, 616, 46);
            CreateLabel(group, "每周：", 12, 20, 44, 20, uiFont, DarkText);
            string[] names = new string[] { "周一", "周二", "周三", "周四", "周五", "周六", "周日" };
            chkDays = new CheckBox[7];
            for (int i = 0; i < 7; i++)
            {
                CheckBox box = new CheckBox();
                box.Text = names[i];
                // Each box sits 68 px further right: Monday at x = 56, Sunday at 56 + 6 × 68 =
                // 464.
                box.SetBounds(56 + i * 68, 17, 64, 20);
                box.Font = uiFont;
                box.ForeColor = DarkText;
                box.AutoSize = false;
                // Boxes 0 to 4, Monday to Friday, start checked; saved values replace these on
                // load.
                if (i < 5) box.Checked = true;
                group.Controls.Add(box);
                chkDays[i] = box;
            }
        }

        private void BuildSpeakGroup()
        {
            GroupBox group = CreateGroup("④ 播报", 12, 432, 616, 74);
            CreateLabel(group, "重复", 12, 18, 32, 20, uiFont, DarkText);
            // Repeat allows 1 to 10, interval 0 to 120 s, volume 0 to 100 and rate −10 to 10.
            // LoadConfigIntoControls assigns saved values straight into these boxes, so a saved
            // value outside a range makes loading throw.
            numRepeat = CreateNumeric(group, 48, 14, 50, 1, 10, 3);
            CreateLabel(group, "轮，间隔", 104, 18, 56, 20, uiFont, DarkText);
            numInterval = CreateNumeric(group, 164, 14, 50, 0, 120, 10);
            CreateLabel(group, "秒", 220, 18, 18, 20, uiFont, DarkText);
            CreateLabel(group, "音量", 246, 18, 32, 20, uiFont, DarkText);
            numVolume = CreateNumeric(group, 282, 14, 50, 0, 100, 100);
            CreateLabel(group, "语速", 340, 18, 32, 20, uiFont, DarkText);
            numRate = CreateNumeric(group, 376, 14, 50, -10, 10, -1);
            CreateLabel(group, "（-10 慢 ~ 10 快）", 432, 18, 140, 20, new Font(uiFont.FontFamily, 8f), GrayText);

            chkAlarmSound = new CheckBox();
            chkAlarmSound.Text = "先播放系统闹铃，再语音播报";
            chkAlarmSound.SetBounds(12, 44, 260, 20);
            chkAlarmSound.Checked = true;
            chkAlarmSound.AutoSize = false;
            chkAlarmSound.Font = uiFont;
            chkAlarmSound.ForeColor = DarkText;
            group.Controls.Add(chkAlarmSound);
        }

        private void BuildButtons()
        {
            btnApply = CreateButton(this, "保存并应用", 12, 548, 132, 36, true);
            btnApply.Font = new Font(uiFont.FontFamily, 10f, FontStyle.Bold);
            btnApply.Click += (sender, e) => ApplySettings();

            btnPause = CreateButton(this, "暂停闹钟", 152, 548, 100, 36, false);
            btnPause.Click += (sender, e) => TogglePause();

            btnTest = CreateButton(this, "试听播报", 258, 548, 92, 36, false);
            btnTest.Click += (sender, e) => DoTest();

            btnLog = CreateButton(this, "查看日志", 358, 548, 92, 36, false);
            btnLog.Click += (sender, e) => OpenLog();

            btnFolder = CreateButton(this, "打开数据目录", 458, 548, 120, 36, false);
            btnFolder.Click += (sender, e) => OpenDataFolder();

            // Built by hand rather than with CreateButton so it can take the orange warning colors
            // and the full width, between the groups and the button row.
            btnLegacy = new Button();
            btnLegacy.Text = "检测到旧版 PowerShell 天气闹钟，点击停用（避免重复响铃）";
            btnLegacy.SetBounds(12, 514, 616, 26);
            btnLegacy.FlatStyle = FlatStyle.Flat;
            btnLegacy.FlatAppearance.BorderSize = 1;
            btnLegacy.FlatAppearance.BorderColor = Color.FromArgb(253, 186, 116);
            btnLegacy.BackColor = Color.FromArgb(255, 247, 237);
            btnLegacy.ForeColor = Color.FromArgb(194, 65, 12);
            btnLegacy.Font = uiFont;
            btnLegacy.Cursor = Cursors.Hand;
            btnLegacy.Click += (sender, e) => DisableLegacy();
            this.Controls.Add(btnLegacy);
        }

        private void BuildStatus()
        {
            lblStatus = new Label();
            // The 76 px height fits a header line, up to two task lines and the legacy notice.
            lblStatus.SetBounds(12, 590, 616, 76);
            lblStatus.AutoSize = false;
            lblStatus.BackColor = Color.FromArgb(248, 250, 252);
            lblStatus.BorderStyle = BorderStyle.FixedSingle;
            lblStatus.Padding = new Padding(6);
            lblStatus.TextAlign = ContentAlignment.TopLeft;
            lblStatus.Font = new Font(uiFont.FontFamily, 8f);
            lblStatus.ForeColor = Color.FromArgb(71, 85, 105);
            lblStatus.Text = "正在读取计划任务状态…";
            this.Controls.Add(lblStatus);
        }

        // ------------------------------------------------------------
        //  托盘
        // ------------------------------------------------------------

        private void CreateTray()
        {
            trayIcon = new NotifyIcon();
            try { trayIcon.Icon = SystemIcons.Application; }
            catch { }
            trayIcon.Text = "天气条件闹钟";
            // The icon stays visible for the whole life of the form; once the window is hidden,
            // the tray menu and double-click are the only way back to it.
            trayIcon.Visible = true;

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("打开设置", null, (sender, e) => ShowFromTray());
            menu.Items.Add("立即试听", null, (sender, e) => DoTest());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("退出", null, (sender, e) =>
            {
                // The flag must be set before Close, otherwise OnFormClosing would turn this exit
                // into another hide.
                reallyExit = true;
                Close();
            });
            trayIcon.ContextMenuStrip = menu;
            trayIcon.DoubleClick += (sender, e) => ShowFromTray();
        }

        private void ShowFromTray()
        {
            base.Show();
            // Restoring the window state also brings the form back when it was minimized rather
            // than hidden.
            WindowState = FormWindowState.Normal;
            Activate();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close without the flag becomes a hide; other close reasons, such as
            // system shutdown, close the form normally.
            if (!reallyExit && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Hide();
                try
                {
                    // A failed balloon tip is ignored; the window is already hidden at this point.
                    trayIcon.ShowBalloonTip(2000, "天气条件闹钟", "已最小化到托盘，闹钟仍会按时叫醒。", ToolTipIcon.Info);
                }
                catch { }
                return;
            }
            base.OnFormClosing(e);
            // Disposing the tray icon removes it from the notification area when the form really
            // closes.
            if (trayIcon != null)
            {
                trayIcon.Visible = false;
                trayIcon.Dispose();
                trayIcon = null;
            }
        }

        // ------------------------------------------------------------
        //  配置 <-> 控件
        // ------------------------------------------------------------

        private void LoadConfigIntoControls()
        {
            AppConfig cfg = AppConfig.Load();
            txtRegion.Text = cfg.RegionName;
            // The combo box gets a single text entry for the saved region while geoResults is
            // empty. The SelectedIndex = 0 below fires OnGeoSelected, which returns because 0 >=
            // Count 0, so selectedGeo stays null.
            selectedGeo = null;
            geoResults.Clear();
            cboGeo.Items.Clear();
            cboGeo.Items.Add("当前地区：" + cfg.RegionName);
            cboGeo.SelectedIndex = 0;
            lblRegionInfo.Text = string.Format("当前：{0}   纬度 {1:F4}   经度 {2:F4}", cfg.RegionName, cfg.Latitude, cfg.Longitude);

            if (cfg.Mode == AlarmMode.Smart) rbSmart.Checked = true;
            else rbFixed.Checked = true;

            numWindowStart.Value = cfg.WindowStartHour;
            numWindowEnd.Value = cfg.WindowEndHour;
            // TimeOf turns the stored time string into a time of day, which is added to today's
            // date for the picker.
            dtpRain.Value = DateTime.Today.Add(cfg.TimeOf(cfg.RainTime));
            dtpClear.Value = DateTime.Today.Add(cfg.TimeOf(cfg.ClearTime));
            dtpFixed.Value = DateTime.Today.Add(cfg.TimeOf(cfg.FixedTime));
            for (int i = 0; i < 7; i++)
            {
                chkDays[i].Checked = cfg.Weekdays[i];
            }
            numRepeat.Value = cfg.Repeat;
            numInterval.Value = cfg.IntervalSeconds;
            numVolume.Value = cfg.Volume;
            numRate.Value = cfg.Rate;
            chkAlarmSound.Checked = cfg.AlarmSound;
            // This call is needed because setting Checked to the value it already has raises no
            // CheckedChanged, which would leave both panels visible from construction.
            UpdateModePanels();
        }

        private void UpdateModePanels()
        {
            // Returns quietly if called before BuildRuleGroup has created both panels.
            if (pnlSmart == null || pnlFixed == null) return;
            pnlSmart.Visible = rbSmart.Checked;
            pnlFixed.Visible = !rbSmart.Checked;
        }

        private AppConfig BuildConfigFromControls()
        {
            // Starts from the saved config, not a new one, so anything the form does not edit
            // keeps its saved value. That includes the region when nothing new was picked, and the
            // timezone when the search gave none.
            AppConfig cfg = AppConfig.Load();
            if (selectedGeo != null)
            {
                cfg.RegionName = selectedGeo.Name;
                cfg.Latitude = selectedGeo.Latitude;
                cfg.Longitude = selectedGeo.Longitude;
                if (!string.IsNullOrEmpty(selectedGeo.Timezone))
                {
                    cfg.Timezone = selectedGeo.Timezone;
                }
            }
            cfg.Mode = rbSmart.Checked ? AlarmMode.Smart : AlarmMode.Fixed;
            // Only hour and minute are kept: a picker showing today 06:45 yields "06:45".
            cfg.RainTime = dtpRain.Value.ToString("HH:mm");
            cfg.ClearTime = dtpClear.Value.ToString("HH:mm");
            cfg.FixedTime = dtpFixed.Value.ToString("HH:mm");
            bool[] days = new bool[7];
            for (int i = 0; i < 7; i++)
            {
                days[i] = chkDays[i].Checked;
            }
            cfg.Weekdays = days;
            cfg.WindowStartHour = (int)numWindowStart.Value;
            cfg.WindowEndHour = (int)numWindowEnd.Value;
            cfg.Repeat = (int)numRepeat.Value;
            cfg.IntervalSeconds = (int)numInterval.Value;
            cfg.Volume = (int)numVolume.Value;
            cfg.Rate = (int)numRate.Value;
            cfg.AlarmSound = chkAlarmSound.Checked;
            // Called once all fields are copied; ValidateConfig and Save both work on the
            // normalized result.
            cfg.Normalize();
            return cfg;
        }

        /// <summary>
        /// Returns the first problem found, as a message for the user, in the order weekdays,
        /// window and region; null means the config may be saved.
        /// </summary>
        private string ValidateConfig(AppConfig cfg)
        {
            bool anyDay = false;
            for (int i = 0; i < 7; i++)
            {
                if (cfg.Weekdays[i]) anyDay = true;
            }
            if (!anyDay) return "请至少选择一个叫醒日。";
            // Equal hours are rejected too: 8 to 8 would leave an empty window.
            if (cfg.WindowEndHour <= cfg.WindowStartHour) return "判断时段的结束时间要晚于开始时间。";
            if (string.IsNullOrEmpty(cfg.RegionName)) return "请先选择地区。";
            return null;
        }

        private string DescribeConfig(AppConfig cfg)
        {
            if (cfg.Mode == AlarmMode.Smart)
            {
                // The {0:00} format pads hours to two digits, so 7 and 9 print as 07:00–09:00.
                return string.Format("智能模式：早上 {0:00}:00–{1:00}:00 有雨/雪 → {2} 叫醒；无雨/雪 → {3} 叫醒。",
                    cfg.WindowStartHour, cfg.WindowEndHour, cfg.RainTime, cfg.ClearTime);
            }
            return string.Format("固定模式：每天 {0} 叫醒。", cfg.FixedTime);
        }

        // ------------------------------------------------------------
        //  地区搜索
        // ------------------------------------------------------------

        private void DoSearch()
        {
            string keyword = txtRegion.Text.Trim();
            // Trim makes whitespace-only input count as empty.
            if (keyword.Length == 0)
            {
                Warn("请输入要搜索的城市或地区名，例如：徐州、南京、上海。");
                return;
            }
            // The search runs on the UI thread. The wait cursor and the disabled button are the
            // only feedback, and the finally block restores both whatever happens.
            this.Cursor = Cursors.WaitCursor;
            btnSearch.Enabled = false;
            try
            {
                // If this throws, geoResults and the combo box keep their earlier contents, since
                // neither has been changed yet.
                List<GeoResult> results = WeatherService.SearchRegion(keyword);
                // geoResults is replaced before the combo box is refilled, so the SelectedIndex =
                // 0 below maps to results[0] inside OnGeoSelected.
                geoResults = results;
                cboGeo.Items.Clear();
                if (results.Count == 0)
                {
                    // With no results geoResults is empty, so OnGeoSelected ignores this line;
                    // selectedGeo is not cleared here, so an earlier pick still applies on save.
                    cboGeo.Items.Add("没有找到匹配地区，请换个关键词试试");
                    cboGeo.SelectedIndex = 0;
                }
                else
                {
                    foreach (GeoResult geo in results)
                    {
                        // Coordinates show three decimals here; a latitude of 34.2 prints as
                        // 34.200.
                        cboGeo.Items.Add(string.Format("{0}   ({1:F3}, {2:F3})", geo.Display, geo.Latitude, geo.Longitude));
                    }
                    cboGeo.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                Warn("搜索失败：" + ex.Message + "\r\n请检查网络后重试。");
            }
            finally
            {
                this.Cursor = Cursors.Default;
                btnSearch.Enabled = true;
            }
        }

        private void OnGeoSelected()
        {
            try
            {
                int index = cboGeo.SelectedIndex;
                // Covers -1, which appears after the combo box is cleared, and text-only entries
                // that have no matching result.
                if (index < 0 || index >= geoResults.Count) return;
                selectedGeo = geoResults[index];
                lblRegionInfo.Text = string.Format("已选择：{0}   纬度 {1:F4}   经度 {2:F4}（点“保存并应用”后生效）",
                    selectedGeo.Display, selectedGeo.Latitude, selectedGeo.Longitude);
            }
            catch { }
        }

        // ------------------------------------------------------------
        //  按钮操作
        // ------------------------------------------------------------

        private void ApplySettings()
        {
            try
            {
                // The order matters: build, validate, confirm, save to disk, then install, because
                // RunTaskOperation reads the config back from disk rather than from the controls.
                AppConfig cfg = BuildConfigFromControls();
                string error = ValidateConfig(cfg);
                if (error != null)
                {
                    Warn(error);
                    return;
                }
                // The two times are compared as HH:mm strings, so "07:30" against "07:30" triggers
                // the question.
                if (cfg.Mode == AlarmMode.Smart && cfg.RainTime == cfg.ClearTime)
                {
                    DialogResult answer = MessageBox.Show(
                        "智能模式下“有雨/雪”和“无雨/雪”叫醒时间相同，实际效果等同于固定模式。\r\n是否继续？",
                        "提示", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (answer != DialogResult.Yes) return;
                }
                cfg.Save();

                this.Cursor = Cursors.WaitCursor;
                bool ok = false;
                try
                {
                    // A failure has already been shown to the user by the time this returns false.
                    ok = DoOperationCore("--install-tasks");
                }
                finally
                {
                    this.Cursor = Cursors.Default;
                }
                // Clears the pending pick and shows the saved region again, so a later apply
                // without a new search keeps the stored coordinates.
                ResetSelectionHint();
                RefreshStatus();
                // The summary appears only on success; the failure paths have already warned.
                if (ok)
                {
                    MessageBox.Show("已保存并生效。\r\n\r\n" + DescribeConfig(cfg), "天气条件闹钟", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                Warn("保存失败：" + ex.Message);
            }
        }

        private void ResetSelectionHint()
        {
            selectedGeo = null;
            AppConfig cfg = AppConfig.Load();
            lblRegionInfo.Text = string.Format("当前：{0}   纬度 {1:F4}   经度 {2:F4}", cfg.RegionName, cfg.Latitude, cfg.Longitude);
        }

        private void TogglePause()
        {
            try
            {
                // The query runs on the UI thread and looks at every returned task, whatever its
                // role.
                List<TaskStatus> tasks = TaskSchedulerHelper.Query();
                bool anyExists = false;
                bool anyEnabled = false;
                foreach (TaskStatus task in tasks)
                {
                    if (task.Exists)
                    {
                        anyExists = true;
                        if (task.Enabled) anyEnabled = true;
                    }
                }
                if (!anyExists)
                {
                    Warn("还没有注册计划任务，请先点“保存并应用”。");
                    return;
                }
                this.Cursor = Cursors.WaitCursor;
                try
                {
                    // If any existing task is enabled, all are disabled; only when every existing
                    // task is already disabled are they enabled. For example, rain enabled and
                    // clear disabled leads to a disable.
                    DoOperationCore(anyEnabled ? "--disable-tasks" : "--enable-tasks");
                }
                finally
                {
                    this.Cursor = Cursors.Default;
                }
                RefreshStatus();
            }
            catch (Exception ex)
            {
                Warn("操作失败：" + ex.Message);
            }
        }

        private void DoTest()
        {
            // The test uses the unsaved control values, so the user can hear settings before
            // applying them.
            AppConfig cfg = BuildConfigFromControls();
            Cursor previousCursor = this.Cursor;
            this.Cursor = Cursors.WaitCursor;
            btnTest.Enabled = false;
            string previousText = btnTest.Text;
            btnTest.Text = "试听中…";
            try
            {
                WeatherSnapshot snap = null;
                // A failed weather fetch leaves snap null instead of ending the test.
                try { snap = WeatherService.GetMorningWeather(cfg); }
                catch { }

                string action;
                string speak;
                if (snap == null)
                {
                    // Without a snapshot, smart mode tests the rain message and passes true as the
                    // last argument; with one, the action follows the weather and the flag is
                    // false.
                    action = cfg.Mode == AlarmMode.Fixed ? "fixed" : "rain";
                    speak = AlarmRunner.BuildMessage(cfg, action, null, true);
                }
                else
                {
                    // For example, smart mode with snap.IsPrecip true gives "rain", false gives
                    // "clear"; fixed mode gives "fixed" whatever the weather.
                    action = cfg.Mode == AlarmMode.Fixed ? "fixed" : snap.IsPrecip ? "rain" : "clear";
                    speak = AlarmRunner.BuildMessage(cfg, action, snap, false);
                }
                TtsService.Play(speak, cfg, 1);
            }
            catch (Exception ex)
            {
                Warn("试听失败：" + ex.Message);
            }
            finally
            {
                btnTest.Text = previousText;
                btnTest.Enabled = true;
                // The saved cursor is restored rather than Default, so a cursor set by a caller
                // survives the test.
                this.Cursor = previousCursor;
            }
        }

        private void DisableLegacy()
        {
            try
            {
                this.Cursor = Cursors.WaitCursor;
                bool ok;
                try
                {
                    ok = DoOperationCore("--disable-legacy");
                }
                finally
                {
                    this.Cursor = Cursors.Default;
                }
                // The button is hidden only on success; RefreshStatus then checks again for old
                // tasks.
                if (ok) btnLegacy.Visible = false;
                RefreshStatus();
            }
            catch (Exception ex)
            {
                Warn("停用旧版闹钟失败：" + ex.Message);
            }
        }

        private void OpenLog()
        {
            try
            {
                string path = AppConfig.LogPath;
                if (!File.Exists(path))
                {
                    // A missing log gets an explanation instead of an error from Notepad.
                    Warn("还没有运行日志，闹钟第一次响过后才会生成。");
                    return;
                }
                // The path is wrapped in quotes so a path containing spaces arrives as one
                // argument.
                Process.Start("notepad.exe", "\"" + path + "\"");
            }
            catch (Exception ex)
            {
                Warn("打开日志失败：" + ex.Message);
            }
        }

        private void OpenDataFolder()
        {
            try
            {
                Process.Start("explorer.exe", "\"" + AppConfig.DataDir + "\"");
            }
            catch (Exception ex)
            {
                Warn("打开目录失败：" + ex.Message);
            }
        }

        // ------------------------------------------------------------
        //  计划任务操作（需要管理员权限时以提升权限重新启动自身）
        // ------------------------------------------------------------

        private bool DoOperationCore(string operation)
        {
            // Without admin rights, the work moves to an elevated copy of this program; with them,
            // it runs here and any failure message is shown. Either way, the success flag is
            // returned.
            if (!TaskSchedulerHelper.IsAdmin())
            {
                return RunElevatedAndReadResult(operation);
            }

            string message;
            bool ok = RunTaskOperation(operation, out message);
            ShowResult(ok, message);
            return ok;
        }

        /// <summary>
        /// The task operation itself, done here or by the elevated copy (Program.Main).
        /// </summary>
        internal static bool RunTaskOperation(string operation, out string message)
        {
            // Reads the config from disk, not from the controls, so callers must save first. The
            // elevated copy receives only the operation string.
            AppConfig cfg = AppConfig.Load();
            bool ok;
            // These cases are the same strings that RunElevatedAndReadResult passes as the command
            // line; only "--install-tasks" uses the loaded config.
            switch (operation)
            {
                case "--install-tasks":
                    ok = TaskSchedulerHelper.Install(cfg, out message);
                    break;
                case "--uninstall-tasks":
                    ok = TaskSchedulerHelper.Uninstall(out message);
                    break;
                case "--enable-tasks":
                    ok = TaskSchedulerHelper.SetEnabled(true, out message);
                    break;
                case "--disable-tasks":
                    ok = TaskSchedulerHelper.SetEnabled(false, out message);
                    break;
                case "--disable-legacy":
                    ok = TaskSchedulerHelper.DisableLegacyTasks(out message);
                    break;
                default:
                    ok = false;
                    message = "未知操作：" + operation;
                    break;
            }
            return ok;
        }

        /// <summary>
        /// Runs this same executable elevated, with the operation as its only argument, and waits
        /// for it. The outcome comes back only through the result file.
        /// </summary>
        private bool RunElevatedAndReadResult(string operation)
        {
            try
            {
                // Deleting first keeps a result left over from an earlier run from being read as
                // this one; failures here are ignored.
                try { File.Delete(AppConfig.ResultPath); }
                catch { }

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = Application.ExecutablePath;
                psi.Arguments = operation;
                psi.UseShellExecute = true;
                // The "runas" verb needs UseShellExecute and brings up the elevation prompt.
                // Declining it makes Process.Start throw, and the catch below handles that.
                psi.Verb = "runas";
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                using (Process process = Process.Start(psi))
                {
                    // Waits at most 180000 ms, which is 3 minutes. On timeout the elevated process
                    // is not stopped; the form just stops waiting for it.
                    if (!process.WaitForExit(180000))
                    {
                        Warn("操作超时，请稍后重试。");
                        return false;
                    }
                }

                if (File.Exists(AppConfig.ResultPath))
                {
                    // The result is split into at most three parts, so a '|' inside the message
                    // stays intact; "OK|x|done" gives ok true and the message "done", and the
                    // middle part is not used here.
                    string[] parts = File.ReadAllText(AppConfig.ResultPath).Split(new char[] { '|' }, 3);
                    if (parts.Length >= 3)
                    {
                        // Any first part other than exactly "OK" counts as failure.
                        bool ok = parts[0] == "OK";
                        ShowResult(ok, parts[2]);
                        return ok;
                    }
                }
                Warn("操作没有返回结果，请重试。");
                return false;
            }
            catch (Exception)
            {
                // Every exception in this method, a declined prompt included, is reported as a
                // missing permission.
                Warn("注册计划任务需要管理员权限，已取消。\r\n可以右键“以管理员身份运行”本程序后重试。");
                return false;
            }
        }

        private void ShowResult(bool ok, string message)
        {
            // Success is silent; a failure is shown only if it carries a message.
            if (ok) return;
            if (!string.IsNullOrEmpty(message)) Warn(message);
        }

        // ------------------------------------------------------------
        //  状态栏（后台线程查询计划任务）
        // ------------------------------------------------------------

        private void RefreshStatus()
        {
            // The pause button stays disabled until the background query posts its result, because
            // its label depends on that result.
            btnPause.Enabled = false;
            // The worker thread fills only local values, text, showLegacy and pauseText, and
            // touches no control; the controls are updated in the BeginInvoke callback at the end.
            ThreadPool.QueueUserWorkItem(state =>
            {
                string text;
                bool showLegacy = false;
                string pauseText = "暂停闹钟";
                try
                {
                    AppConfig cfg = AppConfig.Load();
                    List<TaskStatus> tasks = TaskSchedulerHelper.Query();
                    Dictionary<string, TaskStatus> byRole = new Dictionary<string, TaskStatus>();
                    foreach (TaskStatus task in tasks)
                    {
                        // If two tasks share a role, the later one in the list replaces the
                        // earlier one.
                        byRole[task.Role] = task;
                    }

                    StringBuilder sb = new StringBuilder();
                    sb.Append("当前配置：").Append(cfg.ModeText).Append("  |  地区：").Append(cfg.RegionName);
                    sb.Append(Environment.NewLine);

                    bool anyExists = false;
                    bool anyEnabled = false;
                    // Only the roles of the current mode are listed, so tasks left over from the
                    // other mode affect neither the status text nor the pause label.
                    string[] roles = cfg.Mode == AlarmMode.Smart
                        ? new string[] { "rain", "clear" }
                        : new string[] { "fixed" };

                    foreach (string role in roles)
                    {
                        if (!byRole.ContainsKey(role)) continue;
                        TaskStatus task = byRole[role];
                        if (!task.Exists) continue;

                        anyExists = true;
                        if (task.Enabled) anyEnabled = true;

                        string label;
                        // The times come from the saved config, not from the task itself.
                        if (role == "rain") label = "有雨/雪 " + cfg.RainTime;
                        else if (role == "clear") label = "无雨/雪 " + cfg.ClearTime;
                        else label = "固定 " + cfg.FixedTime;

                        sb.Append("  · ").Append(label).Append("：").Append(task.Enabled ? "已启用" : "已暂停");
                        if (!string.IsNullOrEmpty(task.NextRunText))
                        {
                            sb.Append("  下次运行：").Append(task.NextRunText);
                        }
                        sb.Append(Environment.NewLine);
                    }

                    if (!anyExists)
                    {
                        sb.Append("  · 尚未注册计划任务，请点击「保存并应用」").Append(Environment.NewLine);
                    }
                    else
                    {
                        // The label reads "resume" only when tasks exist and every listed one is
                        // disabled.
                        pauseText = anyEnabled ? "暂停闹钟" : "恢复闹钟";
                    }

                    List<string> legacy = TaskSchedulerHelper.FindLegacyTasks();
                    showLegacy = legacy.Count > 0;
                    if (showLegacy)
                    {
                        sb.Append("  · 检测到旧版 PowerShell 闹钟，建议停用以免重复响铃");
                    }
                    // TrimEnd removes the trailing line break after the last task line.
                    text = sb.ToString().TrimEnd();
                }
                catch (Exception ex)
                {
                    // On failure, showLegacy stays false and pauseText keeps its default, so the
                    // legacy button is hidden and pause is enabled again with its usual label.
                    text = "状态读取失败：" + ex.Message;
                }

                try
                {
                    // BeginInvoke posts to the UI thread without waiting. It throws once the
                    // form's handle is gone, for example after a real exit, and that exception is
                    // swallowed.
                    this.BeginInvoke(new MethodInvoker(() =>
                    {
                        lblStatus.Text = text;
                        btnLegacy.Visible = showLegacy;
                        btnPause.Text = pauseText;
                        btnPause.Enabled = true;
                    }));
                }
                catch { }
            });
        }

        private void Warn(string message)
        {
            // Every warning uses the same title and exclamation icon, and it blocks until the user
            // dismisses it.
            MessageBox.Show(message, "天气条件闹钟", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }
    }
}
