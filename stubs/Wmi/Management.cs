// A plain stand-in for WMI (System.Management) and the USB players, for machines that have
// neither, such as Mono on Linux. It is not the real System.Management: on Windows the program
// uses that one. It holds only what src/PlayerWMP_New.cs calls, and answers from a text table,
// usb-disks.txt in the current directory, one USB disk a line:
//   disk number|caption|serial number|removable or fixed|size in bytes|drive letter (may be empty)
// A player's volume is the folder named after its drive letter (E:) in the current directory.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.Management {
    internal static class UsbDiskTable {
        public const string FileName = "usb-disks.txt";

        public static string ReadText(string Path) {
            try {
                return File.Exists(Path) ? File.ReadAllText(Path) : string.Empty;
            } catch (IOException) {
                return null;
            }
        }

        public static IEnumerable<string[]> ReadDisks() {
            string Text = ReadText(FileName);
            if (Text == null) throw new IOException(FileName + " can't be read");
            return Text.Split('\n').Where(Line => Line.Trim().Length > 0).Select(Line => Line.Trim().Split('|'));
        }
    }

    public class ManagementBaseObject {
        private readonly Dictionary<string, object> Properties = new Dictionary<string, object>();

        internal ManagementBaseObject(object[] NamesAndValues) {
            for (int i = 0; i < NamesAndValues.Length; i += 2)
                Properties[(string)NamesAndValues[i]] = NamesAndValues[i + 1];
        }

        public object this[string propertyName] {
            get {
                object Value;
                return Properties.TryGetValue(propertyName, out Value) ? Value : null;
            }
        }
    }

    public class ManagementObject : ManagementBaseObject {
        // The folder that stands for the volume, for a Win32_Volume object; else null.
        internal string VolumeFolder;

        internal ManagementObject(params object[] NamesAndValues) : base(NamesAndValues) {
        }

        // Binds the object to its instance; the stand-in's objects are bound when they are made.
        public void Get() {
        }

        // Only Win32_Volume's Format: a quick format, which empties the volume's folder.
        public object InvokeMethod(string methodName, object[] args) {
            if (methodName != "Format" || VolumeFolder == null)
                throw new NotSupportedException("The WMI stand-in has no method " + methodName + " here");
            DirectoryInfo Folder = Directory.CreateDirectory(VolumeFolder);
            foreach (DirectoryInfo Dir in Folder.GetDirectories()) Dir.Delete(true);
            foreach (FileInfo File in Folder.GetFiles()) File.Delete();
            return 0u;
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject> {
        internal readonly List<ManagementBaseObject> Objects = new List<ManagementBaseObject>();

        public IEnumerator<ManagementBaseObject> GetEnumerator() {
            return Objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
    }

    public class ManagementObjectSearcher {
        private readonly string QueryString;

        public ManagementObjectSearcher(string queryString) {
            QueryString = queryString;
        }

        private static string Associators(string Class, string DeviceID, string AssocClass) {
            return string.Format("ASSOCIATORS OF {{{0}.DeviceID='{1}'}} WHERE AssocClass = {2}", Class, DeviceID, AssocClass);
        }

        // Answers the queries that the program asks; any other query finds nothing.
        public ManagementObjectCollection Get() {
            ManagementObjectCollection Result = new ManagementObjectCollection();
            foreach (string[] Disk in UsbDiskTable.ReadDisks()) {
                string DriveID = @"\\.\PHYSICALDRIVE" + Disk[0];
                string PartitionID = string.Format("Disk #{0}, Partition #0", Disk[0]);
                string Letter = Disk[5].Length > 0 ? Disk[5] + ":" : null;
                ulong Size = ulong.Parse(Disk[4]);

                if (QueryString == "select * from Win32_DiskDrive where InterfaceType='USB'")
                    Result.Objects.Add(new ManagementObject("DeviceID", DriveID, "Name", DriveID, "Caption", Disk[1], "SerialNumber", Disk[2], "Size", Size,
                        "InterfaceType", "USB", "Status", "OK", "Capabilities", Disk[3] == "removable" ? new ushort[] { 3, 4 } : new ushort[] { 3 }));
                else if (QueryString == Associators("Win32_DiskDrive", DriveID, "Win32_DiskDriveToDiskPartition"))
                    Result.Objects.Add(new ManagementObject("DeviceID", PartitionID, "Name", PartitionID, "DiskIndex", uint.Parse(Disk[0])));
                else if (Letter != null && QueryString == Associators("Win32_DiskPartition", PartitionID, "Win32_LogicalDiskToPartition"))
                    Result.Objects.Add(new ManagementObject("Name", Letter, "Size", Size));
                else if (Letter != null && QueryString == string.Format("select * from Win32_Volume where DriveLetter = '{0}'", Letter))
                    Result.Objects.Add(new ManagementObject("DriveLetter", Letter) { VolumeFolder = Letter });
            }
            return Result;
        }
    }

    public class WqlEventQuery {
        // The stand-in's watcher reports every change of the table, players plugged in and pulled
        // out alike, so the query's text is not read.
        public WqlEventQuery(string queryString) {
        }
    }

    public class EventArrivedEventArgs : EventArgs {
        internal EventArrivedEventArgs() {
        }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher : IDisposable {
        private Thread Poller;
        private ManualResetEvent Stopping;

        public WqlEventQuery Query { get; set; }

        public event EventArrivedEventHandler EventArrived;

        // Watches the table on a thread of its own and raises EventArrived there each time it changes.
        public void Start() {
            string Table = Path.GetFullPath(UsbDiskTable.FileName);
            string Last = UsbDiskTable.ReadText(Table);
            ManualResetEvent StopSignal = Stopping = new ManualResetEvent(false);
            Poller = new Thread(() => {
                while (!StopSignal.WaitOne(200)) {
                    string Now = UsbDiskTable.ReadText(Table);
                    if (Now == null || Now == Last) continue;
                    Last = Now;
                    EventArrivedEventHandler Handler = EventArrived;
                    if (Handler != null) Handler(this, new EventArrivedEventArgs());
                }
            }) { IsBackground = true };
            Poller.Start();
        }

        public void Stop() {
            if (Stopping == null) return;
            Stopping.Set();
            Poller.Join();
            Stopping = null;
        }

        public void Dispose() {
            Stop();
        }
    }
}
