/*
 * Manages the USB drives and partitions offered as copy targets and the list of audio files to
 * copy to them. It raises events as devices come and go, as space figures change, as progress
 * moves and when an error occurs. RefreshDevices compares a fresh scan against the stored drive
 * list, adding and removing partitions, then recomputes space. The space check compares the
 * smallest selected partition with the file sizes plus a placeholder resource. Execute snapshots
 * the files and selected partitions, formats each partition, then copies the files to each one on
 * a background delegate and waits for all of them before reporting 100 percent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static MPPlayer.BL.SysFileView;
using System.Threading;
using System.IO;

namespace MPPlayer.BL {
    /// <summary>
    /// Raised once for each partition that appears in or disappears from a scan; Device is the
    /// drive entry the partition belongs to.
    /// </summary>
    public class DeviceChangesEventArgs : EventArgs {
        public DeviceStatus Status { get; private set; }
        public DriveInf Device { get; private set; }
        public Partition Partition { get; private set; }
        public DeviceChangesEventArgs(DriveInf device, Partition partition , DeviceStatus status) {
            Device = device;
            Status = status;
            this.Partition = partition;
        }
    }

    /// <summary>
    /// Carries the three space figures computed together by RefreshFreeSpace, with available
    /// clamped to zero rather than wrapping.
    /// </summary>
    public class AvailableSizeChangedEventArgs : EventArgs {
        public ulong OccupiedDiskSpace { get; private set; }
        public ulong TotalDiskSpace { get; private set; }
        public ulong AvailableDiskSpace { get; private set; }
        public AvailableSizeChangedEventArgs(ulong totalDiskSpace, ulong occupiedDiskSpace, ulong availableDiskSpace) {
            TotalDiskSpace = totalDiskSpace;
            OccupiedDiskSpace = occupiedDiskSpace;
            AvailableDiskSpace = availableDiskSpace;
        }
    }

    /// <summary>
    /// Progress is a running percentage built up by UpdateProgress, with 100 sent once Execute
    /// finishes.
    /// </summary>
    public class ExProgressChangedEventArgs : EventArgs {
        public int Progress { get; private set; }

        public ExProgressChangedEventArgs(int progress) {
            Progress = progress;
        }
    }

    /// <summary>
    /// Snapshot returned by Execute: the sorted files, the selected partitions after their HasError
    /// flags were set, and the project type used for the placeholder file.
    /// </summary>
    public class WorkerArgs {
        public WorkerArgs() {
            Items = new List<ListFileInfoItem>();
            Partitions = new List<Partition>();
        }
        public List<ListFileInfoItem> Items { get; set; }
        public List<Partition> Partitions { get; set; }
        public ProjectType ProjectType { get; set; }
    }

    public class Logic {
        /// <summary>
        /// Smallest Size among selected partitions, as last computed by GetTotalDiskSpace;
        /// RefreshDevices resets it to 0, so with nothing selected the total reads 0.
        /// </summary>
        private ulong MinDiskSizeAvailable = 0;

        /// <summary>
        /// Drives known from earlier scans, kept in step with each new scan by InsertDevices and
        /// RemoveDevices.
        /// </summary>
        private List<DriveInf> DeviceInfoList = new List<DriveInf>();
        protected List<ListFileInfoItem> FileList = new List<ListFileInfoItem>();

        /// <summary>
        /// Backing delegates behind the custom event accessors below, so the class can test them
        /// for null and invoke them directly.
        /// </summary>
        private EventHandler<DeviceChangesEventArgs> OnDeviceChangedIvk;
        private EventHandler<AvailableSizeChangedEventArgs> OnAvailableSizeChangedIvk;
        private EventHandler<ExProgressChangedEventArgs> OnProgressChangedIvk;
        private ErrorEventHandler OnFormatErrorIvk;

        #region Event
        public event EventHandler<DeviceChangesEventArgs> OnDeviceChanged {
            add { OnDeviceChangedIvk = (EventHandler<DeviceChangesEventArgs>)Delegate.Combine(OnDeviceChangedIvk, value); }
            remove { OnDeviceChangedIvk = (EventHandler<DeviceChangesEventArgs>)Delegate.Remove(OnDeviceChangedIvk, value); }
        }

        public event EventHandler<AvailableSizeChangedEventArgs> OnAvailableSizeChanged {
            add { OnAvailableSizeChangedIvk = (EventHandler<AvailableSizeChangedEventArgs>)Delegate.Combine(OnAvailableSizeChangedIvk, value); }
            remove { OnAvailableSizeChangedIvk = (EventHandler<AvailableSizeChangedEventArgs>)Delegate.Remove(OnAvailableSizeChangedIvk, value); }
        }

        public event EventHandler<ExProgressChangedEventArgs> OnProgressChanged {
            add { OnProgressChangedIvk = (EventHandler<ExProgressChangedEventArgs>)Delegate.Combine(OnProgressChangedIvk, value); }
            remove { OnProgressChangedIvk = (EventHandler<ExProgressChangedEventArgs>)Delegate.Remove(OnProgressChangedIvk, value); }
        }

        public event ErrorEventHandler OnFormatError {
            add { OnFormatErrorIvk = (ErrorEventHandler)Delegate.Combine(OnFormatErrorIvk, value); }
            remove { OnFormatErrorIvk = (ErrorEventHandler)Delegate.Remove(OnFormatErrorIvk, value); }
        }
        #endregion
        
        #region Property
        /// <summary>
        /// Setting this also replaces FileList with an empty list, so any files already added are
        /// dropped.
        /// </summary>
        public ProjectType ProjectType {
            get { return m_ProjectType; }
            set { SetProjectType(value); }
        }

        public ulong AvailableDiskSpace {
            get { return TotalDiskSpace - OccupiedDiskSpace; }
        }

        public ulong TotalDiskSpace {
            get { return GetTotalDiskSpace(); }
        }

        public ulong OccupiedDiskSpace {
            get { return GetOccupiedDiskSpace(); }
        }

        /// <summary>
        /// True only when files are queued, the occupied size does not exceed the total, and at
        /// least one partition on some drive is selected.
        /// </summary>
        public bool IsValid {
            get { 
                if (AvailableDiskSpace < 0 || TotalDiskSpace < OccupiedDiskSpace || FileList.Count <= 0)
                    return false;
                if (DeviceInfoList.Find((DriveInf D) => (D.Partitions != null) && D.Partitions.Exists(P => P.Selected)) == null)
                    return false;
                return true;
            }
        }

        public bool IsDeviceSelected {
            get {
                if (DeviceInfoList.Find((DriveInf D) => (D.Partitions != null) && D.Partitions.Exists(P => P.Selected)) == null)
                    return false;
                return true;
            }
        }
        #endregion

        /// <summary>
        /// Tries the USB scan up to five times in all, ignoring each exception; if every attempt
        /// throws, the stored list and the space figures are left as they were.
        /// </summary>
        public void RefreshDevices() {
            List<DriveInf> TempInfo;
            int RetryCount;
            bool bSuccess;

            MinDiskSizeAvailable = 0;

            RetryCount = 0;
            bSuccess = false;
            TempInfo = null;

            do {
                try {
                    TempInfo = SysFileView.GetAllUsbDrives();
                    bSuccess = true;
                } catch {
                    RetryCount++;
                }
            } while (!bSuccess && RetryCount < 5);

            if (TempInfo != null) {
                // Inserting before removing means new partitions raise Added before vanished ones
                // raise Removed, and the space event is computed from the updated list.
                InsertDevices(TempInfo);
                RemoveDevices(TempInfo);
                RefreshFreeSpace();
            }
        }

        /// <summary>
        /// Does the space work only when someone is subscribed. Example: total 1000, occupied 1200
        /// gives available 0, not a wrapped ulong.
        /// </summary>
        public void RefreshFreeSpace() {
            if (OnAvailableSizeChangedIvk != null) {
                ulong totalDiskSpace = GetTotalDiskSpace();
                ulong occupiedDiskSpace = GetOccupiedDiskSpace();
                ulong availableDiskSpace = totalDiskSpace >= occupiedDiskSpace ? totalDiskSpace - occupiedDiskSpace : 0;
                OnAvailableSizeChangedIvk(this, new AvailableSizeChangedEventArgs(totalDiskSpace, occupiedDiskSpace, availableDiskSpace));
            }
        }

        /// <summary>
        /// For each partition in the scan, a drive with the same ID and SerialNumber that already
        /// holds a partition with the same DiskIndex counts as known and is skipped. Otherwise
        /// Added is raised, and the whole scanned drive is stored if its ID is new, or the
        /// partition is appended to the stored drive.
        /// </summary>
        protected void InsertDevices(List<DriveInf> TempInfo) {
            DriveInf Info;

            foreach (DriveInf Item in TempInfo) {
                foreach (Partition Partition in Item.Partitions) {
                    if ((Info = DeviceInfoList.Find((DriveInf DI) => (DI.ID == Item.ID) && (DI.SerialNumber == Item.SerialNumber))) != null) {
                        if (Info.Partitions.Exists(P => P.DiskIndex == Partition.DiskIndex)) continue;
                    }

                    if (OnDeviceChangedIvk != null) OnDeviceChangedIvk(this, new DeviceChangesEventArgs(Item, Partition, DeviceStatus.Added));

                    if ((Info == null) && (!DeviceInfoList.Contains(Item))) DeviceInfoList.Add(Item);
                    else if (Info != null) Info.Partitions.Add(Partition);
                }
            }
        }

        /// <summary>
        /// Walks every stored partition and drops the ones whose drive ID, serial and DiskIndex no
        /// longer appear in the scan. The Removed event argument is built before RemoveAt, so it
        /// still refers to the removed partition.
        /// </summary>
        protected void RemoveDevices(List<DriveInf> TempInfo) {
            int i, j;
            DeviceChangesEventArgs DCEA;

            for (i = 0; i < DeviceInfoList.Count; i++) {
                if (DeviceInfoList[i].Partitions != null) {
                    for (j = 0; j < DeviceInfoList[i].Partitions.Count; j++) {
                        if (!TempInfo.Exists(
                            (DI) => DI.ID == DeviceInfoList[i].ID && DI.SerialNumber == DeviceInfoList[i].SerialNumber &&
                                    DI.Partitions.Exists(P => P.DiskIndex == DeviceInfoList[i].Partitions[j].DiskIndex)
                            )
                        ) {
                            DCEA = new DeviceChangesEventArgs(DeviceInfoList[i], DeviceInfoList[i].Partitions[j], DeviceStatus.Removed);

                            // Post-decrement keeps j on the same slot after RemoveAt shifts the
                            // next partition down; the drive loop below uses the same trick with
                            // i.
                            DeviceInfoList[i].Partitions.RemoveAt(j--);

                            if (OnDeviceChangedIvk != null) OnDeviceChangedIvk(this, DCEA);
                        }
                    }
                }

                // A drive left with no partitions is removed from the list entirely.
                if (DeviceInfoList[i].Partitions.Count == 0)
                    DeviceInfoList.RemoveAt(i--);
            }
        }

        /// <summary>
        /// Result is the smallest size among selected partitions, since every selected target must
        /// fit the same content. Example: selected 8 GB and 4 GB partitions give 4 GB; unselected
        /// ones are ignored.
        /// </summary>
        private ulong GetTotalDiskSpace() {
            bool bFirst = true;

            foreach (DriveInf DriveItem in DeviceInfoList) {
                foreach (Partition PartItem in DriveItem.Partitions) {
                    if (PartItem.Selected == true) {
                        if (bFirst || (MinDiskSizeAvailable > PartItem.Size)) {
                            bFirst = false;
                            MinDiskSizeAvailable = PartItem.Size;
                        }
                    }
                }
            }

            return MinDiskSizeAvailable;
        }

        /// <summary>
        /// Adds the byte length of every queued file; directory entries add nothing.
        /// </summary>
        private ulong GetOccupiedDiskSpace() {
            ulong dwResult = 0;
            bool IsDirExists = false;
            
            foreach (ListFileInfoItem ListItem in FileList) {
                if (ListItem.FileInfoItem != null)
                    dwResult += (ulong)ListItem.FileInfoItem.Length;
                else if (ListItem.isSubDirItem)
                    IsDirExists = true;
            }

            // The placeholder file that Execute writes when no subdirectory item is queued is
            // counted here under the same condition, so the estimate matches what gets written.
            if (!IsDirExists) {
                switch (m_ProjectType) {
                    case ProjectType.MP3:
                        dwResult += (ulong)BL.Resources.F00010_001MP3.Length;
                        break;
                    case ProjectType.WMA:
                        dwResult += (ulong)BL.Resources.F00010_001WMA.Length;
                        break;
                    case ProjectType.WAV:
                        dwResult += (ulong)BL.Resources.F00010_001WAV.Length;
                        break;
                }
            }

            return dwResult;
        }

        /// <summary>
        /// DeviceName must match a stored drive Name and PartitionMap a DriveMap on that drive,
        /// since Find returns null otherwise. RefreshDevices then rescans and re-raises the space
        /// event with the new selection.
        /// </summary>
        public void SetDrive(string DeviceName, string PartitionMap, bool IsSelecting) {
            DriveInf DriveInfoItem = DeviceInfoList.Find(P => P.Name == DeviceName);
            Partition PartitionItem = DriveInfoItem.Partitions.Find(Part => Part.DriveMap == PartitionMap);
            PartitionItem.Selected = IsSelecting;

            RefreshDevices();
        }

        /// <summary>
        /// Same as SetDrive for several pairs (drive Name, partition DriveMap), with a single
        /// rescan after all of them are set.
        /// </summary>
        public void SetDrives(List<KeyValuePair<string, string>> Devices, bool IsSelecting) {
            DriveInf DriveInfoItem;
            Partition PartitionItem;

            foreach (KeyValuePair<string, string> Item in Devices) {
                DriveInfoItem = DeviceInfoList.Find(P => P.Name == Item.Key);
                PartitionItem = DriveInfoItem.Partitions.Find(Part => Part.DriveMap == Item.Value);
                PartitionItem.Selected = IsSelecting;
            }

            RefreshDevices();
        }

        private void SetProjectType(ProjectType value) {
            FileList = new List<ListFileInfoItem>();
            m_ProjectType = value;
        }

        /// <summary>
        /// Each change to the file list is followed by a space event, so subscribers see the new
        /// occupied total right away.
        /// </summary>
        public void AddFile(ListFileInfoItem FileItem) {
            FileList.Add(FileItem);
            RefreshFreeSpace();
        }

        public void RemoveFile(ListFileInfoItem FileItem) {
            FileList.Remove(FileItem);
            RefreshFreeSpace();
        }

        public void AddFiles(List<ListFileInfoItem> FileItems) {
            foreach(ListFileInfoItem Item in FileItems)
                FileList.Add(Item);
            RefreshFreeSpace();
        }

        public void RemoveFiles(List<ListFileInfoItem> FileItems) {
            foreach (ListFileInfoItem Item in FileItems)
                FileList.Remove(Item);
            RefreshFreeSpace();
        }

        /// <summary>
        /// Orders plain files by name ahead of all subdirectory items. Subdirectory items are
        /// compared by the path left after stripping RelativeDir, so a directory such as "\Album"
        /// sorts before "\Album\a.mp3" and gets created before the files inside it.
        /// </summary>
        private int ListFileInfoItemComparison(ListFileInfoItem a, ListFileInfoItem b) {
            string szFullNameA = null, szFullNameB = null;
            if (a.isSubDirItem && b.isSubDirItem) {
                szFullNameA = (a.FileInfoItem == null) ? a.DirInfoItem.FullName.Substring(a.RelativeDir.FullName.Length) : a.FileInfoItem.FullName.Substring(a.RelativeDir.FullName.Length);
                szFullNameB = (b.FileInfoItem == null) ? b.DirInfoItem.FullName.Substring(b.RelativeDir.FullName.Length) : b.FileInfoItem.FullName.Substring(b.RelativeDir.FullName.Length);

                return szFullNameA.CompareTo(szFullNameB);
            } else if (a.isSubDirItem) {
                return 1;
            } else if (b.isSubDirItem) {
                return -1;
            } else {
                return a.FileInfoItem.Name.CompareTo(b.FileInfoItem.Name);
            }
        }

        /// <summary>
        /// Clears IsAbort, then works on a copy of the file list so later AddFile calls do not
        /// affect this run. HasError is reset on every partition, selected or not.
        /// </summary>
        public WorkerArgs Execute() {
            IsAbort = false;
            WorkerArgs Args = new WorkerArgs();

            Args.ProjectType = this.ProjectType;

            bool isDirExists = false;

            foreach (ListFileInfoItem ListItem in FileList) {
                Args.Items.Add(ListItem);

                if (ListItem.isSubDirItem) isDirExists = true;
            }

            Args.Items.Sort(ListFileInfoItemComparison);

            foreach (DriveInf DriveItem in DeviceInfoList) {
                foreach (Partition Part in DriveItem.Partitions) {
                    Part.HasError = false;

                    if (Part.Selected == true) Args.Partitions.Add(Part);
                }
            }

            int Progress = 0;
            // Raises the initial 0 percent event; Args doubles as the lock object for every
            // progress update.
            UpdateProgress(Args, ref Progress, 0);

            List<WaitHandle> Handle = new List<WaitHandle>();

            for (int i = 0; i < Args.Partitions.Count; i++) {
                Partition partition = Args.Partitions[i];

                if (IsAbort) break;

                string szMessage;

                // The first character of DriveMap is taken as the drive letter. A failed format
                // adds the partition's whole share (100 divided by the partition count, e.g. 50
                // with two) and raises the error event without copying.
                if (!SysFileView.FormatDrive(partition.DriveMap.ToCharArray()[0], out szMessage)) {
                    UpdateProgress(Args, ref Progress, 100 / Args.Partitions.Count);

                    partition.HasError = true;

                    if (OnFormatErrorIvk != null)
                        OnFormatErrorIvk(this, new ErrorEventArgs(new IOException(szMessage)));

                    continue;
                }

                // A successful format adds 20 divided by the partition count, e.g. 10 with two
                // partitions; copying adds the remaining share.
                UpdateProgress(Args, ref Progress, 20 / Args.Partitions.Count);

                if (IsAbort) break;

                if (!partition.HasError) {
                    // partition is declared inside the loop, so each delegate captures its own
                    // partition rather than the last one.
                    Action<object> action = delegate(object state) {
                        try {
                            KeyValuePair<string, byte[]> DummyFileItem = new KeyValuePair<string,byte[]>();
                            // The placeholder is written only when no subdirectory item is queued.
                            // CreateNew throws if the file already exists, which sends control to
                            // the catch below.
                            if (!isDirExists) {
                                switch (Args.ProjectType) {
                                    case ProjectType.MP3:
                                        DummyFileItem = new KeyValuePair<string, byte[]>("00010_001.mp3", Resources.F00010_001MP3);
                                        break;
                                    case ProjectType.WAV:
                                        DummyFileItem = new KeyValuePair<string, byte[]>("00010_001.wav", Resources.F00010_001WAV);
                                        break;
                                    case ProjectType.WMA:
                                        DummyFileItem = new KeyValuePair<string, byte[]>("00010_001.wma", Resources.F00010_001WMA);
                                        break;
                                }
                                using (
                                    FileStream Stream = new FileStream(Path.Combine(partition.DriveMap, DummyFileItem.Key), FileMode.CreateNew, FileAccess.ReadWrite)
                                ) {
                                    Stream.Write(DummyFileItem.Value, 0, DummyFileItem.Value.Length);
                                }
                            }

                            // IsAbort is checked between items, so an abort stops after the
                            // current copy and not during it.
                            foreach(ListFileInfoItem Item in Args.Items) {
                                if (IsAbort) break;

                                if (Item.DirInfoItem != null) {
                                    // The path below RelativeDir is appended straight to DriveMap.
                                    // Example: RelativeDir "C:\src" and directory "C:\src\Album"
                                    // leave "\Album".
                                    string szDirName = string.Format("{0}{1}", partition.DriveMap, Item.DirInfoItem.FullName.Substring(Item.RelativeDir.FullName.Length));

                                    if (!Directory.Exists(szDirName))
                                        Directory.CreateDirectory(szDirName);
                                } else {
                                    string szDirName = string.Format("{0}{1}", partition.DriveMap, Item.FileInfoItem.DirectoryName.Substring(Item.RelativeDir.FullName.Length, Item.FileInfoItem.DirectoryName.Length - Item.RelativeDir.FullName.Length));
                                    string szFileName = Path.Combine(szDirName, Item.FileInfoItem.Name);

                                    if (!Directory.Exists(szDirName))
                                        Directory.CreateDirectory(szDirName);
                                    // A file already present at the target is left as it is.
                                    if (!File.Exists(szFileName))
                                        Item.FileInfoItem.CopyTo(szFileName, true);
                                }

                                // Integer division gives each item its share. Example: 4 items and
                                // 2 partitions add 80/4/2 = 10 per item.
                                UpdateProgress(Args, ref Progress, 80 / Args.Items.Count / Args.Partitions.Count);

                            }
                        } catch (Exception e) {
                            // Any failure while writing marks this partition as failed and stops
                            // copying to it; other partitions carry on on their own delegates.
                            partition.HasError = true;

                            OnFormatErrorIvk(this, new ErrorEventArgs(e));
                        }
                    };

                    // Runs the copy through the delegate's asynchronous BeginInvoke. The callback
                    // calls EndInvoke to finish the call and discards any exception it rethrows,
                    // because failures were already reported inside the action.
                    IAsyncResult iar = action.BeginInvoke(null, ar => {
                        System.Runtime.Remoting.Messaging.AsyncResult asyncResult = (System.Runtime.Remoting.Messaging.AsyncResult)ar;
                        try {
                            var invokedAction= (Action< object>) asyncResult.AsyncDelegate;

                            invokedAction.EndInvoke(ar);
                        } catch {
                        }
                        
                    }, null);
                    Handle.Add(iar.AsyncWaitHandle);
                }
            }

            if (Handle.Count > 0) {
                // Blocks until every copy started above has finished; a partition whose format
                // failed adds no handle.
                WaitHandle.WaitAll(Handle.ToArray());
                foreach (WaitHandle i in Handle) {
                    if (i != null)
                        i.Close();
                }
            }

            // Progress is forced to 100 at the end, whatever the integer shares added up to.
            Progress = 100;
            UpdateProgress(Args, ref Progress, 0);

            return Args;
        }

        /// <summary>
        /// The lock covers only the addition, since several copy delegates update the same counter.
        /// The event is raised outside the lock and can arrive on a worker thread.
        /// </summary>
        protected void UpdateProgress(object LockObj, ref int Progress, int Amount) {
            lock (LockObj) Progress += Amount;
            
            if (OnProgressChangedIvk != null)
                OnProgressChangedIvk(this, new ExProgressChangedEventArgs(Progress));
        }

        /// <summary>
        /// Read by Execute between partitions and between copied items; Execute sets it to false
        /// when it starts.
        /// </summary>
        public bool IsAbort { get; set; }

        private ProjectType m_ProjectType;

        /// <summary>
        /// Empties the current list in place without raising a space event.
        /// </summary>
        internal void ClearFiles() {
            FileList.Clear();
        }
    }

    /// <summary>
    /// One volume of a drive. DiskIndex identifies it when scans are compared; DriveMap is both the
    /// drive letter for formatting and the path prefix for copies.
    /// </summary>
    public class Partition {
        public string Name { get; set; }
        public int Access { get; set; }
        public ulong Size { get; set; }

        public int Availability = 0;
        public long DiskIndex = 0;
        public string DriveMap;
        public bool Selected { get; set; }
        /// <summary>
        /// Set by Execute when formatting or copying to this partition fails, and cleared at the
        /// start of the next run.
        /// </summary>
        public bool HasError { get; set; }
    }
}
