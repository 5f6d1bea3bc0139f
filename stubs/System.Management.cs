// Stand-in for WMI (System.Management), compiled in place of that package off Windows. Only the
// members Program.cs calls. The Win32_SerialPort instances are the entries of the folder named by
// SERIAL_PORTS_DIR (default /tmp/serialports): an entry's name is its PNPDeviceID, the path that it
// links to is its DeviceID. A watcher looks again every WITHIN seconds of its query and raises
// EventArrived for each entry that appeared (__InstanceCreationEvent) or went (__InstanceDeletionEvent).
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    /// <summary>
    /// Keeps a snapshot of the ports folder and compares each new snapshot with it on a background
    /// thread. Each entry that was added or removed reaches EventArrived nested under
    /// TargetInstance, the same shape that real WMI instance events have.
    /// </summary>
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs
    {
        public ManagementBaseObject NewEvent { get; internal set; }
    }

    public class PropertyData
    {
        public object Value { get; internal set; }
    }

    public class ManagementBaseObject
    {
        public Dictionary<string, PropertyData> Properties { get; } = new Dictionary<string, PropertyData>();

        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
        }

        internal void Add(string name, object value)
        {
            Properties[name] = new PropertyData { Value = value };
        }
    }

    public class WqlEventQuery
    {
        internal string QueryString { get; }

        public WqlEventQuery(string queryString)
        {
            QueryString = queryString;
        }
    }

    public class ManagementEventWatcher
    {
        private readonly bool creation;
        private readonly int within;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            // Only the event class name is read from the query, and its WHERE clause is ignored.
            // Real WMI filters the instances by that clause.
            creation = query.QueryString.Contains("__InstanceCreationEvent");
            within = int.Parse(Regex.Match(query.QueryString, @"WITHIN\s+(\d+)").Groups[1].Value);
        }

        public void Start()
        {
            Dictionary<string, string> before = SerialPorts();
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(within * 1000);
                    Dictionary<string, string> now = SerialPorts();
                    Dictionary<string, string> from = creation ? now : before;
                    Dictionary<string, string> other = creation ? before : now;
                    foreach (KeyValuePair<string, string> port in from)
                    {
                        if (!other.ContainsKey(port.Key))
                        {
                            ManagementBaseObject instance = new ManagementBaseObject();
                            instance.Add("PNPDeviceID", port.Key);
                            instance.Add("DeviceID", port.Value);
                            ManagementBaseObject newEvent = new ManagementBaseObject();
                            newEvent.Add("TargetInstance", instance);
                            EventArrived?.Invoke(this, new EventArrivedEventArgs { NewEvent = newEvent });
                        }
                    }
                    before = now;
                }
            }) { IsBackground = true }.Start();
        }

        private static Dictionary<string, string> SerialPorts()
        {
            Dictionary<string, string> ports = new Dictionary<string, string>();
            DirectoryInfo folder = new DirectoryInfo(Environment.GetEnvironmentVariable("SERIAL_PORTS_DIR") ?? "/tmp/serialports");
            if (folder.Exists)
            {
                foreach (FileSystemInfo entry in folder.GetFileSystemInfos())
                {
                    ports[entry.Name] = entry.LinkTarget ?? entry.FullName;
                }
            }
            return ports;
        }
    }
}
