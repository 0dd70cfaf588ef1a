namespace Cyvaza.Odin.Controls.About
{
  /// <summary>
  /// Interaction logic for UnlicensedView.xaml
  /// </summary>
  public partial class UnlicensedView
  {
    public UnlicensedView()
    {
      InitializeComponent();
    }
  }
}
