/*
 * A WPF window that exposes its progress bar's current value and maximum, and its label's content,
 * as plain properties for callers to update.
 */
using System.Windows;

namespace ClassicQuaneMex
{
	/// <summary>
	/// Interaction logic for AddFileProgressBar.xaml
	/// </summary>
	public partial class AddFileProgressBar : Window
	{
		public AddFileProgressBar()
		{
			this.InitializeComponent();
		}
		
		public double Value
		{ 
			get { return this._progressBar.Value; }
			set { this._progressBar.Value = value; }
		}
		
		public double Max
		{ 
			get { return this._progressBar.Maximum; }
			set { this._progressBar.Maximum = value; }
		}

		public string Label
		{
			// The cast returns null when the label has no content and throws if its content is not
			// a string.
			get { return (string)this._progressLabel.Content; }
			set { this._progressLabel.Content = value; }
		}
	}
}
