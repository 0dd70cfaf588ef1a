using Caliburn.Micro;

using Cyvaza.Licensing;

namespace Cyvaza.Odin.Controls.About
{
  /// <summary>
  /// The copyright and credit lines shown under the product badge on the About screen.
  /// </summary>
  public class BadgeCopyAndCreditsViewModel : PropertyChangedBase
  {
    private readonly LicensedProducts _product;

    public BadgeCopyAndCreditsViewModel(LicensedProducts product)
    {
      _product = product;
    }

    public LicensedProducts Product
    {
      get
      {
        return _product;
      }
    }

    public string CopyAndCredits
    {
      get
      {
        // Products without a description show their enum name.
        string productName = EnumRegistry.ToDescription(_product) ?? _product.ToString();
        return string.Format("{0}\nCopyright \u00A9 Cyvaza. All rights reserved.", productName);
      }
    }
  }
}
