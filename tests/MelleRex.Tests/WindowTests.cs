/*
 * Drives UsbCheckForm and Tester the way a user would, reaching private fields, nested types and
 * methods by reflection to add drives and read labels. Read-back tests write 64 blocks to a
 * temporary folder, damage the data in chosen ways, verify it and check the verdict. Other tests
 * check that stopping or closing removes the test files, that the drive list leaves out the system
 * root, and that the built program's self-test and screenshot modes work.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MelleRex.Tests
{
    /// <summary>Tests that open windows, in one collection so that they never run in parallel.</summary>
    [Collection("Windows")]
    public class WindowTests
    {
        const BindingFlags AnyInstanceMember = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;

        static T Get<T>(object o, string field) { return (T)o.GetType().GetField(field, AnyInstanceMember).GetValue(o); }

        /// <summary>
        /// Each call gives a new, unique path under the temp folder and does not create it, so
        /// tests never share a folder.
        /// </summary>
        static string TempDir() { return Path.Combine(Path.GetTempPath(), "melle_" + Guid.NewGuid().ToString("N")); }

        /// <summary>A drive-list entry, as LoadDrives makes one.</summary>
        static object Item(string root, long total, long free)
        {
            // Item is a private nested type, so it is built through its non-public constructor,
            // and its public fields Root, Total and Free are then set one by one.
            object item = Activator.CreateInstance(typeof(UsbCheckForm).GetNestedType("Item", BindingFlags.NonPublic), true);
            item.GetType().GetField("Root").SetValue(item, root);
            item.GetType().GetField("Total").SetValue(item, total);
            item.GetType().GetField("Free").SetValue(item, free);
            return item;
        }

        /// <summary>Shows the result for a drive of 300 MB with 250 MB free, as Start does after a check.</summary>
        static void ShowResult(UsbCheckForm form, Tester t, bool full)
        {
            object item = Item("/mnt/usb/", 300L * Tester.Block, 250L * Tester.Block);
            typeof(UsbCheckForm).GetMethod("ShowResult", AnyInstanceMember).Invoke(form, new object[] { t, item, full });
        }

        [Theory]
        [InlineData("none", true, "✔ 정상이에요 - 적힌 용량만큼 진짜 저장돼요", "· 검사한 용량: 64 MB · 정상 64 MB")]
        [InlineData("none", false, "✔ 쓰고 읽기 정상", "· 속도 참고: ")]
        [InlineData("wrap", true, "✖ 가짜 용량이 의심돼요", "진짜로 쓸 수 있는 용량(추정): 약 110 MB")]
        [InlineData("wrap", false, "✖ 저장한 내용이 깨져 나와요", "· 깨진 영역: 4.0 MB · 60 MB부터")]
        [InlineData("corrupt", true, "✖ 저장한 내용이 깨져 나와요", "· 깨진 영역: 1.0 MB · 40 MB부터")]
        [InlineData("gone", true, "✖ 저장한 내용이 깨져 나와요", "· 깨진 영역: 64 MB · 0 B부터")]
        public void ReadBackGivesTheVerdict(string damage, bool full, string verdict, string detail)
        {
            // Plans 64 blocks. The damage below is placed at block offsets inside 0001.dgt.
            var t = new Tester { Dir = TempDir(), Planned = 64L * Tester.Block };
            t.WritePhase();
            string file = Path.Combine(t.Dir, "0001.dgt");
            byte[] data = File.ReadAllBytes(file);
            // A fake drive wraps around: from 60 MB on it gives back what was written at the start,
            // so 4 MB are bad, just over 5% of the 60 MB that are good.
            if (damage == "wrap") Buffer.BlockCopy(data, 0, data, 60 * Tester.Block, 4 * Tester.Block);
            // Flipping bits in one byte, 100 bytes into block 40, spoils only that block, which
            // gives the expected "1.0 MB" bad "from 40 MB".
            if (damage == "corrupt") data[40 * Tester.Block + 100] ^= 0x55;
            File.WriteAllBytes(file, data);
            // The drive came back without the test folder after re-plugging.
            if (damage == "gone") Directory.Delete(t.Dir, true);
            // With the folder deleted, every block counts as bad, so the detail reports all 64 MB
            // bad from 0 B.
            t.VerifyPhase();
            t.Cleanup();
            Assert.False(Directory.Exists(t.Dir));
            Assert.True(t.WriteMBs > 0);
            using (var form = new UsbCheckForm())
            {
                ShowResult(form, t, full);
                Assert.Equal(verdict, Get<Label>(form, "_verdict").Text);
                Assert.Contains(detail, Get<TextBox>(form, "_detail").Text);
            }
        }

        [Fact]
        public void StopEndsTheCheckAndDeletesTheTestFiles()
        {
            using (var form = new UsbCheckForm())
            {
                form.Show();
                // As Start does: only Stop is usable while a check runs.
                typeof(UsbCheckForm).GetMethod("Busy", AnyInstanceMember).Invoke(form, new object[] { true });
                var stop = Get<Button>(form, "_stop");
                var t = new Tester { Dir = TempDir(), Planned = 64L * Tester.Block };
                // The cancel hook clicks Stop once exactly 16 blocks are written and then returns
                // the form's _cancel field, so the write phase sees the stop only through the
                // form's own handler.
                t.Cancelled = delegate
                {
                    if (t.Written == 16L * Tester.Block) stop.PerformClick();
                    return Get<bool>(form, "_cancel");
                };
                t.WritePhase();
                t.Cleanup();
                // Stopping leaves Written at the 16 blocks counted when Stop was clicked, and
                // Cleanup still removes the folder.
                Assert.Equal(16L * Tester.Block, t.Written);
                Assert.False(Directory.Exists(t.Dir));
                ShowResult(form, t, true);
                Assert.Equal("검사를 중지했어요", Get<Label>(form, "_verdict").Text);
                Assert.Equal("검사용 파일은 지웠어요.", Get<Label>(form, "_status").Text);
            }
        }

        [Fact]
        public void ClosingTheWindowDuringACheckDeletesTheTestFiles()
        {
            string root = TempDir();
            Directory.CreateDirectory(root);
            var form = new UsbCheckForm();
            form.Show();
            // Lets Shown load the drive list first, so it doesn't clear the drive added below.
            for (int i = 0; i < 10; i++) { Application.DoEvents(); Thread.Sleep(20); }
            // A 72-block drive, all of it free, whose root is the temporary folder, so the check
            // writes there and not to a real drive.
            object item = Item(root, 72L * Tester.Block, 72L * Tester.Block);
            var drives = Get<ComboBox>(form, "_drives");
            drives.Items.Add(item);
            drives.SelectedItem = item;
            // The speed check asks nothing, so the worker starts at once and is writing when the window closes.
            Get<ComboBox>(form, "_mode").SelectedIndex = 1;
            Get<Button>(form, "_go").PerformClick();
            form.Close();
            // Pumps messages for up to about 10 s (200 × 50 ms) so the close can finish and the
            // form can dispose itself.
            for (int i = 0; i < 200 && !form.IsDisposed; i++) { Application.DoEvents(); Thread.Sleep(50); }
            Assert.True(form.IsDisposed);
            Assert.False(Directory.Exists(Path.Combine(root, "다고침검사_지워도됨")));
            Directory.Delete(root);
        }

        [Fact]
        public void WindowListsDrivesButNotTheSystemRoot()
        {
            using (var form = new UsbCheckForm())
            {
                form.Show();
                var drives = Get<ComboBox>(form, "_drives");
                var status = Get<Label>(form, "_status");
                // Waits up to about 5 s until the drive list fills or a status message appears,
                // since the list loads only after the window is shown.
                for (int i = 0; i < 100 && status.Text == "" && drives.Items.Count == 0; i++) { Application.DoEvents(); Thread.Sleep(50); }
                Assert.DoesNotContain(drives.Items.Cast<object>(), d => Get<string>(d, "Root") == "/");
                bool none = drives.Items.Count == 0;
                // Go is enabled exactly when at least one drive is listed; with none, the status
                // asks the user to plug one in and press refresh.
                Assert.Equal(!none, Get<Button>(form, "_go").Enabled);
                if (none) Assert.Equal("검사할 USB·메모리카드가 없어요. 꽂은 뒤 '새로 고침'을 눌러 주세요.", status.Text);
            }
        }

        /// <summary>Runs the built program with these arguments, as a user types them.</summary>
        static void Run(params string[] args)
        {
            // xunit runs a shadow copy of each assembly, so the program is taken from the output folder.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MelleRex.exe");
            // The Mono.Runtime type exists only under Mono, where the exe is started through the
            // mono command with its path as the first argument.
            bool mono = Type.GetType("Mono.Runtime") != null;
            string line = string.Join(" ", args.Select(a => "\"" + a + "\""));
            using (Process p = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + line : line) { UseShellExecute = false }))
            {
                Assert.True(p.WaitForExit(60000));
                Assert.Equal(0, p.ExitCode);
            }
        }

        [Fact]
        public void SelfTestWritesTheFiguresBeforeAndAfterOneCorruptedBlock()
        {
            string dir = TempDir(), output = dir + ".txt";
            Run("--selftest", dir, output);
            string[] lines = File.ReadAllLines(output);
            File.Delete(output);
            // 100663296 is 96 × 1048576, so the self-test writes 96 MiB and reads all of it back
            // as good.
            Assert.StartsWith("write 100663296 good 100663296 bad 0 w ", lines[0]);
            // After one block is corrupted, 99614720 is 95 MiB good and 1048576 is one 1 MiB block
            // bad. That block starts at 41943040, which is 40 MiB.
            Assert.Equal("corrupted: good 99614720 bad 1048576 firstBad 41943040", lines[1]);
            Assert.False(Directory.Exists(dir));
        }

        [Fact]
        public void ShotSavesAPngOfTheWindow()
        {
            string png = TempDir() + ".png";
            Run("--shot", png);
            using (Image img = Image.FromFile(png))
            {
                Assert.Equal(ImageFormat.Png.Guid, img.RawFormat.Guid);
                Assert.True(img.Width >= 760 && img.Height >= 600, img.Width + "x" + img.Height);
            }
            File.Delete(png);
        }
    }
}
