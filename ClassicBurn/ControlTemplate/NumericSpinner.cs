using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ClassicQuaneMex.ControlTemplate
{
    /// <summary>A whole number from 1 up (the number of copies), typed or stepped with its up and down buttons.</summary>
    public class NumericSpinner : UserControl
    {
        private readonly TextBox textBox = new TextBox { Text = "1", VerticalContentAlignment = VerticalAlignment.Center };
        private readonly RepeatButton upButton = new RepeatButton { Content = "\u25B2", FontSize = 6 };
        private readonly RepeatButton downButton = new RepeatButton { Content = "\u25BC", FontSize = 6 };
        /// <summary>
        /// The last good count, never below 1. The text box can show something else while it is
        /// being typed in.
        /// </summary>
        private double value = 1;

        public NumericSpinner()
        {
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            Grid.SetRowSpan(textBox, 2);
            Grid.SetColumn(upButton, 1);
            Grid.SetColumn(downButton, 1);
            Grid.SetRow(downButton, 1);
            grid.Children.Add(textBox);
            grid.Children.Add(upButton);
            grid.Children.Add(downButton);
            Content = grid;

            // The buttons go through Value, so the clamp applies and the down button stops at 1.
            upButton.Click += (s, e) => Value = value + 1;
            downButton.Click += (s, e) => Value = value - 1;
            // Typed text takes effect only when it parses as a whole number of 1 or more. Anything
            // else leaves the last good count in place.
            textBox.TextChanged += (s, e) =>
            {
                int typed;
                if (int.TryParse(textBox.Text, out typed) && typed >= 1)
                    value = typed;
            };
            // Leaving the box shows the last good count again, so '0' or 'x' snaps back to it.
            textBox.LostFocus += (s, e) => textBox.Text = value.ToString();
        }

        public double Value
        {
            get { return value; }
            set
            {
                // Rounds down, then clamps: 2.7 gives 2, and 0 or -3 gives 1.
                this.value = Math.Max(1, Math.Floor(value));
                textBox.Text = this.value.ToString();
            }
        }

        public bool TextBoxReadOnly
        {
            get { return textBox.IsReadOnly; }
            set { textBox.IsReadOnly = value; }
        }

        public bool EnableButton
        {
            get { return upButton.IsEnabled; }
            set { upButton.IsEnabled = downButton.IsEnabled = value; }
        }
    }
}
