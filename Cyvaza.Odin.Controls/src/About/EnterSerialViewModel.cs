/*
 * Backs a screen where the user enters a serial and a customer number. Each change to either
 * trimmed value tries activation once the serial passes License.IsSerial and the customer number
 * is not blank. Activation runs on a background task: it builds a License with the demo key and
 * validates it against the user data. On an Expired status it attempts a renewal and validates
 * again. A continuation on the calling context clears IsActivating, sets the result flags, and on
 * success saves the license and writes the customer number back to the deployment unless that
 * number is read-only.
 */
using System;
using System.Threading.Tasks;

using Caliburn.Micro;

using Cyvaza.Core.Extensions;
using Cyvaza.Licensing;

using NLog;

namespace Cyvaza.Odin.Controls.About
{
  public class EnterSerialViewModel : Screen
  {
    private readonly LicenseStorage _storage;
    private readonly IProductDeploymentInformation _productDeployment;
    private string _customerNumber;
    private string _serial;
    private bool _isActivating;
    /// <summary>
    /// Null means no result yet or undetermined, as set for an inactive customer.
    /// </summary>
    private bool? _isValidSerial;
    private License _license;
    /// <summary>
    /// Reset to null on each customer number change; set again when an activation completes.
    /// </summary>
    private bool? _isNotValidCustomerNumber;
    private readonly Logger _log = NLog.LogManager.GetCurrentClassLogger();

    public EnterSerialViewModel(LicenseStorage storage, IProductDeploymentInformation productDeployment)
    {
      _storage = storage;
      _productDeployment = productDeployment;
      // This goes through the setter, so the value is trimmed and null becomes empty.
      CustomerNumber = productDeployment.CustomerNumber;
    }

    public bool IsCustomerNumberEnabled
    {
      get
      {
        return IsNotActivating && !IsCustomerNumberReadOnly;
      }
    }
    public bool IsCustomerNumberReadOnly
    {
      get
      {
        return _productDeployment.IsCustomerNumberReadOnly;
      }
    }

    public string CustomerNumber
    {
      get
      {
        return _customerNumber;
      }
      set
      {
        // Trimming before the comparison means " 123 " and "123" count as the same value, so no
        // new activation starts.
        value = (value ?? string.Empty).Trim();
        if (value == _customerNumber)
          return;
        _customerNumber = value;
        IsNotValidCustomerNumber = null;
        NotifyOfPropertyChange(() => CustomerNumber);
        tryActivate();
      }
    }

    public string Serial
    {
      get
      {
        return _serial;
      }
      set
      {
        value = (value ?? string.Empty).Trim();
        if(value == _serial)
          return;
        _serial = value;
        NotifyOfPropertyChange(() => Serial);
        tryActivate();
      }
    }
    public bool IsActivating
    {
      get
      {
        return _isActivating;
      }
      set
      {
        if(value.Equals(_isActivating))
          return;
        _isActivating = value;
        NotifyOfPropertyChange(() => IsActivating);
        NotifyOfPropertyChange(() => IsNotActivating);
      }
    }

    public bool IsNotActivating
    {
      get
      {
        return !IsActivating;
      }
    }

    public bool? IsNotValidCustomerNumber
    {
      get
      {
        return _isNotValidCustomerNumber;
      }
      set
      {
        if (value.Equals(_isNotValidCustomerNumber))
          return;
        _isNotValidCustomerNumber = value;
        NotifyOfPropertyChange(() => IsNotValidCustomerNumber);
      }
    }

    public bool? IsValidSerial
    {
      get
      {
        return _isValidSerial;
      }
      set
      {
        if(value.Equals(_isValidSerial))
          return;
        _isValidSerial = value;
        NotifyOfPropertyChange(() => IsValidSerial);
        NotifyOfPropertyChange(() => IsNotValidSerial);
      }
    }
    public bool? IsNotValidSerial
    {
      get
      {
        return IsValidSerial is null ? (bool?) null : (!IsValidSerial.Value);
      }
    }

