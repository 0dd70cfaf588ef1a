/*
 * Derives a stable per-machine licensing identifier by hashing selected host facts, such as
 * machine name, domain, BIOS serial or MAC address, enclosure serial or a configured ID, into a
 * SHA-256 based MachineUniqueId. AutoSelect picks one strategy in a fixed priority order, and each
 * strategy gathers its facts and passes them in a fixed order to CreateUniqueId. Each strategy
 * caches its first result in its own static field through Lazy, so host facts are read at most
 * once per successful publication. Domain lookup runs on a worker task with a timeout and falls
 * back to the user domain name. WMI, registry and directory failures degrade to fallback values
 * unless CoreExtensions.IsFatal says the exception is fatal.
 */
using AntiDebugging;
using Cyvaza.Licensing.Config;
using NLog;
using System;
using System.DirectoryServices.ActiveDirectory;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvaza.Licensing
{
	/// <summary>
	/// Creates <see cref="MachineUniqueId"/>s.
	/// </summary>
	public static class MachineUniqueIdProvider
	{
		/// <summary>
		/// Receives the first non-null domain name found by the LDAP lookup, set once through
		/// Interlocked.CompareExchange.
		/// </summary>
		private static string _domainName;

		/// <summary>
		/// Cache for GetStandardLocal; each cache field below belongs to one public or private
		/// strategy and is filled only through Lazy.
		/// </summary>
		private static MachineUniqueId _standardLocal;

		private static MachineUniqueId _perDomain;

		private static MachineUniqueId _byUserDomain;

		private static MachineUniqueId _azureVm;

		private static MachineUniqueId _iisAppPool;

		private static MachineUniqueId _explicitMachine;

		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Guards publication of every cache field in Lazy; one lock is shared by all strategies.
		/// </summary>
		private static readonly object _lazyLock = new object();

		/// <summary>
		/// Indicates whether you are running in Azure using a standard VM.
		/// </summary>
		public static bool IsRunningOnAzureVm()
		{
			// Stays empty if the WMI query fails, so the comparison below then yields false.
			var type = string.Empty;

			try {
				using var searcher = new ManagementObjectSearcher("SELECT MANUFACTURER FROM Win32_BIOS");
				type = (((string)searcher.Get().Cast<ManagementObject>().First()["MANUFACTURER"])
					?? string.Empty).Trim();
			} catch (Exception ex) {
#pragma warning disable S2139 // Exceptions should be either logged or rethrown but not both
				// Non-fatal failures are swallowed so that a missing or broken WMI provider reads
				// as "not Azure".
				if (CoreExtensions.IsFatal(ex)) {
					throw;
				}
#pragma warning restore S2139 // Exceptions should be either logged or rethrown but not both
			}

			return string.Compare("Microsoft Corporation", type, StringComparison.OrdinalIgnoreCase) == 0;
		}

		/// <summary>
		/// Gets a <see cref="MachineUniqueId"/> for the current machine.
		/// </summary>
		public static MachineUniqueId AutoSelect()
		{
			// Priority is explicit configuration, then Azure VM, then IIS worker process, then the
			// standard local ID; only the first matching branch runs, so a configured ID hides all
			// host facts.
			if (!string.IsNullOrWhiteSpace(LicensingConfig.Current().ExplicitMachineId)) {
				return ExplicitMachine();
			} else if (IsRunningOnAzureVm()) {
				return GetForAzureVm();
			} else if (IsRunningOnIisAppPool()) {
				return GetForIisAppPool();
			} else {
				return GetStandardLocal();
			}

		}

		/// <summary>
		/// Gets a <see cref="MachineUniqueId"/> for the current machine.
		/// </summary>
		public static MachineUniqueId GetStandardLocal()
		{
			// Lazy returns the stored instance even when another thread won the race, and
			// assigning it back here keeps the field equal to what is returned.
			return _standardLocal = Lazy(ref _standardLocal, Compute);

			static MachineUniqueId Compute()
			{
				string machineName = NormalizeString(Environment.MachineName);
				string domainName = ResolvedDomainName;
				string macAddress = GetMacAddress();

				_logger.Debug($"local machine values; machine-name: {machineName}; domain-name: {domainName}; mac-address: {macAddress}");

				// Component order is part of the hash input, so swapping these arguments yields a
				// different ID for the same machine.
				return CreateUniqueId(machineName, domainName, macAddress);
			}
		}

		/// <summary>
		/// Gets a <see cref="MachineUniqueId"/> for the current domain, independent of the machine.
		/// </summary>
		public static MachineUniqueId GetPerDomain()
		{
			return _perDomain = Lazy(ref _perDomain, Compute);

			static MachineUniqueId Compute()
			{
				// Depends only on the domain, so every machine resolving the same name gets the
				// same ID.
				string domainName = ResolvedDomainName;

				_logger.Debug($"local machine values; domain-name: {domainName}");

				return CreateUniqueId(domainName);
			}
		}

		/// <summary>
		/// Gets a <see cref="MachineUniqueId"/> for the current domain and user, independent of the machine.
		/// </summary>
		public static MachineUniqueId GetByUserDomain()
		{
			return _byUserDomain = Lazy(ref _byUserDomain, Compute);

			static MachineUniqueId Compute()
			{
				string machineName = NormalizeString(Environment.MachineName);
				// Uses Environment.UserDomainName directly instead of ResolvedDomainName, so no
				// directory lookup or timeout is involved.
				string userDomain = NormalizeString(Environment.UserDomainName);
				string macAddress = GetMacAddress();

				_logger.Debug($"local machine values; machine-name: {machineName}; user-domain-name: {userDomain}; mac-address: {macAddress}");

				return CreateUniqueId(machineName, userDomain, macAddress);
			}
		}

		/// <summary>
		/// Gets a <see cref="MachineUniqueId"/> for the current Azure VM.
		/// </summary>
		public static MachineUniqueId GetForAzureVm()
		{
			return _azureVm = Lazy(ref _azureVm, Compute);

			static MachineUniqueId Compute()
			{
				string machineName = NormalizeString(Environment.MachineName);
				string subscriptionId = GetAzureVmSubscriptionId();

				_logger.Debug($"Azure machine values; machine-name: {machineName}; subscription-id: {subscriptionId}");

				return CreateUniqueId(machineName, subscriptionId);
			}
		}

		/// <summary>
		/// Gets a <see cref="MachineUniqueId"/> for the current IIS App Pool.
		/// </summary>
		public static MachineUniqueId GetForIisAppPool()
		{
			return _iisAppPool = Lazy(ref _iisAppPool, Compute);

			static MachineUniqueId Compute()
			{
				string machineName = NormalizeString(Environment.MachineName);
				// A fixed literal, so all IIS worker processes on one machine share an ID that
				// still differs from GetStandardLocal's.
				string applicationPoolId = "IIS APP POOL";
				string macAddress = GetMacAddress();

				_logger.Debug($"IIS App Pool machine values; machine-name: {machineName}; application-pool-id: {macAddress}");

				return CreateUniqueId(machineName, applicationPoolId, macAddress);
			}
		}

		private static MachineUniqueId ExplicitMachine()
		{
			return _explicitMachine = Lazy(ref _explicitMachine, Compute);

			static MachineUniqueId Compute()
			{
				// AutoSelect only reaches this after checking that the configured value is not
				// blank; the value is hashed as given, without NormalizeString.
				string machineName = LicensingConfig.Current().ExplicitMachineId!;

				return CreateUniqueId(machineName);
			}
		}

		/// <summary>
		/// Not cached: each read starts a new lookup task and can block for up to SearchTimeout.
		/// </summary>
		internal static string ResolvedDomainName {
			get {
				// The token cancels the worker after the same timeout that bounds the wait below,
				// so an abandoned lookup stops at its next cancellation check.
				var tokenSource = new CancellationTokenSource(SearchTimeout);
				var task = LookUpDomainNameAsync(tokenSource.Token);

				string? lookedUpName = null;
				if (task.Wait(SearchTimeout)) {
					lookedUpName = task.Result;
				}

				// A timeout or a null lookup result both fall back to the normalized user domain
				// name.
				var domainName = lookedUpName ?? NormalizeString(Environment.UserDomainName);

				return domainName;
			}
		}

		private static Task<string> LookUpDomainNameAsync(CancellationToken token)
		{
			return Task.Run(() => LookUpDomainName(token), token);

			static string? LookUpDomainName(CancellationToken token)
			{
				string? retval;
				int count = 0;
				// Up to MaxAttempts tries; a name ends the loop early.
				do {
					token.ThrowIfCancellationRequested();

					try {
						// A null result means both DsGetDcName calls reported no such domain. The LDAP
						// attempts are skipped and the caller uses the fallback; a failed call (no
						// Netapi32 here) is handled like a failed LDAP try below.
						if (DomainNativeMethods.GetComputerDnsDomain(null) == null) {
							return null;
						}
						_logger.Debug("attempting to obtain the machine domain name");

						var domain = Domain.GetComputerDomain();
						// Yields the rest of the time slice between binding to the domain and
						// reading its directory entry.
						Thread.Sleep(0);
						// The ncName property of the domain's directory entry is normalized, so
						// names from different sources compare case-insensitively.
						retval = NormalizeString((string)domain.GetDirectoryEntry().Properties["ncName"].Value);
						_ = Interlocked.CompareExchange(ref _domainName, retval, null);
					} catch (ActiveDirectoryServerDownException ex) {
						if (_logger.IsErrorEnabled) _logger.Error(ex, "DC not available; it may have gone offline. Using NetAPI for RID master.");

						retval = null;
						// Setting count to MaxAttempts makes the loop condition false, so a
						// server-down error ends retrying at once.
						count = MaxAttempts;
					} catch (Exception ex) {
#pragma warning disable S2139 // Exceptions should be either logged or rethrown but not both
						if (CoreExtensions.IsFatal(ex)) {
							throw;
						} else {
							if (_logger.IsErrorEnabled) _logger.Error(ex, "failed to get machine domain name using LDAP; using NetAPI for RID master");
							// Other non-fatal failures leave retval null, so the loop retries
							// until MaxAttempts is reached.
							retval = null;
						}
#pragma warning restore S2139 // Exceptions should be either logged or rethrown but not both
					}
					if (retval != null) {
						break;
					}
				} while (++count < MaxAttempts);
				return retval;
			}
		}

		#region Netapi32 Declarations

		/// <summary>
		/// P/Invoke wrappers around Netapi32 domain-controller discovery, used to check whether the
		/// computer belongs to a domain before the LDAP query.
		/// </summary>
		private static class DomainNativeMethods
		{
			private const int ERROR_SUCCESS = 0;
			private const int ERROR_ACCESS_DENIED = 5;
			private const int ERROR_NOT_ENOUGH_MEMORY = 8;
			private const int ERROR_OUTOFMEMORY = 14;
			private const int ERROR_NO_LOGON_SERVERS = 1311;
			private const int ERROR_NO_SUCH_DOMAIN = 1355;
			private const int RPC_S_OUT_OF_RESOURCES = 1721;
			private const int RPC_S_SERVER_UNAVAILABLE = 1722;
			private const int RPC_S_CALL_FAILED = 1726;
			private const int ERROR_DS_DRA_OUT_OF_MEM = 8446;
			private const int ERROR_DS_DRA_ACCESS_DENIED = 8453;
			/// <summary>
			/// OR'ed into every DsGetDcName flag set so the returned structure carries DNS-style
			/// names.
			/// </summary>
			private const long DS_RETURN_DNS_NAME = 0x40000000;

			[DllImport("kernel32.dll", EntryPoint = "FormatMessageW", CharSet = CharSet.Unicode)]
			private static extern int FormatMessage(
				int flags,
				int source,
				int messageID,
				int languageID,
				StringBuilder buffer,
				int length,
				int prevArgArray);

			[DllImport("Netapi32.dll", EntryPoint = "DsGetDcNameW", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
			private static extern int DsGetDcName(
				[In] string? computerName,
				[In] string? domainName,
				[In] IntPtr domainGUID,
				[In] string? siteName,
				[In] int flags,
				out IntPtr domainControllerInfo);

			[DllImport("Netapi32.dll", EntryPoint = "NetApiBufferFree")]
			private static extern int NetApiBufferFree([In] IntPtr buffer);

			internal static string? GetComputerDnsDomain(string? domainName)
			{
				int error;

				// try RID master and PDC operations master
				foreach (long op in new long[] { 0x10, 0x11 }) {
					// ERROR_NO_SUCH_DOMAIN on the first flag value moves on to the second; success
					// on either returns at once; any other code throws.
					error = GetDomainController(null, domainName, null, op, out DomainControllerInfo data);
					switch (error) {
						case ERROR_NO_SUCH_DOMAIN:
							break;
						case ERROR_SUCCESS:
							return data.DnsDomainName;
						default:
							// Thrown exceptions escape to LookUpDomainName, where
							// ActiveDirectoryServerDownException ends the retries and other
							// non-fatal exceptions allow another try.
							throw GetExceptionFor(error);
					}
				}
				return null;

				Exception GetExceptionFor(int errorCode)
				{
					var message = GetMessageFor(errorCode, false);

					switch (errorCode) {
						case ERROR_ACCESS_DENIED:
						case ERROR_DS_DRA_ACCESS_DENIED:
							return new UnauthorizedAccessException(message);

						case ERROR_NOT_ENOUGH_MEMORY:
						case ERROR_OUTOFMEMORY:
						case RPC_S_OUT_OF_RESOURCES:
						case ERROR_DS_DRA_OUT_OF_MEM:
							return new OutOfMemoryException();

						case ERROR_NO_LOGON_SERVERS:
						case ERROR_NO_SUCH_DOMAIN:
						case RPC_S_SERVER_UNAVAILABLE:
						case RPC_S_CALL_FAILED:
							return new ActiveDirectoryServerDownException(message, errorCode, null);

						default:
							return new ActiveDirectoryOperationException(message, errorCode);
					}
				}

				static string? GetMessageFor(int errorCode, bool cache)
				{
					const int FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;
					const int FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200;
					const int FORMAT_MESSAGE_ARGUMENT_ARRAY = 0x00002000;

					uint error = (uint)errorCode;
					if (!cache) {
						// Turns a Win32 code into its HRESULT form, e.g. 1355 (0x54B) becomes
						// 0x8007054B.
						error = (error & 0x0000ffff) | 0x80070000 | 0x80000000;
					}

					var buffer = new StringBuilder(256);

					int n = FormatMessage(
						FORMAT_MESSAGE_ARGUMENT_ARRAY | FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_IGNORE_INSERTS,
						0,
						(int)error,
						0,
						buffer,
						buffer.Capacity + 1,
						0
					);

					if (n != 0) {
						// FormatMessage returns the number of characters written, so only that
						// prefix of the buffer is returned.
						return buffer.ToString(0, n);
					} else {
						// Convert.ToString with base 16 gives lowercase digits, e.g. "unknown
						// error (0x8007054b)".
						string? format = $"unknown error (0x{Convert.ToString(error, 16)})";

						return format;
					}
				}
			}

			private static int GetDomainController(string? computerName, string? domainName, string? siteName, long flags, out DomainControllerInfo data)
			{
				// Empty strings become null so DsGetDcName treats them as "not specified".
				if (computerName == string.Empty) {
					computerName = null;
				}
				if (siteName == string.Empty) {
					siteName = null;
				}

				int error;
				IntPtr pinfo;

				error = DsGetDcName(computerName, domainName, IntPtr.Zero, siteName, (int)(flags | DS_RETURN_DNS_NAME), out pinfo);
				if (error == ERROR_SUCCESS) {
					try {
						data = new DomainControllerInfo();
						// Fills the existing instance in place, which needs DomainControllerInfo
						// to be a class with sequential layout.
						Marshal.PtrToStructure(pinfo, data);
					} finally {
						if (pinfo != IntPtr.Zero) {
							// After success, the returned code is the buffer-free result, so a
							// failed free is reported to the caller instead of ERROR_SUCCESS.
							error = NetApiBufferFree(pinfo);
						}
					}
				} else {
					// Callers always receive a non-null object, with all fields null or zero on
					// failure.
					data = new DomainControllerInfo();
				}

				return error;
			}

			/// <summary>
			/// Field order and types follow the native DOMAIN_CONTROLLER_INFO layout; reordering
			/// them breaks marshalling.
			/// </summary>
			[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
			private sealed class DomainControllerInfo
			{
				public string? DomainControllerName;
				public string? DomainControllerAddress;
				public int DomainControllerAddressType;
				public Guid DomainGuid;
				public string? DnsDomainName;
				public string? DnsForestName;
				public int Flags;
				public string? DcSiteName;
				public string? ClientSiteName;
			}
		}

		#endregion

		#region AZ RM Util

		private static string? GetAzureVmSubscriptionId()
		{
			string? subscriptionId = null;

			try {
				using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_SystemEnclosure");
				// The trimmed enclosure serial number serves as the value called subscription ID;
				// null stays only if the query fails.
				subscriptionId = (((string)searcher.Get().Cast<ManagementObject>().First()["SerialNumber"])
					?? string.Empty).Trim();
			} catch (Exception ex) {
#pragma warning disable S2139 // Exceptions should be either logged or rethrown but not both
				if (CoreExtensions.IsFatal(ex)) {
					throw;
				}
#pragma warning restore S2139 // Exceptions should be either logged or rethrown but not both
			}

			return subscriptionId;
		}

		#endregion

		#region MAC address helpers

		private static string GetMacAddress()
		{
			// The BIOS serial is preferred, so the value called MAC address is usually the BIOS
			// serial; a network MAC is used only when the serial is null or empty.
			string? macAddress = GetBiosSerial();
			if (string.IsNullOrEmpty(macAddress)) {
				macAddress = GetFirstMacAddress();
			}
			//
			return macAddress ?? "UNKNOWN";
		}

		private static string GetFirstMacAddress()
		{
			// Sorting the addresses makes the choice independent of interface enumeration order;
			// PhysicalAddress.ToString gives hex digits without separators.
			var macAddress = NetworkInterface
				.GetAllNetworkInterfaces()
				.Where(nic => nic.OperationalStatus == OperationalStatus.Up)
				.Select(nic => nic.GetPhysicalAddress().ToString())
				.Where(mac => !string.IsNullOrWhiteSpace(mac))
				.OrderBy(mac => mac)
				.FirstOrDefault();
			//
			return NormalizeString(macAddress!);
		}

		#endregion

		#region App Pool Util

		private static bool IsRunningOnIisAppPool()
		{
			// The current process is disposed after the name check; an IIS worker process is named
			// w3wp.
			var process = Process.GetCurrentProcess();
			try {
				return string.Equals(process.ProcessName, "w3wp", StringComparison.OrdinalIgnoreCase);
			} finally {
				if (process != null) {
					process.Dispose();
				}
			}
		}

		#endregion

		#region WMI Utils

		private static string? GetBiosSerial()
		{
			string? serial = null;

			try {
				using var searcher = new ManagementObjectSearcher("SELECT SERIALNUMBER FROM WIN32_BIOS");
				// Null from WMI becomes an empty string before trimming, so GetMacAddress's empty
				// check sees it.
				serial = ((((string)searcher.Get().Cast<ManagementObject>().First()["SERIALNUMBER"])) ?? string.Empty).Trim();
			} catch (Exception ex) {
#pragma warning disable S2139 // Exceptions should be either logged or rethrown but not both
				if (CoreExtensions.IsFatal(ex)) {
					throw;
				}
#pragma warning restore S2139 // Exceptions should be either logged or rethrown but not both
			}

			return serial;
		}

		#endregion

		#region Common Helpers
		/// <summary>
		/// Null or empty input is returned unchanged; otherwise " host1 " becomes "HOST1".
		/// </summary>
		private static string NormalizeString(string text)
		{
			return (!string.IsNullOrEmpty(text))
				? text.Trim().ToUpperInvariant()
				: text;
		}

		private static SHA256 CreateSha256()
		{
			bool useFips;

			try {
				_logger.Debug($"checking Local Machine registry value: {FipsCsp}");
				using var fipsEnabled = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(FipsCsp);
				// A missing key means not FIPS; a nonzero Enabled value means FIPS, and a
				// non-integer value throws and lands in the catch.
				useFips = fipsEnabled != null && (int)fipsEnabled.GetValue(ValueFipsEnabled, 0)! != 0;
				_logger.Debug($"registry value is {(useFips ? ValueFipsEnabled : ValueFipsNotEnabled)}");

			} catch (Exception ex) {
#pragma warning disable S2139 // Exceptions should be either logged or rethrown but not both
				if (CoreExtensions.IsFatal(ex)) {
					throw;
				} else {
					if (_logger.IsWarnEnabled) _logger.Warn(ex, "unable to check registry; assuming that FIPS compliance is enabled");
					// On any non-fatal registry failure the code assumes FIPS and uses the
					// CryptoServiceProvider implementation.
					useFips = true;
				}
#pragma warning restore S2139 // Exceptions should be either logged or rethrown but not both
			}

			SHA256 provider;
			if (!useFips) {
				provider = new SHA256Managed();
			} else {
				provider = new SHA256CryptoServiceProvider();
			}

			_logger.Debug($"using MAC algorithm + {provider}");
			return provider;
		}
		#endregion

		/// <summary>
		/// Each component contributes its UTF-8 bytes, then its byte length, then the first four
		/// bytes of BitConverter.GetBytes of its Fnv1aHash value, all in the platform's byte order;
		/// "AB" gives 2 + 4 + 4 = 10 bytes.
		/// </summary>
		private static MachineUniqueId CreateUniqueId(params string[] components)
		{
			using var ms = new MemoryStream(components.Sum(c => c.Length));
			foreach (var mi in components
				.Select(c => new { component = c, bytes = Encoding.UTF8.GetBytes(c) })
				.Select(c => new { item = c, hash = Fnv1aHash.ComputeHash(c.component.Select(ch => (byte)ch)) })
				.Select(c => new { c.item.bytes, c.hash })) {
				int length = mi.bytes.Length;

				ms.Write(mi.bytes, 0, length);
				ms.Write(BitConverter.GetBytes(length), 0, 4);
				ms.Write(BitConverter.GetBytes(mi.hash), 0, 4);
			}

			ms.Position = 0;
			var message = ms.ToArray();

			byte[] bytes;
			using (var provider = CreateSha256()) {
				for (int i = 0; i < 1_000; i++) {
					// The output arguments point back at the same range of message, so the input
					// stays unchanged; the digest covers 1,001 consecutive copies of message.
					provider.TransformBlock(message, 0, message.Length, message, 0);
				}
				provider.TransformFinalBlock(message, 0, message.Length);
				bytes = provider.Hash!;
			}

			var machineUniqueId = new MachineUniqueId(bytes);

			_logger.Debug($"machine id: {machineUniqueId}");

			return machineUniqueId;
		}

		/// <summary>
		/// Double-checked publication: two threads may both run factory, but the first value stored
		/// under _lazyLock wins and every caller gets that instance.
		/// </summary>
		private static T Lazy<T>(ref T? field, Func<T> factory) where T : class
		{
			if (field != null) {
				return field;
			}

			var value = factory();
			// Re-checks after the possibly slow factory so a value published meanwhile is reused
			// without taking the lock.
			if (field != null) {
				return field;
			}

			lock (_lazyLock) {
				Thread.MemoryBarrier();
				if (field == null) {
					field = value;
				}
			}

			return field;
		}

		#region Constants

		/// <summary>
		/// Bounds the LDAP attempts in LookUpDomainName.
		/// </summary>
		private const int MaxAttempts = 3;

		private const string FipsCsp = @"System\CurrentControlSet\Control\Lsa\FipsAlgorithmPolicy";

		private const string ValueFipsEnabled = "Enabled";

		private const string ValueFipsNotEnabled = "Not enabled";

		/// <summary>
		/// Used both for the cancellation token and for the wait in ResolvedDomainName.
		/// </summary>
		private static readonly TimeSpan SearchTimeout = TimeSpan.FromSeconds(20);

		#endregion
	}
}
