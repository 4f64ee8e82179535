/*
 * A modal color dialog built in code, with a preview swatch and hex TextBox on top, OK and Cancel
 * below, and a scrollable palette grid in between. A palette click only writes its string into the
 * TextBox. TextChanged then repaints the preview, and OK parses the same text into SelectedColor.
 * The caller opens it with ShowDialog and reads SelectedColor once the result is true; after
 * Cancel it still holds the color passed in.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RalbeTra.Settings
{
    /// <summary>
    /// 颜色选择器：基本色调色板 + 十六进制输入（#AARRGGBB / #RRGGBB）与预览。
    /// </summary>
    public sealed class ColorPickerWindow : Window
    {
        public Color SelectedColor { get; private set; }

        private readonly TextBox _hex;

        public ColorPickerWindow(Color current)
        {
            Title = "颜色选择";
            Width = 330;
            Height = 300;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            SelectedColor = current;

            var root = new DockPanel { Margin = new Thickness(10) };

            // 预览 + 十六进制输入
            var topRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            var preview = new Border { Width = 56, Height = 26, BorderBrush = Brushes.Black, BorderThickness = new Thickness(1), Background = new SolidColorBrush(current) };
            _hex = new TextBox { Width = 110, Margin = new Thickness(10, 0, 0, 0), Text = ToHex(current) };
            // Text that fails to parse, including half-typed input, is ignored, so the preview
            // keeps the last color that did parse.
            _hex.TextChanged += (s, e) => { try { preview.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Normalize(_hex.Text))); } catch { } };
            topRow.Children.Add(preview);
            topRow.Children.Add(_hex);
            DockPanel.SetDock(topRow, Dock.Top);
            root.Children.Add(topRow);

            // 确定 / 取消
            var bottom = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            var ok = new Button { Content = "确定", Width = 70, IsDefault = true };
            ok.Click += (s, e) =>
            {
                // On bad text the handler returns early, so the dialog stays open and
                // SelectedColor keeps its previous value.
                try { SelectedColor = (Color)ColorConverter.ConvertFromString(Normalize(_hex.Text)); }
                catch { return; }
                // DialogResult may only be set on a window opened with ShowDialog; setting it ends
                // the modal loop with a true result.
                DialogResult = true; Close();
            };
            var cancel = new Button { Content = "取消", Width = 70, Margin = new Thickness(8, 0, 0, 0), IsCancel = true };
            cancel.Click += (s, e) => { DialogResult = false; Close(); };
            bottom.Children.Add(ok);
            bottom.Children.Add(cancel);
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);

            // 基本调色板（可滚动）
            var wrap = new WrapPanel();
            // Palette is static, so it is filled before this constructor runs even though it is
            // declared below. Entries are converted without a guard, so each must be a string
            // ColorConverter accepts.
            foreach (var c in Palette)
            {
                var color = (Color)ColorConverter.ConvertFromString(c);
                var cell = new Border
                {
                    Width = 28, Height = 22, Margin = new Thickness(2),
                    BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1),
                    Background = new SolidColorBrush(color), Cursor = Cursors.Hand, ToolTip = c
                };
                // Sets the TextBox rather than SelectedColor, so the preview updates through
                // TextChanged and the choice still needs OK.
                cell.MouseLeftButtonDown += (s, e) => _hex.Text = c;
                wrap.Children.Add(cell);
            }
            // This child is added last and left undocked, so DockPanel's default LastChildFill
            // gives it the space between the two docked rows. Added earlier, another child would
            // take that space instead.
            root.Children.Add(new ScrollViewer { Content = wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

            Content = root;
        }

        /// <summary>
        /// Trims, adds a missing '#', and widens six hex digits to eight with an opaque FF alpha,
        /// e.g. " 12ABCD" becomes "#12ABCD" then "#FF12ABCD". Any other length reaches
        /// ColorConverter unchanged, and null becomes "#".
        /// </summary>
        private static string Normalize(string hex)
        {
            hex = (hex ?? "").Trim();
            if (!hex.StartsWith("#")) hex = "#" + hex;
            if (hex.Length == 7) hex = "#FF" + hex.Substring(1);
            return hex;
        }

        private static string ToHex(Color c)
        {
            // Two uppercase hex digits per channel in A, R, G, B order, e.g. A=255, R=16, G=32,
            // B=0 gives "#FF102000".
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", c.A, c.R, c.G, c.B);
        }

        // 基本调色板，#AARRGGBB
        private static readonly string[] Palette = {
            "#FFFF0000","#FFFFFF00","#FFFF00FF","#FF00FFFF","#FF00FF00","#FF0000FF",
            "#FFBC8F8F","#FFF0F8FF","#FFC0C0C0","#FF40E0D0","#FF87CEEB","#FFF5DEB3",
            "#FFFAF0E6","#FFFF8C00","#FF7FFFD4","#FFFF1493","#FF8A2BE2","#FFF0FFFF",
            "#FFA52A2A","#FF4682B4","#FF6A5ACD","#FFA9A9A9","#FFFFF5EE","#FFBDB76B",
            "#FF7FFF00","#FF6495ED","#FFFFD700","#FFFF69B4","#FFCD5C5C","#FF2E8B57",
            "#FF9ACD32","#FFFFFAFA","#FFFFF8DC","#FFFFA1DC","#FF4169E1","#FFFFFFFF",
            "#FF000000","#FF00BFFF","#FF008080","#FFD2691E","#FF808080","#FF2F4F4F"
        };
    }
}
