/*
 * Builds modal dialogs in code on a borderless, transparent window. NewWindow creates the window
 * and merges the Ixtara theme into it. Body stacks a wrapped message over an optional control,
 * Buttons adds the cancel and primary buttons, and Layout wraps the header, body and buttons in a
 * raised card. Each public method assembles these pieces and keeps its outcome in a local that a
 * button callback or key handler assigns. It then blocks in ShowDialog and returns that local,
 * which stays at its starting value on Escape, on close or on cancel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RalbeTra.Storage;

namespace RalbeTra.Dialogs
{
    /// <summary>
    /// Modal dialogs drawn entirely in the Ixtara design language: paper card,
    /// accent bar header.
    /// </summary>
    public static class InkDialog
    {
        // ---------------------------------------------- preview + time rows

        public sealed class BookRow
        {
            /// <summary>
            /// No column binds this; only Preview and Time are displayed.
            /// </summary>
            public int Line { get; set; }
            public string Preview { get; set; }
            public string Time { get; set; }
        }

        /// <summary>
        /// Bookmark / highlight picker with a right-aligned time column.
        /// </summary>
        public static int ListTwoColumn(Window owner, string title, string label, IList<BookRow> rows,
                                        double previewWidth, double timeWidth)
        {
            // The extra 120 covers the card margin, padding and list chrome; for example, widths
            // of 300 and 100 give a 520-wide window.
            var win = NewWindow(owner, title, previewWidth + timeWidth + 120);

            var lv = new ListView
            {
                MinHeight = 150,
                MaxHeight = 320,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                ItemContainerStyle = (Style)win.FindResource("Ixtara.ListRow")
            };

            var gv = new GridView { AllowsColumnReorder = false };
            var headerStyle = new Style(typeof(GridViewColumnHeader));
            // A header style that collapses every header hides the 内容/日期 captions, so the header
            // strings are never shown.
            headerStyle.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed));
            gv.ColumnHeaderContainerStyle = headerStyle;

            gv.Columns.Add(new GridViewColumn
            {
                Header = "内容",
                Width = previewWidth,
                CellTemplate = CellTemplate(win, "Preview", TextAlignment.Left)
            });
            gv.Columns.Add(new GridViewColumn
            {
                Header = "日期",
                Width = timeWidth,
                CellTemplate = CellTemplate(win, "Time", TextAlignment.Right, muted: true, fontSize: 12)
            });
            lv.View = gv;

            // The rows are copied into a new list, and that copy becomes the ItemsSource.
            var src = new List<BookRow>();
            foreach (var r in rows) src.Add(r);
            lv.ItemsSource = src;
            if (src.Count > 0) lv.SelectedIndex = 0;

            // The result is 0 when cancelled, index + 1 when a row is confirmed, and -(index + 1)
            // on Delete. OK with no selection gives -1 + 1 = 0, the same as cancel.
            int picked = 0;
            var stack = Buttons(win, () => picked = lv.SelectedIndex + 1, "跳转", "取消");
            win.Content = Layout(win, Body(label, lv), stack);
            // Focus is deferred to Loaded so that keyboard input, including Delete, reaches the
            // list as soon as the dialog appears.
            win.Loaded += (s, e) => lv.Focus();

            lv.MouseDoubleClick += (s, e) =>
            {
                if (lv.SelectedIndex >= 0)
                {
                    picked = lv.SelectedIndex + 1;
                    // Setting DialogResult on a window shown with ShowDialog ends the modal loop.
                    win.DialogResult = true;
                    win.Close();
                }
            };
            // Delete on a selected row returns -(index + 1), which the caller deletes.
            lv.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Delete && lv.SelectedIndex >= 0)
                {
                    // For example, Delete on the third row (index 2) returns -3, while OK on the
                    // same row returns 3.
                    picked = -(lv.SelectedIndex + 1);
                    win.DialogResult = true;
                    win.Close();
                }
            };

            win.ShowDialog();
            return picked;
        }

        /// <summary>
        /// Builds a single-TextBlock cell bound to the named BookRow property, trimmed with an
        /// ellipsis on one line. The foreground is resolved once, from the owner's resources, when
        /// the template is built.
        /// </summary>
        private static DataTemplate CellTemplate(Window owner, string path, TextAlignment align,
                                                 bool muted = false, double fontSize = 13)
        {
            var t = new DataTemplate();
            var f = new FrameworkElementFactory(typeof(TextBlock));
            f.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(path));
            f.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            f.SetValue(TextBlock.TextWrappingProperty, TextWrapping.NoWrap);
            f.SetValue(TextBlock.TextAlignmentProperty, align);
            f.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            f.SetValue(TextBlock.FontSizeProperty, fontSize);
            f.SetValue(TextBlock.ForegroundProperty,
                       (Brush)owner.FindResource(muted ? "Ixtara.TextFaint" : "Ixtara.Text"));
            t.VisualTree = f;
            return t;
        }

        // ------------------------------------------------------------- API

        /// <summary>Prompt the user for a string. Returns null if cancelled.</summary>
        public static string Ask(Window owner, string title, string label, string defaultValue)
        {
            var win = NewWindow(owner, title, 420);
            // A null default becomes an empty box.
            var tb = new TextBox { Text = defaultValue ?? "", Style = InputStyle(win) };
            // Only the OK callback assigns result, so every other way of closing returns null; OK
            // on an empty box returns "".
            string result = null;
            var body = Body(label, tb);
            var stack = Buttons(win, () => result = tb.Text, "确定", "取消");
            win.Content = Layout(win, body, stack);
            // Focusing and selecting the text on Loaded lets typing replace the default value at
            // once.
            win.Loaded += (s, e) => { tb.Focus(); tb.SelectAll(); };
            win.ShowDialog();
            return result;
        }

        /// <summary>Pick from a list. Returns 1-based index, 0 if cancelled.</summary>
        public static int Pick(Window owner, string title, string label, string[] items)
        {
            // 460 is the default width for callers that do not pass one.
            return Pick(owner, title, label, items, 460);
        }

        public static int Pick(Window owner, string title, string label, string[] items, int width)
        {
            var win = NewWindow(owner, title, width);
            var lb = new ListBox
            {
                MinHeight = 180,
                MaxHeight = 360,
                Style = (Style)win.FindResource("Ixtara.ListBox")
            };
            foreach (var i in items) lb.Items.Add(i);
            // The first item is preselected, so Enter (the default button) picks it; an empty list
            // leaves the selection at -1 and OK returns 0.
            if (lb.Items.Count > 0) lb.SelectedIndex = 0;

            int picked = 0;
            var body = Body(label, lb);
            var stack = Buttons(win, () => picked = lb.SelectedIndex + 1, "跳转", "取消");
            win.Content = Layout(win, body, stack);
            win.Loaded += (s, e) => lb.Focus();
            win.ShowDialog();
            return picked;
        }

        /// <summary>A textual info panel (no buttons besides close).</summary>
        public static void Info(Window owner, string title, string text, string[] list = null)
        {
            var win = NewWindow(owner, title, 460);
            FrameworkElement body;
            // A null or empty list shows only the message.
            if (list != null && list.Length > 0)
            {
                var lb = new ListBox { MaxHeight = 340, Style = (Style)win.FindResource("Ixtara.ListBox") };
                foreach (var i in list) lb.Items.Add(i);
                body = Body(text, lb);
            }
            else
            {
                body = Body(text, null);
            }
            // A null cancel text makes Buttons emit just the primary button, and a null callback
            // leaves nothing to record.
            var stack = Buttons(win, null, "知道了", null);
            win.Content = Layout(win, body, stack);
            win.ShowDialog();
        }

        /// <summary>Confirm a destructive operation. Returns true if user agrees.</summary>
        public static bool Confirm(Window owner, string title, string text, string okText = "确定")
        {
            var win = NewWindow(owner, title, 420);
            bool ok = false;
            // ok turns true only through the primary button; Escape, cancel and the close button
            // all leave it false.
            var stack = Buttons(win, () => ok = true, okText, "取消");
            win.Content = Layout(win, Body(text, null), stack);
            win.ShowDialog();
            return ok;
        }

        // -------------------------------------------------- window plumbing

        private static Window NewWindow(Window owner, string title, double width)
        {
            // The width is fixed by the caller, and SizeToContent.Height lets the height follow
            // the content.
            var win = new Window
            {
                Title = title,
                Width = width,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = owner == null
                    ? WindowStartupLocation.CenterScreen
                    : WindowStartupLocation.CenterOwner,
                Owner = owner,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                FontFamily = new FontFamily("Microsoft YaHei UI"),
                UseLayoutRounding = true,
                SnapsToDevicePixels = true
            };
            // Every FindResource of an "Ixtara.*" key on this window depends on this merge, so
            // NewWindow must run before any of them.
            win.Resources.MergedDictionaries.Add(
                new ResourceDictionary { Source = new Uri("/ralbetra;component/Themes/Ixtara.xaml", UriKind.Relative) });

            // Dragging anywhere on the window moves it. DragMove throws if the left button is no
            // longer down, and the empty catch swallows that.
            win.MouseLeftButtonDown += (s, e) => { try { win.DragMove(); } catch { } };
            win.PreviewKeyDown += (s, e) =>
            {
                // PreviewKeyDown sees Escape before any child control does, so Escape cancels even
                // while a TextBox or list has focus.
                if (e.Key == Key.Escape) { win.DialogResult = false; win.Close(); }
            };
            return win;
        }

        private static Style InputStyle(FrameworkElement res) => (Style)res.FindResource("Ixtara.Input");

        private static StackPanel Body(string text, FrameworkElement extra)
        {
            var stack = new StackPanel();
            // A null or empty text adds no TextBlock, so the body can be just the extra control.
            if (!string.IsNullOrEmpty(text))
            {
                stack.Children.Add(new TextBlock
                {
                    Text = text,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, extra == null ? 0 : 12),
                    Foreground = new SolidColorBrush(Color.FromRgb(0x2a, 0x26, 0x22)),
                    FontSize = 13
                });
            }
            if (extra != null) stack.Children.Add(extra);
            return stack;
        }

        private static StackPanel Buttons(Window win, Action ok, string okText, string cancelText)
        {
            var stack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0)
            };
            // Cancel is added first so that it sits to the left of the primary button; IsCancel
            // also maps Escape to it.
            if (cancelText != null)
            {
                var c = new Button { Content = cancelText, Style = (Style)win.FindResource("Ixtara.Btn"), MinWidth = 84, IsCancel = true };
                c.Click += (s, e) => { win.DialogResult = false; win.Close(); };
                stack.Children.Add(c);
            }
            var o = new Button
            {
                Content = okText,
                Style = (Style)win.FindResource("Ixtara.Btn.Primary"),
                MinWidth = 84,
                Margin = cancelText == null ? new Thickness(0) : new Thickness(10, 0, 0, 0),
                IsDefault = true
            };
            o.Click += (s, e) =>
            {
                // The callback runs before the window closes, so it can still read the controls'
                // values.
                if (ok != null) ok();
                win.DialogResult = true;
                win.Close();
            };
            stack.Children.Add(o);
            return stack;
        }

        /// <summary>
        /// Stacks a header row, the body and the buttons inside a raised card. The 14-unit margin
        /// is the transparent border left by NewWindow's transparent window.
        /// </summary>
        private static Border Layout(Window win, FrameworkElement body, FrameworkElement buttons)
        {
            // Header: ember bar + title + close
            var head = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 14) };
            // The 3×16 accent bar is docked left of the title inside titleStack.
            var bar = new Border
            {
                Width = 3, Height = 16, CornerRadius = new CornerRadius(2),
                Margin = new Thickness(0, 0, 9, 0),
                Background = (Brush)win.FindResource("Ixtara.Brush.Accent"),
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(bar, Dock.Left);
            var titleStack = new StackPanel { Orientation = Orientation.Horizontal };
            titleStack.Children.Add(bar);
            titleStack.Children.Add(new TextBlock
            {
                Text = win.Title,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)win.FindResource("Ixtara.Text"),
                VerticalAlignment = VerticalAlignment.Center
            });
            DockPanel.SetDock(titleStack, Dock.Left);

            // The close button is the DockPanel's last child, so it takes the remaining width.
            // HorizontalAlignment.Right keeps it pinned to the right edge.
            var close = new Button { Content = "关闭", Style = (Style)win.FindResource("Ixtara.Btn.Icon"), Width = 40, HorizontalAlignment = HorizontalAlignment.Right };
            // The close button closes with DialogResult false, just like cancel.
            close.Click += (s, e) => { win.DialogResult = false; win.Close(); };
            DockPanel.SetDock(close, Dock.Right);

            head.Children.Add(titleStack);
            head.Children.Add(close);

            var stack = new StackPanel();
            stack.Children.Add(head);
            stack.Children.Add(body);
            stack.Children.Add(buttons);

            return new Border
            {
                Style = (Style)win.FindResource("Ixtara.Card.Raised"),
                Margin = new Thickness(14),
                Padding = new Thickness(20, 16, 20, 18),
                Child = stack
            };
        }
    }
}
