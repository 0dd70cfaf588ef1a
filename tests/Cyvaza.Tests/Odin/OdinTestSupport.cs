using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Caliburn.Micro;
using Cyvaza.Licensing;
using Cyvaza.Odin.Controls.About;
using Xunit;

namespace Cyvaza.Tests.Odin
{
    // Caliburn's platform provider is process-wide: the Odin tests run one at a time.
    [CollectionDefinition("Odin")]
    public class OdinCollection { }

    /// <summary>What a calling program hands in about its deployment.</summary>
    internal sealed class TestDeployment : IProductDeploymentInformation
    {
        public bool IsCustomerNumberReadOnly { get; set; }
        public string CustomerNumber { get; set; } = "C1001";
        public string ProductName => "Genesis R&D";
        public LicensedProducts Product => LicensedProducts.Genesis;
        public DateTimeOffset ProductBuildDate => new DateTimeOffset(2024, 1, 15, 0, 0, 0, TimeSpan.Zero);
        public Version ProductVersion => new Version(10, 0, 0);
        public Version SchemaVersion => new Version(3, 2, 1);
        public Version ContentVersion => null;
        public DateTimeOffset DataPublishDate => new DateTimeOffset(2024, 2, 1, 0, 0, 0, TimeSpan.Zero);
        public string ConnectedServerName => "db01";
        public string ConnectedCatalogName => "Genesis";
    }

    /// <summary>A host view: the dialog closes by calling its Close().</summary>
    internal sealed class TestView
    {
        public int Closed;
        public void Close() => Closed++;
    }

    /// <summary>
    /// Stands in for the WPF UI thread: work posted to it runs when the test pumps it, on the
    /// test's thread; other threads that Send wait until then. Once disposed, work runs where it
    /// is sent or posted, so nothing waits on a test that has ended.
    /// </summary>
    internal sealed class UiThread : SynchronizationContext, IDisposable
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly Thread _owner = Thread.CurrentThread;
        private readonly SynchronizationContext _previous = Current;
        private volatile bool _closed;

        public UiThread()
        {
            SetSynchronizationContext(this);
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            if (_closed) ThreadPool.QueueUserWorkItem(s => d(s), state);
            else _queue.Add(() => d(state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == _owner || _closed) { d(state); return; }
            using (var done = new ManualResetEventSlim())
            {
                _queue.Add(() => { try { d(state); } finally { done.Set(); } });
                while (!done.Wait(50))
                    if (_closed) Pump();
            }
        }

        /// <summary>Runs posted work until the condition holds.</summary>
        public void PumpUntil(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                if (_queue.TryTake(out var work, 20)) work();
            }
        }

        /// <summary>Runs the work posted so far.</summary>
        public void Pump()
        {
            while (_queue.TryTake(out var work)) work();
        }

        public void Dispose()
        {
            _closed = true;
            Pump();
            if (Current == this) SetSynchronizationContext(_previous);
        }
    }

    /// <summary>
    /// A licence file that is not read until the test releases it, so a test can listen to a
    /// screen before the screen's background load may end.
    /// </summary>
    internal sealed class HeldStorage : FileLicenseStorage
    {
        public readonly ManualResetEventSlim Released = new ManualResetEventSlim();

        public HeldStorage() : base(Path.Combine(Path.GetTempPath(), "odin-" + Guid.NewGuid() + ".lic")) { }

        protected override byte[] LoadBytes()
        {
            Released.Wait();
            return base.LoadBytes();
        }
    }

    internal static class Odin
    {
        /// <summary>Makes the test's thread the UI thread, as the dialog expects.</summary>
        public static UiThread Ui()
        {
            var ui = new UiThread();
            PlatformProvider.Current = new XamlPlatformProvider();
            return ui;
        }

        public static FileLicenseStorage EmptyStorage() =>
            new FileLicenseStorage(Path.Combine(Path.GetTempPath(), "odin-" + Guid.NewGuid() + ".lic"));

        /// <summary>The dialog as a host shows it, on the current UI thread.</summary>
        public static AboutDialogViewModel Dialog(ILicense license, out TestView view)
        {
            var dialog = new AboutDialogViewModel(EmptyStorage(), license, new TestDeployment());
            view = new TestView();
            ((IViewAware)dialog).AttachView(view, null);
            return dialog;
        }
    }
}
