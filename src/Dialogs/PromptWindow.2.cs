/*
 * Provides system-styled Ask and Pick dialogs. Each builds a topmost, auto-sized window, stacks a
 * label, an input and an OK/Cancel row, and blocks in ShowDialog. The result comes from a local
 * that only OK assigns: the text, or null, for Ask, and a 1-based index, or 0, for Pick.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace RalbeTra.Dialogs
{
    /// <summary>
    /// Plain, system-styled prompt and pick dialogs.
    /// </summary>
    public static class PromptWindow
    {
        public static string Ask(Window owner, string title, string label, string defaultValue)
        {
            var win = NewWindow(title, owner);
            var stack = new StackPanel { Margin = new Thickness(12) };
            stack.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 6) });
            var tb = new TextBox { Text = defaultValue ?? "", MinWidth = 380 };
            stack.Children.Add(tb);
            string result = null;
            stack.Children.Add(Buttons(win, () => result = tb.Text));
            win.Content = stack;
            // These calls run before the window is shown.
            tb.Focus();
            tb.SelectAll();
            win.ShowDialog();
            return result;
        }

        public static int Pick(Window owner, string title, string label, string[] items)
        {
            var win = NewWindow(title, owner);
            var stack = new StackPanel { Margin = new Thickness(12) };
            stack.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 6) });
            var lb = new ListBox { MinWidth = 380, MaxHeight = 320, MinHeight = 160 };
            foreach (var i in items) lb.Items.Add(i);
            // The first item is preselected; with an empty list OK returns -1 + 1 = 0.
            if (lb.Items.Count > 0) lb.SelectedIndex = 0;
            stack.Children.Add(lb);
            int picked = 0;
            stack.Children.Add(Buttons(win, () => picked = lb.SelectedIndex + 1));
            win.Content = stack;
            win.ShowDialog();
            return picked;
        }

        private static Window NewWindow(string title, Window owner)
        {
            return new Window
            {
                Title = title,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = owner == null
                    ? WindowStartupLocation.CenterScreen
                    : WindowStartupLocation.CenterOwner,
                Owner = owner,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Topmost = true
            };
        }

        private static StackPanel Buttons(Window win, Action ok)
        {
            var stack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0)
            };
            // Neither button is marked IsDefault or IsCancel, so Enter and Escape are not mapped
            // to these buttons.
            var o = new Button { Content = "确定", Width = 70, Margin = new Thickness(0, 0, 8, 0) };
            // The callback reads the input before the window closes.
            o.Click += (s, e) => { ok(); win.DialogResult = true; win.Close(); };
            var c = new Button { Content = "取消", Width = 70 };
            c.Click += (s, e) => { win.DialogResult = false; win.Close(); };
            stack.Children.Add(o);
            stack.Children.Add(c);
            return stack;
        }
    }
}
