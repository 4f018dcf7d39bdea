/*
 * Emulates a system that pushes COMET message strings to CometEvent subscribers. A background task
 * started in the constructor wakes every 500 ms and forwards the root device's live events, then
 * each child device's live events. AddDevice and RemoveDevice send a device's add or remove events
 * at once, on the calling thread. The background task reads the device list through the
 * SynchronizationContext captured at construction, and a lock guards the local files. Dispose
 * cancels the background task.
 */
using Newtonsoft.Json.Linq;
using Quatezo.Common.Utilities.Threading;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace Quatezo.Emulator
{
    public class EmulatedSystem : IDisposable
    {
        /// <summary>
        /// Raised on whichever thread produces the message: the background task for live data, or
        /// the caller of AddDevice, RemoveDevice or the SysNotify methods. Handlers must therefore
        /// cope with both.
        /// </summary>
        public event EventHandler<CometEventArgs> CometEvent;

        private Task _liveDataTask;
        /// <summary>
        /// BindingList is not thread-safe, so the background task only reads it on the captured
        /// context.
        /// </summary>
        private BindingList<EmulatedDevice> _devices = new BindingList<EmulatedDevice>();
        private Cx23rVersion _version = new Cx23rVersion()
        {
            Build = 0,
            BuildDescription = "development build",
            Extra = "009",
            FpgaVersion = "2.1.2",
            FullVersion = "v1.18.1",
            Major = 1,
            Minor = 18,
            PowerMicroVersion = "1.8",
            Revision = 0,
            SetupVersion = "v1.23",
            ShortVersion = "v1.18.1",
            SourceHash = "dcd2fdc782418b13fd2de849afb011b1540c3b9e",
            Version = "v1.18.1"
        };

        /// <summary>
        /// Dispose cancels this; the live-data loop checks its token once per cycle.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private Dictionary<string, byte[]> _localFiles = new Dictionary<string, byte[]>();
        private EmulatedDevice _rootDevice = new EmulatedDevice("CX23-R", "cx23r-eeeeee", 0x00eeeeee);
        /// <summary>
        /// Captured when the object is built, so construction must happen on a thread with a
        /// current context, because GetDevicesThreadSafe relies on it.
        /// </summary>
        private SynchronizationContext _syncContext = SynchronizationContext.Current;

        public EmulatedSystem()
        {
            var cancellationToken = this._cancellationTokenSource.Token;

            this._liveDataTask = Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    // The sleep comes before the check, so after Dispose the loop can run up to
                    // 500 ms more before it stops. It stops by throwing
                    // OperationCanceledException, not by returning.
                    Thread.Sleep(500);
                    cancellationToken.ThrowIfCancellationRequested();

                    // Root device
                    {
                        // The root device is not in _devices, so it is polled separately and first
                        // in each cycle.
                        var comet = RootDevice.GetLiveEvents();
                        foreach (var str in comet)
                            RaiseCometEvent(str);
                    }

                    // Child devices.
                    {
                        // Copying into a new list gives a snapshot, so the loop never walks the
                        // BindingList while other code changes it.
                        var devices = new List<EmulatedDevice>();
                        GetDevicesThreadSafe(devices);
                        foreach (var device in devices)
                        {
                            var comet = device.GetLiveEvents();
                            foreach (var str in comet)
                                RaiseCometEvent(str);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Duplicates are allowed: a device added twice is listed twice and its live events go out
        /// twice per cycle.
        /// </summary>
        public void AddDevice(EmulatedDevice device)
        {
            this._devices.Add(device);
            SendAddEvents(device);
        }

        public void Dispose()
        {
            // Cancelling does not wait for the task to end. Clearing the field makes any later
            // call do nothing.
            if (this._liveDataTask != null)
            {
                this._cancellationTokenSource.Cancel();
                this._liveDataTask = null;
            }
        }

        public void GetDevicesThreadSafe(ICollection<EmulatedDevice> collection)
        {
            // Send runs the copy on the captured context's thread and blocks until it finishes.
            _syncContext.Send(
                () =>
                {
                    foreach (var device in _devices)
                        collection.Add(device);
                }
            );
        }

        /// <summary>
        /// Returns null when nothing is stored under the name. The returned array is the stored
        /// one, so changing it changes the stored data.
        /// </summary>
        public byte[] GetLocalFile(String name)
        {
            lock (_localFiles)
            {
                byte[] data = null;
                _localFiles.TryGetValue(name, out data);
                return data;
            }
        }

        /// <summary>
        /// Replaces any earlier data under the same name, and names are compared case-sensitively.
        /// </summary>
        public void PutLocalFile(String name, byte[] data)
        {
            lock (_localFiles)
                _localFiles[name] = data;
        }

        private void RaiseCometEvent(String command, JToken data)
        {
            // Copying the delegate first means a handler unsubscribing between the check and the
            // call cannot cause a null call.
            var handler = CometEvent;

            // Wraps a single [command, data] pair in an outer array. For example,
            // "#add_notification" with {"type":"information"} gives [["#add_notification",
            // {"type":"information"}]], with the data written as compact JSON.
            var args = new CometEventArgs(String.Format("[[\"{0}\", {1}]]", command, data.ToString(Newtonsoft.Json.Formatting.None)));

            if (handler != null) handler(this, args);
        }

        public void RaiseCometEvent(String str)
        {
            var handler = CometEvent;
            var args = new CometEventArgs(str);

            if (handler != null) handler(this, args);
        }

        public void RemoveDevice(EmulatedDevice device)
        {
            // Remove events go out only if the device was actually in the list, so an unknown or
            // already-removed device sends nothing.
            if (this._devices.Remove(device))
                SendRemoveEvents(device);
        }

        private void SendAddEvents(EmulatedDevice device)
        {
            foreach (var str in device.GetAddEvents())
                RaiseCometEvent(str);
        }

        private void SendLiveEvents(EmulatedDevice device)
        {
            foreach (var str in device.GetLiveEvents())
                RaiseCometEvent(str);
        }

        private void SendRemoveEvents(EmulatedDevice device)
        {
            foreach (var str in device.GetRemoveEvents())
                RaiseCometEvent(str);
        }

        public void SysNotify_Info(String title, String msg)
        {
            // Each notification gets a fresh GUID id and one OK button pointing at the acknowledge
            // URI.
            var obj = new JObject(
                new JProperty("type", "information"),
                new JProperty("severity", "none"),
                new JProperty("title", title),
                new JProperty("id", Guid.NewGuid().ToString()),
                new JProperty("buttons", new JArray(
                    new JObject(
                        new JProperty("text", "OK"),
                        new JProperty("uri", "/api/system/acknowledge_notify")
                    )
                )),
                new JProperty("msg", msg));

            RaiseCometEvent("#add_notification", obj);
        }

        public void SysNotify_Warning(String title, String msg)
        {
            // Differs from SysNotify_Info only in its "warning" type.
            var obj = new JObject(
                new JProperty("type", "warning"),
                new JProperty("severity", "none"),
                new JProperty("title", title),
                new JProperty("id", Guid.NewGuid().ToString()),
                new JProperty("buttons", new JArray(
                    new JObject(
                        new JProperty("text", "OK"),
                        new JProperty("uri", "/api/system/acknowledge_notify")
                    )
                )),
                new JProperty("msg", msg));

            RaiseCometEvent("#add_notification", obj);
        }

        public BindingList<EmulatedDevice> Devices { get { return _devices; } }
        /// <summary>
        /// These values are constants, not measurements. Hostname matches the name given to the
        /// root device.
        /// </summary>
        public String Hostname { get { return "cx23r-eeeeee"; } }
        public EmulatedDevice RootDevice { get { return this._rootDevice; } }
        public Int64 StorageAvailable { get { return 13357576192; } }
        public Int64 StorageCapacity { get { return 14759260160; } }
        public Cx23rVersion Version { get { return _version; } }
    }
}
