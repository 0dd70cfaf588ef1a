using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;

namespace LaunchControlProcess
{
    /// <summary>
    /// The queue of processes to run after the MSI completes. The launcher hosts one instance
    /// (remoting, IPC port <see cref="PortName"/>); custom actions reach it with
    /// <see cref="GetRemoteProcessList"/>.
    /// </summary>
    public class ProcessList : MarshalByRefObject
    {
        /// <summary>Set when the MSI is done and the queued processes may run.</summary>
        public const string MsiInstallCompleteEventName = "LaunchControlProcess_MsiInstallComplete";

        /// <summary>Set by the launcher once the queued processes have run.</summary>
        public const string PostInstallCompleteEventName = "LaunchControlProcess_PostInstallComplete";

        public const string PortName = "LaunchControlProcess";
        public const string ObjectUri = "ProcessList";

        private static readonly object ChannelLock = new object();
        private readonly List<ProcessStartData> _items = new List<ProcessStartData>();

        public ProcessList(EventWaitHandle msiCompleteEvent)
        {
            MsiCompleteEvent = msiCompleteEvent;
        }

        /// <summary>The launcher's MSI-complete event; Set() starts the run.</summary>
        public EventWaitHandle MsiCompleteEvent { get; private set; }

        public void AddRange(IEnumerable<ProcessStartData> items)
        {
            lock (_items)
            {
                _items.AddRange(items);
            }
        }

        /// <summary>Removes and returns the queued processes in the order they were added.</summary>
        public ProcessStartData[] TakeAll()
        {
            lock (_items)
            {
                var items = _items.ToArray();
                _items.Clear();
                return items;
            }
        }

        /// <summary>The list lives as long as the launcher hosts it.</summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// A proxy to the list the launcher hosts; calls on it throw RemotingException when no
        /// launcher is listening.
        /// </summary>
        public static ProcessList GetRemoteProcessList()
        {
            EnsureChannel(false);
            return (ProcessList) Activator.GetObject(typeof (ProcessList), "ipc://" + PortName + "/" + ObjectUri);
        }

        internal static void EnsureChannel(bool server)
        {
            lock (ChannelLock)
            {
                if (ChannelServices.GetChannel("ipc") != null)
                {
                    return;
                }
                if (server)
                {
                    var client = ChannelServices.GetChannel("ipc client");
                    if (client != null)
                    {
                        ChannelServices.UnregisterChannel(client);
                    }
                    ChannelServices.RegisterChannel(new IpcChannel(PortName), false);
                }
                else if (ChannelServices.GetChannel("ipc client") == null)
                {
                    ChannelServices.RegisterChannel(new IpcClientChannel(), false);
                }
            }
        }
    }
}
