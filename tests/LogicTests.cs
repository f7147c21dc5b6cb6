/*
 * Exercises Logic against the management classes, which read usb-disks.txt from the current
 * directory and treat a folder named after a drive letter as that player's volume. Each test gets
 * its own random temp folder as its current directory, writes the table, and then asserts what
 * Logic reports: device events, the smallest selected size, the space the list needs, IsValid, and
 * what Execute writes to each player folder. ScanLogic feeds drives straight to the insert and
 * remove steps, for partition layouts the table can't describe, since the table gives each disk a
 * single partition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MPPlayer.BL;
using Xunit;
using static MPPlayer.BL.SysFileView;

// The tests change the current directory, where the WMI stand-in reads usb-disks.txt.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MPPlayer.Tests {
    /// <summary>
    /// xUnit makes a new instance per test, so the constructor and Dispose wrap each test with a
    /// fresh folder, Logic and Changes list.
    /// </summary>
    public class LogicTests : IDisposable {
        // Hands a scan to the logic the way RefreshDevices does, for drives the stand-in can't give.
        private class ScanLogic : Logic {
            /// <summary>
            /// Both steps get the same list. The test below relies on this when a second scan with
            /// fewer partitions must report the missing one.
            /// </summary>
            public void Scan(params DriveInf[] Drives) {
                InsertDevices(Drives.ToList());
                RemoveDevices(Drives.ToList());
            }
        }

        /// <summary>
        /// The caption the tests give their players; the first test expects a disk with another
        /// caption to be ignored.
        /// </summary>
        private const string Player = "ACTIONS HS USB FlashDisk USB Device";
        /// <summary>
        /// Disk 1 on E: has 67108864 bytes and disk 2 on F: has 134217728; both are removable and
        /// share the caption.
        /// </summary>
        private const string DiskE = "1|" + Player + "|AC0001|removable|67108864|E";
        private const string DiskF = "2|" + Player + "|AC0002|removable|134217728|F";
        private readonly string OldDirectory = Directory.GetCurrentDirectory();
        /// <summary>
        /// A new random folder under the temp path, used as the current directory for the table and
        /// for the E: and F: folders.
        /// </summary>
        private readonly string Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly List<DeviceChangesEventArgs> Changes = new List<DeviceChangesEventArgs>();
        private readonly ScanLogic Logic = new ScanLogic();

        public LogicTests() {
            Directory.CreateDirectory(Root);
            Directory.SetCurrentDirectory(Root);
            Logic.OnDeviceChanged += (sender, e) => Changes.Add(e);
        }

        public void Dispose() {
            // The current directory is restored first, so the delete doesn't remove the directory
            // the process is standing in.
            Directory.SetCurrentDirectory(OldDirectory);
            Directory.Delete(Root, true);
        }

        private static void WriteTable(params string[] Lines) {
            File.WriteAllLines("usb-disks.txt", Lines);
        }

        /// <summary>
        /// Creates a zero-filled file of Length bytes under Root, with its folders, so the sizes in
        /// the asserts are exact.
        /// </summary>
        private FileInfo MakeFile(string Name, int Length) {
            string FullName = Path.Combine(Root, Name);
            Directory.CreateDirectory(Path.GetDirectoryName(FullName));
            File.WriteAllBytes(FullName, new byte[Length]);
            return new FileInfo(FullName);
        }

        /// <summary>
        /// Finds E: and F: from the table and ticks both in one call, by disk device ID and drive
        /// letter.
        /// </summary>
        private void FindAndSelectBothPlayers() {
            WriteTable(DiskE, DiskF);
            Logic.RefreshDevices();
            Logic.SetDrives(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>(@"\\.\PHYSICALDRIVE1", "E:"),
                new KeyValuePair<string, string>(@"\\.\PHYSICALDRIVE2", "F:")
            }, true);
        }

        [Fact]
        public void RefreshDevicesReportsPlayersAddedAndRemoved() {
            // Disk 3 has another caption and disk 4 is fixed, and the test expects neither to be
            // reported. Taking E out of the table must then report only AC0001 as removed.
            WriteTable(DiskE, DiskF, "3|Other USB Stick|XX0003|removable|67108864|G", "4|" + Player + "|AC0004|fixed|67108864|H");
            Logic.RefreshDevices();
            Assert.Equal(new[] { "E:", "F:" }, Changes.Select(C => C.Partition.DriveMap));
            Assert.All(Changes, C => Assert.Equal(DeviceStatus.Added, C.Status));

            Changes.Clear();
            WriteTable(DiskF);
            Logic.RefreshDevices();
            DeviceChangesEventArgs Removed = Assert.Single(Changes);
            Assert.Equal(DeviceStatus.Removed, Removed.Status);
            Assert.Equal("AC0001", Removed.Device.SerialNumber);
        }

        [Fact]
        public void RefreshDevicesReportsThePartitionThatLeavesADriveThatStays() {
            // The same drive ID and serial, first with partitions 0 and 1, then with 0 alone: only
            // partition 1 is expected to be reported removed.
            Logic.Scan(DriveWithPartitions(0, 1));
            Changes.Clear();
            Logic.Scan(DriveWithPartitions(0));
            DeviceChangesEventArgs Removed = Assert.Single(Changes);
            Assert.Equal(1, Removed.Partition.DiskIndex);
        }

        private static DriveInf DriveWithPartitions(params long[] DiskIndexes) {
            return new DriveInf { ID = "1", SerialNumber = "AC0001", Partitions = DiskIndexes.Select(Index => new Partition { DiskIndex = Index }).ToList() };
        }

        [Fact]
        public void SpaceIsTheSmallestSelectedPlayerAndTheListedFiles() {
            WriteTable(DiskE, DiskF);
            Logic.RefreshDevices();
            // Ticking F alone gives its 134217728 bytes; ticking E as well drops the total to E's
            // 67108864, the smaller ticked player.
            Logic.SetDrive(@"\\.\PHYSICALDRIVE2", "F:", true);
            Assert.Equal(134217728UL, Logic.TotalDiskSpace);
            Logic.SetDrive(@"\\.\PHYSICALDRIVE1", "E:", true);
            Assert.Equal(67108864UL, Logic.TotalDiskSpace);

            // An empty list already counts some bytes, and a 1000-byte file adds exactly 1000.
            // Once a folder is listed, the count is expected to be the file alone, 1000.
            ulong Placeholder = Logic.OccupiedDiskSpace;
            Assert.True(Placeholder > 0);
            Logic.AddFile(new ListFileInfoItem(MakeFile("song.mp3", 1000)));
            Assert.Equal(Placeholder + 1000, Logic.OccupiedDiskSpace);
            Logic.AddFile(new ListFileInfoItem(new DirectoryInfo(Root), Directory.GetParent(Root)));
            Assert.Equal(1000UL, Logic.OccupiedDiskSpace);
        }

        [Fact]
        public void IsValidNeedsAFileAPlayerAndRoom() {
            // A 60000-byte player. A listed folder alone is valid once the player is ticked, and a
            // 60001-byte file then can't fit.
            WriteTable("1|" + Player + "|AC0001|removable|60000|E");
            Logic.RefreshDevices();
            Logic.AddFile(new ListFileInfoItem(new DirectoryInfo(Root), Directory.GetParent(Root)));
            Assert.False(Logic.IsValid);
            Logic.SetDrive(@"\\.\PHYSICALDRIVE1", "E:", true);
            Assert.True(Logic.IsValid);

            Logic.AddFile(new ListFileInfoItem(MakeFile("long.mp3", 60001)));
            Assert.False(Logic.IsValid);

            // After the switch to WAV the occupied size is below the total, yet the test expects
            // IsValid to stay false.
            Logic.ProjectType = ProjectType.WAV;
            Assert.True(Logic.OccupiedDiskSpace < Logic.TotalDiskSpace);
            Assert.False(Logic.IsValid);
        }

        [Fact]
        public void ExecuteFormatsAndFillsEverySelectedPlayer() {
            FindAndSelectBothPlayers();
            // E: gets an old file that the format must clear. F: has no folder until the format
            // creates one.
            Directory.CreateDirectory("E:");
            File.WriteAllText(Path.Combine("E:", "old.txt"), "old");
            List<int> Progress = new List<int>();
            // Progress may arrive from other threads, so adds are locked.
            Logic.OnProgressChanged += (sender, e) => { lock (Progress) Progress.Add(e.Progress); };
            Logic.AddFile(new ListFileInfoItem(MakeFile("loose.mp3", 10)));

            Logic.Execute();
            Assert.Equal(100, Progress.Last());
            foreach (string Drive in new[] { "E:", "F:" }) {
                // Each player ends with the loose file and a filler, 00010_001.mp3. The test
                // expects the filler's length to be the occupied size less the 10-byte file.
                Assert.Equal(new[] { "00010_001.mp3", "loose.mp3" }, Directory.GetFiles(Drive).Select(Path.GetFileName).OrderBy(N => N));
                Assert.Equal((long)Logic.OccupiedDiskSpace - 10, new FileInfo(Path.Combine(Drive, "00010_001.mp3")).Length);
            }

            // Second run: a file in music, then music/Album and music itself, all relative to
            // Root.
            DirectoryInfo Album = new DirectoryInfo(Path.Combine(Root, "music", "Album"));
            Album.Create();
            Logic.AddFiles(new List<ListFileInfoItem> {
                new ListFileInfoItem(MakeFile(Path.Combine("music", "a.mp3"), 20), Album.Parent.Parent),
                new ListFileInfoItem(Album, Album.Parent.Parent),
                new ListFileInfoItem(Album.Parent, Album.Parent.Parent)
            });
            WorkerArgs Args = Logic.Execute();
            // Execute is expected to return the items with each folder before what lies under it,
            // and each item's ToString gives just its name. Once a folder is listed, the filler is
            // gone from the players.
            Assert.Equal(new[] { "loose.mp3", "music", "music/a.mp3", "music/Album" },
                Args.Items.Select(I => (I.FileInfoItem ?? (FileSystemInfo)I.DirInfoItem).FullName.Substring(Root.Length + 1).Replace('\\', '/')));
            Assert.Equal(new[] { "loose.mp3", "music", "a.mp3", "Album" }, Args.Items.Select(I => I.ToString()));
            foreach (string Drive in new[] { "E:", "F:" }) {
                Assert.Equal(new[] { "loose.mp3" }, Directory.GetFiles(Drive).Select(Path.GetFileName));
                Assert.True(File.Exists(Path.Combine(Drive, "music", "a.mp3")));
                Assert.True(Directory.Exists(Path.Combine(Drive, "music", "Album")));
            }
        }

        [Fact]
        public void APlayerPulledOutBeforeExecuteFailsAlone() {
            FindAndSelectBothPlayers();
            Logic.AddFile(new ListFileInfoItem(MakeFile("loose.mp3", 10)));
            List<Exception> Errors = new List<Exception>();
            Logic.OnFormatError += (sender, e) => { lock (Errors) Errors.Add(e.GetException()); };
            // The table is rewritten without F after both players are ticked, so no volume answers
            // for F: when Execute formats.
            WriteTable(DiskE);

            WorkerArgs Args = Logic.Execute();
            Assert.Single(Errors);
            // One format error, F marked failed and E still written. The F: folder is never made,
            // because the format that would create it never runs.
            Assert.Equal(new[] { false, true }, Args.Partitions.Select(P => P.HasError));
            Assert.True(File.Exists(Path.Combine("E:", "loose.mp3")));
            Assert.False(Directory.Exists("F:"));
        }

        [Fact]
        public void SysFileViewRaisesAnEventWhenThePlayersChange() {
            // The watcher polls the table about every 200 ms, so rewriting it with F added should
            // raise the event well within the 5-second wait.
            WriteTable(DiskE);
            SysFileView View = new SysFileView();
            try {
                ManualResetEvent Arrived = new ManualResetEvent(false);
                View.OnEventArrivedEvent += (sender, e) => Arrived.Set();
                WriteTable(DiskE, DiskF);
                Assert.True(Arrived.WaitOne(5000));
            } finally {
                // Stops the polling thread even when the wait fails.
                View.Dispose();
            }
        }
    }
}
