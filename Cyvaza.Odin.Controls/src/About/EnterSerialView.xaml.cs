/*
 * Code-behind for the serial entry view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Cyvaza.Odin.Controls.About
{
  public partial class EnterSerialView : UserControl
  {
    public EnterSerialView()
    {
      InitializeComponent();
    }
  }
}
