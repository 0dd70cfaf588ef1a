namespace Cyvaza.Odin.Controls.About
{
  /// <summary>
  /// Interaction logic for RenewLicenseView.xaml
  /// </summary>
  public partial class RenewLicenseView
  {
    public RenewLicenseView()
    {
      InitializeComponent();
    }
  }
}
