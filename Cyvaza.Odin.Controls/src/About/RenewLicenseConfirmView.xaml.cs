namespace Cyvaza.Odin.Controls.About
{
  /// <summary>
  /// Interaction logic for RenewLicenseConfirmView.xaml
  /// </summary>
  public partial class RenewLicenseConfirmView
  {
    public RenewLicenseConfirmView()
    {
      InitializeComponent();
    }
  }
}
