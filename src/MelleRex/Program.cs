/*
 * Shows a window that lists ready removable and fixed drives other than the system drive, lets the
 * user choose a full fill check or a 1 GB speed check, and runs a Tester on a background thread.
 * Start sizes the run and builds the Tester with two callbacks: a cancel check that reads the
 * shared _cancel flag and a progress report that is passed to the UI thread. The worker writes,
 * may pause so the user can replug the device, verifies, and then deletes the test folder. Its
 * completion callback re-enables the controls through Busy, fills in the verdict through
 * ShowResult, and closes the window if a close was put off. Main also offers a headless self test
 * and a screenshot mode, chosen by command-line arguments.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MideRen;

namespace MelleRex
{
    public sealed class UsbCheckForm : Form
    {
        public const string Version = "1.0.0";

        /// <summary>
        /// Snapshot of one drive, taken when the list is loaded. Start later sizes the run from
        /// Free, so the value can be out of date if the device changes in between. ToString returns
        /// Text, which is what the combo box displays.
        /// </summary>
        private sealed class Item
        {
            public string Root;
            public string Text;
            public long Total;
            public long Free;
            public override string ToString() { return Text; }
        }

        /// <summary>
        /// The UI thread sets this flag (from the stop button or on closing) and the worker thread
        /// reads it through Tester.Cancelled and between phases, so it is volatile.
        /// </summary>
        private volatile bool _cancel;
        /// <summary>Set when the window was closed during a check; it closes once the test files are deleted.</summary>
        private bool _closeWhenDone;
        private readonly ComboBox _drives = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 380 };
        private readonly ComboBox _mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 330 };
        private readonly Button _go = Ui.Btn("검사 시작", true);
        private readonly Button _stop = Ui.Btn("중지");
        private readonly Button _reload = Ui.Btn("새로 고침");
        /// <summary>
        /// With a Maximum of 1000, progress fractions map to steps of one per mille; the progress
        /// callback multiplies by 1000 and clamps the result.
        /// </summary>
        private readonly ProgressBar _bar = new ProgressBar { Dock = DockStyle.Fill, Maximum = 1000 };
        private readonly Label _status = new Label { AutoSize = true, ForeColor = Ui.Soft };
        private readonly Label _verdict = new Label { AutoSize = false, Dock = DockStyle.Top, Height = 48, Font = Ui.MakeFont(15, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
        private readonly TextBox _detail = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, BackColor = Ui.Bg, BorderStyle = BorderStyle.None, Font = Ui.MakeFont(10) };

        public UsbCheckForm()
        {
            Ui.Setup(this, "다고침 USB 진짜 용량 검사 " + Version + " (무료)", new Size(760, 600));
            MinimumSize = new Size(680, 520);
            LinkLabel upd = Ui.Header(this, "다고침 USB 진짜 용량 검사", "USB·SD카드가 적힌 용량만큼 진짜 저장되는지, 속도는 얼마인지 확인해요 · 무료 · 광고 없음");
            Label note = Ui.Note("빈 공간에만 검사용 파일을 썼다가 지워요. 들어 있는 파일은 건드리지 않지만, 중요한 파일은 미리 백업해 두면 더 안전해요.");

            // Five rows: the drive picker, the mode and buttons, a fixed 26-pixel progress bar,
            // the status line, and the result box, which takes the remaining height.
            TableLayoutPanel top = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20, 14, 20, 14), ColumnCount = 1, RowCount = 5 };
            top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            top.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            top.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            FlowLayoutPanel driveRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false };
            driveRow.Controls.AddRange(new Control[] { new Label { Text = "검사할 장치", AutoSize = true, Margin = new Padding(0, 8, 8, 0) }, _drives, _reload });

            FlowLayoutPanel modeRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false, Padding = new Padding(0, 6, 0, 6) };
            _mode.Items.AddRange(new object[] { "전체 검사 (빈 공간 전부 · 가짜 용량 판별)", "속도만 재기 (1GB만 쓰고 읽기)" });
            // Index 0 is the full check; Start treats any other index as the speed-only check.
            _mode.SelectedIndex = 0;
            modeRow.Controls.AddRange(new Control[] { new Label { Text = "검사 방법", AutoSize = true, Margin = new Padding(0, 8, 8, 0) }, _mode, _go, _stop });
            // Stop starts disabled. Its Enabled state doubles as the "check running" flag that the
            // closing handler tests.
            _stop.Enabled = false;

            FlowLayoutPanel statusRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 4) };
            statusRow.Controls.Add(_status);

            Panel box = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 6, 14, 10), BackColor = Ui.Bg };
            box.Controls.Add(_detail);
            box.Controls.Add(_verdict);

            top.Controls.Add(driveRow, 0, 0);
            top.Controls.Add(modeRow, 0, 1);
            top.Controls.Add(_bar, 0, 2);
            top.Controls.Add(statusRow, 0, 3);
            top.Controls.Add(box, 0, 4);
            // Docking runs from the last child to the first, so the header bar docks first, the
            // note sits below it at index 1, and the table at index 0 fills what is left.
            Controls.Add(top); Controls.Add(note); top.BringToFront();
            Controls.SetChildIndex(note, 1);

            _verdict.Text = "검사 결과가 여기에 나와요";
            _verdict.ForeColor = Ui.Soft;
            _detail.Text =
                "· 가짜 용량 USB는 일정 용량을 넘으면 앞에 쓴 내용을 덮어써서, 사진·영상이 나중에 깨져요.\r\n" +
                "· 전체 검사는 장치 크기와 속도에 따라 수십 분~몇 시간 걸려요. 64GB USB 2.0이면 1시간 넘게 걸릴 수 있어요.\r\n" +
                "· 쓰기가 끝나면 USB를 뺐다가 다시 꽂으라고 안내해요. 컴퓨터 메모리에 남은 내용이 아니라 장치에서 직접 읽어 확인하기 위해서예요.";

            _reload.Click += delegate { LoadDrives(); };
            _go.Click += delegate { Start(); };
            // Stop only raises the flag. The worker notices it at the next block or file and still
            // runs Cleanup.
            _stop.Click += delegate { _cancel = true; };
            // Closing during a check stops it first, so the worker can still delete its test files.
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                if (_stop.Enabled) { _cancel = _closeWhenDone = true; e.Cancel = true; }
            };
            // The drive list is built, and the update check started, only once the window is
            // shown, so the handle already exists for the BeginInvoke calls they rely on.
            Shown += delegate { LoadDrives(); Ui.CheckUpdate(this, upd, "usbcheck", Version); };
        }

        /// <summary>
        /// Rebuilds the list from scratch. The empty catch skips any drive whose properties throw,
        /// for example one removed during the scan. If no drive is left, the start button stays
        /// disabled until a reload finds one.
        /// </summary>
        private void LoadDrives()
        {
            _drives.Items.Clear();
            // Appending a separator before GetPathRoot gives the root of the system directory,
            // such as C:\, in the same form as DriveInfo.Name, so the two can be compared
            // directly.
            string sysroot = Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar);
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                try
                {
                    if (!d.IsReady) continue;
                    if (d.Name.Equals(sysroot, StringComparison.OrdinalIgnoreCase)) continue; /* 윈도우 디스크는 제외 */
                    // Only Removable and Fixed drives are offered; Fixed covers added or external
                    // disks, which get a different label.
                    if (d.DriveType != DriveType.Removable && d.DriveType != DriveType.Fixed) continue;
                    string kind = d.DriveType == DriveType.Removable ? "USB·메모리카드" : "외장·추가 디스크";
                    _drives.Items.Add(new Item
                    {
                        Root = d.Name, Total = d.TotalSize, Free = d.AvailableFreeSpace,
                        Text = d.Name.TrimEnd('\\') + "  " + (d.VolumeLabel.Length > 0 ? d.VolumeLabel : "이름 없음")
                             + " · " + Ui.Size(d.TotalSize) + " (빈 공간 " + Ui.Size(d.AvailableFreeSpace) + ") · " + kind
                    });
                }
                catch { }
            }
            if (_drives.Items.Count == 0)
            {
                _status.Text = "검사할 USB·메모리카드가 없어요. 꽂은 뒤 '새로 고침'을 눌러 주세요.";
                _go.Enabled = false;
                return;
            }
            _drives.SelectedIndex = 0;
            _go.Enabled = true;
            _status.Text = "";
        }

        /// <summary>
        /// While b is true only Stop is enabled, which also keeps a second Start from being clicked
        /// during a run.
        /// </summary>
        private void Busy(bool b)
        {
            _go.Enabled = _drives.Enabled = _reload.Enabled = _mode.Enabled = !b;
            _stop.Enabled = b;
            UseWaitCursor = b;
        }

        private void Start()
        {
            Item it = _drives.SelectedItem as Item;
            if (it == null) return;
            bool full = _mode.SelectedIndex == 0;
            // Both modes leave 8 MB of free space untouched. Example: with 1000 MB free, the full
            // check plans 992 MB and the speed check plans min(1024 MB, 992 MB) = 992 MB.
            long planned = full ? (it.Free - 8L * 1024 * 1024) : Math.Min(1024L * 1024 * 1024, it.Free - 8L * 1024 * 1024);
            // Rounding down to whole 1 MB blocks keeps WritePhase, which writes only full blocks,
            // from going past Planned.
            planned = (planned / Tester.Block) * Tester.Block;
            // Plans under 64 MB are refused. This includes negative plans, which arise when less
            // than 8 MB is free.
            if (planned < 64L * 1024 * 1024)
            {
                MessageBox.Show(this, "빈 공간이 너무 적어서 검사할 수 없어요(64MB 이상 필요).", Text);
                return;
            }
            if (full && MessageBox.Show(this, it.Root + " 빈 공간 " + Ui.Size(planned) + "를 채워서 검사해요.\n" +
                    "장치에 따라 오래 걸릴 수 있어요. 진행할까요?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            // All test files go into one folder on the drive root, so Cleanup can remove them with
            // a single recursive delete.
            Tester t = new Tester { Dir = Path.Combine(it.Root, "다고침검사_지워도됨"), Planned = planned, Cancelled = delegate { return _cancel; } };
            // Progress is raised on the worker thread, and BeginInvoke posts the update to the UI
            // thread without blocking the writing. The fraction is clamped to 0..1000 after
            // scaling, so the bar value always stays within range.
            t.Progress = delegate(string m, double f)
            {
                BeginInvoke(new Action(delegate()
                {
                    _status.Text = m;
                    _bar.Value = (int)Math.Max(0d, Math.Min(1000d, f * 1000d));
                }));
            };
            // The flag is reset before the worker starts, so a stop pressed during an earlier run
            // does not cancel this one.
            _cancel = false;
            Busy(true);
            _verdict.Text = "검사 중…";
            _verdict.ForeColor = Ui.Ink;
            _detail.Text = "";

            // The worker runs write, the optional replug prompt, verify, then cleanup, in that
            // order. Cleanup runs even after a cancel, so the test files are deleted.
            System.Threading.Thread th = new System.Threading.Thread(delegate()
            {
                t.WritePhase();
                if (!_cancel && full)
                {
                    // Invoke blocks the worker until the user dismisses the message box, so
                    // verification starts only after they confirm.
                    Invoke(new Action(delegate()
                    {
                        MessageBox.Show(this,
                            "쓰기가 끝났어요.\n\n정확하게 확인하려면 지금 USB를 '하드웨어 안전 제거' 후 뺐다가 다시 꽂고 '확인'을 눌러 주세요.\n(그냥 '확인'을 눌러도 검사는 진행돼요)",
                            Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }));
                }
                if (!_cancel)
                {
                    // After a replug the drive can take time to reappear. The worker waits up to
                    // 20 seconds, one second at a time, for the test folder and then verifies
                    // either way.
                    for (int i = 0; i < 20 && !Directory.Exists(t.Dir); i++) System.Threading.Thread.Sleep(1000);
                    t.VerifyPhase();
                }
                t.Cleanup();
                // Busy(false) disables Stop before Close is called, so the FormClosing handler
                // lets this deferred close go through.
                BeginInvoke(new Action(delegate()
                {
                    Busy(false);
                    ShowResult(t, it, full);
                    if (_closeWhenDone) Close();
                }));
            });
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// Builds the verdict and detail text from the Tester counters and the drive snapshot. A
        /// cancelled run only reports that the files were removed. Otherwise the result is clean
        /// only when no byte was bad and no error was recorded.
        /// </summary>
        private void ShowResult(Tester t, Item it, bool full)
        {
            _bar.Value = 1000;
            var sb = new System.Text.StringBuilder();
            if (_cancel)
            {
                _verdict.Text = "검사를 중지했어요";
                _verdict.ForeColor = Ui.Soft;
                _status.Text = "검사용 파일은 지웠어요.";
                return;
            }
            // This is the space already in use before the test; the estimate below adds the byte
            // offset of the first bad block to it. Example: 10 GB in use with FirstBad at 20 GB
            // gives about 30 GB.
            long usable = it.Total - it.Free;
            if (t.Bad == 0 && t.Error == null)
            {
                _verdict.Text = full ? "✔ 정상이에요 - 적힌 용량만큼 진짜 저장돼요" : "✔ 쓰고 읽기 정상";
                _verdict.ForeColor = Ui.BrandDeep;
            }
            else
            {
                // Fake capacity is suspected only for a full check that has a first bad offset,
                // some good data, and more bad bytes than Good / 20. Example: 30 GB good and 2 GB
                // bad gives 2 > 1.5, so it is flagged. Any other failure is reported as corrupted
                // data.
                _verdict.Text = full && t.FirstBad >= 0 && t.Good > 0 && t.Bad > t.Good / 20
                    ? "✖ 가짜 용량이 의심돼요" : "✖ 저장한 내용이 깨져 나와요";
                _verdict.ForeColor = Ui.Danger;
                // FirstBad stays -1 when nothing mismatched, such as after a write error alone,
                // and Math.Max then keeps the estimate at the space in use.
                sb.AppendLine("· 진짜로 쓸 수 있는 용량(추정): 약 " + Ui.Size(usable + Math.Max(0, t.FirstBad)) + "  (적힌 용량 " + Ui.Size(it.Total) + ")");
                sb.AppendLine("· 깨진 영역: " + Ui.Size(t.Bad) + (t.FirstBad >= 0 ? " · " + Ui.Size(t.FirstBad) + "부터" : ""));
                sb.AppendLine("· 판매처에 반품·환불을 요청하세요. 계속 쓰면 사진·영상이 나중에 깨질 수 있어요.");
            }
            if (t.Error != null) sb.AppendLine("· " + t.Error);
            sb.AppendLine("· 검사한 용량: " + Ui.Size(t.Written) + " · 정상 " + Ui.Size(t.Good));
            sb.AppendLine("· 쓰기 속도: " + t.WriteMBs.ToString("0.0") + " MB/s · 읽기 속도: " + t.ReadMBs.ToString("0.0") + " MB/s");
            // Speed bands: under 8 MB/s is slow, under 40 MB/s is normal, and anything else is
            // fast.
            sb.AppendLine("· 속도 참고: " + (t.WriteMBs < 8 ? "느린 편(USB 2.0·저가 메모리 수준). 큰 영상 복사에는 오래 걸려요." :
                           t.WriteMBs < 40 ? "보통이에요." : "빨라요(USB 3.0 이상 수준)."));
            sb.AppendLine("· 검사용 파일은 모두 지웠어요.");
            _detail.Text = sb.ToString();
            _status.Text = "검사 끝";
        }
    }

    /// <summary>
    /// The entry point picks one of three modes from the arguments: a headless self test, a
    /// screenshot run, or the normal window.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The self test takes a folder and an output file path and never creates the window.
            if (args.Length >= 3 && args[0] == "--selftest")
            {
                // Headless end-to-end test: write, verify, then corrupt one file and verify again.
                var t = new Tester { Dir = args[1], Planned = 96L * 1024 * 1024 };
                // 96 MB is below FileSize, so this run writes a single file of 96 one-megabyte
                // blocks.
                t.WritePhase(); t.VerifyPhase();
                string firstRun = "write " + t.Written + " good " + t.Good + " bad " + t.Bad
                    + " w " + t.WriteMBs.ToString("0") + "MB/s r " + t.ReadMBs.ToString("0") + "MB/s";
                // Flip two bytes in the first file and re-verify.
                string firstFile = Directory.GetFiles(args[1], "*.dgt").First();
                using (var fs = new FileStream(firstFile, FileMode.Open))
                {
                    // 41943140 is 40 × 1048576 + 100, so the two bytes land 100 bytes into block
                    // index 40. The re-verify should then report one bad 1 MB block with FirstBad
                    // at 41943040.
                    fs.Position = 41943140;
                    fs.WriteByte(0x55); fs.WriteByte(0xAA);
                }
                // A new Tester starts with zeroed counters. Written is copied in so that the
                // missing-byte count and the progress total match the first run.
                var t2 = new Tester { Dir = args[1], Planned = t.Planned, Written = t.Written };
                t2.VerifyPhase();
                File.WriteAllText(args[2], firstRun + "\r\ncorrupted: good " + t2.Good + " bad " + t2.Bad
                    + " firstBad " + t2.FirstBad);
                // t.Cleanup deletes the folder given on the command line along with everything in
                // it.
                t.Cleanup(); return;
            }
            if (args.Length >= 2 && args[0] == "--shot")
            {
                var f = new UsbCheckForm();
                // Shot only hooks the Shown event, so it has to be called before Application.Run
                // shows the form.
                Shot(f, args[1]);
                Application.Run(f);
                return;
            }
            Application.Run(new UsbCheckForm());
        }

        // Once the window is shown, wait briefly, save a screenshot of the window
        // (via DrawToBitmap), and exit.
        internal static void Shot(Form f, string png)
        {
            f.StartPosition = FormStartPosition.Manual;
            f.Location = new Point(-4000, -4000); // keep it off-screen
            f.ShowInTaskbar = false;
            f.Shown += delegate
            {
                // The 1.8-second timer gives the form time to lay out and load the drive list
                // before the capture. Stopping it on the first tick makes the capture happen once.
                var t = new Timer { Interval = 1800 };
                t.Tick += delegate
                {
                    t.Stop();
                    using (var bmp = new Bitmap(f.Width, f.Height))
                    {
                        f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                        bmp.Save(png);
                    }
                    Application.Exit();
                };
                t.Start();
            };
        }
    }
}
