// Stand-in for the Windows Installer host (msi.dll) as reached through DTF's
// Microsoft.Deployment.WindowsInstaller. msi.dll does not exist here and DTF's Session can only be
// made by the installer, so this plain host keeps the members the DalmeZo custom actions use and
// the host behaviour they rely on. The constructor, Close, Snapshot and LogLines are the host's
// side: whoever plays msiexec (examples/MsiHost, the tests) builds the session with them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Deployment.WindowsInstaller
{
    public class Session : IDisposable
    {
        // A deferred custom action may read only these properties; every other one reads as "".
        private static readonly string[] DeferredReadable = { "CustomActionData", "ProductCode", "UserSID" };
        private static readonly Regex PropertyReference = new Regex(@"\[([A-Za-z_][A-Za-z0-9_.]*)\]");

        private readonly Dictionary<string, string> _properties = new Dictionary<string, string>();
        private readonly bool _deferred;
        private readonly Action<string> _logSink;

        public Session(IDictionary<string, string> properties, bool deferred = false, Action<string> logSink = null)
        {
            foreach (var pair in properties ?? new Dictionary<string, string>())
            {
                if (!string.IsNullOrEmpty(pair.Value))
                {
                    _properties[pair.Key] = pair.Value;
                }
            }
            _deferred = deferred;
            _logSink = logSink;
            Database = new Database(new Dictionary<string, string>(_properties));
            Features = new FeatureInfoCollection();
            LogLines = new List<string>();
        }

        public Database Database { get; private set; }

        public FeatureInfoCollection Features { get; private set; }

        public bool IsClosed { get; private set; }

        public IList<string> LogLines { get; private set; }

        /// <summary>
        /// Unset properties read as ""; setting "" (or null) deletes the property.
        /// </summary>
        public string this[string property]
        {
            get
            {
                checkOpen();
                if (_deferred && !DeferredReadable.Contains(property))
                {
                    return string.Empty;
                }
                string value;
                return _properties.TryGetValue(property, out value) ? value : string.Empty;
            }
            set
            {
                checkOpen();
                if (_deferred)
                {
                    throw new InvalidOperationException("A deferred custom action cannot set property " + property + ".");
                }
                if (string.IsNullOrEmpty(value))
                {
                    _properties.Remove(property);
                }
                else
                {
                    _properties[property] = value;
                }
            }
        }

        public CustomActionData CustomActionData
        {
            get { return new CustomActionData(this["CustomActionData"]); }
        }

        public void Log(string msg)
        {
            checkOpen();
            LogLines.Add(msg);
            if (_logSink != null)
            {
                _logSink(msg);
            }
        }

        public void Log(string format, params object[] args)
        {
            Log(string.Format(CultureInfo.InvariantCulture, format, args));
        }

        /// <summary>
        /// No user interface is attached: the message is written to the log and None returned.
        /// </summary>
        public MessageResult Message(InstallMessage messageType, Record record)
        {
            var fields = new List<string>();
            for (var i = 1; i <= record.FieldCount; i++)
            {
                fields.Add(record.GetString(i));
            }
            Log("Message " + messageType + ": " + string.Join(" | ", fields));
            return MessageResult.None;
        }

        /// <summary>
        /// Expands [Property] references with the current values; unset ones become "".
        /// </summary>
        public string Format(string format)
        {
            return PropertyReference.Replace(format ?? string.Empty, m => this[m.Groups[1].Value]);
        }

        /// <summary>
        /// The host has no action tables to run: the request is logged.
        /// </summary>
        public void DoAction(string action)
        {
            Log("DoAction: " + action);
        }

        public IDictionary<string, string> Snapshot()
        {
            return new Dictionary<string, string>(_properties);
        }

        public void Close()
        {
            IsClosed = true;
        }

        public void Dispose()
        {
            Close();
        }

        private void checkOpen()
        {
            if (IsClosed)
            {
                throw new InvalidOperationException("The session is closed.");
            }
        }
    }

    /// <summary>
    /// "key=value;key2=value2", where ";;" stands for a ";" inside a value. A missing key throws
    /// KeyNotFoundException.
    /// </summary>
    public sealed class CustomActionData : Dictionary<string, string>
    {
        public CustomActionData()
        {
        }

        public CustomActionData(string keyValueList)
        {
            var pair = new System.Text.StringBuilder();
            var text = keyValueList ?? string.Empty;
            for (var i = 0; i <= text.Length; i++)
            {
                if (i < text.Length && text[i] == ';' && i + 1 < text.Length && text[i + 1] == ';')
                {
                    pair.Append(';');
                    i++;
                }
                else if (i == text.Length || text[i] == ';')
                {
                    addPair(pair.ToString());
                    pair.Length = 0;
                }
                else
                {
                    pair.Append(text[i]);
                }
            }
        }

        public override string ToString()
        {
            return string.Join(";", this.Select(p => p.Key + "=" + (p.Value ?? string.Empty).Replace(";", ";;")));
        }

        private void addPair(string pair)
        {
            if (pair.Length == 0)
            {
                return;
            }
            var equals = pair.IndexOf('=');
            if (equals <= 0)
            {
                throw new FormatException("CustomActionData entry without key=value: " + pair);
            }
            this[pair.Substring(0, equals)] = pair.Substring(equals + 1);
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
        public CustomActionAttribute()
        {
        }

        public CustomActionAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public enum ActionResult
    {
        Success = 0,
        Failure = 2,
        NotExecuted = 4
    }

    public enum InstallMessage
    {
        ActionStart = 0x08000000,
        Progress = 0x0A000000
    }

    public enum MessageResult
    {
        None = 0,
        OK = 1
    }

    public enum InstallState
    {
        Unknown = -1,
        Absent = 2,
        Local = 3,
        Source = 4
    }

    public sealed class FeatureInfo
    {
        internal FeatureInfo(string name, InstallState requestState)
        {
            Name = name;
            RequestState = requestState;
        }

        public string Name { get; private set; }

        public InstallState RequestState { get; set; }
    }

    public sealed class FeatureInfoCollection : IEnumerable<FeatureInfo>
    {
        private readonly Dictionary<string, FeatureInfo> _features = new Dictionary<string, FeatureInfo>();

        /// <summary>An unknown feature throws, as the installer refuses it.</summary>
        public FeatureInfo this[string feature]
        {
            get
            {
                FeatureInfo info;
                if (!_features.TryGetValue(feature, out info))
                {
                    throw new ArgumentException("Unknown feature: " + feature, nameof(feature));
                }
                return info;
            }
        }

        public void Add(string feature, InstallState requestState)
        {
            _features[feature] = new FeatureInfo(feature, requestState);
        }

        public IEnumerator<FeatureInfo> GetEnumerator()
        {
            return _features.Values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The products installed on the machine as the host was told of them (Register).
    /// </summary>
    public sealed class ProductInstallation
    {
        private static readonly List<ProductInstallation> Installed = new List<ProductInstallation>();

        public ProductInstallation(string productCode, string productName, Version productVersion)
        {
            ProductCode = productCode;
            ProductName = productName;
            ProductVersion = productVersion;
        }

        public string ProductCode { get; private set; }
        public string ProductName { get; private set; }
        public Version ProductVersion { get; private set; }

        public static IEnumerable<ProductInstallation> AllProducts
        {
            get
            {
                lock (Installed)
                {
                    return Installed.ToArray();
                }
            }
        }

        public static void Register(ProductInstallation product)
        {
            lock (Installed)
            {
                Installed.Add(product);
            }
        }

        public static void Clear()
        {
            lock (Installed)
            {
                Installed.Clear();
            }
        }
    }
}
