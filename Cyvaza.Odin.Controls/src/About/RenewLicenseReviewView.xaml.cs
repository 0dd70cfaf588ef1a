namespace Cyvaza.Odin.Controls.About
{
  /// <summary>
  /// Interaction logic for RenewLicenseReviewView.xaml
  /// </summary>
  public partial class RenewLicenseReviewView
  {
    public RenewLicenseReviewView()
    {
      InitializeComponent();
    }
  }
}
