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

    /// <summary>Records what a screen publishes.</summary>
    internal sealed class Recorder : IHandle<RenewalProgressMessage>, IHandle<EnterLicenseInfoMessage>
    {
        public object Last;
        public System.Threading.Tasks.Task HandleAsync(RenewalProgressMessage message, CancellationToken token) { Last = message; return System.Threading.Tasks.Task.CompletedTask; }
        public System.Threading.Tasks.Task HandleAsync(EnterLicenseInfoMessage message, CancellationToken token) { Last = message; return System.Threading.Tasks.Task.CompletedTask; }
    }

    /// <summary>
    /// Stands in for the WPF UI thread: work posted to it runs when the test pumps it, on the
    /// test's thread; other threads that Send wait until then.
    /// </summary>
    internal sealed class UiThread : SynchronizationContext
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly Thread _owner = Thread.CurrentThread;

        public override void Post(SendOrPostCallback d, object state) => _queue.Add(() => d(state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == _owner) { d(state); return; }
            using (var done = new ManualResetEventSlim())
            {
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait(TimeSpan.FromSeconds(30));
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
    }

    internal static class Odin
    {
        /// <summary>Makes the test's thread the UI thread, as the dialog expects.</summary>
        public static UiThread Ui()
        {
            var ui = new UiThread();
            SynchronizationContext.SetSynchronizationContext(ui);
            PlatformProvider.Current = new XamlPlatformProvider();
            return ui;
        }

        public static FileLicenseStorage EmptyStorage() =>
            new FileLicenseStorage(Path.Combine(Path.GetTempPath(), "odin-" + Guid.NewGuid() + ".lic"));

        public static AboutDialogViewModel Dialog(ILicense license, out UiThread ui, out TestView view)
        {
            ui = Ui();
            var dialog = new AboutDialogViewModel(EmptyStorage(), license, new TestDeployment());
            view = new TestView();
            ((IViewAware)dialog).AttachView(view, null);
            return dialog;
        }
    }
}
