namespace Cyvaza.Odin.Controls.About
{
	/// <summary>
	/// Interaction logic for EnterLicenseTextView.xaml
	/// </summary>
	public partial class EnterLicenseTextView
	{
		public EnterLicenseTextView()
		{
			// Creates the CustomerNumber, MachineId and LicenseText boxes declared in XAML.
			InitializeComponent();
		}
	}
}
