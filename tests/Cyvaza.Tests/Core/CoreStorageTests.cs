using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Cyvaza.Core.Storage;
using Cyvaza.Core.Tasks;
using ProtoBuf.Meta;
using Xunit;

namespace Cyvaza.Tests.Core
{
    public class CoreStorageSettings : StorageServiceBaseClass
    {
        public static int Serializing, Deserialized;
        public string Name { get; set; }
        public int Count { get; set; }
        [AddPrivateMember] private string Secret { get; set; }
        [IgnoreDuringSerialization] public string Scratch { get; set; }

        public string GetSecret() { return Secret; }
        public void SetSecret(string secret) { Secret = secret; }

        [OnProtoSerializing] private void beforeSave() { Serializing++; }
        [OnProtoDeserialized] private void afterLoad() { Deserialized++; }
    }

    public class CoreStorageAddress { public string Street { get; set; } }
    public class CoreStorageProfile : StorageServiceBaseClass { public CoreStorageAddress Home { get; set; } }

    public class CoreStorageTests
    {
        private sealed class Reports : IObserver<TaskReport>
        {
            public readonly List<string> Seen = new List<string>();
            public readonly ManualResetEventSlim Finished = new ManualResetEventSlim();
            public void OnNext(TaskReport value)
            {
                lock (Seen) Seen.Add(value.Details == null ? "registered" : value.Details.State + " " + value.Details.OverallProgress);
                if (value.Details != null && value.Details.State == TaskProgressState.CompletedSuccessfully) Finished.Set();
            }
            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }

        [Fact]
        public void StorageService_SavesAndReloadsSettingsWithHooks()
        {
            // StorageService's own constructors model every loaded assembly, and under Mono the Odin
            // assembly other tests load cannot list its WPF types: the shared store is built over
            // this assembly and handed in, and the service then runs as it is.
            var store = new IsolatedStorageSettings(true, new[] { typeof(CoreStorageSettings).Assembly });
            typeof(StorageService).GetField("_appSettings", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, store);
            var service = new StorageService();
            var settings = new CoreStorageSettings { Name = "n", Count = 3, Scratch = "dropped" };
            settings.SetSecret("s");
            var serializing = CoreStorageSettings.Serializing;
            var deserialized = CoreStorageSettings.Deserialized;

            service.Set("key", settings);
            // Reread (internal) loads the saved file back, as a new process would on start.
            typeof(StorageService).GetMethod("Reread", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, null);

            var loaded = service.Get<CoreStorageSettings>("key");
            Assert.NotSame(settings, loaded);
            Assert.Equal(new object[] { "n", 3, "s", null }, new object[] { loaded.Name, loaded.Count, loaded.GetSecret(), loaded.Scratch });
            Assert.Equal(serializing + 1, CoreStorageSettings.Serializing);
            Assert.Equal(deserialized + 1, CoreStorageSettings.Deserialized);
            // A store opened without startFresh loads what was saved.
            Assert.True(new IsolatedStorageSettings(false, new[] { typeof(CoreStorageSettings).Assembly }).Contains("key"));
            Assert.True(service.Remove("key"));
            Assert.Null(service.Get<CoreStorageSettings>("key"));
        }

        [Fact]
        public void ProtoBufModelBuilder_GenerateModelForType_NumbersFieldsByNameAndAddsNestedTypes()
        {
            // Building the store over this assembly puts the nested type into the default model.
            new IsolatedStorageSettings(true, new[] { typeof(CoreStorageSettings).Assembly });

            var model = (RuntimeTypeModel)ProtoBufModelBuilder.GenerateModel(typeof(CoreStorageProfile));
            Assert.True(model.IsDefined(typeof(CoreStorageAddress)));

            model = (RuntimeTypeModel)ProtoBufModelBuilder.GenerateModel(typeof(CoreStorageSettings));
            Assert.Equal(new[] { "Count", "Name", "Secret" }, model[typeof(CoreStorageSettings)].GetFields().OrderBy(f => f.FieldNumber).Select(f => f.Name));
        }

        [Fact]
        public void DefaultTaskManager_PublishesProgressAndCompletion()
        {
            var manager = new DefaultTaskManager();
            var reports = new Reports();
            manager.Subscribe(reports);

            var task = manager.Run(report => report(new TaskProgressDetails(TaskProgressState.Running, 10, 0.5)));
            task.Wait();
            Assert.True(reports.Finished.Wait(5000));

            Assert.Equal(new[] { "registered", "Running 0.5", "CompletedSuccessfully 0.5" }, reports.Seen);
            Assert.Equal(TaskProgressState.CompletedSuccessfully, manager.DetailsFor(task).State);
            Assert.False(manager.IsAnyTaskRunning);
            Assert.Null(new NullTaskManager().Run(() => { }).ManagedTask);
        }

        [Fact]
        public void DefaultTaskManager_RunAfterFinishedTask_ReportsProgress()
        {
            var manager = new DefaultTaskManager();
            var firstReports = new Reports();
            ITask first;
            Task antecedent;
            using (manager.Subscribe(firstReports))
            {
                first = manager.Run(() => { });
                antecedent = first.ManagedTask;
                Assert.True(firstReports.Finished.Wait(5000));
            }

            // On a finished task the continuation starts at once, so its first report could come
            // before the continuation was registered: the race gets many chances.
            for (var i = 0; i < 2000; i++)
            {
                var reports = new Reports();
                using (manager.Subscribe(reports))
                {
                    var next = manager.RunAfter(first, report => report(new TaskProgressDetails(TaskProgressState.Running, 10, 0.5)));
                    next.Wait();
                    Assert.True(reports.Finished.Wait(5000));
                    Assert.Equal(new[] { "registered", "Running 0.5", "CompletedSuccessfully 0.5" }, reports.Seen);
                }
            }
            GC.KeepAlive(antecedent);
        }

        [Fact]
        public void DefaultTaskManager_CancelledContinuation_IsReportedAndLeavesTheList()
        {
            var manager = new DefaultTaskManager();
            var reports = new Reports();
            manager.Subscribe(reports);
            var first = manager.Run(() => { });
            first.Wait();

            // OnlyOnFaulted after a task that succeeded: the continuation ends cancelled.
            var skipped = manager.RunAfter(first, () => { }, continuationOptions: TaskContinuationOptions.OnlyOnFaulted);

            Assert.True(SpinWait.SpinUntil(() => { lock (reports.Seen) return reports.Seen.Contains("Cancelled "); }, 5000));
            Assert.False(manager.IsAnyTaskRunning);
            Assert.DoesNotContain(skipped, manager.RunningTasks);
        }

        [Fact]
        public void TaskControl_CanceledReportsCompleteProgressAndCloses()
        {
            TaskProgressDetails last = null;
            var control = new TaskControl(d => last = d, CancellationToken.None);
            control.Canceled();

            Assert.Equal(TaskProgressState.Cancelled, last.State);
            Assert.Equal(TaskProgressDetails.ProgressCompleteValue, last.OverallProgress);
            Assert.Equal(0d, last.OverallCount);
            Assert.Throws<ObjectDisposedException>(() => control.Canceled());
        }
    }
}
