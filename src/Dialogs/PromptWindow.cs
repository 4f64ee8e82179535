/*
 * Builds small modal dialogs in code, one for text input and one for picking from a list, sharing
 * a window factory and an OK/Cancel button row. The OK handler first runs a caller-supplied action
 * that copies the control's value into a local, then closes the window, so ShowDialog returns with
 * that local already set. Cancel or closing the window leaves the local at its initial value.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace RalbeTra.Dialogs
{
    public static class PromptWindow
    {
        /// <summary>
        /// Returns the edited text on OK, and null on Cancel or when the window is closed. A null
        /// default shows an empty box.
        /// </summary>
        public static string Ask(Window owner, string title, string label, string defaultValue)
        {
            var win = NewWindow(title, owner);
            var sp = new StackPanel { Margin = new Thickness(12) };
            sp.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 6) });
            var tb = new TextBox { Text = defaultValue ?? "", MinWidth = 380 };
            sp.Children.Add(tb);
            string result = null;
            sp.Children.Add(Buttons(win, () => { result = tb.Text; }));
            win.Content = sp;
            tb.Focus();
            tb.SelectAll();
            win.ShowDialog();
            return result;
        }

        /// <summary>
        /// Returns a one-based index on OK and 0 otherwise. For example, OK on the third item gives
        /// 3, while OK with an empty list gives -1 + 1 = 0.
        /// </summary>
        public static int Pick(Window owner, string title, string label, string[] items)
        {
            var win = NewWindow(title, owner);
            var sp = new StackPanel { Margin = new Thickness(12) };
            sp.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 6) });
            var lb = new ListBox { MinWidth = 380, MaxHeight = 320, MinHeight = 160 };
            foreach (string i in items)
            {
                lb.Items.Add(i);
            }
            if (lb.Items.Count > 0)
            {
                lb.SelectedIndex = 0;
            }
            sp.Children.Add(lb);
            int picked = 0;
            sp.Children.Add(Buttons(win, () => { picked = lb.SelectedIndex + 1; }));
            win.Content = sp;
            win.ShowDialog();
            return picked;
        }

        /// <summary>
        /// Centers on the owner when one is given, else on the screen. The window stays on top,
        /// cannot be resized and has no taskbar entry.
        /// </summary>
        private static Window NewWindow(string title, Window owner)
        {
            return new Window
            {
                Title = title,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
                Owner = owner,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Topmost = true
            };
        }

        /// <summary>
        /// The ok action runs before DialogResult is set, so the caller's value is captured while
        /// the controls are still live.
        /// </summary>
        private static StackPanel Buttons(Window win, Action ok)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            var b1 = new Button { Content = "确定", Width = 70, Margin = new Thickness(0, 0, 8, 0) };
            b1.Click += (s, e) => { ok(); win.DialogResult = true; win.Close(); };
            var b2 = new Button { Content = "取消", Width = 70 };
            b2.Click += (s, e) => { win.DialogResult = false; win.Close(); };
            panel.Children.Add(b1);
            panel.Children.Add(b2);
            return panel;
        }
    }
}
