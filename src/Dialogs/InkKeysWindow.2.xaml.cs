/*
 * Lets the user view and rebind hotkeys kept under the "Ixtara.Key" group of a SqliteStore. On
 * load a fixed list of rows is built, and Reload fills each row's key and, for chorded rows, its
 * modifier from the store with fallbacks. Render then rebuilds one titled button per row. Clicking
 * a button runs EditRow, which asks for a modifier and a key, writes them to the store and
 * re-renders. Reset writes the factory values and reloads.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalbeTra.Storage;

namespace RalbeTra.Dialogs
{
    /// <summary>
    /// Customizable hotkey bindings, kept in the key/value store.
    /// </summary>
    public partial class InkKeysWindow : Window
    {
        private readonly SqliteStore _store;
        private readonly List<Row> _rows = new List<Row>();

        public InkKeysWindow(SqliteStore store)
        {
            _store = store;
            InitializeComponent();
        }

        // ---------------------------------------------------------- lifecycle

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Clearing first keeps repeated Loaded events from duplicating rows.
            _rows.Clear();
            _rows.Add(new Row { Title = "上一屏", Key = "KeyPageUp", Def = "PgUp" });
            _rows.Add(new Row { Title = "下一屏", Key = "KeyPageDown", Def = "PgDn" });
            // These rows have no Def, so their fallback comes from DefaultOf.
            _rows.Add(new Row { Title = "上一行", Key = "KeyUp" });
            _rows.Add(new Row { Title = "下一行", Key = "KeyDown" });
            _rows.Add(new Row { Title = "左移", Key = "KeyLeft" });
            _rows.Add(new Row { Title = "右移", Key = "KeyRight" });
            // Rows with a ModName are chords: Key stores the letter and ModName stores the
            // modifier.
            _rows.Add(new Row { Title = "老板键（隐藏 / 显示）", Key = "KeyBoss2", ModName = "KeyBoss1" });
            _rows.Add(new Row { Title = "滚动播放开关", Key = "KeyAuto2", ModName = "KeyAuto1" });
            _rows.Add(new Row { Title = "有声阅读开关", Key = "KeyVoice2", ModName = "KeyVoice1" });
            Reload();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
        }

        // ---------------------------------------------------------- behaviour

        private void Reload()
        {
            foreach (var r in _rows)
            {
                if (string.IsNullOrEmpty(r.Key)) continue;
                // A stored value wins. Otherwise Def is used, and failing that DefaultOf; for
                // example, KeyUp falls back to "W" and KeyPageUp to "PgUp".
                r.Letter = _store.GetKey("Ixtara.Key", r.Key, string.IsNullOrEmpty(r.Def) ? DefaultOf(r.Key) : r.Def);
                if (r.ModName != null)
                    r.Modifier = _store.GetKey("Ixtara.Key", r.ModName, "Alt");
            }
            Render();
        }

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
                // Any key not listed above falls back to "A".
                default: return "A";
            }
        }

        private void Render()
        {
            // The panel is rebuilt from scratch, so Render can be called after every change.
            spRows.Children.Clear();
            foreach (var r in _rows)
            {
                var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var t = new TextBlock { Text = r.Title, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource("Ixtara.Text") };
                Grid.SetColumn(t, 0);
                grid.Children.Add(t);

                var btns = new StackPanel { Orientation = Orientation.Horizontal };
                // The caption is "Alt + S" for a chord with those values, or just the letter for a
                // plain row.
                var key = new Button { Content = r.ModName == null ? r.Letter : r.Modifier + " + " + r.Letter, Style = (Style)FindResource("Ixtara.Btn"), MinWidth = 108 };
                // The lambda captures this row, so each button edits its own row.
                key.Click += (s, e) => EditRow(r);
                btns.Children.Add(key);
                Grid.SetColumn(btns, 1);
                grid.Children.Add(btns);
                spRows.Children.Add(grid);
            }
        }

        private void EditRow(Row r)
        {
            string mod = r.Modifier;
            if (r.ModName != null)
            {
                string[] mods = { "Alt", "Ctrl", "Shift", "Ctrl+Shift", "Shift+Alt", "Alt+Ctrl" };
                int m = Dialogs.InkDialog.Pick(this, "选择修饰键", r.Title + " 需要按住的修饰键：", mods);
                // Cancelling the modifier picker leaves both the store and the row unchanged.
                if (m <= 0) return;
                mod = mods[m - 1];
            }

            string letter = Dialogs.InkDialog.Ask(this,
                "按下新的键", "请输入一个字母/数字，或 PgUp / PgDn / Home / End：", r.Letter);
            if (string.IsNullOrWhiteSpace(letter)) return;
            // The input is trimmed and upper-cased, so a kept default of "PgUp" is stored as
            // "PGUP".
            letter = letter.Trim().ToUpperInvariant();

            var special = new[] { "PGUP", "PGDN", "HOME", "END", "SPACE", "ENTER", "TAB" };
            // Any single character passes, as does one of the listed names; "F1" or "PAGEUP" would
            // be rejected.
            if (letter.Length != 1 && Array.IndexOf(special, letter) < 0)
            {
                Dialogs.InkDialog.Info(this, "快捷键", "只能使用 A-Z 或 0-9 的单个字符。");
                return;
            }

            _store.SetKey("Ixtara.Key", r.Key, letter);
            // For plain rows mod stays the row's existing Modifier and nothing is written for it.
            if (r.ModName != null) _store.SetKey("Ixtara.Key", r.ModName, mod);
            r.Letter = letter;
            r.Modifier = mod;
            Render();
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            if (!Dialogs.InkDialog.Confirm(this, "恢复默认快捷键",
                "把全部快捷键恢复为出厂设置？", "确定")) return;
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
            // Reload re-reads the store so the buttons show the restored values.
            Reload();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        // ---------------------------------------------------------------- rows

        private sealed class Row
        {
            /// <summary>
            /// Title is the label shown; Key and ModName are the store keys for the letter and the
            /// modifier.
            /// </summary>
            public string Title;
            public string Key;
            public string ModName;
            public string Letter;
            /// <summary>
            /// Def is a per-row fallback that takes precedence over DefaultOf.
            /// </summary>
            public string Def;
            public string Modifier;
        }
    }
}
