/*
 * Wraps file-system entries for listing, and finds, watches and formats USB flash disks through
 * WMI. ListFileInfoItem pairs a file or a directory with the directory it belongs under.
 * SysFileView starts a WMI watcher for volume arrival and removal events in its constructor.
 * Callers subscribe through OnEventArrivedEvent, which forwards to that watcher, and call Dispose
 * to stop it. GetAllUsbDrives walks the disk drive, partition and logical disk associations to
 * build DriveInf records. FormatDrive formats one drive letter as FAT32, first through WMI and
 * then through format.com if WMI did not report success.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MPPlayer;
using MPPlayer.BL;

namespace MPPlayer.BL
{
    /// <summary>
    /// Holds either a file or a directory together with the directory it sits in; which of
    /// FileInfoItem and DirInfoItem is set depends on the constructor used.
    /// </summary>
    public class ListFileInfoItem
    {
        /// <summary>
        /// False only for items built from a file alone; both two-argument constructors set it to
        /// true.
        /// </summary>
        public bool isSubDirItem;
        /// <summary>
        ///     相对路径 例：我的电脑 文件夹/子文件夹/要操作的文件
        ///     这个存的是文件夹
        /// </summary>
        public DirectoryInfo RelativeDir;
        /// <summary>
        ///     目录信息类
        /// </summary>
        public DirectoryInfo DirInfoItem;
        /// <summary>
        ///     文件信息类
        /// </summary>
        public FileInfo FileInfoItem;

        /// <summary>
        ///     声明ListFileInfoItem类
        /// </summary>
        /// <param name="fileInfoItem"> 文件信息类</param>
        public ListFileInfoItem(FileInfo fileInfoItem)
        {
            // With no directory given, the file's own parent folder is used, so C:\a\b.mp3 gets
            // RelativeDir C:\a.
            isSubDirItem = false;
            //得到存储搜索出来的文件夹
            RelativeDir = new DirectoryInfo(Path.GetDirectoryName(fileInfoItem.FullName));
            FileInfoItem = fileInfoItem;
        }

        /// <summary>
        ///     声明ListFileInfoItem类
        /// </summary>
        /// <param name="fileInfoItem"> 文件信息类</param>
        /// <param name="relativeDir"> 相对路径 例：我的电脑 文件夹/子文件夹/要操作的文件</param>
        public ListFileInfoItem(FileInfo fileInfoItem, DirectoryInfo relativeDir)
        {
            isSubDirItem = true;

            RelativeDir = relativeDir;

            FileInfoItem = fileInfoItem;
        }

        /// <summary>
        ///     声明ListFileInfoItem类
        /// </summary>
        /// <param name="dirInfoItem">目录信息类</param>
        /// <param name="relativeDir"> 相对路径 例：我的电脑 文件夹/子文件夹/要操作的文件</param>
        public ListFileInfoItem(DirectoryInfo dirInfoItem, DirectoryInfo relativeDir)
        {
            isSubDirItem = true;

            RelativeDir = relativeDir;

            DirInfoItem = dirInfoItem;
        }

        /// <summary>
        /// Returns the file name when a file is held, otherwise the directory name, with no path in
        /// either case.
        /// </summary>
        public override string ToString()
        {
            // The directory constructor sets DirInfoItem instead of FileInfoItem.
            return FileInfoItem != null ? FileInfoItem.Name : DirInfoItem.Name;
        }
    }
    public class SysFileView
    {
        /// <summary>
        /// Created and started in the constructor; the event accessors below attach handlers
        /// straight to it, so subscribing needs a constructed instance.
        /// </summary>
        private ManagementEventWatcher watcher;
        /// <summary>
        /// Handlers receive Win32_VolumeChangeEvent notifications for the two event types selected
        /// in the constructor.
        /// </summary>
        public event EventArrivedEventHandler OnEventArrivedEvent
        {
            add { watcher.EventArrived += value; }
            remove { watcher.EventArrived -= value; }
        }

        /// <summary>
        /// state of device
        /// </summary>
        public enum Availability : uint
        {
            /// <summary>
            /// other
            /// </summary>
            Other = 1,

            /// <summary>
            /// unknown
            /// </summary>
            Unknown,

            /// <summary>
            /// running
            /// </summary>
            Running,

            /// <summary>
            /// has warning
            /// </summary>
            Warning,

            /// <summary>
            /// in test
            /// </summary>
            InTest,

            /// <summary>
            /// not applicable
            /// </summary>
            NotApplicable,

            /// <summary>
            /// power off
            /// </summary>
            PowerOff,

            /// <summary>
            /// offline
            /// </summary>
            OffLine,

            /// <summary>
            /// off duty
            /// </summary>
            OffDuty,

            /// <summary>
            /// degraded
            /// </summary>
            Degraded,

            /// <summary>
            /// not installed
            /// </summary>
            NotInstalled,

            /// <summary>
            /// install error
            /// </summary>
            InstallError,

            /// <summary>
            /// power save
            /// </summary>
            PowerSave,

            /// <summary>
            /// power cycle
            /// </summary>
            PowerCycle

        }
        /// <summary>
        /// One physical USB disk as found by GetAllUsbDrives; PartitionCount and MaxMediaSize are
        /// not assigned by that method.
        /// </summary>
        public class DriveInf
        {
            /// <summary>
            /// ID
            /// </summary>
            public string ID { get; set; }

            /// <summary>
            /// drive name
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// status
            /// </summary>
            public string Status { get; set; }

            /// <summary>
            /// device status
            /// </summary>
            public Availability AvailabilityStatus { get; set; }

            /// <summary>
            /// partition count
            /// </summary>
            public int PartitionCount { get; set; }

            /// <summary>
            /// partitions
            /// </summary>
            public List<Partition> Partitions { get; set; }

            /// <summary>
            /// type of interface
            /// </summary>
            public string InterfaceType { get; set; }
            public long MaxMediaSize { get; set; }

            /// <summary>
            /// size
            /// </summary>
            public long DriveSize { get; set; }

            public long Signature { get; set; }
            public string SerialNumber { get; set; }

        }
        /// <summary>
        /// Returns removable USB disks whose caption matches one exact string, each with its
        /// partitions mapped to drive letters; returns an empty list when none match.
        /// </summary>
        public static List<DriveInf> GetAllUsbDrives()
        {
            List<DriveInf> drive = new List<DriveInf>();



            // Selects only disk drives whose WMI InterfaceType is USB.
            ManagementObjectCollection Col = new ManagementObjectSearcher("select * from Win32_DiskDrive where InterfaceType='USB'").Get();

            foreach (var mO in Col)
            {
                // Drives without a name, size or caption, or with any caption other than the one
                // literal, are skipped.
                if (mO["Name"] == null || mO["Size"] == null || mO["Caption"] == null || mO["Caption"].ToString() != "ACTIONS HS USB FlashDisk USB Device")
                    continue;


                // A drive is kept only if its Capabilities array contains the value 4; a drive
                // with no Capabilities stays excluded.
                bool IsRemovable = false;
                if (mO["Capabilities"] != null)
                {
                    var Capabilities = mO["Capabilities"] as ushort[];
                    foreach (var Capability in Capabilities)
                    {
                        if (Capability == 4)
                        {
                            IsRemovable = true;
                        }
                    }
                }

                if (IsRemovable)
                {
                    long driveSize = 0;
                    // If Size does not parse, TryParse leaves driveSize at 0, and the drive is
                    // still added.
                    long.TryParse(mO["Size"].ToString(), out driveSize);

                    long signature = 0;
                    // Signature stays 0 when WMI gives no value.
                    if (mO["Signature"] != null)
                       long.TryParse(mO["Signature"].ToString(), out signature);


                    



                    // Missing string properties become empty strings rather than null.
                    DriveInf curDriveInf = new DriveInf()
                    {
                        ID = mO["DeviceID"] != null ? mO["DeviceID"].ToString() : string.Empty,
                        InterfaceType = mO["InterfaceType"] != null ? mO["InterfaceType"].ToString() : string.Empty,
                        Name = mO["Name"] != null ? mO["Name"].ToString() : string.Empty,
                        DriveSize = driveSize,
                        Status = mO["Status"] != null ? mO["Status"].ToString() : string.Empty,
                        Signature = signature
                    };
                    // The record is added before its partitions and serial number are filled in;
                    // the later assignments still show up because the list holds the same object.
                    drive.Add(curDriveInf);

                    // Finds the partitions linked to this disk by following its DeviceID through
                    // the disk-to-partition association class.
                    ManagementObjectCollection DiskPrs = new ManagementObjectSearcher(string.Concat("ASSOCIATORS OF {Win32_DiskDrive.DeviceID='", mO["DeviceID"], "'} WHERE AssocClass = Win32_DiskDriveToDiskPartition")).Get();
                    foreach (var diskPr in DiskPrs)
                    {
                        // Partitions without a DiskIndex are skipped entirely and never added.
                        if (diskPr["DiskIndex"] == null)
                            continue;
                        long DiskIndex = 0;
                        long.TryParse(diskPr["DiskIndex"].ToString(), out DiskIndex);

                        Partition curPartition = new Partition()
                        {
                            Name = diskPr["Name"] != null ? diskPr["Name"].ToString() : string.Empty,
                            DiskIndex = DiskIndex
                        };

                        // The list is created at the first partition that has a DiskIndex, so
                        // Partitions stays null for a disk with no such partition.
                        if (curDriveInf.Partitions == null)
                            curDriveInf.Partitions = new List<Partition>();

                        // Second hop: follows the partition to the logical disks, that is the
                        // drive letters, mapped onto it.
                        ManagementObjectCollection logicalDisks = new ManagementObjectSearcher(string.Concat("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='", diskPr["DeviceID"], "'} WHERE AssocClass = Win32_LogicalDiskToPartition")).Get();
                        foreach (var logicalDisk in logicalDisks)
                        {
                            // A logical disk without a name or size is ignored.
                            if (logicalDisk["Name"] == null || logicalDisk["Size"] == null)
                                continue;
                            // DriveMap takes the logical disk name, such as E:.
                            curPartition.DriveMap = logicalDisk["Name"].ToString();
                            ulong Size = 0;
                            ulong.TryParse(logicalDisk["Size"].ToString(), out Size);
                            curPartition.Size = Size;
                            // The partition is added once per logical disk found, so a partition
                            // with no logical disk is never added to the list.
                            curDriveInf.Partitions.Add(curPartition);
                        }

                    }
                    // get the serial number
                    curDriveInf.SerialNumber = mO["SerialNumber"] != null ? mO["SerialNumber"].ToString() : string.Empty;



                }

            }

            return drive;

        }



        /// <summary>
        /// Event types 2 and 3 of Win32_VolumeChangeEvent are device arrival and device removal.
        /// The watcher starts at once, so events can arrive before any handler is attached.
        /// </summary>
        public SysFileView()
        {
            watcher = new ManagementEventWatcher();
            WqlEventQuery query = new WqlEventQuery("SELECT * FROM Win32_VolumeChangeEvent WHERE EventType = 2 OR EventType = 3");
            watcher.Query = query;


            watcher.Start();
        }

        /// <summary>
        /// Stops the watcher before releasing it. The class does not implement IDisposable, so this
        /// must be called explicitly.
        /// </summary>
        public void Dispose()
        {
            watcher.Stop();
            watcher.Dispose();
        }
        /// <summary>
        /// Returns true when either method reports success. error gathers messages from both
        /// attempts, so it can be non-empty even when the result is true.
        /// </summary>
        public static bool FormatDrive(char DriveLetter, out string error)
        {
            // Starts non-zero so that finding no matching volume, or an exception, counts as
            // failure and leads to the format.com attempt.
            uint error_code = 999;
            error = string.Empty;

            #region use WMI format disk

            try
            {
                // Win32_Volume stores the drive letter with a colon, so 'E' is matched as E:. Each
                // matching volume is formatted, and the last return code wins.
                foreach (ManagementObject mo in new ManagementObjectSearcher(string.Format("select * from Win32_Volume where DriveLetter = '{0}:'", DriveLetter)).Get())
                {
                    mo.Get();
                    // The arguments follow Win32_Volume.Format: file system, quick format, cluster
                    // size, empty label and no compression. A return value of 0 means success.
                    error_code = (uint)mo.InvokeMethod("Format", new object[] { "FAT32", true, 1024, "", false });
                }
            }
            catch (System.Exception ex)
            {
                // Any WMI failure is recorded, and execution falls through to format.com.
                error = "Method: Win32_Volume, Exception ErrorInfo: " + ex.Message;
            }

            #endregion
            //disk has been formatted!
            if (error_code == 0)
                return true;

            #region use format.com

            // Always true here, because a zero code has already returned.
            if (error_code != 0)
            {
                try
                {
                    System.IO.DriveInfo drive = new System.IO.DriveInfo(string.Format("{0}:", DriveLetter));
                    // The fallback runs only for a ready removable drive; any other drive type
                    // leaves error_code non-zero and the method returns false.
                    if (drive.IsReady && drive.DriveType == DriveType.Removable)
                    {
                        System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
                        startInfo.FileName = "format.com";
                        // DriveInfo.Name is E:\ for 'E', and Remove(2) trims it to E:, giving
                        // /fs:FAT32 /y /q E:.
                        startInfo.Arguments = "/fs:FAT32 /y /q " + drive.Name.Remove(2);
                        startInfo.UseShellExecute = false;
                        startInfo.CreateNoWindow = true;
                        startInfo.RedirectStandardOutput = true;
                        startInfo.RedirectStandardInput = true;
                        System.Diagnostics.Process process = System.Diagnostics.Process.Start(startInfo);
                        System.IO.StreamWriter sw = process.StandardInput;
                        // Sends a blank line on standard input so that a prompt from format.com
                        // gets an empty answer instead of waiting.
                        sw.Write("\r\n");
                        // Reading all output before WaitForExit stops the redirected output pipe
                        // from filling and stalling both processes.
                        string output = process.StandardOutput.ReadToEnd();
                        process.WaitForExit();
                        process.Dispose();
                        // Matches a space followed by two groups of four capital letters or digits
                        // joined by a dash, for example 1A2B-3C4D, the shape of a volume serial
                        // number.
                        System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(" [A-Z0-9][A-Z0-9][A-Z0-9][A-Z0-9]-[A-Z0-9][A-Z0-9][A-Z0-9][A-Z0-9]");
                        // Success is taken from the text alone, not from the exit code: either the
                        // phrase format complete in any case, or a serial-number match.
                        if (output.ToLower().Contains("format complete") || regex.IsMatch(output))
                            error_code = 0;
                        else
                            error += output;
                    }
                }
                catch (System.Exception ex)
                {
                    // Appended after any WMI message so both failures are reported.
                    error += "Method: ProcessStartInfo, Exception ErrorInfo: " + ex.Message;
                }
            }

            #endregion
            // False if neither method set the code to 0, for example for a drive that is not ready
            // or not removable.
            return error_code == 0;
        }
    }
}
