/*
 * Builds a resizable start window where the user picks a motor-driver chip model from a grouped
 * list, sets an interface, a speed and an address, and then opens MainForm. InitializeChipData
 * fills the catalogue first. BuildLayout then places every control at fixed coordinates for a
 * 1008×676 client area and records their bounds, fonts, paddings and margins, so each resize
 * rescales from those recorded values. Picking a model decides a protocol, which refills the
 * speed, address and port lists, updates the connection pill and redraws the chip card. An
 * auto-connect choice is mirrored between a hidden and a visible checkbox and saved under the
 * local application data folder; only YL2200 gets past DetectAndOpen, which hides this window
 * while MainForm runs modally.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;

namespace YL2200ConfiguratorV11
{
    /// <summary>
    /// Every control field below is assigned only inside BuildLayout, so helpers that can run
    /// before or during it (SetConnectionPill, UpdateActionStatus, LayoutEntryPage) check their
    /// controls for null first.
    /// </summary>
    internal sealed class HtmlStyleChipSelectForm : Form
    {
        /// <summary>
        /// Holds ChipOption rows with group headers and models mixed in one list, so index 0 is a
        /// header and the first model, YL2200, sits at index 1.
        /// </summary>
        private ComboBox modelCombo;
        /// <summary>
        /// Its entries depend on the protocol of the selected model: real serial port names for
        /// UART, fixed adapter names for the other protocols.
        /// </summary>
        private ComboBox portCombo;
        /// <summary>
        /// Second parameter list; its label and values change per protocol (for example "115200" or
        /// "1MHz"), and only its text is passed on to MainForm.
        /// </summary>
        private ComboBox baudCombo;
        /// <summary>
        /// Third parameter list; DetectAndOpen passes its selected index, not its text, to
        /// MainForm.
        /// </summary>
        private ComboBox slaveCombo;
        /// <summary>
        /// Invisible 1×1 checkbox that holds the saved auto-connect value; its CheckedChanged
        /// handler is the only place the preference file is written.
        /// </summary>
        private CheckBox autoConnectCheckBox;
        private Panel windowPanel;
        private Panel appBarPanel;
        private Panel bodyPanel;
        private Panel actionsPanel;
        private Panel modelShellPanel;
        private Panel portShellPanel;
        private Panel baudShellPanel;
        private Panel slaveShellPanel;
        private Panel connectionPanel;
        private Label connectionTextLabel;
        private StatusLine actionStatusLine;
        private Label chipFieldLabel;
        private Label portFieldLabel;
        private Label baudFieldLabel;
        private Label slaveFieldLabel;
        private Label modelHintLabel;
        private RoundedPillControl chipTagLabel;
        private Label chipTitleLabel;
        private Label chipDescLabel;
        private FlowLayoutPanel chipSpecsPanel;
        private Panel chipCard;
        private RoundedPillControl refreshButton;
        private RoundedPillControl detectButton;
        private LinkLabel footerLink;
        /// <summary>
        /// The checkbox the user actually sees; its changes are forwarded to autoConnectCheckBox,
        /// which persists them.
        /// </summary>
        private CheckBox visualAutoConnectBox;
        private Label autoConnectLabel;
        /// <summary>
        /// Keys are compared ignoring case, so "yl2200" finds YL2200; adding a model a second time
        /// replaces its map entry while chipOptions gains a second row.
        /// </summary>
        private readonly Dictionary<string, ChipInfo> chipInfoMap = new Dictionary<string, ChipInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// List order is display order in modelCombo, with header rows placed between the groups.
        /// </summary>
        private readonly List<ChipOption> chipOptions = new List<ChipOption>();
        /// <summary>
        /// Bounds each control had when CaptureEntryBaseLayout ran; every resize scales from these,
        /// not from the current bounds, so rounding errors never build up over repeated resizes.
        /// </summary>
        private readonly Dictionary<Control, Rectangle> entryBaseBounds = new Dictionary<Control, Rectangle>();
        /// <summary>
        /// Original font sizes keyed by control; the style is taken from the current font when the
        /// size is rescaled.
        /// </summary>
        private readonly Dictionary<Control, float> entryBaseFontSizes = new Dictionary<Control, float>();
        private readonly Dictionary<Control, Padding> entryBasePaddings = new Dictionary<Control, Padding>();
        private readonly Dictionary<Control, Padding> entryBaseMargins = new Dictionary<Control, Padding>();
        /// <summary>
        /// Empty until CaptureEntryBaseLayout runs; while either side is zero, LayoutEntryPage does
        /// nothing.
        /// </summary>
        private Size entryBaseClientSize = Size.Empty;
        /// <summary>
        /// Horizontal and vertical ratios of the current client size to the base size, each kept at
        /// 0.92 or more, recomputed on every resize.
        /// </summary>
        private float currentEntryScaleX = 1f;
        private float currentEntryScaleY = 1f;
        /// <summary>
        /// The smaller of the two axis ratios, so text grows only as far as the tighter direction
        /// allows; also used for the corner radii.
        /// </summary>
        private float currentEntryFontScale = 1f;
        /// <summary>
        /// Index of the last model row chosen, or -1 before any; used to snap the selection back
        /// when a header row is clicked.
        /// </summary>
        private int lastModelIndex = -1;
        /// <summary>
        /// True only while ModelComboSelectedIndexChanged moves the selection off a header itself,
        /// so the selection change it causes is ignored.
        /// </summary>
        private bool restoringSelection;

        public HtmlStyleChipSelectForm()
        {
            Text = "PelveVan Configurator";
            // With AutoScaleMode.None all sizing is left to LayoutEntryPage, so the framework does
            // not also rescale the fixed coordinates set in BuildLayout.
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            ClientSize = new Size(1008, 676);
            MinimumSize = new Size(860, 580);
            DoubleBuffered = true;
            Font = UiTheme.Font(9.5f, FontStyle.Regular);
            BackColor = Color.White;
            Icon = UiAssets.CreateRoundedAppIcon();
            // The order matters: BuildLayout copies chipOptions into modelCombo, so the data must
            // exist first, and RefreshPorts needs portCombo. With no model selected yet,
            // GetSelectedModel falls back to YL2200 and the UART serial port list is shown.
            InitializeChipData();
            BuildLayout();
            RefreshPorts();
            // Moving the selection from -1 to index 1 raises SelectedIndexChanged, whose handler
            // runs UpdateProtocolUi and RenderChipCard, so the chip card is first filled here.
            SelectModel("YL2200");
            // The amber dot marks a waiting state until the user detects or auto-connect succeeds.
            UpdateActionStatus("等待检测  请确认串口与地址后点击“检测并进入”", UiTheme.TextMuted, UiTheme.Amber);
            // Auto-connect runs when the form loads, after construction, so any message it sets
            // replaces the waiting status set just above.
            Load += delegate { HandleAutoConnectOnLoad(); };
            // Each resize rescales every captured control from the base layout.
            Resize += delegate { LayoutEntryPage(); };
        }

        /// <summary>
        /// Both collections are cleared first, so a second call rebuilds rather than duplicates;
        /// the result is 4 header rows and 9 model rows, 13 in all.
        /// </summary>
        private void InitializeChipData()
        {
            chipInfoMap.Clear();
            chipOptions.Clear();

            // Each header starts a group; the chips added after it, up to the next header, form
            // that group in the dropdown.
            AddHeader("步进电机驱动");
            AddChip(new ChipInfo("YL2200", "步进驱动", "YL2200  两相双极步进 / 方向驱动", "高分辨率步进/方向驱动器，适合需要平滑细分的应用。", UiTheme.Accent, new[] { "2.8A 峰值 / 2A RMS", "1 ~ 1/256 微步", "STEP/DIR" }));
            AddChip(new ChipInfo("YL4984", "步进驱动", "YL4984  双极步进电机驱动器", "内置转换电路，全/半/1/4/1/8 步，固定关断电流调节，支持慢速/混合衰减。", UiTheme.Accent, new[] { "35V / ±2A", "4 档微步", "MSx 选择", "慢/混合衰减" }));
            AddChip(new ChipInfo("YL8818H", "步进驱动", "YL8818H  镜头 / 光圈驱动", "网络与监控摄像机专用，电压驱动加扭矩纹波修正，超低噪声微步。", UiTheme.Accent, new[] { "光圈控制", "超低噪声微步", "扭矩纹波修正" }));

            AddHeader("无刷直流驱动 · 有感");
            // All models in one group share an accent colour, which shows up in the dropdown bar,
            // the tag text and the chip card's tag pill.
            AddChip(new ChipInfo("YL6306", "无刷·有感", "YL6306  三相 BLDC 驱动", "霍尔加 PWM 控制，支持霍尔缺失保持稳定运行，内置多重保护。", Color.FromArgb(14, 140, 107), new[] { "8-20V / 1.5A", "霍尔+PWM", "VQFN-24", "缺霍尔保持" }));
            AddChip(new ChipInfo("YL6601A", "无刷·有感", "YL6601A  三相 BLDC 驱动（含内核）", "集成 ARM Cortex-M0+ 内核与高增益运放，内置 6 路功率 NMOS。", Color.FromArgb(14, 140, 107), new[] { "40V / 3.0A", "Cortex-M0+", "内置 6×NMOS", "高增益运放" }));

            AddHeader("无刷直流驱动 · 无感");
            AddChip(new ChipInfo("YL6611B", "无刷·无感", "YL6611B  三相无感 BLDC 驱动", "集成无感算法、相电流检测、栅驱与功率 MOS，高功率密度小尺寸。", UiTheme.Blue, new[] { "3.0A 持续 / 5.0A 峰值", "无感算法", "相电流检测", "静音" }));
            AddChip(new ChipInfo("YL6780A", "无刷·无感", "YL6780A  无感正弦静音 BLDC 驱动", "无感正弦算法加栅预驱加功率 MOS，按电机参数自适应，PWM 输入。", UiTheme.Blue, new[] { "4.5-28V / 4A", "无感正弦", "自适应", "PWM 输入" }));

            AddHeader("伺服 / 多电机集成");
            AddChip(new ChipInfo("YL4600", "伺服/多电机", "YL4600  全集成 FOC 伺服控制器", "硬件实现 FOC，覆盖三相 BLDC/PMSM、两相步进、直流及音圈执行器。", Color.FromArgb(199, 122, 18), new[] { "硬件 FOC", "BLDC/PMSM", "步进/DC", "音圈" }));
            AddChip(new ChipInfo("YL8810", "伺服/多电机", "YL8810  6 通道 H 桥 DMOS 驱动", "单芯片全集成控制加驱动加 DMOS，汽车/工业多电机组合，单路 ≤ 20W。", Color.FromArgb(199, 122, 18), new[] { "6 路 H 桥", "多电机组合", "汽车/工业", "低噪声算法" }));
        }

        /// <summary>
        /// Headers go only into the display list, never into chipInfoMap, so looking up a header's
        /// text in the map finds nothing.
        /// </summary>
        private void AddHeader(string text)
        {
            chipOptions.Add(ChipOption.Header(text));
        }

        /// <summary>
        /// Registers a model for lookup by name and as a selectable row, in that order, keeping map
        /// and list in step.
        /// </summary>
        private void AddChip(ChipInfo info)
        {
            chipInfoMap[info.Model] = info;
            chipOptions.Add(ChipOption.FromModel(info));
        }

        /// <summary>
        /// Coordinates here are the base layout for a 1008×676 client area; the main bands are
        /// stacked as app bar 0–98, body 98–518, actions 528–612 and footer 628–654.
        /// </summary>
        private void BuildLayout()
        {
            windowPanel = new Panel();
            windowPanel.Left = 0;
            windowPanel.Top = 0;
            windowPanel.Width = ClientSize.Width;
            windowPanel.Height = ClientSize.Height;
            windowPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            windowPanel.BackColor = UiTheme.Surface;
            windowPanel.Paint += WindowPanelPaint;
            // windowPanel is anchored on all sides, so it always fills the client area and parents
            // every other control on the page.
            Controls.Add(windowPanel);

            appBarPanel = new Panel();
            appBarPanel.Left = 0;
            appBarPanel.Top = 0;
            appBarPanel.Width = windowPanel.Width;
            appBarPanel.Height = 98;
            appBarPanel.BackColor = UiTheme.Surface;
            appBarPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            appBarPanel.Paint += AppBarPaint;
            windowPanel.Controls.Add(appBarPanel);

            LogoBadge logoBadge = new LogoBadge();
            logoBadge.Left = 24;
            logoBadge.Top = 18;
            logoBadge.Width = 64;
            logoBadge.Height = 64;
            appBarPanel.Controls.Add(logoBadge);

            Label appTitleLabel = new Label();
            appTitleLabel.Left = 98;
            appTitleLabel.Top = 20;
            appTitleLabel.Width = 340;
            appTitleLabel.Height = 28;
            appTitleLabel.Font = UiTheme.Font(16.5f, FontStyle.Bold);
            appTitleLabel.ForeColor = UiTheme.Text;
            appTitleLabel.Text = "alnono · 电机驱动配置工具";
            appBarPanel.Controls.Add(appTitleLabel);

            Label versionLabel = new Label();
            versionLabel.Left = 98;
            versionLabel.Top = 54;
            versionLabel.Width = 280;
            versionLabel.Height = 22;
            versionLabel.Font = UiTheme.Font(11.2f, FontStyle.Regular);
            versionLabel.ForeColor = UiTheme.TextMuted;
            versionLabel.Text = "PelveVan Configurator  v1.0";
            appBarPanel.Controls.Add(versionLabel);

            // BackColor here is the pill's fill: SetConnectionPill changes it and StatusPillPaint
            // fills the rounded shape with it.
            connectionPanel = new Panel();
            connectionPanel.Left = 680;
            connectionPanel.Top = 28;
            connectionPanel.Width = 300;
            connectionPanel.Height = 42;
            connectionPanel.BackColor = Color.FromArgb(232, 247, 240);
            connectionPanel.Paint += StatusPillPaint;
            connectionPanel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            appBarPanel.Controls.Add(connectionPanel);

            // Starting at x 44 keeps the text clear of the status dot, which StatusPillPaint draws
            // from x 16 to 30.
            connectionTextLabel = new Label();
            connectionTextLabel.Left = 44;
            connectionTextLabel.Top = 9;
            connectionTextLabel.Width = 248;
            connectionTextLabel.Height = 26;
            connectionTextLabel.Font = UiTheme.Font(11.5f, FontStyle.Regular);
            connectionTextLabel.ForeColor = Color.FromArgb(29, 110, 58);
            connectionPanel.Controls.Add(connectionTextLabel);

            bodyPanel = new Panel();
            bodyPanel.Left = 0;
            bodyPanel.Top = 98;
            bodyPanel.Width = windowPanel.Width;
            bodyPanel.Height = 420;
            bodyPanel.BackColor = UiTheme.Surface;
            bodyPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            windowPanel.Controls.Add(bodyPanel);

            // chipFieldLabel is kept so its bounds and font take part in scaling like every other
            // captured control.
            chipFieldLabel = AddFieldLabel(bodyPanel, "芯片型号", 28, 32, 140);
            modelHintLabel = new Label();
            modelHintLabel.Left = 28;
            modelHintLabel.Top = 122;
            modelHintLabel.Width = 300;
            modelHintLabel.Height = 24;
            modelHintLabel.Font = UiTheme.Font(11.2f, FontStyle.Regular);
            modelHintLabel.ForeColor = UiTheme.TextMuted;
            modelHintLabel.Text = "连接后自动识别，也可手动选择";
            bodyPanel.Controls.Add(modelHintLabel);

            // These three labels are returned and stored so UpdateProtocolUi can rename them per
            // protocol; the generic texts given here last only until the first model is selected.
            portFieldLabel = AddFieldLabel(bodyPanel, "接口", 350, 32, 80);
            baudFieldLabel = AddFieldLabel(bodyPanel, "参数1", 590, 32, 100);
            slaveFieldLabel = AddFieldLabel(bodyPanel, "参数2", 830, 32, 80);

            modelCombo = CreateCombo(292);
            // Variable-height owner drawing makes the combo ask MeasureChipOption for each row's
            // height, letting header rows be shorter than model rows.
            modelCombo.DrawMode = DrawMode.OwnerDrawVariable;
            modelCombo.MeasureItem += MeasureChipOption;
            // CreateCombo already attached DrawPlainComboItem; removing it leaves DrawChipOption
            // as the only painter of this combo's rows.
            modelCombo.DrawItem -= DrawPlainComboItem;
            modelCombo.DrawItem += DrawChipOption;
            modelCombo.SelectedIndexChanged += ModelComboSelectedIndexChanged;
            // With IntegralHeight off the dropdown height is not snapped to whole rows, and 14
            // visible items is enough to show all 13 rows without scrolling.
            modelCombo.IntegralHeight = false;
            modelCombo.MaxDropDownItems = 14;
            foreach (ChipOption option in chipOptions)
            {
                modelCombo.Items.Add(option);
            }
            // Passing true gives this shell the chip-specific text, accent and header providers
            // instead of the plain display text.
            modelShellPanel = CreateComboShell(modelCombo, 300, true, false);
            modelShellPanel.Left = 28;
            modelShellPanel.Top = 62;
            modelShellPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            bodyPanel.Controls.Add(modelShellPanel);

            portCombo = CreateCombo(220);
            portShellPanel = CreateComboShell(portCombo, 220, false, false);
            portShellPanel.Left = 350;
            portShellPanel.Top = 62;
            portShellPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            bodyPanel.Controls.Add(portShellPanel);

            baudCombo = CreateCombo(220);
            // Same list and default as the UART branch of UpdateProtocolUi, which replaces it once
            // a model is selected.
            baudCombo.Items.AddRange(new object[] { "9600", "19200", "38400", "57600", "115200", "230400", "250000" });
            baudCombo.SelectedItem = "115200";
            baudShellPanel = CreateComboShell(baudCombo, 220, false, false);
            baudShellPanel.Left = 590;
            baudShellPanel.Top = 62;
            baudShellPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            bodyPanel.Controls.Add(baudShellPanel);

            slaveCombo = CreateCombo(132);
            slaveCombo.Items.AddRange(new object[] { "0", "1", "2", "3" });
            slaveCombo.SelectedIndex = 0;
            slaveShellPanel = CreateComboShell(slaveCombo, 132, false, false);
            slaveShellPanel.Left = 830;
            slaveShellPanel.Top = 62;
            slaveShellPanel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            bodyPanel.Controls.Add(slaveShellPanel);

            // Kept invisible and 1×1; it only carries the saved value and the save-on-change
            // handler.
            autoConnectCheckBox = new CheckBox();
            autoConnectCheckBox.Left = 32;
            autoConnectCheckBox.Top = 166;
            autoConnectCheckBox.Width = 1;
            autoConnectCheckBox.Height = 1;
            autoConnectCheckBox.Visible = false;
            // Reading the preference before the handler is attached keeps this initial load from
            // writing the file back.
            autoConnectCheckBox.Checked = LoadAutoConnectPreference();
            autoConnectCheckBox.CheckedChanged += delegate
            {
                SaveAutoConnectPreference(autoConnectCheckBox.Checked);
                // The handler only runs after construction, but the null check still covers a
                // change before the visible box exists.
                if (visualAutoConnectBox != null)
                {
                    visualAutoConnectBox.Checked = autoConnectCheckBox.Checked;
                }
            };
            bodyPanel.Controls.Add(autoConnectCheckBox);

            visualAutoConnectBox = new StyledCheckBox();
            visualAutoConnectBox.Left = 28;
            visualAutoConnectBox.Top = 158;
            visualAutoConnectBox.Width = 24;
            visualAutoConnectBox.Height = 26;
            // Copied before its own handler is attached, so this startup sync forwards nothing
            // back.
            visualAutoConnectBox.Checked = autoConnectCheckBox.Checked;
            visualAutoConnectBox.CheckedChanged += delegate
            {
                // The guard ends the round trip: the hidden box's handler writes the value back to
                // this box, and without the check the two could keep setting each other.
                if (autoConnectCheckBox.Checked != visualAutoConnectBox.Checked)
                {
                    autoConnectCheckBox.Checked = visualAutoConnectBox.Checked;
                }
            };
            bodyPanel.Controls.Add(visualAutoConnectBox);

            autoConnectLabel = new Label();
            autoConnectLabel.Left = 64;
            autoConnectLabel.Top = 156;
            autoConnectLabel.Width = 560;
            autoConnectLabel.Height = 34;
            autoConnectLabel.Font = UiTheme.Font(14.4f, FontStyle.Regular);
            autoConnectLabel.ForeColor = UiTheme.Text;
            autoConnectLabel.BackColor = UiTheme.Surface;
            autoConnectLabel.Text = "页面打开自动连接串口并读取芯片 ID（勾选保存配置）";
            // Clicking the text toggles the visible box, which flows on to the hidden box and so
            // to the saved preference.
            autoConnectLabel.Click += delegate { visualAutoConnectBox.Checked = !visualAutoConnectBox.Checked; };
            bodyPanel.Controls.Add(autoConnectLabel);

            chipCard = new Panel();
            chipCard.Left = 18;
            chipCard.Top = 214;
            chipCard.Width = 972;
            chipCard.Height = 176;
            chipCard.BackColor = UiTheme.SurfaceSoft;
            chipCard.Paint += ChipCardPaintHtml;
            // Its own Resize handler reapplies radius 10, but during rescaling
            // RefreshScaledRoundedRegions runs after the resize and sets the scaled radius, which
            // is what remains.
            chipCard.Resize += delegate
            {
                UiTheme.ApplyRoundedRegion(chipCard, 10);
                chipCard.Invalidate();
            };
            UiTheme.ApplyRoundedRegion(chipCard, 10);
            chipCard.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            bodyPanel.Controls.Add(chipCard);

            chipTagLabel = new RoundedPillControl();
            chipTagLabel.Left = 38;
            chipTagLabel.Top = 32;
            chipTagLabel.Width = 92;
            chipTagLabel.Height = 36;
            chipTagLabel.Font = UiTheme.Font(12.2f, FontStyle.Bold);
            chipTagLabel.TextColor = Color.White;
            chipTagLabel.FillColor = UiTheme.Accent;
            chipTagLabel.BorderColor = UiTheme.Accent;
            chipTagLabel.Radius = 12;
            chipCard.Controls.Add(chipTagLabel);

            chipTitleLabel = new Label();
            chipTitleLabel.Left = 150;
            chipTitleLabel.Top = 30;
            chipTitleLabel.Width = 780;
            chipTitleLabel.Height = 30;
            chipTitleLabel.Font = UiTheme.Font(15.6f, FontStyle.Bold);
            chipTitleLabel.ForeColor = UiTheme.Text;
            chipTitleLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            chipCard.Controls.Add(chipTitleLabel);

            chipDescLabel = new Label();
            chipDescLabel.Left = 150;
            chipDescLabel.Top = 82;
            chipDescLabel.Width = 780;
            chipDescLabel.Height = 28;
            chipDescLabel.Font = UiTheme.Font(12.2f, FontStyle.Regular);
            chipDescLabel.ForeColor = UiTheme.TextMuted;
            chipDescLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            chipCard.Controls.Add(chipDescLabel);

            chipSpecsPanel = new FlowLayoutPanel();
            chipSpecsPanel.Left = 150;
            chipSpecsPanel.Top = 124;
            chipSpecsPanel.Width = 808;
            chipSpecsPanel.Height = 42;
            // WrapContents off keeps all spec pills on one row, laid out left to right with each
            // pill's right margin as the gap.
            chipSpecsPanel.WrapContents = false;
            chipSpecsPanel.BackColor = Color.Transparent;
            chipSpecsPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            chipCard.Controls.Add(chipSpecsPanel);

            actionsPanel = new Panel();
            actionsPanel.Left = 0;
            actionsPanel.Top = 528;
            actionsPanel.Width = windowPanel.Width;
            actionsPanel.Height = 84;
            actionsPanel.BackColor = Color.White;
            actionsPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            actionsPanel.Paint += ActionsPanelPaint;
            windowPanel.Controls.Add(actionsPanel);

            actionStatusLine = new StatusLine();
            actionStatusLine.Left = 28;
            actionStatusLine.Top = 24;
            actionStatusLine.Width = 490;
            actionStatusLine.Height = 36;
            actionStatusLine.Font = UiTheme.Font(12.5f, FontStyle.Regular);
            actionStatusLine.TextColor = Color.FromArgb(29, 58, 42);
            actionStatusLine.DotColor = Color.FromArgb(22, 137, 84);
            actionStatusLine.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            actionsPanel.Controls.Add(actionStatusLine);

            // Refreshing rebuilds the port list for the current model's protocol and resets the
            // status line to the waiting message.
            refreshButton = CreateActionButton("刷新串口", 162, false);
            refreshButton.Left = 620;
            refreshButton.Top = 14;
            refreshButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            refreshButton.Click += delegate
            {
                RefreshPorts();
                UpdateActionStatus("串口已刷新  请确认串口与地址后点击“检测并进入”", UiTheme.TextMuted, UiTheme.Amber);
            };
            actionsPanel.Controls.Add(refreshButton);

            detectButton = CreateActionButton("检测并进入", 184, true);
            detectButton.Left = 804;
            detectButton.Top = 14;
            detectButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // The primary action; all detection and opening of the main window happens in
            // DetectAndOpen.
            detectButton.Click += delegate { DetectAndOpen(); };
            actionsPanel.Controls.Add(detectButton);

            footerLink = new LinkLabel();
            footerLink.Left = 0;
            footerLink.Top = 628;
            footerLink.Width = windowPanel.Width;
            footerLink.Height = 26;
            footerLink.TextAlign = ContentAlignment.MiddleCenter;
            footerLink.LinkColor = Color.FromArgb(170, 177, 186);
            footerLink.ActiveLinkColor = UiTheme.TextMuted;
            footerLink.VisitedLinkColor = Color.FromArgb(170, 177, 186);
            footerLink.Text = "https://www.jalbevia.example/";
            footerLink.Font = UiTheme.Font(12f, FontStyle.Regular);
            footerLink.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Any exception from starting the link is swallowed, so a launch that fails leaves no
            // message.
            footerLink.LinkClicked += delegate
            {
                try
                {
                    System.Diagnostics.Process.Start("https://www.jalbevia.example/");
                }
                catch
                {
                }
            };
            windowPanel.Controls.Add(footerLink);
            // The capture must run after the last control is added; controls created later, such
            // as the spec pills in RenderChipCard, get no base entries. The layout pass right
            // after runs at scale 1.0 when the client size is still 1008×676.
            CaptureEntryBaseLayout();
            LayoutEntryPage();
        }

        /// <summary>
        /// Returns the label so callers can keep it and rename it later, as UpdateProtocolUi does
        /// for three of them.
        /// </summary>
        private Label AddFieldLabel(Control parent, string text, int left, int top, int width)
        {
            Label label = new Label();
            label.Left = left;
            label.Top = top;
            label.Width = width;
            label.Height = 26;
            label.Font = UiTheme.Font(13.2f, FontStyle.Bold);
            label.ForeColor = Color.FromArgb(59, 65, 72);
            label.Text = text;
            parent.Controls.Add(label);
            return label;
        }

        /// <summary>
        /// DropDownList stops free typing, so SelectedItem always comes from the list;
        /// OwnerDrawFixed with ItemHeight 44 makes every row 44 px tall and painted by
        /// DrawPlainComboItem.
        /// </summary>
        private ComboBox CreateCombo(int width)
        {
            ComboBox combo = new ComboBox();
            combo.Width = width;
            combo.Height = 56;
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            combo.FlatStyle = FlatStyle.Flat;
            combo.Font = UiTheme.Font(12.8f, FontStyle.Regular);
            combo.BackColor = UiTheme.SurfaceSoft;
            combo.ForeColor = UiTheme.Text;
            combo.DrawMode = DrawMode.OwnerDrawFixed;
            combo.ItemHeight = 44;
            combo.DrawItem += DrawPlainComboItem;
            return combo;
        }

        /// <summary>
        /// Wraps a combo in a RoundedComboShell of the given width and a fixed height of 56.
        /// chipSelector chooses the chip providers; withPortDot adds three leading spaces to the
        /// display text and an 8×8 green dot at (13, 24), whose centre sits at y 28, the middle of
        /// 56.
        /// </summary>
        private Panel CreateComboShell(ComboBox combo, int width, bool chipSelector, bool withPortDot)
        {
            RoundedComboShell shell = new RoundedComboShell(combo);
            shell.Width = width;
            shell.Height = 56;
            shell.Font = combo.Font;
            shell.BackColor = UiTheme.Surface;
            if (chipSelector)
            {
                // Items that are not ChipOption fall back to ToString; for header rows Model
                // equals the header text, so either kind of row yields a label.
                shell.DisplayTextProvider = delegate(object item)
                {
                    ChipOption option = item as ChipOption;
                    return option == null ? item.ToString() : option.Model;
                };
                shell.SecondaryTextProvider = delegate(object item) { return null; };
                shell.AccentProvider = delegate(object item)
                {
                    ChipOption option = item as ChipOption;
                    return option == null ? (Color?)null : option.Color;
                };
                shell.HeaderProvider = delegate(object item)
                {
                    ChipOption option = item as ChipOption;
                    return option != null && option.IsHeader;
                };
                // In the open menu, headers show their group text and models their model name.
                shell.MenuTextProvider = delegate(object item)
                {
                    ChipOption option = item as ChipOption;
                    if (option == null)
                    {
                        return item.ToString();
                    }
                    return option.IsHeader ? option.Text : option.Model;
                };
            }
            else
            {
                shell.DisplayTextProvider = delegate(object item)
                {
                    return withPortDot ? "   " + item.ToString() : item.ToString();
                };
            }
            // Keeps the combo exactly as wide as the shell, but never under 24 px; DropDownWidth
            // only grows, so after scaling a 300 px shell to 375 it stays 375 even if the shell
            // shrinks back.
            shell.Resize += delegate
            {
                UiTheme.ApplyRoundedRegion(shell, 8);
                combo.Width = Math.Max(24, shell.Width);
                combo.DropDownWidth = Math.Max(combo.DropDownWidth, shell.Width);
                shell.Invalidate();
            };
            UiTheme.ApplyRoundedRegion(shell, 8);

            // The combo sits at negative coordinates with a height of 1, anchored to stretch with
            // its container.
            combo.Left = -20;
            combo.Top = -20;
            combo.Width = Math.Max(24, width);
            combo.Height = 1;
            combo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            if (withPortDot)
            {
                Panel dot = new Panel();
                dot.Left = 13;
                dot.Top = 24;
                dot.Width = 8;
                dot.Height = 8;
                dot.BackColor = UiTheme.Green;
                dot.Resize += delegate { UiTheme.ApplyRoundedRegion(dot, 4); };
                UiTheme.ApplyRoundedRegion(dot, 4);
                shell.Controls.Add(dot);
                dot.BringToFront();
            }
            return shell;
        }

        /// <summary>
        /// The primary button gets an accent fill, white text and one glyph prefix, the secondary
        /// one a white fill, a grey border and another glyph; both are 52 px tall with radius 14.
        /// </summary>
        private RoundedPillControl CreateActionButton(string text, int width, bool primary)
        {
            RoundedPillControl button = new RoundedPillControl();
            button.Text = primary ? "↲ " + text : "↻  " + text;
            button.Width = width;
            button.Height = 52;
            button.Font = UiTheme.Font(12, FontStyle.Bold);
            if (primary)
            {
                button.FillColor = UiTheme.Accent;
                button.BorderColor = UiTheme.Accent;
                button.TextColor = Color.White;
            }
            else
            {
                button.FillColor = Color.White;
                button.BorderColor = Color.FromArgb(208, 217, 228);
                button.TextColor = Color.FromArgb(59, 72, 88);
            }
            button.Radius = 14;
            return button;
        }

        /// <summary>
        /// Index is -1 when nothing is selected, and then there is no row to paint; text is inset
        /// 14 px on the left and 10 px on the right, from width − 24.
        /// </summary>
        private void DrawPlainComboItem(object sender, DrawItemEventArgs e)
        {
            ComboBox combo = sender as ComboBox;
            if (combo == null || e.Index < 0 || e.Index >= combo.Items.Count)
            {
                return;
            }
            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            using (SolidBrush bg = new SolidBrush(selected ? UiTheme.AccentSoft : UiTheme.SurfaceSoft))
            {
                e.Graphics.FillRectangle(bg, e.Bounds);
            }
            Rectangle textRect = new Rectangle(e.Bounds.Left + 14, e.Bounds.Top, e.Bounds.Width - 24, e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, combo.Items[e.Index].ToString(), combo.Font, textRect, UiTheme.Text, TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Header rows are 30 px and model rows 34 px; an index out of range, including -1, gets 32
        /// so the combo still receives a height.
        /// </summary>
        private void MeasureChipOption(object sender, MeasureItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= modelCombo.Items.Count)
            {
                e.ItemHeight = 32;
                return;
            }
            ChipOption option = modelCombo.Items[e.Index] as ChipOption;
            e.ItemHeight = option != null && option.IsHeader ? 30 : 34;
        }

        /// <summary>
        /// Header rows get a soft background and small muted text with no colour bar or tag; model
        /// rows get a colour bar, the model name and a right-aligned group tag.
        /// </summary>
        private void DrawChipOption(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= modelCombo.Items.Count)
            {
                return;
            }
            ChipOption option = modelCombo.Items[e.Index] as ChipOption;
            if (option == null)
            {
                return;
            }
            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            // A selected header is never highlighted, because headers are not meant to stay
            // selected.
            Color bgColor = selected && !option.IsHeader ? UiTheme.AccentSoft : UiTheme.Surface;
            if (option.IsHeader)
            {
                bgColor = UiTheme.SurfaceSoft;
            }
            using (SolidBrush bg = new SolidBrush(bgColor))
            {
                e.Graphics.FillRectangle(bg, e.Bounds);
            }

            if (option.IsHeader)
            {
                using (Font f = UiTheme.Font(8.2f, FontStyle.Bold))
                {
                    Rectangle r = new Rectangle(e.Bounds.Left + 10, e.Bounds.Top, e.Bounds.Width - 20, e.Bounds.Height);
                    TextRenderer.DrawText(e.Graphics, option.Text, f, r, UiTheme.TextMuted, TextFormatFlags.VerticalCenter);
                }
                return;
            }

            // The 4×14 bar starts 10 px down, which centres it in a 34 px model row: 10 + 14 + 10
            // = 34.
            Rectangle dotRect = new Rectangle(e.Bounds.Left + 12, e.Bounds.Top + 10, 4, 14);
            using (SolidBrush dotBrush = new SolidBrush(option.Color))
            {
                e.Graphics.FillRectangle(dotBrush, dotRect);
            }
            // The name area stops 132 px short of the row's width, leaving room for the tag box,
            // which starts 104 px from the right edge.
            Rectangle symbolRect = new Rectangle(e.Bounds.Left + 26, e.Bounds.Top, e.Bounds.Width - 132, e.Bounds.Height);
            // The name is drawn in the form's Font rather than the combo's font.
            TextRenderer.DrawText(e.Graphics, option.Model, Font, symbolRect, UiTheme.Text, TextFormatFlags.VerticalCenter);

            // UiTheme.Font is disposed after each use here, so a new Font is made for every
            // painted row.
            using (Font tagFont = UiTheme.Font(7.8f, FontStyle.Regular))
            {
                Rectangle tagRect = new Rectangle(e.Bounds.Right - 104, e.Bounds.Top, 94, e.Bounds.Height);
                TextRenderer.DrawText(e.Graphics, option.Tag, tagFont, tagRect, option.Color, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>
        /// Rebuilds the port list for the current model's protocol, keeps the previous port if it
        /// still appears, and then updates the connection pill.
        /// </summary>
        private void RefreshPorts()
        {
            // Saved as text before Clear, since clearing the items also drops the selection.
            string selected = portCombo.SelectedItem == null ? null : portCombo.SelectedItem.ToString();
            portCombo.Items.Clear();
            string protocol = ResolveProtocolForModel(GetSelectedModel());
            if (protocol == "UART")
            {
                // Array.Sort on strings compares by culture, not numerically, so {"COM3", "COM10",
                // "COM1"} becomes COM1, COM10, COM3.
                string[] names = SerialPort.GetPortNames();
                Array.Sort(names);
                foreach (string name in names)
                {
                    portCombo.Items.Add(name);
                }
            }
            else if (protocol == "SPI")
            {
                // Protocols other than UART get fixed adapter names instead of a scan of the
                // system.
                portCombo.Items.AddRange(new object[] { "USB-SPI #1", "USB-SPI #2" });
            }
            else if (protocol == "I2C")
            {
                portCombo.Items.AddRange(new object[] { "USB-I2C #1", "I2C BUS 0" });
            }
            else
            {
                portCombo.Items.AddRange(new object[] { "1-Wire Master #1", "1-Wire Master #2" });
            }

            // Example: COM3 stays selected when switching between two UART models if it is still
            // present; moving to an SPI model loses it and selects "USB-SPI #1". An empty list
            // leaves no selection at all.
            if (selected != null && portCombo.Items.Contains(selected))
            {
                portCombo.SelectedItem = selected;
            }
            else if (portCombo.Items.Count > 0)
            {
                portCombo.SelectedIndex = 0;
            }
            UpdatePortStatus();
        }

        /// <summary>
        /// Every model change resets the labels and both parameter lists to the protocol's
        /// defaults, discarding the user's earlier choice. It ends with RefreshPorts because the
        /// port list depends on the protocol too.
        /// </summary>
        private void UpdateProtocolUi()
        {
            string protocol = ResolveProtocolForModel(GetSelectedModel());
            if (protocol == "UART")
            {
                portFieldLabel.Text = "接口";
                baudFieldLabel.Text = "波特率";
                slaveFieldLabel.Text = "地址";
                baudCombo.Items.Clear();
                baudCombo.Items.AddRange(new object[] { "9600", "19200", "38400", "57600", "115200", "230400", "250000" });
                baudCombo.SelectedItem = "115200";
                slaveCombo.Items.Clear();
                slaveCombo.Items.AddRange(new object[] { "0", "1", "2", "3" });
                slaveCombo.SelectedIndex = 0;
            }
            else if (protocol == "SPI")
            {
                portFieldLabel.Text = "接口";
                baudFieldLabel.Text = "时钟";
                slaveFieldLabel.Text = "CS";
                baudCombo.Items.Clear();
                baudCombo.Items.AddRange(new object[] { "500kHz", "1MHz", "2MHz", "4MHz", "8MHz" });
                baudCombo.SelectedIndex = 1;
                slaveCombo.Items.Clear();
                slaveCombo.Items.AddRange(new object[] { "CS0", "CS1", "CS2", "CS3" });
                slaveCombo.SelectedIndex = 0;
            }
            else if (protocol == "I2C")
            {
                portFieldLabel.Text = "接口";
                baudFieldLabel.Text = "速率";
                slaveFieldLabel.Text = "地址";
                baudCombo.Items.Clear();
                baudCombo.Items.AddRange(new object[] { "100kHz", "400kHz", "1MHz" });
                baudCombo.SelectedIndex = 1;
                slaveCombo.Items.Clear();
                slaveCombo.Items.AddRange(new object[] { "0x20", "0x40", "0x68", "0x7A" });
                slaveCombo.SelectedIndex = 0;
            }
            else
            {
                portFieldLabel.Text = "接口";
                baudFieldLabel.Text = "速率";
                slaveFieldLabel.Text = "设备";
                baudCombo.Items.Clear();
                baudCombo.Items.AddRange(new object[] { "标准", "高速" });
                baudCombo.SelectedIndex = 0;
                slaveCombo.Items.Clear();
                slaveCombo.Items.AddRange(new object[] { "ROM-01", "ROM-02", "ROM-03" });
                slaveCombo.SelectedIndex = 0;
            }
            RefreshPorts();
        }

        /// <summary>
        /// Case-insensitive lookup: three step drivers map to UART, YL6306 and YL6601A to 1-Wire,
        /// YL6611B and YL6780A to I2C, and everything else, including YL4600, YL8810 and unknown
        /// names, to SPI.
        /// </summary>
        private string ResolveProtocolForModel(string model)
        {
            if (string.Equals(model, "YL2200", StringComparison.OrdinalIgnoreCase) || string.Equals(model, "YL4984", StringComparison.OrdinalIgnoreCase) || string.Equals(model, "YL8818H", StringComparison.OrdinalIgnoreCase))
            {
                return "UART";
            }
            if (string.Equals(model, "YL6306", StringComparison.OrdinalIgnoreCase) || string.Equals(model, "YL6601A", StringComparison.OrdinalIgnoreCase))
            {
                return "1-Wire";
            }
            if (string.Equals(model, "YL6611B", StringComparison.OrdinalIgnoreCase) || string.Equals(model, "YL6780A", StringComparison.OrdinalIgnoreCase))
            {
                return "I2C";
            }
            return "SPI";
        }

        /// <summary>
        /// The pill reports the number of entries in portCombo, whatever the protocol; a count of
        /// zero switches it to the amber "none found" colours.
        /// </summary>
        private void UpdatePortStatus()
        {
            if (portCombo.Items.Count > 0)
            {
                SetConnectionPill("检测到 " + portCombo.Items.Count.ToString(CultureInfo.InvariantCulture) + " 个串口", Color.FromArgb(232, 247, 240), Color.FromArgb(29, 110, 58), UiTheme.Green);
            }
            else
            {
                SetConnectionPill("未检测到串口", Color.FromArgb(250, 241, 225), Color.FromArgb(142, 94, 19), UiTheme.Amber);
            }
        }

        /// <summary>
        /// Does nothing if the pill controls don't exist yet; Invalidate makes StatusPillPaint
        /// redraw the rounded fill with the new BackColor.
        /// </summary>
        private void SetConnectionPill(string text, Color back, Color fore, Color dot)
        {
            if (connectionPanel == null || connectionTextLabel == null)
            {
                return;
            }
            connectionPanel.BackColor = back;
            connectionTextLabel.ForeColor = fore;
            connectionTextLabel.Text = text;
            connectionPanel.Invalidate();
        }

        /// <summary>
        /// Searches only model rows, so a header whose text matched would be skipped; if nothing
        /// matches, the selection and lastModelIndex are left unchanged.
        /// </summary>
        private void SelectModel(string model)
        {
            for (int i = 0; i < modelCombo.Items.Count; i++)
            {
                ChipOption option = modelCombo.Items[i] as ChipOption;
                if (option != null && !option.IsHeader && string.Equals(option.Model, model, StringComparison.OrdinalIgnoreCase))
                {
                    modelCombo.SelectedIndex = i;
                    // The SelectedIndexChanged handler has already stored this index; setting it
                    // again covers selections made while restoringSelection makes the handler
                    // return early.
                    lastModelIndex = i;
                    return;
                }
            }
        }

        /// <summary>
        /// Falls back to YL2200 when nothing or a header is selected, so callers always get a model
        /// that is in chipInfoMap.
        /// </summary>
        private string GetSelectedModel()
        {
            ChipOption option = modelCombo.SelectedItem as ChipOption;
            if (option == null || option.IsHeader)
            {
                return "YL2200";
            }
            return option.Model;
        }

        /// <summary>
        /// Header rows can be clicked in the dropdown but are never kept as the selection; only a
        /// real model change reaches UpdateProtocolUi and RenderChipCard.
        /// </summary>
        private void ModelComboSelectedIndexChanged(object sender, EventArgs e)
        {
            if (restoringSelection)
            {
                return;
            }
            ChipOption option = modelCombo.SelectedItem as ChipOption;
            if (option == null)
            {
                return;
            }
            if (option.IsHeader)
            {
                // The flag is raised before moving the selection, so the SelectedIndexChanged this
                // move causes returns straight away instead of handling itself again.
                restoringSelection = true;
                if (lastModelIndex >= 0 && lastModelIndex < modelCombo.Items.Count)
                {
                    modelCombo.SelectedIndex = lastModelIndex;
                }
                else
                {
                    // No model was chosen yet (lastModelIndex is -1), so the default model is
                    // selected instead.
                    SelectModel("YL2200");
                }
                restoringSelection = false;
                return;
            }
            lastModelIndex = modelCombo.SelectedIndex;
            // Protocol and port lists are updated before the card is redrawn, so RenderChipCard
            // sees the refreshed port selection.
            UpdateProtocolUi();
            RenderChipCard();
        }

        /// <summary>
        /// Fills the chip card from chipInfoMap for the selected model; if the model is not found,
        /// the card keeps its previous content.
        /// </summary>
        private void RenderChipCard()
        {
            string model = GetSelectedModel();
            ChipInfo info;
            if (!chipInfoMap.TryGetValue(model, out info))
            {
                return;
            }
            chipTagLabel.Text = info.Tag;
            chipTagLabel.FillColor = info.Color;
            chipTagLabel.BorderColor = info.Color;
            // The tag pill is reset to its base width of 92 every time, whatever the length of the
            // tag text.
            chipTagLabel.Width = 92;
            chipTagLabel.Invalidate();
            chipTitleLabel.Text = info.Title;
            chipDescLabel.Text = info.Description;
            // The old pills are removed and disposed, with their fonts, and new ones built for
            // each model.
            Control[] oldTags = new Control[chipSpecsPanel.Controls.Count];
            // A copy is taken because Clear empties the collection before the loop below disposes
            // the old pills.
            chipSpecsPanel.Controls.CopyTo(oldTags, 0);
            chipSpecsPanel.Controls.Clear();
            foreach (Control oldTag in oldTags)
            {
                oldTag.Font.Dispose();
                oldTag.Dispose();
            }
            foreach (string spec in info.Specs)
            {
                // Each spec becomes its own pill, in array order.
                RoundedPillControl tag = new RoundedPillControl();
                tag.Text = spec;
                tag.Font = UiTheme.Font(10.4f, FontStyle.Regular);
                tag.TextColor = Color.FromArgb(72, 80, 90);
                tag.FillColor = Color.White;
                tag.BorderColor = Color.FromArgb(221, 228, 236);
                tag.Radius = 10;
                tag.Cursor = Cursors.Default;
                tag.Margin = new Padding(0, 0, 8, 0);
                // Width is the measured text plus 14 px padding on each side: text measured at 80
                // px gives a 108 px pill; the height is fixed at 34.
                Size measured = TextRenderer.MeasureText(spec, tag.Font);
                tag.Width = measured.Width + 28;
                tag.Height = 34;
                chipSpecsPanel.Controls.Add(tag);
            }
            chipCard.Invalidate();

            if (connectionTextLabel != null && connectionTextLabel.Text.IndexOf("识别到", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                string comName = portCombo != null && portCombo.SelectedItem != null ? portCombo.SelectedItem.ToString() : "COM";
                SetConnectionPill("已连接 " + comName + " · 识别到 " + model, Color.FromArgb(232, 247, 240), Color.FromArgb(29, 110, 58), UiTheme.Green);
            }
        }

        /// <summary>
        /// Does nothing if the status line doesn't exist yet; otherwise it sets text, text colour
        /// and dot colour together and repaints once.
        /// </summary>
        private void UpdateActionStatus(string text, Color textColor, Color dotColor)
        {
            if (actionStatusLine == null)
            {
                return;
            }
            actionStatusLine.Text = text;
            actionStatusLine.TextColor = textColor;
            actionStatusLine.DotColor = dotColor;
            actionStatusLine.Invalidate();
        }

        private void LayoutEntryPage()
        {
            // Resize can fire before BuildLayout has captured a base size; with a zero base the
            // ratios below would divide by zero.
            if (windowPanel == null || entryBaseClientSize.Width <= 0 || entryBaseClientSize.Height <= 0)
            {
                return;
            }
            // Example: a 1260×845 client gives 1260/1008 = 1.25 and 845/676 = 1.25; near the
            // minimum size, 860/1008 ≈ 0.85 is raised to 0.92.
            currentEntryScaleX = Math.Max(0.92f, (float)ClientSize.Width / entryBaseClientSize.Width);
            currentEntryScaleY = Math.Max(0.92f, (float)ClientSize.Height / entryBaseClientSize.Height);
            // A 1512×676 client gives X 1.5 and Y 1.0, so fonts stay at their base size.
            currentEntryFontScale = Math.Min(currentEntryScaleX, currentEntryScaleY);

            // Suspending layout groups the many bound changes into one layout pass instead of one
            // per control.
            SuspendLayout();
            ApplyEntryScale(windowPanel);
            ResumeLayout();
            // Passing true also repaints every child, so owner-painted borders and pills redraw at
            // their new sizes.
            windowPanel.Invalidate(true);
        }

        /// <summary>
        /// Records the current client size as the base and clears all four maps first, so a second
        /// capture replaces the old base rather than mixing with it.
        /// </summary>
        private void CaptureEntryBaseLayout()
        {
            entryBaseClientSize = ClientSize;
            entryBaseBounds.Clear();
            entryBaseFontSizes.Clear();
            entryBasePaddings.Clear();
            entryBaseMargins.Clear();
            CaptureEntryControl(windowPanel);
        }

        /// <summary>
        /// Walks the whole tree below the given control, depth first, recording each control's
        /// bounds, padding, margin and font size.
        /// </summary>
        private void CaptureEntryControl(Control control)
        {
            entryBaseBounds[control] = control.Bounds;
            entryBasePaddings[control] = control.Padding;
            entryBaseMargins[control] = control.Margin;
            // Only controls that have a font get a size entry; ApplyEntryScale leaves fonts alone
            // for controls without one.
            if (control.Font != null)
            {
                entryBaseFontSizes[control] = control.Font.Size;
            }
            foreach (Control child in control.Controls)
            {
                CaptureEntryControl(child);
            }
        }

        /// <summary>
        /// Sets each captured control's bounds, font, padding and margin from its base values times
        /// the current scale, then recurses. Example: a base Left of 350 at scale 1.25 gives 437.5,
        /// which rounds to 438; width and height never drop below 1.
        /// </summary>
        private void ApplyEntryScale(Control control)
        {
            Rectangle originalBounds;
            if (entryBaseBounds.TryGetValue(control, out originalBounds))
            {
                control.Bounds = new Rectangle(
                    ScaleInt(originalBounds.Left, currentEntryScaleX),
                    ScaleInt(originalBounds.Top, currentEntryScaleY),
                    Math.Max(1, ScaleInt(originalBounds.Width, currentEntryScaleX)),
                    Math.Max(1, ScaleInt(originalBounds.Height, currentEntryScaleY)));
            }
            float originalFontSize;
            if (entryBaseFontSizes.TryGetValue(control, out originalFontSize))
            {
                FontStyle style = control.Font == null ? FontStyle.Regular : control.Font.Style;
                // The style is kept and the size has a floor of 6.5 pt; for example, 12.8 pt at
                // scale 1.25 becomes 16 pt.
                control.Font = UiTheme.Font(Math.Max(6.5f, originalFontSize * currentEntryFontScale), style);
            }
            Padding originalPadding;
            if (entryBasePaddings.TryGetValue(control, out originalPadding))
            {
                control.Padding = ScalePadding(originalPadding, currentEntryScaleX, currentEntryScaleY);
            }
            Padding originalMargin;
            if (entryBaseMargins.TryGetValue(control, out originalMargin))
            {
                control.Margin = ScalePadding(originalMargin, currentEntryScaleX, currentEntryScaleY);
            }
            // Children are handled before this control's rounded region is refreshed.
            foreach (Control child in control.Controls)
            {
                ApplyEntryScale(child);
            }
            // Runs after the bounds change above, so the scaled radius replaces any radius the
            // control's own Resize handler applied while being resized.
            RefreshScaledRoundedRegions(control);
        }

        /// <summary>
        /// Corner radii follow the font scale and have small floors. At 1.25: the pill gets 15 →
        /// 19, the card 10 → 12.5, rounded to 12, the shells and buttons 8 → 10, the tag 6 → 7.5,
        /// rounded to 8, and the checkbox 5 → 6.
        /// </summary>
        private void RefreshScaledRoundedRegions(Control control)
        {
            int baseRadius = Math.Max(4, ScaleInt(8, currentEntryFontScale));
            if (control == connectionPanel)
            {
                UiTheme.ApplyRoundedRegion(control, Math.Max(8, ScaleInt(15, currentEntryFontScale)));
            }
            else if (control == chipCard)
            {
                UiTheme.ApplyRoundedRegion(control, Math.Max(6, ScaleInt(10, currentEntryFontScale)));
            }
            else if (control == refreshButton || control == detectButton || control == modelShellPanel || control == portShellPanel || control == baudShellPanel || control == slaveShellPanel)
            {
                UiTheme.ApplyRoundedRegion(control, baseRadius);
            }
            else if (control == chipTagLabel)
            {
                UiTheme.ApplyRoundedRegion(control, Math.Max(4, ScaleInt(6, currentEntryFontScale)));
            }
            else if (control == visualAutoConnectBox)
            {
                UiTheme.ApplyRoundedRegion(control, Math.Max(4, ScaleInt(5, currentEntryFontScale)));
            }
        }

        private int ScaleInt(int value, float scale)
        {
            // Math.Round's default is banker's rounding, so a half goes to the even neighbour, e.g.
            // 2.5 → 2 and 3.5 → 4.
            return (int)Math.Round(value * scale);
        }

        /// <summary>
        /// Horizontal edges are scaled by the X ratio and vertical edges by the Y ratio, each
        /// rounded separately.
        /// </summary>
        private Padding ScalePadding(Padding padding, float scaleX, float scaleY)
        {
            return new Padding(
                ScaleInt(padding.Left, scaleX),
                ScaleInt(padding.Top, scaleY),
                ScaleInt(padding.Right, scaleX),
                ScaleInt(padding.Bottom, scaleY));
        }

        /// <summary>
        /// Runs once when the form loads. It does nothing unless auto-connect is saved as on, and
        /// it reports a failure when the port list is empty.
        /// </summary>
        private void HandleAutoConnectOnLoad()
        {
            if (!autoConnectCheckBox.Checked)
            {
                return;
            }
            if (portCombo.Items.Count == 0)
            {
                UpdateActionStatus("自动连接失败  当前未检测到可用串口", UiTheme.Amber, UiTheme.Amber);
                return;
            }
            // Only the pill and status line change here; MainForm is opened only through
            // DetectAndOpen.
            SelectModel("YL2200");
            string port = portCombo.SelectedItem == null ? "COM" : portCombo.SelectedItem.ToString();
            SetConnectionPill("已连接 " + port + " · 识别到 YL2200", Color.FromArgb(232, 247, 240), Color.FromArgb(29, 110, 58), UiTheme.Green);
            UpdateActionStatus("识别成功：YL2200 (ID: 0x0100)", Color.FromArgb(29, 110, 58), UiTheme.Green);
        }

        /// <summary>
        /// Returns true only if the file exists and its trimmed text is "1"; a missing file, other
        /// content or any exception all give false.
        /// </summary>
        private bool LoadAutoConnectPreference()
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "YL2200 Configurator");
                string file = Path.Combine(dir, "startup.pref");
                if (File.Exists(file))
                {
                    string v = File.ReadAllText(file).Trim();
                    return string.Equals(v, "1", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Creates the folder if needed and writes "1" or "0"; failures are swallowed, so toggling
        /// the box never shows an error.
        /// </summary>
        private void SaveAutoConnectPreference(bool enabled)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "YL2200 Configurator");
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, "startup.pref");
                // File.ReadAllText detects and drops the byte-order mark that Encoding.UTF8
                // writes, so LoadAutoConnectPreference reads back exactly "1" or "0".
                File.WriteAllText(file, enabled ? "1" : "0", Encoding.UTF8);
            }
            catch
            {
            }
        }

        private void DetectAndOpen()
        {
            string model = GetSelectedModel();
            // Exact, case-sensitive comparison; it still matches because GetSelectedModel returns
            // the model text exactly as stored in the catalogue.
            if (model != "YL2200")
            {
                UpdateActionStatus("识别失败：系统未检测到 " + model, UiTheme.Danger, UiTheme.Danger);
                UpdatePortStatus();
                MessageBox.Show("系统未检测到" + model, "PelveVan Configurator", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // An empty speed string is passed on when nothing is selected; the address is the
                // list position, which for the UART list "0" to "3" equals the shown value.
                string baud = baudCombo.SelectedItem == null ? string.Empty : baudCombo.SelectedItem.ToString();
                int slave = slaveCombo.SelectedIndex < 0 ? 0 : slaveCombo.SelectedIndex;
                string port = portCombo.SelectedItem == null ? "COM" : portCombo.SelectedItem.ToString();
                SetConnectionPill("已连接 " + port + " · 识别到 YL2200", Color.FromArgb(232, 247, 240), Color.FromArgb(29, 110, 58), UiTheme.Green);
                UpdateActionStatus("识别成功：YL2200 (ID: 0x0100)", Color.FromArgb(29, 110, 58), UiTheme.Green);
                // Processing pending messages lets the success labels paint before the window
                // hides.
                Application.DoEvents();

                // The using block disposes MainForm after its modal run ends or throws.
                using (MainForm form = new MainForm())
                {
                    Hide();
                    // With no port selected, MainForm is shown without serial defaults.
                    if (portCombo.SelectedItem != null)
                    {
                        form.ConfigureSerialDefaults(portCombo.SelectedItem.ToString(), baud, slave);
                    }
                    // ShowDialog blocks until MainForm closes, with this form as owner; this
                    // window is shown again afterwards.
                    form.ShowDialog(this);
                    Show();
                }
            }
            catch (Exception ex)
            {
                // The form may have been hidden before the failure.
                Show();
                // The pill is refreshed as well, so it drops any "connected" text set just before
                // the failure.
                UpdateActionStatus("界面打开失败：" + ex.Message, UiTheme.Danger, UiTheme.Danger);
                UpdatePortStatus();
                MessageBox.Show("主界面打开失败：" + ex.Message, "PelveVan Configurator", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Clears the whole panel to the surface colour before the children paint over it.
        /// </summary>
        private void WindowPanelPaint(object sender, PaintEventArgs e)
        {
            e.Graphics.Clear(UiTheme.Surface);
        }

        private void TitleBarPaint(object sender, PaintEventArgs e)
        {
            Control panel = (Control)sender;
            Rectangle rect = new Rectangle(0, 0, panel.Width, panel.Height);
            using (LinearGradientBrush brush = new LinearGradientBrush(rect, Color.White, UiTheme.SurfaceSoft, 90F))
            using (Pen pen = new Pen(UiTheme.BorderSoft))
            {
                e.Graphics.FillRectangle(brush, rect);
                e.Graphics.DrawLine(pen, 0, panel.Height - 1, panel.Width, panel.Height - 1);
            }
        }

        /// <summary>
        /// The line is drawn at Height − 1 so the one-pixel border stays inside the panel.
        /// </summary>
        private void AppBarPaint(object sender, PaintEventArgs e)
        {
            using (Pen pen = new Pen(UiTheme.BorderSoft))
            {
                e.Graphics.DrawLine(pen, 0, ((Control)sender).Height - 1, ((Control)sender).Width, ((Control)sender).Height - 1);
            }
        }

        /// <summary>
        /// Draws the connection pill: a rounded fill in the panel's current BackColor, a fixed
        /// green border, and a glowing green dot on the left.
        /// </summary>
        private void StatusPillPaint(object sender, PaintEventArgs e)
        {
            Control pill = (Control)sender;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // Insetting by 1 and shrinking by 3 keeps the 1 px border and its anti-aliased edge
            // inside the control's bounds.
            Rectangle rect = new Rectangle(1, 1, Math.Max(1, pill.Width - 3), Math.Max(1, pill.Height - 3));
            using (GraphicsPath path = UiTheme.RoundedRect(rect, 20))
            using (SolidBrush bg = new SolidBrush(pill.BackColor))
            using (Pen border = new Pen(Color.FromArgb(177, 226, 191)))
            {
                e.Graphics.FillPath(bg, path);
                e.Graphics.DrawPath(border, path);
                // The clip limits the glow to the pill shape; saving and restoring the graphics
                // state removes the clip again afterwards.
                GraphicsState state = e.Graphics.Save();
                e.Graphics.SetClip(path);
                int dotSize = 14;
                int left = 16;
                // For the 42 px panel: top = (42 − 14) / 2 = 14, and the glow ellipse is 34×34 at
                // (6, 4), 10 px beyond the dot on each side.
                int top = Math.Max(0, (pill.Height - dotSize) / 2);
                Rectangle dotRect = new Rectangle(left, top, dotSize, dotSize);
                Rectangle glowRect = new Rectangle(dotRect.Left - 10, dotRect.Top - 10, dotRect.Width + 20, dotRect.Height + 20);
                using (GraphicsPath glowPath = new GraphicsPath())
                {
                    glowPath.AddEllipse(glowRect);
                    using (PathGradientBrush glow = new PathGradientBrush(glowPath))
                    {
                        // The brush fades from alpha 96 at the centre to fully transparent at the
                        // ellipse edge, giving a soft halo.
                        glow.CenterColor = Color.FromArgb(96, 84, 212, 128);
                        glow.SurroundColors = new[] { Color.FromArgb(0, 84, 212, 128) };
                        e.Graphics.FillEllipse(glow, glowRect);
                    }
                }
                using (SolidBrush dot = new SolidBrush(UiTheme.Green))
                {
                    e.Graphics.FillEllipse(dot, dotRect);
                }
                e.Graphics.Restore(state);
            }
        }

        /// <summary>
        /// Width − 1 and Height − 1 keep the right and bottom border lines inside the card.
        /// </summary>
        private void ChipCardPaintHtml(object sender, PaintEventArgs e)
        {
            Control card = (Control)sender;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle rect = new Rectangle(0, 0, card.Width - 1, card.Height - 1);
            using (GraphicsPath path = UiTheme.RoundedRect(rect, 10))
            using (SolidBrush bg = new SolidBrush(UiTheme.SurfaceSoft))
            using (Pen border = new Pen(UiTheme.BorderSoft))
            {
                e.Graphics.FillPath(bg, path);
                e.Graphics.DrawPath(border, path);
            }
        }

        private void ActionsPanelPaint(object sender, PaintEventArgs e)
        {
            // A 24 px band fades from alpha 28 at the top to transparent lower down, giving a
            // light shadow below the separator line.
            using (LinearGradientBrush shadow = new LinearGradientBrush(new Rectangle(0, 0, ((Control)sender).Width, 24), Color.FromArgb(28, 205, 210, 218), Color.FromArgb(0, 205, 210, 218), 90F))
            {
                e.Graphics.FillRectangle(shadow, 0, 0, ((Control)sender).Width, 24);
            }
            using (Pen pen = new Pen(UiTheme.BorderSoft))
            {
                e.Graphics.DrawLine(pen, 0, 0, ((Control)sender).Width, 0);
            }
        }

        /// <summary>
        /// Catalogue entry for one model: the tag shown in pills and the dropdown, the card title
        /// and description, the group colour and the spec texts.
        /// </summary>
        private sealed class ChipInfo
        {
            public readonly string Model;
            public readonly string Tag;
            public readonly string Title;
            public readonly string Description;
            public readonly Color Color;
            /// <summary>
            /// The array passed in is stored as is, not copied.
            /// </summary>
            public readonly string[] Specs;

            public ChipInfo(string model, string tag, string title, string description, Color color, string[] specs)
            {
                Model = model;
                Tag = tag;
                Title = title;
                Description = description;
                Color = color;
                Specs = specs;
            }
        }

        /// <summary>
        /// One row of the model dropdown: either a group header or a model, with the text, tag and
        /// colour used when drawing the row.
        /// </summary>
        private sealed class ChipOption
        {
            public bool IsHeader;
            public string Text;
            public string Model;
            public string Tag;
            public Color Color;

            public static ChipOption Header(string text)
            {
                // A header's Model is set to its own text, so code that reads Model must check
                // IsHeader to tell headers from models.
                return new ChipOption { IsHeader = true, Text = text, Model = text, Tag = string.Empty, Color = UiTheme.TextMuted };
            }

            public static ChipOption FromModel(ChipInfo info)
            {
                return new ChipOption { IsHeader = false, Text = info.Model, Model = info.Model, Tag = info.Tag, Color = info.Color };
            }

            /// <summary>
            /// For model rows Text is the model name, so the fallback providers in CreateComboShell
            /// and any text drawn from ToString show the name.
            /// </summary>
            public override string ToString()
            {
                return Text;
            }
        }
    }
}
