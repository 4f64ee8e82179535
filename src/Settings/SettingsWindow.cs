/*
 * Edits reader preferences in a modal window. On load it clamps its size to the screen work area,
 * builds a five-entry navigation list that shows one page at a time, fills the key, modifier and
 * font lists, and copies a SettingsModel loaded from the SqliteStore into the controls. The
 * controls are the working state until Submit: Collect builds a new model from them, carrying over
 * the few values that have no control here from _model, saves it, and also writes the EdgeSnap,
 * FocusMode and FocusIdleSec keys under "Ixtara.UI" directly to the store. Appearance controls
 * feed a live preview through RefreshPreview.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Ixtara.Utils;
using RalbeTra.Dialogs;
using RalbeTra.Storage;

namespace RalbeTra.Settings
{
    /// <summary>阅读器偏好设置：左侧分类导航 + 右侧动态面板，外观页带实时预览。</summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Store passed in by the caller; it is used both to load and save the model and to read
        /// and write the extra UI keys.
        /// </summary>
        private readonly SqliteStore _store;
        /// <summary>
        /// Last loaded or saved model. Collect reads from it the values that have no control in
        /// this window: page keys, HighModFlag, HighModLine and WindowIcoPath.
        /// </summary>
        private SettingsModel _model;

        // 左侧导航分页
        private StackPanel[] _pages;
        /// <summary>
        /// Index i of _pages, _navItems and the nav titles all refer to the same page.
        /// </summary>
        private ListBoxItem[] _navItems;
        /// <summary>
        /// Prefixes offered in the three combination-key dropdowns. They are added as plain
        /// strings, not ComboBoxItems, which SetComboText and ComboText both account for.
        /// </summary>
        private static readonly string[] Modifiers = new[] { "Ctrl", "Shift", "Alt", "Ctrl+Shift", "Shift+Alt", "Alt+Ctrl" };

        // ------------------------------------------------------------------
        // 窗口初始化
        // ------------------------------------------------------------------
        public SettingsWindow(SqliteStore store)
        {
            // The model is loaded before InitializeComponent, but it only reaches the controls in
            // Window_Loaded, once they all exist.
            _store = store;
            _model = SettingsModel.Load(store);
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // 尺寸夹到工作区：小屏（如 14 小屏）设置窗口会自动撑开出界
            try
            {
                // The work area is reported in device pixels. Dividing by the DPI scale converts
                // it to WPF units, and 16 is kept as a margin. For example, a 1920x1040 work area
                // at scale 1.5 gives maxW = 1264 and maxH ≈ 677.
                var wa = new Win32.RECT();
                if (Win32.SystemParametersInfo(Win32.SPI_GETWORKAREA, 0, ref wa, 0))
                {
                    var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
                    double maxH = (wa.Bottom - wa.Top) / dpi.DpiScaleY - 16;
                    double maxW = (wa.Right - wa.Left) / dpi.DpiScaleX - 16;
                    this.MaxHeight = maxH; this.MaxWidth = maxW;
                    if (this.Height > maxH) this.Height = maxH;
                    if (this.Width > maxW) this.Width = maxW;
                    // 最小高度也别大于工作区（标签栏+保存行在小屏上要留得下）
                    this.MinHeight = Math.Min(320, maxH);
                    EngineServices.Current.Log.Log("SettingsWindow: dpi=" + dpi.DpiScaleY + " work=" + (wa.Right-wa.Left) + "x" + (wa.Bottom-wa.Top) + " -> size=" + this.Width + "x" + this.Height);
                }
            }
            catch (Exception dx) { try { EngineServices.Current.Log.Log("SettingsWindow clamp: " + dx.Message); } catch { } }
            // _pages must be set before BuildNav, because setting SelectedIndex there raises
            // Nav_SelectionChanged, which returns early while _pages is null.
            _pages = new[] { pgAppearance, pgReading, pgInput, pgPrivacy, pgWindow };
            BuildNav();
            // The dropdowns are filled before BindControl, because SetComboText can only select an
            // item that already exists.
            InitControl();
            BindFontFamily();
            BindControl(_model);
            RefreshPreview();
        }

        private void BuildNav()
        {
            // Five titles, matching the five pages in _pages, in the same order.
            string[] titles = { "外 观", "阅 读", "交 互", "隐 私", "窗 口" };
            _navItems = new ListBoxItem[titles.Length];
            for (int i = 0; i < titles.Length; i++)
            {
                var sp = new StackPanel();
                var fg = (Brush)(FindResource("Ixtara.Text") ?? System.Windows.Media.Brushes.Black);
                sp.Children.Add(new TextBlock { Text = titles[i], FontSize = 13, Foreground = fg });
                // Tag records the page index of the item.
                var item = new ListBoxItem { Content = sp, Tag = i };
                _navItems[i] = item;
                lbNav.Items.Add(item);
            }
            // Selects the first page, which runs Nav_SelectionChanged and shows the appearance
            // page.
            lbNav.SelectedIndex = 0;
        }

        private void Nav_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Guards against a SelectionChanged raised before Window_Loaded has built the page
            // array.
            if (_pages == null) return;
            // If nothing is selected, idx is -1 and every page is collapsed.
            int idx = lbNav.SelectedIndex;
            for (int i = 0; i < _pages.Length; i++)
                _pages[i].Visibility = (i == idx) ? Visibility.Visible : Visibility.Collapsed;
            // 实时预览仅外观页有意义
            if (prevCard != null) prevCard.Visibility = (idx == 0) ? Visibility.Visible : Visibility.Collapsed;
            // Preview controls may have changed while another page was shown, so the preview is
            // rebuilt on return to page 0.
            if (idx == 0) RefreshPreview();
        }

        // ------------------------------------------------------------------
        // 绑定
        // ------------------------------------------------------------------
        private void InitControl()
        {
            // 全键下拉（上/下/左/右/快捷键2/自动2/语音2）
            foreach (var cb in new[] { ddlKeyUp, ddlKeyDown, ddlKeyLeft, ddlKeyRight, ddlKeyBoss2, ddlKeyAuto2, ddlKeyVoice2 })
                BindComboBoxKey(cb);
            // 组合键前缀下拉
            foreach (var cb in new[] { ddlKeyBoss1, ddlKeyAuto1, ddlKeyVoice1 })
            {
                // Cleared first so the modifier lists hold exactly the Modifiers entries.
                cb.Items.Clear();
                foreach (var m in Modifiers) cb.Items.Add(m);
            }
        }

        private static void BindComboBoxKey(ComboBox cb)
        {
            // Items are appended without clearing: 36 letters and digits plus five named keys, 41
            // items in total per dropdown.
            const string letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ1234567890";
            for (int i = 0; i < letters.Length; i++)
                cb.Items.Add(new ComboBoxItem { Content = letters[i].ToString() });
            foreach (var k in new[] { "PgUp", "PgDn", "Home", "End", "Space" })
                cb.Items.Add(new ComboBoxItem { Content = k });
        }

        private void BindFontFamily()
        {
            ddlFontFamily.Items.Clear();
            // The first entry stands for the system default. Collect stores it when no font is
            // chosen, and ResolvePreviewFont maps it to null.
            ddlFontFamily.Items.Add(new ComboBoxItem { Content = "系统" });
            // Names come from System.Drawing's installed families. The preview resolves them
            // against WPF's font list, so a name missing there falls back to the default preview
            // font.
            foreach (var family in System.Drawing.FontFamily.Families)
                ddlFontFamily.Items.Add(new ComboBoxItem { Content = family.Name });
        }

        private void BindControl(SettingsModel cu)
        {
            // Stored values are clamped to each slider's range. For example, a font size of 50 on
            // a 10–40 slider shows as 40, and saving then writes 40.
            sliderSize.Value = Clamp(cu.FontSize, sliderSize.Minimum, sliderSize.Maximum);
            sliderVis.Value = Clamp(cu.BackGroundAtpa, sliderVis.Minimum, sliderVis.Maximum);
            sliderAtpa.Value = Clamp(cu.FontAtpa, sliderAtpa.Minimum, sliderAtpa.Maximum);
            sliderWidth.Value = Clamp(cu.Width, sliderWidth.Minimum, sliderWidth.Maximum);
            sliderHeight.Value = Clamp(cu.Height, sliderHeight.Minimum, sliderHeight.Maximum);
            sliderIndent.Value = Clamp(cu.Indent, sliderIndent.Minimum, sliderIndent.Maximum);
            sliderLineSpace.Value = Clamp(cu.LineSpace, sliderLineSpace.Minimum, sliderLineSpace.Maximum);
            // Each colour falls back to a fixed ARGB value when the stored string cannot be
            // parsed.
            rectBackColor.Fill = Brush(cu.BackGroundColor, "#FF4169E1");
            rectFontColor.Fill = Brush(cu.FontColor, "#FFFFFFFF");
            rectFontHighColor.Fill = Brush(cu.FontHighColor, "#FFFF0000");
            // Text is set first, then SyncComboSelection selects the matching item so ComboText
            // can read it back.
            ddlFontFamily.Text = cu.FontFamily;
            SyncComboSelection(ddlFontFamily, cu.FontFamily);
            cbFontWeight.IsChecked = cu.FontWeight == 1;
            cbSectionSpace.IsChecked = cu.SectionSpace == 1;

            SetComboText(ddlKeyUp, cu.KeyUp);
            SetComboText(ddlKeyDown, cu.KeyDown);
            SetComboText(ddlKeyLeft, cu.KeyLeft);
            SetComboText(ddlKeyRight, cu.KeyRight);
            SetComboText(ddlKeyBoss2, cu.KeyBoss2);
            SetComboText(ddlKeyAuto2, cu.KeyAuto2);
            SetComboText(ddlKeyVoice2, cu.KeyVoice2);
            SetModifierText(ddlKeyBoss1, cu.KeyBoss1);
            SetModifierText(ddlKeyAuto1, cu.KeyAuto1);
            SetModifierText(ddlKeyVoice1, cu.KeyVoice1);

            sliderAutoSpeed.Value = Clamp(cu.AutoSpeed, sliderAutoSpeed.Minimum, sliderAutoSpeed.Maximum);
            // Controls that may be absent are null-checked. Collect applies the matching defaults
            // when they are missing.
            if (cbAutoResume != null) cbAutoResume.IsChecked = cu.AutoResume != 0;
            if (sliderWheelSpeed != null) { sliderWheelSpeed.Value = Clamp(cu.WheelSpeed, sliderWheelSpeed.Minimum, sliderWheelSpeed.Maximum); UpdateWheelSpeedText(); }
            sliderVoiceSpeed.Value = Clamp(cu.VoiceSpeed, sliderVoiceSpeed.Minimum, sliderVoiceSpeed.Maximum);

            cbWarp.IsChecked = cu.Warp > 0;
            cbAutoHide.IsChecked = cu.AutoHideFlag > 0;
            // The minutes are shown as text. Collect parses them back with I, defaulting to 5.
            cbAutoHideMin.Text = cu.AutoHideMin.ToString();
            SyncComboSelection(cbAutoHideMin, cu.AutoHideMin.ToString());
            cbShowCurrentLine.IsChecked = cu.ShowCurrentLine > 0;
            cbShowIcon.IsChecked = cu.ShowIcon > 0;
            cbHideTaskbar.IsChecked = cu.HideTaskbar > 0;
            cbHideTextWhenMove.IsChecked = cu.HideTextWhenMove > 0;
            // The stored index is clamped to 0–3 before it is used as a SelectedIndex.
            cbShowTextWhenMoveKey.SelectedIndex = (int)Clamp(cu.ShowTextWhenMoveKey, 0, 3);
            cbHideDbClick.IsChecked = cu.HideDbClick > 0;
            cbSizeFlag.IsChecked = cu.SizeFlag > 0;
            cbScreenProtect.IsChecked = cu.ScreenProtect > 0;
            cbMouseWheelFlag.IsChecked = cu.MouseWheelFlag > 0;
            txtWindowTitle.Text = cu.WindowTitle;
            try
            {
                // The icon preview is only loaded for an existing file. Any load error is
                // swallowed, so the rest of the binding still runs.
                if (!string.IsNullOrEmpty(cu.WindowIcoPath) && System.IO.File.Exists(cu.WindowIcoPath))
                    imgICO.Source = new BitmapImage(new Uri(cu.WindowIcoPath));
            }
            catch { /* 图标加载失败不阻断 */ }
            // 体验开关（存 SqliteStore）
            cbEdgeSnap.IsChecked = _store.GetKey("Ixtara.UI", "EdgeSnap", "1") != "0";
            // EdgeSnap counts as on unless it is stored as "0", whereas FocusMode counts as on
            // only when it is "1". The two keys therefore have opposite defaults.
            cbFocusMode.IsChecked = _store.GetKey("Ixtara.UI", "FocusMode", "0") == "1";
            // These three UI keys are read from the store here, so binding a fresh SettingsModel
            // restores their stored values rather than defaults.
            SyncComboSelection(cbFocusIdle, _store.GetKey("Ixtara.UI", "FocusIdleSec", "45"));
        }

        // ------------------------------------------------------------------
        // 通用解析 / 取值
        // ------------------------------------------------------------------
        private static double Clamp(double v, double min, double max) => v < min ? min : (v > max ? max : v);

        // WPF ComboBox 的 Text 属性不会自动同步到 SelectedItem，
        // 需显式设置 SelectedItem = matching ComboBoxItem，否则 Collect() 读不到
        private static void SetComboText(ComboBox cb, string text)
        {
            // Items may be ComboBoxItems (key and font lists) or raw strings (modifier lists), so
            // both forms are compared, ignoring case.
            if (cb == null) return;
            // A null or empty value clears the selection.
            if (string.IsNullOrEmpty(text)) { cb.SelectedIndex = -1; return; }
            foreach (object item in cb.Items)
            {
                var cbi = item as ComboBoxItem;
                string c = cbi != null ? cbi.Content as string : item as string;
                if (string.Equals(c, text, StringComparison.OrdinalIgnoreCase)) { cb.SelectedItem = item; return; }
            }
            cb.Text = text; // 没匹配到项，保底设 Text
        }

        private static void SetModifierText(ComboBox cb, string text) => SetComboText(cb, text);

        private static void SyncComboSelection(ComboBox cb, string text) => SetComboText(cb, text);

        /// <summary>
        /// Returns the selected ComboBoxItem's content; otherwise it falls back to Text, which is
        /// how the plain-string modifier lists and unmatched values are read. Never returns null.
        /// </summary>
        private static string ComboText(ComboBox cb)
        {
            if (cb == null) return "";
            var item = cb.SelectedItem as ComboBoxItem;
            if (item != null) return (item.Content as string) ?? "";
            return cb.Text ?? "";
        }

        private static Brush Brush(string hex, string fallback)
        {
            // Any exception while parsing the stored string, for example from malformed text,
            // falls back to the fixed colour.
            try { return new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex)); }
            catch { return new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(fallback)); }
        }

        /// <summary>
        /// Formats as #AARRGGBB so the value can be stored and parsed again by ColorConverter. A
        /// brush that is not a SolidColorBrush yields #FF000000.
        /// </summary>
        private static string ColorOf(Brush b)
        {
            var sb = b as SolidColorBrush;
            var c = sb == null ? System.Windows.Media.Colors.Black : sb.Color;
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", c.A, c.R, c.G, c.B);
        }

        /// <summary>
        /// Trims, then parses, treating null as empty. For example, " 12 " gives 12, while "abc" or
        /// null gives def.
        /// </summary>
        private static int I(string s, int def) { int v; return int.TryParse((s ?? "").Trim(), out v) ? v : def; }

        /// <summary>
        /// Builds a fresh model from the current controls; _model itself is not changed here.
        /// Slider values are truncated to int, so 14.7 is stored as 14.
        /// </summary>
        private SettingsModel Collect()
        {
            var m = new SettingsModel
            {
                FontSize = (int)sliderSize.Value,
                BackGroundAtpa = (int)sliderVis.Value,
                FontAtpa = (int)sliderAtpa.Value,
                BackGroundColor = ColorOf(rectBackColor.Fill),
                FontColor = ColorOf(rectFontColor.Fill),
                FontHighColor = ColorOf(rectFontHighColor.Fill)
            };
            // An empty font choice is stored as the system-default entry.
            m.FontFamily = string.IsNullOrEmpty(ComboText(ddlFontFamily)) ? "系统" : ComboText(ddlFontFamily);
            m.FontWeight = cbFontWeight.IsChecked == true ? 1 : 0;
            m.Width = (int)sliderWidth.Value;
            m.Height = (int)sliderHeight.Value;
            m.Indent = (int)sliderIndent.Value;
            m.LineSpace = (int)sliderLineSpace.Value;
            m.SectionSpace = cbSectionSpace.IsChecked == true ? 1 : 0;

            m.KeyUp = ComboText(ddlKeyUp);
            m.KeyDown = ComboText(ddlKeyDown);
            m.KeyLeft = ComboText(ddlKeyLeft);
            m.KeyRight = ComboText(ddlKeyRight);
            m.KeyBoss1 = ComboText(ddlKeyBoss1);
            m.KeyBoss2 = ComboText(ddlKeyBoss2);
            m.KeyAuto1 = ComboText(ddlKeyAuto1);
            m.KeyAuto2 = ComboText(ddlKeyAuto2);
            m.KeyVoice1 = ComboText(ddlKeyVoice1);
            m.KeyVoice2 = ComboText(ddlKeyVoice2);
            // The page keys are set in 快捷键设置, not here, so they are carried over too.
            m.KeyPageUp = _model.KeyPageUp;
            m.KeyPageDown = _model.KeyPageDown;

            m.AutoSpeed = (int)sliderAutoSpeed.Value;
            // The checkbox is read as off only when it exists and is unchecked. A missing checkbox
            // stores 1.
            m.AutoResume = (cbAutoResume != null && !cbAutoResume.IsChecked.GetValueOrDefault()) ? 0 : 1;
            // 29 is the value stored when the wheel-speed slider is absent.
            m.WheelSpeed = sliderWheelSpeed != null ? (int)sliderWheelSpeed.Value : 29;
            m.VoiceSpeed = (int)sliderVoiceSpeed.Value;

            m.Warp = cbWarp.IsChecked == true ? 1 : 0;
            m.AutoHideFlag = cbAutoHide.IsChecked == true ? 1 : 0;
            m.AutoHideMin = I(cbAutoHideMin.Text, 5);
            m.HighModFlag = _model.HighModFlag;
            m.HighModLine = _model.HighModLine;
            m.ShowCurrentLine = cbShowCurrentLine.IsChecked == true ? 1 : 0;
            m.ShowIcon = cbShowIcon.IsChecked == true ? 1 : 0;
            m.HideTaskbar = cbHideTaskbar.IsChecked == true ? 1 : 0;
            m.HideTextWhenMove = cbHideTextWhenMove.IsChecked == true ? 1 : 0;
            // A SelectedIndex of -1 (no selection) is stored as 0.
            m.ShowTextWhenMoveKey = Math.Max(0, cbShowTextWhenMoveKey.SelectedIndex);
            m.HideDbClick = cbHideDbClick.IsChecked == true ? 1 : 0;
            m.SizeFlag = cbSizeFlag.IsChecked == true ? 1 : 0;
            m.ScreenProtect = cbScreenProtect.IsChecked == true ? 1 : 0;
            m.MouseWheelFlag = cbMouseWheelFlag.IsChecked == true ? 1 : 0;
            // A blank title is replaced by a fixed default. Otherwise the title is stored trimmed.
            m.WindowTitle = string.IsNullOrWhiteSpace(txtWindowTitle.Text) ? "智捷阅读" : txtWindowTitle.Text.Trim();
            // The icon path comes from _model, which BtnSetIco_Click and SetDefault_Click update
            // directly.
            m.WindowIcoPath = _model.WindowIcoPath;
            return m;
        }

        // ------------------------------------------------------------------
        // 颜色拾色
        // ------------------------------------------------------------------
        private void rect_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // One handler serves all three colour swatches, and sender identifies which swatch was
            // clicked.
            var rect = sender as System.Windows.Shapes.Rectangle;
            if (rect == null) return;
            // The picker starts from the swatch's current colour, or black if its fill is not a
            // solid colour.
            var dlg = new ColorPickerWindow((rect.Fill as SolidColorBrush)?.Color ?? System.Windows.Media.Colors.Black) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                // The swatch and preview only change when the picker returns true. Cancelling
                // leaves both as they were.
                rect.Fill = new SolidColorBrush(dlg.SelectedColor);
                RefreshPreview();
            }
        }

        private void WheelSpeed_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) { UpdateWheelSpeedText(); }

        private void UpdateWheelSpeedText()
        {
            // The slider's ValueChanged can fire while the XAML is still loading, before both
            // controls exist.
            if (txtWheelSpeed == null || sliderWheelSpeed == null) return;
            int v = (int)sliderWheelSpeed.Value;
            // A value of 0 or less is displayed as the automatic label instead of a number.
            txtWheelSpeed.Text = v <= 0 ? "自动" : v.ToString();
        }

        private void FontFamily_SelectionChanged(object sender, SelectionChangedEventArgs e) { RefreshPreview(); }

        // ------------------------------------------------------------------
        // 实时预览
        // ------------------------------------------------------------------
        private void Prev_Changed(object sender, RoutedEventArgs e) { RefreshPreview(); }
        /// <summary>
        /// Two overloads let the same name serve both routed events from checkboxes and
        /// value-change events from sliders.
        /// </summary>
        private void Prev_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) { RefreshPreview(); }

        private void RefreshPreview()
        {
            // IsLoaded avoids building the preview from slider and checkbox events raised while
            // the window is still being created.
            if (prevText == null || prevBox == null || !IsLoaded) return;
            try
            {
                // The colours are read back from the swatches through ColorOf, so the preview uses
                // exactly the values Collect would save.
                var bgCol = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(ColorOf(rectBackColor.Fill));
                var fgCol = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(ColorOf(rectFontColor.Fill));
                double ls = sliderLineSpace.Value;
                int indent = (int)sliderIndent.Value;
                bool blank = cbSectionSpace.IsChecked == true;

                // The opacity sliders use a 0–100 scale. For example, 80 becomes an opacity of
                // 0.8.
                prevBox.Background = new SolidColorBrush(bgCol) { Opacity = sliderVis.Value / 100.0 };
                prevText.FontSize = sliderSize.Value;
                prevText.Foreground = new SolidColorBrush(fgCol) { Opacity = sliderAtpa.Value / 100.0 };
                prevText.FontWeight = cbFontWeight.IsChecked.GetValueOrDefault() ? FontWeights.Bold : FontWeights.Normal;
                // For example, with font size 16 and line spacing 4, the line height is 16 + 4*2 =
                // 24.
                prevText.LineHeight = sliderSize.Value + ls * 2;
                prevText.FontFamily = ResolvePreviewFont(ComboText(ddlFontFamily)) ?? new System.Windows.Media.FontFamily("Microsoft YaHei UI");

                // Indent is shown as that many leading spaces, with negative values treated as 0.
                string pad = new string(' ', Math.Max(0, indent));
                // The section-spacing option adds one blank line, after the first paragraph only.
                prevText.Text =
                    pad + "少年提剑走出山门，晨雾未散，远处传来钟声。" + Environment.NewLine +
                    (blank ? Environment.NewLine : "") +
                    pad + "山道上的青苔很滑，他走得很慢，一步一步，像是在数自己的心跳。" + Environment.NewLine +
                    pad + "这是第一次下山。师父说，江湖不是打打杀杀，是人情世故。";
            }
            catch (Exception ex) { try { EngineServices.Current.Log.Log("RefreshPreview: " + ex.Message); } catch { } }
        }

        /// <summary>预览区字体解析：仅当系统已安装同名字体时返回；否则 null → 调用方默认字体。</summary>
        private static System.Windows.Media.FontFamily ResolvePreviewFont(string name)
        {
            // The system-default entry and blank names return null, so the caller uses its fixed
            // font.
            if (string.IsNullOrWhiteSpace(name) || name.Trim() == "系统") return null;
            try
            {
                // Every family name of each installed font is compared, ignoring case, against the
                // trimmed name. Only a match returns the family created from the name as given.
                var family = new System.Windows.Media.FontFamily(name);
                foreach (var installed in Fonts.SystemFontFamilies)
                    foreach (string familyName in installed.FamilyNames.Values)
                        if (string.Equals(familyName, name.Trim(), StringComparison.OrdinalIgnoreCase)) return family;
            }
            catch { }
            // Also reached when constructing or enumerating fonts throws.
            return null;
        }

        // ------------------------------------------------------------------
        // 图标 / 重置 / 提交
        // ------------------------------------------------------------------
        private void BtnSetIco_Click(object sender, RoutedEventArgs e)
        {
            // The chosen file is loaded into the preview image first. The path is recorded only if
            // that load succeeds.
            var dialog = new OpenFileDialog { Filter = "图标文件|*.ico;*.png;*.jpg;*.bmp|所有文件|*.*" };
            if (dialog.ShowDialog() != true) return;
            try
            {
                imgICO.Source = new BitmapImage(new Uri(dialog.FileName));
                // _model is updated at once, before Submit, because Collect takes the icon path
                // from _model rather than from a control.
                _model.WindowIcoPath = dialog.FileName;
            }
            catch (Exception ex) { InkDialog.Info(Window.GetWindow(this), "窗口图标", "图标加载失败：" + ex.Message, null); }
        }

        private void SetDefault_Click(object sender, RoutedEventArgs e)
        {
            // Rebinding a new SettingsModel resets the model-backed controls. The three
            // store-backed UI keys are reread from the store by BindControl.
            BindControl(new SettingsModel());
            // The icon path is cleared on _model directly, because BindControl never clears imgICO
            // or the path.
            _model.WindowIcoPath = "";
            imgICO.Source = null;
        }

        private void Submit_Click(object sender, RoutedEventArgs e)
        {
            // The model is collected and saved before the UI keys are written. _model is replaced
            // only after both are done.
            SettingsModel m = Collect();
            m.Save(_store);
            _store.SetKey("Ixtara.UI", "EdgeSnap", cbEdgeSnap.IsChecked == true ? "1" : "0");
            _store.SetKey("Ixtara.UI", "FocusMode", cbFocusMode.IsChecked == true ? "1" : "0");
            // The idle time is parsed from the dropdown with 45 as the default, and raised to at
            // least 5. For example, "3" is stored as "5" and "abc" as "45".
            int idleSec = I(ComboText(cbFocusIdle), 45);
            _store.SetKey("Ixtara.UI", "FocusIdleSec", Math.Max(5, idleSec).ToString());
            _model = m;
            // Setting DialogResult assumes the window was opened with ShowDialog. The caller sees
            // true on save.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Nothing is written to the store, although an icon change or reset may already have
        /// altered _model.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    }
}
