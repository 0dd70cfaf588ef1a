using System;

using Caliburn.Micro;

namespace Cyvaza.Odin.Controls.About
{
  /// <summary>
  /// The About dialog's home screen when there is no valid licence: it leads to entering a serial
  /// or a licence text.
  /// </summary>
  public class UnlicensedViewModel : Screen
  {
    private readonly IEventAggregator _eventAggregator;
    private readonly IProductDeploymentInformation _productDeploymentInformation;

    public UnlicensedViewModel(IEventAggregator eventAggregator, IProductDeploymentInformation productDeploymentInformation)
    {
      if(eventAggregator == null)
        throw new ArgumentNullException("eventAggregator");
      if(productDeploymentInformation == null)
        throw new ArgumentNullException("productDeploymentInformation");
      _eventAggregator = eventAggregator;
      _productDeploymentInformation = productDeploymentInformation;
    }

    public string ProductName
    {
      get
      {
        return _productDeploymentInformation.ProductName;
      }
    }

    public string ProductVersion
    {
      get
      {
        return _productDeploymentInformation.ProductVersion == null ? string.Empty : _productDeploymentInformation.ProductVersion.ToString(3);
      }
    }

    public void EnterSerial()
    {
      _eventAggregator.PublishOnUIThreadAsync(EnterLicenseInfoMessage.Serial);
    }

    public void EnterLicenseText()
    {
      _eventAggregator.PublishOnUIThreadAsync(EnterLicenseInfoMessage.LicenseText);
    }
  }
}
