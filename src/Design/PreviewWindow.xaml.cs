/*
 * Loads the palette resource dictionary from the assembly and turns a fixed list of color keys
 * into swatches for the window's item list. Each swatch has a short name, a hex code and a brush.
 * The constructor builds the list once, right after the XAML is initialized, so the swatches show
 * the palette as it stands when the window opens.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RalbeTra.Design
{
    public partial class PreviewWindow : Window
    {
        /// <summary>
        /// One entry in the swatch list. Name is the key with the "Ixtara." prefix removed, Hex
        /// holds RGB only, and Brush is a new brush of the same color.
        /// </summary>
        private sealed class Swatch
        {
            public string Name { get; set; }
            public string Hex { get; set; }
            public Brush Brush { get; set; }
        }

        public PreviewWindow()
        {
            InitializeComponent();
            icSwatches.ItemsSource = BuildSwatches();
        }

        private static IEnumerable<Swatch> BuildSwatches()
        {
            var dict = new ResourceDictionary
            {
                Source = new Uri("/ralbetra;component/Themes/Palette.xaml", UriKind.Relative)
            };
            string[] names = new string[]
            {
                "Ixtara.Paper", "Ixtara.PaperRaised", "Ixtara.PaperCard", "Ixtara.PaperSunken",
                "Ixtara.PaperLine", "Ixtara.PaperLineSoft", "Ixtara.Ink", "Ixtara.InkSoft",
                "Ixtara.InkFaint", "Ixtara.InkGhost", "Ixtara.Accent", "Ixtara.AccentHover",
                "Ixtara.AccentPressed", "Ixtara.Bamboo", "Ixtara.Indigo", "Ixtara.Warn",
                "Ixtara.Dark.Paper", "Ixtara.Dark.PaperCard", "Ixtara.Dark.Line", "Ixtara.Dark.Ink"
            };
            var list = new List<Swatch>();
            foreach (string name in names)
            {
                object obj = dict[name];
                // A resource may be a Color or a SolidColorBrush. Anything else, including the
                // null a missing key gives, shows as Transparent. The hex string then drops alpha,
                // so a half-transparent red still reads #FF0000.
                Color c = obj is Color ? (Color)obj : (obj is SolidColorBrush ? ((SolidColorBrush)obj).Color : Colors.Transparent);
                list.Add(new Swatch
                {
                    Name = name.Replace("Ixtara.", ""),
                    Hex = string.Format("#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B),
                    Brush = new SolidColorBrush(c)
                });
            }
            return list;
        }
    }
}
