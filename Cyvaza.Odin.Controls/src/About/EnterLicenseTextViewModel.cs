/*
 * Backs a screen where the user pastes license text. Every new LicenseText value is checked
 * against the product's demo and normal validation keys. If either key accepts the text, the
 * license is saved to storage at once, with the demo result preferred. IsValidLicenseText then
 * reports true, false, or null when checking threw. The screen also shows the customer number from
 * deployment info and the machine id, which the user can copy.
 */
using System;

using Caliburn.Micro;

using Cyvaza.Core.Extensions;
using Cyvaza.Licensing;
using Cyvaza.Licensing.Config;

namespace Cyvaza.Odin.Controls.About
{
  public class EnterLicenseTextViewModel : Screen
  {
    private string _customerNumber;

    private string _licenseText;

    private readonly IProductDeploymentInformation _productDeploymentInformation;

    private readonly LicenseStorage _storage;

    public EnterLicenseTextViewModel(IProductDeploymentInformation productDeploymentInformation, LicenseStorage storage)
    {
      if (productDeploymentInformation == null)
        throw new ArgumentNullException("productDeploymentInformation");
      if (storage == null)
        throw new ArgumentNullException("storage");
      _productDeploymentInformation = productDeploymentInformation;
      _storage = storage;
    }

    public string CustomerNumber
    {
      get
      {
        // The first read copies the deployment's customer number through the setter, which raises
        // a change. If the deployment returns null, it is asked again on every read.
        return _customerNumber ?? (CustomerNumber = _productDeploymentInformation.CustomerNumber);
      }
      protected set
      {
        if(value == _customerNumber)
          return;
        _customerNumber = value;
        NotifyOfPropertyChange(() => CustomerNumber);
      }
    }

    public string MachineId
    {
      get
      {
        return LicensingConfig.Current().GetMachineUniqueId().ToString();
      }
    }

    public string LicenseText
    {
      get
      {
        return _licenseText;
      }
      set
      {
        if(value == _licenseText)
          return;
        _licenseText = value;
        NotifyOfPropertyChange(() => LicenseText);

        LicensedProducts product = _productDeploymentInformation.Product;
        Version productVersion = _productDeploymentInformation.ProductVersion;

        // The same text is tried under both the Demo and the Normal profile keys for the deployed
        // product version.
        ValidationKey key = ProductRegistry.GetKeyForProduct(product, LicenseProfiles.Demo, productVersion);
        ValidationKey productKey = ProductRegistry.GetKeyForProduct(product, LicenseProfiles.Normal, productVersion);
        try
        {
          License licenseEvaluation = new License(_licenseText, key);
          License licenseProduction = new License(_licenseText, productKey);

          bool isEvaluationLicense = licenseEvaluation.IsValid();
          // This property has no change notification of its own. The Refresh below announces it
          // along with IsNotValidLicenseText.
          IsValidLicenseText = isEvaluationLicense || licenseProduction.IsValid();
          if(IsValidLicenseText == true)
            _storage.Save(isEvaluationLicense ? licenseEvaluation : (ILicense) licenseProduction);

          Refresh();
        }
        catch (Exception exception)
        {
          if(exception.IsAlwaysFatal())
            throw;
          // Null marks text that could not be checked, as distinct from false for text that
          // neither key accepts.
          IsValidLicenseText = null;
        }
      }
    }

    public bool? IsValidLicenseText { get; private set; }
    public bool? IsNotValidLicenseText
    {
      get
      {
        // Null stays null; otherwise this is the negation of IsValidLicenseText.
        return IsValidLicenseText is null ? (bool?) null : (!IsValidLicenseText.Value);
      }
    }

    public void CopyMachineIdToClipboard()
    {
      System.Windows.Clipboard.SetText(MachineId);
    }
  }
}
