using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace MelleRex
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            // Must run before any form is created, or WinForms throws.
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length >= 3 && args[0] == "--selftest")
            {
                // Headless end-to-end test: write, verify, then corrupt one file and verify again.
                var t = new Tester { Dir = args[1], Planned = 100663296L };
                t.WritePhase(); t.VerifyPhase();
                string a = "write " + t.Written + " good " + t.Good + " bad " + t.Bad
                    + " w " + t.WriteMBs.ToString("0") + "MB/s r " + t.ReadMBs.ToString("0") + "MB/s";
                // Flip two bytes in the first file and re-verify.
                string firstFile = Directory.GetFiles(args[1], "*.dgt").First();
                using (var fs = new FileStream(firstFile, FileMode.Open))
                {
                    // Offset sits inside the first file only if that file is larger than 41943140
                    // bytes; the second verify should then report at least one bad block and a
                    // FirstBad.
                    fs.Position = 41943140;
                    fs.WriteByte(0x55); fs.WriteByte(0xAA);
                }
                // A fresh Tester reuses the first run's Planned and Written so it verifies the
                // same file set without writing again.
                var t2 = new Tester { Dir = args[1], Planned = t.Planned, Written = t.Written };
                t2.VerifyPhase();
                File.WriteAllText(args[2], a + "\r\ncorrupted: good " + t2.Good + " bad " + t2.Bad
                    + " firstBad " + t2.FirstBad);
                // Cleanup runs only after the corrupted verify, so the test files stay on disk
                // through both checks.
                t.Cleanup(); return;
            }
            if (args.Length >= 2 && args[0] == "--shot")
            {
                var f = new UsbCheckForm();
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
            // DrawToBitmap renders the form itself, so an off-screen window still produces a full
            // image.
            f.Location = new System.Drawing.Point(-4000, -4000); // keep it off-screen
            f.ShowInTaskbar = false;
            f.Shown += delegate
            {
                // The 1800 ms delay lets the form finish its first paint before capture.
                var t = new System.Windows.Forms.Timer { Interval = 1800 };
                t.Tick += delegate
                {
                    t.Stop();
                    using (var bmp = new System.Drawing.Bitmap(f.Width, f.Height))
                    {
                        f.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, f.Width, f.Height));
                        bmp.Save(png);
                    }
                    Application.Exit();
                };
                t.Start();
            };
        }
    }
}
