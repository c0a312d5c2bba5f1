/*
 * Builds a fixed-width borderless progress dialog entirely in code, with the bar stacked above a
 * right-aligned Cancel button; Progress reads and writes the bar's value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuaneMex.Controls
{
    /// <summary>
    /// Modal progress dialog. Load is raised once it is shown (the caller starts its worker then); its Cancel button
    /// raises Cancel and closes it; the worker closes it when done.
    /// </summary>
    public class ProgressWindow : Window
    {
        private readonly ProgressBar progressBar;

        public event EventHandler Cancel;
        public event EventHandler Load;

        public ProgressWindow(int min, int max)
        {
            Width = 360;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.None;
            BorderBrush = Brushes.Gray;
            BorderThickness = new Thickness(1);
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            progressBar = new ProgressBar { Minimum = min, Maximum = max, Height = 20, Margin = new Thickness(10) };
            // IsCancel makes the Escape key press this button too, so Escape also raises Cancel
            // and closes the window.
            Button cancelButton = new Button { Content = "Cancel", Width = 75, IsCancel = true, Margin = new Thickness(10, 0, 10, 10), HorizontalAlignment = HorizontalAlignment.Right };
            cancelButton.Click += (s, e) =>
            {
                if (Cancel != null)
                    Cancel(this, EventArgs.Empty);
                // Cancel handlers run before Close, so they still see the window open.
                Close();
            };
            StackPanel panel = new StackPanel();
            panel.Children.Add(progressBar);
            panel.Children.Add(cancelButton);
            Content = panel;
            Loaded += (s, e) =>
            {
                if (Load != null)
                    Load(this, EventArgs.Empty);
            };
        }

        public double Progress
        {
            get { return progressBar.Value; }
            // WPF coerces values outside min..max to the nearest bound. The bar is a WPF control,
            // so this must be set on the UI thread.
            set { progressBar.Value = value; }
        }
    }
}
