/*
 * Builds the player-filling window in code and wires it to a Logic instance, which keeps the
 * players, the file list and the sizes. The window's lists mirror the logic: ticking a player,
 * adding or removing rows and picking a type each call into Logic, while Logic's events refill the
 * player list, the space label and the progress bar. Start checks Logic.IsValid, then runs
 * Logic.Execute on a BackgroundWorker. The result for each partition, and the format errors
 * gathered during the run, are shown together in one message box. The player list is loaded when
 * the form loads and again whenever the SysFileView watcher reports a change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MPPlayer.BL;

namespace MPPlayer {
    /// <summary>
    /// The main window, laid out in code: the players, the project type, the file list, the space
    /// left and Start.
    /// </summary>
    public class MainForm : Form {
        // A list row: what it stands for, and the text it shows.
        private class Row<T> {
            /// <summary>
            /// The object behind the row; the ItemCheck, Remove and device-removal handlers read it
            /// back from the list item.
            /// </summary>
            public T Item;
            public string Text;
            /// <summary>
            /// A list box draws an item by its ToString, so the row shows Text.
            /// </summary>
            public override string ToString() { return Text; }
        }

        /// <summary>
        /// Holds the players, the ticked drives, the file list and the sizes; the controls'
        /// handlers read and write through it.
        /// </summary>
        private readonly Logic Logic = new Logic();
        /// <summary>
        /// Format error messages from one run. OnFormatError can fire off the UI thread, so adds
        /// are locked. StartClick clears the list before each run.
        /// </summary>
        private readonly List<string> Errors = new List<string>();
        private readonly BackgroundWorker Worker = new BackgroundWorker();
        /// <summary>
        /// Made in Load and disposed in FormClosed.
        /// </summary>
        private SysFileView View;

        private readonly CheckedListBox Players = new CheckedListBox { Dock = DockStyle.Left, Width = 200, CheckOnClick = true, IntegralHeight = false };
        private readonly ListBox Files = new ListBox { Dock = DockStyle.Fill, SelectionMode = SelectionMode.MultiExtended, IntegralHeight = false };
        private readonly ComboBox ProjectTypes = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
        private readonly Label Space = new Label { AutoSize = true, Margin = new Padding(8, 8, 3, 3) };
        private readonly ProgressBar Progress = new ProgressBar { Dock = DockStyle.Bottom };
        private readonly FlowLayoutPanel TopBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        private readonly FlowLayoutPanel FileBar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        private readonly Button StartButton;

        public MainForm() {
            Text = "MPPlayer";
            ClientSize = new System.Drawing.Size(720, 400);
            // WinForms docks the last control in the collection first. So TopBar and Progress span
            // the full width, FileBar sits just above Progress, Players takes the left of what
            // remains, and Files, added first, fills the rest.
            Controls.AddRange(new Control[] { Files, Players, FileBar, Progress, TopBar });

            TopBar.Controls.Add(new Label { Text = "Project type:", AutoSize = true, Margin = new Padding(3, 8, 3, 3) });
            TopBar.Controls.Add(ProjectTypes);
            // Kept so that Start can be disabled while the worker runs and enabled again when it
            // finishes.
            StartButton = AddButton(TopBar, "Start", StartClick);
            // Abort only raises Logic.IsAbort; the worker and the Start button are left as they
            // are.
            AddButton(TopBar, "Abort", (sender, e) => Logic.IsAbort = true);
            AddButton(FileBar, "Add files...", AddFilesClick);
            AddButton(FileBar, "Add folder...", AddFolderClick);
            AddButton(FileBar, "Remove", RemoveClick);
            // Clear empties the logic's list and the rows together, then has the logic recompute
            // the space shown.
            AddButton(FileBar, "Clear", (sender, e) => { Logic.ClearFiles(); Files.Items.Clear(); Logic.RefreshFreeSpace(); });
            FileBar.Controls.Add(Space);

            Logic.OnDeviceChanged += (sender, e) => {
                // A 67108864-byte partition on E: gives the row "E: (64 MB)". A removed player's
                // row is found by its partition, and First throws if no row matches.
                if (e.Status == DeviceStatus.Added)
                    Players.Items.Add(new Row<DeviceChangesEventArgs> { Item = e, Text = string.Format("{0} ({1:N0} MB)", e.Partition.DriveMap, e.Partition.Size / 1048576) });
                else
                    Players.Items.Remove(Players.Items.Cast<Row<DeviceChangesEventArgs>>().First(Row => Row.Item.Partition == e.Partition));
            };
            // ItemCheck fires before the box changes its state, so the new state comes from
            // e.NewValue.
            Players.ItemCheck += (sender, e) => {
                DeviceChangesEventArgs Player = ((Row<DeviceChangesEventArgs>)Players.Items[e.Index]).Item;
                Logic.SetDrive(Player.Device.Name, Player.Partition.DriveMap, e.NewValue == CheckState.Checked);
            };
            // Bytes are shown as whole KB by integer division, so 1000 bytes shows as 0 KB.
            Logic.OnAvailableSizeChanged += (sender, e) => Space.Text = string.Format("Total {0:N0} KB, needed {1:N0} KB, available {2:N0} KB",
                e.TotalDiskSpace / 1024, e.OccupiedDiskSpace / 1024, e.AvailableDiskSpace / 1024);
            // Progress can be reported while Execute runs on the worker's thread, so the update is
            // marshalled to the UI thread. It is clamped to 100, the bar's default Maximum.
            Logic.OnProgressChanged += (sender, e) => BeginInvoke((Action)(() => Progress.Value = Math.Min(100, e.Progress)));
            Logic.OnFormatError += (sender, e) => { lock (Errors) Errors.Add(e.GetException().Message); };

            // The items are the boxed enum values, so SelectedItem casts straight back to
            // ProjectType.
            ProjectTypes.Items.AddRange(Enum.GetValues(typeof(ProjectType)).Cast<object>().ToArray());
            // The file pattern follows the type, so a type change drops the listed rows and has
            // the space recomputed.
            ProjectTypes.SelectedIndexChanged += (sender, e) => {
                Logic.ProjectType = (ProjectType)ProjectTypes.SelectedItem;
                Files.Items.Clear();
                Logic.RefreshFreeSpace();
            };
            // Setting the index fires the handler above, so the logic starts on the first type,
            // MP3, and the space label gets filled.
            ProjectTypes.SelectedIndex = 0;

            // Execute runs on a pool thread, and its WorkerArgs become e.Result.
            Worker.DoWork += (sender, e) => e.Result = Logic.Execute();
            // This runs back on the UI thread. When Execute threw, e.Result is not read, since
            // reading it would rethrow; only the error message is shown. Otherwise each partition
            // gives a line such as "E: written" or "F: failed", followed by the collected format
            // errors.
            Worker.RunWorkerCompleted += (sender, e) => {
                StartButton.Enabled = true;
                IEnumerable<string> Report = e.Error != null ? new[] { e.Error.Message }
                    : ((WorkerArgs)e.Result).Partitions.Select(P => P.DriveMap + (P.HasError ? " failed" : " written"));
                MessageBox.Show(this, string.Join(Environment.NewLine, Report.Concat(Errors)), Text);
            };

            // The window handle exists by Load, which BeginInvoke needs. Watcher events arrive on
            // the watcher's own thread, so the device refresh is posted to the UI thread.
            Load += (sender, e) => {
                Logic.RefreshDevices();
                View = new SysFileView();
                View.OnEventArrivedEvent += (s, a) => BeginInvoke((Action)Logic.RefreshDevices);
            };
            FormClosed += (sender, e) => View.Dispose();
        }

        /// <summary>
        /// Adds a button sized to its text to a bar and returns it, so the caller can keep it.
        /// </summary>
        private static Button AddButton(FlowLayoutPanel Bar, string Text, EventHandler Click) {
            Button Button = new Button { Text = Text, AutoSize = true };
            Button.Click += Click;
            Bar.Controls.Add(Button);
            return Button;
        }

        /// <summary>
        /// The file mask for the current type: MP3 gives "*.mp3".
        /// </summary>
        private string Pattern {
            get { return "*." + Logic.ProjectType.ToString().ToLower(); }
        }

        /// <summary>
        /// For example, with RelativeDir D:\Music, the file D:\Music\Album\a.mp3 shows as
        /// "Album\a.mp3".
        /// </summary>
        private void AddFiles(List<ListFileInfoItem> Items) {
            // A row shows the path below RelativeDir, not only the name that ListFileInfoItem.ToString gives.
            foreach (ListFileInfoItem Item in Items)
                Files.Items.Add(new Row<ListFileInfoItem> { Item = Item,
                    Text = (Item.FileInfoItem ?? (FileSystemInfo)Item.DirInfoItem).FullName.Substring(Item.RelativeDir.FullName.Length).TrimStart(Path.DirectorySeparatorChar) });
            Logic.AddFiles(Items);
        }

        private void AddFilesClick(object sender, EventArgs e) {
            // For MP3 the filter reads "MP3 files|*.mp3", so the dialog lists only files of the
            // current type.
            using (OpenFileDialog Dialog = new OpenFileDialog { Multiselect = true, Filter = string.Format("{0} files|{1}", Logic.ProjectType, Pattern) }) {
                if (Dialog.ShowDialog(this) == DialogResult.OK)
                    AddFiles(Dialog.FileNames.Select(Name => new ListFileInfoItem(new FileInfo(Name))).ToList());
            }
        }

        // The chosen folder, every folder under it and its files of the project type, each relative
        // to the chosen folder's parent, so that the folder is rebuilt under its own name.
        private void AddFolderClick(object sender, EventArgs e) {
            using (FolderBrowserDialog Dialog = new FolderBrowserDialog()) {
                if (Dialog.ShowDialog(this) != DialogResult.OK) return;
                DirectoryInfo Folder = new DirectoryInfo(Dialog.SelectedPath);
                // The chosen folder goes first, so it is rebuilt even when it holds no matching
                // file. Its subfolders follow, empty ones included, and then only the files that
                // match Pattern.
                List<ListFileInfoItem> Items = new List<ListFileInfoItem> { new ListFileInfoItem(Folder, Folder.Parent) };
                Items.AddRange(Folder.GetDirectories("*", SearchOption.AllDirectories).Select(Dir => new ListFileInfoItem(Dir, Folder.Parent)));
                Items.AddRange(Folder.GetFiles(Pattern, SearchOption.AllDirectories).Select(File => new ListFileInfoItem(File, Folder.Parent)));
                AddFiles(Items);
            }
        }

        private void RemoveClick(object sender, EventArgs e) {
            // The selection is copied first, since removing rows changes SelectedItems while it is
            // being read.
            List<Row<ListFileInfoItem>> Rows = Files.SelectedItems.Cast<Row<ListFileInfoItem>>().ToList();
            foreach (Row<ListFileInfoItem> Row in Rows)
                Files.Items.Remove(Row);
            Logic.RemoveFiles(Rows.Select(Row => Row.Item).ToList());
        }

        private void StartClick(object sender, EventArgs e) {
            // An invalid state gets one reason, checked in order: no rows, then no ticked player,
            // and otherwise the files don't fit.
            if (!Logic.IsValid) {
                MessageBox.Show(this, Files.Items.Count == 0 ? "List a file or a folder first."
                    : !Logic.IsDeviceSelected ? "Tick a player first." : "The files don't fit on the smallest ticked player.", Text);
                return;
            }
            // Errors from an earlier run are dropped, so the report lists only this run's. Start
            // stays off until RunWorkerCompleted, since RunWorkerAsync throws on a busy worker.
            Errors.Clear();
            StartButton.Enabled = false;
            Worker.RunWorkerAsync();
        }
    }
}
