using System.Windows.Controls;

namespace Cyvaza.Odin.Controls.About
{
	/// <summary>
	/// Interaction logic for BadgeCopyAndCreditsView.xaml
	/// </summary>
	public partial class BadgeCopyAndCreditsView
	{
		public BadgeCopyAndCreditsView()
		{
			// InitializeComponent creates the CopyAndCredits TextBlock declared in the XAML.
			InitializeComponent();
		}
	}
}