    public void ClearSerial()
    {
      Serial = null;
      IsValidSerial = null;
    }
    private void tryActivate()
    {
      // Activation needs both a serial in a recognised format and a non-blank customer number.
      if (!License.IsSerial(Serial) || string.IsNullOrWhiteSpace(CustomerNumber))
        return;
      // Set before the task starts so IsNotActivating, and with it IsCustomerNumberEnabled, turns
      // false while the check runs.
      IsActivating = true;

      // The task assigns _license, and the continuation reads it afterwards.
      Task.Factory.StartNew(
        () =>
          {
            LicensedProducts product = _productDeployment.Product;
            System.Version productVersion = _productDeployment.ProductVersion;

            ValidationKey key = ProductRegistry.GetKeyForProduct(product, LicenseProfiles.Demo, productVersion);
            // Only the Demo profile key is used for serials.
            _license = new License(Serial, key){CustomerNumber = CustomerNumber};

            System.Diagnostics.Debug.Assert(_license.LicenseService != null, "LicenseService == null");
            System.Diagnostics.Debug.Assert(_license.LicenseService.Url != null, "LicenseService url == null");
            System.Diagnostics.Debug.Assert(_license.LicenseService.SettingsFilePath != null, "LicenseService settings path == null");
            long licenseId = _license.Id;
            try
            {
              bool isValid = _license.IsValidWithUserData(CustomerNumber, productVersion);
              // The reason is captured before any renewal and replaced only after a successful
              // renewal.
              string message = _license.InvalidStatus.ToDescription();
              if (!isValid && _license.InvalidStatus == InvalidStatus.Expired)
              {
                if (_log.IsErrorEnabled)
                  _log.Error("License {0} is expired. Attempting to renew.", licenseId);

                DefaultSubscriptionService subscriptionService = new DefaultSubscriptionService(_license);
                // Result blocks this background thread until the renewal finishes. A failure
                // arrives wrapped in an AggregateException and reaches the catch below.
                LicenseOrder updated = subscriptionService.RenewAsync(_license).Result;
                // Re-validation happens only when the renewal returned an order and the license
                // then updated from the activation server.
                if (updated != null && _license.UpdateFromActivationServer())
                {
                  isValid = _license.IsValidWithUserData(CustomerNumber, productVersion);
                  message = _license.InvalidStatus.ToDescription();

                  if (_log.IsInfoEnabled)
                    _log.Info("Successfully renewed license {0}. Expiration now: {1}", licenseId, _license.ExpirationDate);
                }
                else
                  if (_log.IsErrorEnabled)
                    _log.Error(updated == null ? "License {0} renewal failed" : "License {0} renewed successfully but update from activation server failed.", licenseId);
              }

              if (!isValid && _log.IsErrorEnabled)
                _log.Error("License {0} was invalid. Reason: {1}", licenseId, message);

              // If the license is still invalid, it is validated once more and that result is
              // used.
              isValid = isValid || _license.IsValidWithUserData(CustomerNumber, productVersion);

              return isValid;
            }
            catch (Exception e)
            {
              if (e.IsAlwaysFatal())
                throw;
              if(_log.IsErrorEnabled)
                _log.ErrorException("Exception attempting to renew expired license {0}.".ToFormat(licenseId), e);
              // Any non-fatal exception is reported as an invalid serial.
              return false;
            }
          })
          .ContinueWith(
            (t) =>
              {
                // This runs on the scheduler captured when tryActivate was called, so the property
                // changes are raised on that context.
                IsActivating = false;
                // Result rethrows, wrapped in an AggregateException, if the task faulted through a
                // fatal exception.
                bool? validSerial = t.Result;
                bool couldValidate = true;

                // if the license validation returned a known invalid status, display that
                // to the user
                if (!validSerial.GetValueOrDefault())
                {
                  switch (_license.InvalidStatus)
                  {
                    // For an inactive customer, the serial is shown as undetermined and the
                    // customer number is flagged. Other invalid statuses keep false and a valid
                    // customer number.
                    case InvalidStatus.InactiveCustomer:
                    {
                      validSerial = null;
                      couldValidate = false;
                      break;
                    }
                  }
                }

                IsValidSerial = validSerial;
                // Outcomes: a valid serial gives true/false and is saved; an expired serial that
                // could not be renewed gives false/false; an inactive customer gives null/true.
                IsNotValidCustomerNumber = !couldValidate;

                if (couldValidate == true && validSerial == true)
                {
                  _storage.Save(_license);
                  // The number is written back only when the deployment lets the user edit it.
                  if (!_productDeployment.IsCustomerNumberReadOnly)
                    _productDeployment.CustomerNumber = CustomerNumber;
                }
              }, TaskScheduler.FromCurrentSynchronizationContext());
    }
  }
}
