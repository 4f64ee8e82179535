/*
 * Lists the configurable reading shortcuts as rows, reads each row's key and optional modifier
 * from the store, and lets the user rebind one row at a time. Clicking a row's button starts
 * capture mode. The next key press is caught by a window-level preview handler and checked against
 * the fixed keys, the supported keys, the row's modifier rule and every other row's chord. Only
 * then are both parts written back to the store. Reset rewrites all stored bindings and reloads,
 * and every change rebuilds the whole row panel from the row list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RalbeTra.Storage;

namespace RalbeTra.Dialogs
{
    public partial class InkKeysWindow : Window
    {
        private readonly SqliteStore _store;
        private readonly List<Row> _rows = new List<Row>();
        /// <summary>
        /// The row being rebound, or null when no capture is active; the key handler ignores
        /// presses while this is null.
        /// </summary>
        private Row _capturing;
        /// <summary>
        /// The button of the row being captured, set by EditRow to show the waiting text and
        /// cleared when capture ends.
        /// </summary>
        private Button _captureBtn;

        public InkKeysWindow(SqliteStore store)
        {
            _store = store;
            InitializeComponent();
            // Registered with handledEventsToo set to true, so the handler still sees key presses
            // that a focused control has already marked handled.
            AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(Window_PreviewKeyDown), true);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Clearing first keeps a repeated Loaded event from duplicating the rows.
            _rows.Clear();
            _rows.Add(new Row { Title = "上一屏", Key = "KeyPageUp", Def = "PgUp" });
            _rows.Add(new Row { Title = "下一屏", Key = "KeyPageDown", Def = "PgDn" });
            _rows.Add(new Row { Title = "上一行", Key = "KeyUp" });
            _rows.Add(new Row { Title = "下一行", Key = "KeyDown" });
            _rows.Add(new Row { Title = "左移", Key = "KeyLeft" });
            _rows.Add(new Row { Title = "右移", Key = "KeyRight" });
            // Rows with a ModName store their modifier under a separate key and must be bound as a
            // chord. Rows without one take a single key only.
            _rows.Add(new Row { Title = "老板键（隐藏 / 显示）", Key = "KeyBoss2", ModName = "KeyBoss1" });
            _rows.Add(new Row { Title = "滚动播放开关", Key = "KeyAuto2", ModName = "KeyAuto1" });
            _rows.Add(new Row { Title = "有声阅读开关", Key = "KeyVoice2", ModName = "KeyVoice1" });
            Reload();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
        }

        private void Reload()
        {
            foreach (Row row in _rows)
            {
                if (string.IsNullOrEmpty(row.Key)) continue;
                // The stored letter falls back to the row's Def when it is set, else to DefaultOf.
                // For example, KeyUp has no Def, so it falls back to "W".
                row.Letter = _store.GetKey("Ixtara.Key", row.Key, string.IsNullOrEmpty(row.Def) ? DefaultOf(row.Key) : row.Def);
                if (row.ModName != null)
                {
                    // Modifiers default to Alt, so a fresh boss key reads as Alt + S.
                    row.Modifier = _store.GetKey("Ixtara.Key", row.ModName, "Alt");
                }
            }
            Render();
        }

        /// <summary>
        /// Fallback letters for rows without a Def; any key not listed gets "A".
        /// </summary>
        private static string DefaultOf(string key)
        {
            switch (key)
            {
                case "KeyUp": return "W";
                case "KeyDown": return "S";
                case "KeyLeft": return "A";
                case "KeyRight": return "D";
                case "KeyBoss2": return "S";
                case "KeyAuto2": return "Z";
                case "KeyVoice2": return "V";
                default: return "A";
            }
        }

        private void Render()
        {
            // Rebuilt from scratch each time, so a button left showing the capture text goes back
            // to showing its binding.
            spRows.Children.Clear();
            foreach (Row row in _rows)
            {
                // Tag links the grid back to its row; EditRow uses it to find the button to
                // relabel.
                var grid = new Grid { Margin = new Thickness(0, 0, 0, 8), Tag = row };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var label = new TextBlock { Text = row.Title, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource("Ixtara.Text") };
                Grid.SetColumn(label, 0);
                grid.Children.Add(label);

                var row0 = new StackPanel { Orientation = Orientation.Horizontal };
                // Chord rows show "modifier + letter", such as "Alt + Z"; single-key rows show
                // only the letter.
                var btn = new Button { Content = row.ModName == null ? row.Letter : row.Modifier + " + " + row.Letter, Style = (Style)FindResource("Ixtara.Btn"), MinWidth = 108 };
                btn.Click += (s, e) => EditRow(row);
                row0.Children.Add(btn);
                Grid.SetColumn(row0, 1);
                grid.Children.Add(row0);
                spRows.Children.Add(grid);
            }
        }

        private void EditRow(Row r)
        {
            _capturing = r;
            txtHint.Text = "请按下「" + r.Title + "」的新快捷键。Esc 取消。";
            foreach (var node in spRows.Children)
            {
                var grid = node as Grid;
                if (grid == null || grid.Tag != r) continue;
                var row0 = grid.Children.OfType<StackPanel>().FirstOrDefault();
                _captureBtn = row0 == null ? null : row0.Children.OfType<Button>().FirstOrDefault();
                if (_captureBtn == null) break;
                _captureBtn.Content = "请按键…";
                break;
            }
            // Takes focus back from the clicked button to the window itself before the next key
            // press.
            Focus();
            Keyboard.Focus(this);
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_capturing == null) return;
            // Every key is swallowed while capture is active, including rejected ones, so nothing
            // else in the window reacts to them.
            e.Handled = true;
            // With Alt held, WPF reports the key as Key.System and puts the real key in SystemKey.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            switch (key)
            {
                // A bare modifier press is ignored and capture stays active, so the user can hold
                // Ctrl, Alt or Shift before pressing the main key.
                case Key.LeftCtrl:
                case Key.RightCtrl:
                case Key.LeftAlt:
                case Key.RightAlt:
                case Key.LeftShift:
                case Key.RightShift:
                case Key.LWin:
                case Key.RWin:
                    return;
                // Esc always cancels and so can never be bound.
                case Key.Escape:
                    CancelCapture();
                    return;
            }
            switch (key)
            {
                // Arrow keys are refused; capture stays open for another try.
                case Key.Up:
                case Key.Down:
                case Key.Left:
                case Key.Right:
                    txtHint.Text = "方向键是固定键，不能改成这个。请按别的键。";
                    return;
            }
            // Null means the key is outside the supported letters, digits, paging, Home/End,
            // Space, Enter, Tab and function keys.
            string letter = StoreName(key);
            if (letter == null)
            {
                txtHint.Text = "这个键不能用作快捷键。请按字母、数字或功能键。";
                return;
            }
            Row row = _capturing;
            string modifier = null;
            // Chord rows need one of the modifier combinations ModifierName accepts. Single-key
            // rows reject any modifier, including an Alt that arrives only as Key.System.
            if (row.ModName != null)
            {
                modifier = ModifierName(e);
                if (modifier == null)
                {
                    txtHint.Text = "这个快捷键需要同时按住 Ctrl、Alt 或 Shift。";
                    return;
                }
            }
            else if (HasModifier(e))
            {
                txtHint.Text = "这一项只能设单个键，不要同时按 Ctrl、Alt 或 Shift。";
                return;
            }
            // A chord that matches another row's current binding is refused. For example, binding
            // the down row to W clashes with the up row's default "|W".
            var clash = FindClash(row, modifier, letter);
            if (clash != null)
            {
                txtHint.Text = "和「" + clash.Title + "」重复了，请换一个键。";
                return;
            }
            // Letter and modifier are saved before the in-memory row changes. A single-key row's
            // Modifier stays null.
            _store.SetKey("Ixtara.Key", row.Key, letter);
            if (row.ModName != null)
            {
                _store.SetKey("Ixtara.Key", row.ModName, modifier);
            }
            row.Letter = letter;
            row.Modifier = modifier;
            _capturing = null;
            _captureBtn = null;
            txtHint.Text = "已改为 " + DisplayOf(row) + "。";
            Render();
        }

        /// <summary>
        /// Compares normalized chords, so a single-key row never clashes with a chord row that uses
        /// the same letter. For example, "|S" for the down row differs from "ALT+S" for the boss
        /// key.
        /// </summary>
        private Row FindClash(Row self, string modifier, string letter)
        {
            string chord = Chord(modifier, letter);
            foreach (Row r in _rows)
            {
                if (r == self) continue;
                if (Chord(r.Modifier, r.Letter) == chord) return r;
            }
            return null;
        }

        private static string Chord(string modifier, string letter)
        {
            // Letters are trimmed and upper-cased, and PgUp/PgDn map to PAGEUP/PAGEDOWN, so either
            // spelling matches.
            string k = (letter ?? "").Trim().ToUpperInvariant();
            if (k == "PGUP") k = "PAGEUP";
            else if (k == "PGDN") k = "PAGEDOWN";
            // "|" marks a key with no modifier. A stored modifier that ModifierName cannot read,
            // such as all three, also gets "|" and compares as a bare key. Order is normalized, so
            // "Ctrl+Alt" and "Alt+Ctrl" both become "ALT+CTRL".
            if (string.IsNullOrEmpty(modifier)) return "|" + k;
            string canonical = ModifierName(null, modifier);
            return (canonical == null ? "|" : canonical.ToUpperInvariant() + "+") + k;
        }

        private static string DisplayOf(Row row)
        {
            return row.ModName == null ? row.Letter : row.Modifier + " + " + row.Letter;
        }

        /// <summary>
        /// Key.System counts as a modifier because Alt chords are reported that way; F10 alone is
        /// reported as a system key too and is not one.
        /// </summary>
        private static bool HasModifier(KeyEventArgs e)
        {
            if (e.KeyboardDevice.Modifiers != ModifierKeys.None) return true;
            return e.Key == Key.System && e.SystemKey != Key.F10;
        }

        /// <summary>
        /// Ends capture without saving and restores the default hint.
        /// </summary>
        private void CancelCapture()
        {
            _capturing = null;
            _captureBtn = null;
            txtHint.Text = "点右侧按钮，再按下新的快捷键。方向键和 Esc 不能改。";
            Render();
        }

        /// <summary>
        /// Builds the modifier name from the live keyboard state. Alt is added when the key came in
        /// as a system key other than F10.
        /// </summary>
        private static string ModifierName(KeyEventArgs e)
        {
            ModifierKeys flags = e.KeyboardDevice.Modifiers;
            if (e.Key == Key.System && e.SystemKey != Key.F10) flags |= ModifierKeys.Alt;
            return ModifierName(flags, null);
        }

        /// <summary>
        /// Reads either live flags or a stored string; the string is matched by case-insensitive
        /// substring. Only one or two modifiers are accepted, each combination with a fixed name
        /// and order. For example, Shift and Ctrl together give "Ctrl+Shift", while no modifier or
        /// all three give null.
        /// </summary>
        private static string ModifierName(ModifierKeys? flags, string stored)
        {
            bool ctrl, alt, shift;
            if (flags != null)
            {
                ModifierKeys f = flags.Value;
                ctrl = (f & ModifierKeys.Control) != 0;
                alt = (f & ModifierKeys.Alt) != 0;
                shift = (f & ModifierKeys.Shift) != 0;
            }
            else
            {
                string m = (stored ?? "").ToLowerInvariant();
                ctrl = m.Contains("ctrl");
                alt = m.Contains("alt");
                shift = m.Contains("shift");
            }
            if (ctrl && shift && !alt) return "Ctrl+Shift";
            if (shift && alt && !ctrl) return "Shift+Alt";
            if (alt && ctrl && !shift) return "Alt+Ctrl";
            if (ctrl && !alt && !shift) return "Ctrl";
            if (alt && !ctrl && !shift) return "Alt";
            if (shift && !ctrl && !alt) return "Shift";
            return null;
        }

        /// <summary>
        /// Letters keep their enum name, and top-row and numpad digits both become the bare digit,
        /// so D7 and NumPad7 are both "7". Other keys use the names in the switch, and anything
        /// else gives null.
        /// </summary>
        private static string StoreName(Key key)
        {
            if (key >= Key.A && key <= Key.Z) return key.ToString();
            if (key >= Key.D0 && key <= Key.D9) return ((int)key - (int)Key.D0).ToString();
            if (key >= Key.NumPad0 && key <= Key.NumPad9) return ((int)key - (int)Key.NumPad0).ToString();
            switch (key)
            {
                case Key.Prior: return "PgUp";
                case Key.Next: return "PgDn";
                case Key.Home: return "Home";
                case Key.End: return "End";
                case Key.Space: return "Space";
                case Key.Return: return "Enter";
                case Key.Tab: return "Tab";
                case Key.F1: return "F1";
                case Key.F2: return "F2";
                case Key.F3: return "F3";
                case Key.F4: return "F4";
                case Key.F5: return "F5";
                case Key.F6: return "F6";
                case Key.F7: return "F7";
                case Key.F8: return "F8";
                case Key.F9: return "F9";
                case Key.F10: return "F10";
                case Key.F11: return "F11";
                case Key.F12: return "F12";
            }
            return null;
        }

        /// <summary>
        /// Runs only after the user confirms. It then overwrites every stored binding, modifiers
        /// included, and reloads the rows from the store.
        /// </summary>
        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            if (!InkDialog.Confirm(this, "恢复默认快捷键", "把全部快捷键恢复为出厂设置？", "确定"))
            {
                return;
            }
            _store.SetKey("Ixtara.Key", "KeyUp", "W");
            _store.SetKey("Ixtara.Key", "KeyDown", "S");
            _store.SetKey("Ixtara.Key", "KeyLeft", "A");
            _store.SetKey("Ixtara.Key", "KeyRight", "D");
            _store.SetKey("Ixtara.Key", "KeyBoss1", "Alt");
            _store.SetKey("Ixtara.Key", "KeyBoss2", "S");
            _store.SetKey("Ixtara.Key", "KeyAuto1", "Alt");
            _store.SetKey("Ixtara.Key", "KeyAuto2", "Z");
            _store.SetKey("Ixtara.Key", "KeyVoice1", "Alt");
            _store.SetKey("Ixtara.Key", "KeyPageUp", "PgUp");
            _store.SetKey("Ixtara.Key", "KeyPageDown", "PgDn");
            _store.SetKey("Ixtara.Key", "KeyVoice2", "V");
            Reload();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult is true whether or not anything changed.
            DialogResult = true;
            Close();
        }

        // ---- 标题栏拖动 ---- //

        private void Title_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks that start on a button, or anywhere inside one as found by walking up the
            // visual tree, are left to the button so title-bar buttons still work.
            if (e.OriginalSource is Button) return;
            System.Windows.DependencyObject d = e.OriginalSource as System.Windows.DependencyObject;
            while (d != null)
            {
                if (d is Button) return;
                d = System.Windows.Media.VisualTreeHelper.GetParent(d);
            }
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Any exception from DragMove is discarded.
                try { DragMove(); } catch { }
            }
        }

        /// <summary>
        /// One shortcut row. Key and ModName are store keys, Letter and Modifier hold the current
        /// values, and Def is an optional default letter that overrides DefaultOf.
        /// </summary>
        private sealed class Row
        {
            public string Title;
            public string Key;
            public string ModName;
            public string Letter;
            public string Def;
            public string Modifier;
        }
    }
}
