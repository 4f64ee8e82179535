/*
 * Shows the colour tokens of the palette dictionary as swatches. It loads Palette.xaml and reads a
 * fixed list of keys from it. Each value becomes a Swatch holding the key minus its "Ixtara."
 * prefix, an RGB hex string and a brush. The list is bound to icSwatches when the window is
 * constructed.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace RalbeTra.Design
{
    /// <summary>
    /// Dumps every Ixtara colour token at runtime so the palette can be
    /// checked visually.
    /// </summary>
    public partial class PreviewWindow : Window
    {
        public PreviewWindow()
        {
            InitializeComponent();
            // InitializeComponent must run first, because icSwatches only exists once the XAML has
            // been loaded.
            icSwatches.ItemsSource = BuildSwatches();
        }

        private static IEnumerable<Swatch> BuildSwatches()
        {
            // A fresh dictionary is loaded here, so the swatches reflect Palette.xaml itself
            // rather than any dictionary already merged into the application.
            var rd = new ResourceDictionary { Source = new Uri("/ralbetra;component/Themes/Palette.xaml", UriKind.Relative) };
            var keys = new[]
            {
                "Ixtara.Paper", "Ixtara.PaperRaised", "Ixtara.PaperCard", "Ixtara.PaperSunken",
                "Ixtara.PaperLine", "Ixtara.PaperLineSoft", "Ixtara.Ink", "Ixtara.InkSoft",
                "Ixtara.InkFaint", "Ixtara.InkGhost", "Ixtara.Accent", "Ixtara.AccentHover",
                "Ixtara.AccentPressed", "Ixtara.Bamboo", "Ixtara.Indigo", "Ixtara.Warn",
                "Ixtara.Dark.Paper", "Ixtara.Dark.PaperCard", "Ixtara.Dark.Line", "Ixtara.Dark.Ink"
            };
            var list = new List<Swatch>();
            foreach (var k in keys)
            {
                var res = rd[k];
                // A Color or a SolidColorBrush yields its colour. Anything else falls back to
                // Transparent, which prints as #FFFFFF.
                Color c = res is Color col ? col : (res is SolidColorBrush sb ? sb.Color : Colors.Transparent);
                list.Add(new Swatch
                {
                    Name = k.Replace("Ixtara.", ""),
                    Hex = $"#{c.R:X2}{c.G:X2}{c.B:X2}",
                    Brush = new SolidColorBrush(c)
                });
            }
            return list;
        }

        private sealed class Swatch
        {
            public string Name { get; set; }
            public string Hex { get; set; }
            public Brush Brush { get; set; }
        }
    }
}
