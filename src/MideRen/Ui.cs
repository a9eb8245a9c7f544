/*
 * Supplies the shared look and the small services the forms use. Header returns a hidden link that
 * CheckUpdate fills in later. CheckUpdate downloads a version list on a background thread, and
 * when the listed version is newer it posts the link text, target address and visibility to the UI
 * thread. Clicking the link opens the address stored in Tag, or the update folder if none was
 * stored. The other helpers build styled controls, start shell targets, check or request
 * administrator rights, and format byte sizes and durations for display.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Net;

namespace MideRen
{
    public static class Ui
    {
        public static readonly Color Ink = Color.FromArgb(27, 36, 48);
        public static readonly Color Soft = Color.FromArgb(91, 102, 118);
        public static readonly Color Brand = Color.FromArgb(18, 184, 134);
        public static readonly Color BrandDeep = Color.FromArgb(11, 138, 100);
        public static readonly Color Navy = Color.FromArgb(30, 43, 60);
        public static readonly Color Line = Color.FromArgb(214, 220, 228);
        public static readonly Color Bg = Color.FromArgb(246, 248, 250);
        public static readonly Color Danger = Color.FromArgb(224, 49, 49);
        public static readonly Color Warn = Color.FromArgb(214, 130, 0);

        /// <summary>
        /// Each call creates a new Font object.
        /// </summary>
        public static Font MakeFont(float size, FontStyle st = FontStyle.Regular)
        {
            return new Font("맑은 고딕", size, st);
        }

        /* 창 공통 설정 */
        public static void Setup(Form f, string title, Size size)
        {
            f.Text = title;
            f.Font = MakeFont(9.5f);
            f.AutoScaleMode = AutoScaleMode.Dpi; /* 표시 배율에 맞춤 */
            f.ClientSize = size;
            f.StartPosition = FormStartPosition.CenterScreen;
            f.BackColor = Color.White;
            // The icon is taken from the executable; if that fails, the window keeps its default
            // icon.
            try { f.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        }

        /* 상단 제목줄 + 우측에 '새 버전 있음' 링크 자리(반환: LinkLabel) */
        public static LinkLabel Header(Control parent, string title, string sub)
        {
            Panel bar = new Panel { Dock = DockStyle.Top, Height = 66, BackColor = Navy };
            bar.Controls.Add(new Label { Text = title, ForeColor = Color.White, Font = MakeFont(15, FontStyle.Bold), AutoSize = true, Location = new Point(18, 8) });
            bar.Controls.Add(new Label { Text = sub, ForeColor = Color.FromArgb(180, 226, 210), AutoSize = true, Location = new Point(20, 39) });
            LinkLabel upd = new LinkLabel { AutoSize = true, Visible = false, LinkColor = Color.FromArgb(255, 212, 59),
                ActiveLinkColor = Color.White, BackColor = Color.Transparent, Dock = DockStyle.Right, Padding = new Padding(0, 24, 18, 0) };
            upd.LinkClicked += delegate(object s, LinkLabelLinkClickedEventArgs e)
            {
                // Tag stays null until CheckUpdate stores an address, so a click before then opens
                // the update folder.
                Open(upd.Tag == null ? UpdateBase : upd.Tag.ToString());
            };
            bar.Controls.Add(upd);
            parent.Controls.Add(bar);
            return upd;
        }

        /// <summary>
        /// Primary buttons get the brand fill, bold white text and no border. The others are white
        /// with a light border.
        /// </summary>
        public static Button Btn(string text, bool primary = false)
        {
            Button b = new Button
            {
                Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, Padding = new Padding(12, 5, 12, 5),
                Margin = new Padding(0, 0, 8, 8), Cursor = Cursors.Hand
            };
            if (primary)
            {
                b.BackColor = Brand;
                b.ForeColor = Color.White;
                b.FlatAppearance.BorderSize = 0;
                b.Font = MakeFont(10, FontStyle.Bold);
            }
            else
            {
                b.BackColor = Color.White;
                b.ForeColor = Navy;
                b.FlatAppearance.BorderColor = Line;
            }
            return b;
        }

        /// <summary>
        /// Falls back to the built-in back and fore colours when none are given. The label is
        /// docked to the top at a fixed height of 34 pixels.
        /// </summary>
        public static Label Note(string text, Color? back = null, Color? fore = null)
        {
            return new Label
            {
                Text = text, Dock = DockStyle.Top, AutoSize = false, Height = 34,
                BackColor = back ?? Color.FromArgb(255, 244, 222),
                ForeColor = fore ?? Color.FromArgb(138, 74, 0),
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(18, 0, 0, 0)
            };
        }

        public static void Open(string target)
        {
            // UseShellExecute lets the shell choose the handler, so the target can be an address
            // or a document. Failures are ignored.
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); } catch { }
        }

        /* 관리자로 다시 열기 — 이미 관리자면 false */
        public static bool IsAdmin
        {
            // Any failure while reading the current identity is reported as not being an
            // administrator.
            get
            {
                try
                {
                    return new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent())
                        .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Returns false only when the process is already elevated. Otherwise it starts an elevated
        /// copy through the runas verb, or shows why if that throws, and returns true either way so
        /// the caller can stop. No command-line arguments are passed to the new process.
        /// </summary>
        public static bool RelaunchAsAdmin(string why)
        {
            if (IsAdmin) return false;
            try
            {
                Process.Start(new ProcessStartInfo(Application.ExecutablePath) { UseShellExecute = true, Verb = "runas" });
                return true;
            }
            catch
            {
                MessageBox.Show(why, "다고침", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return true;
            }
        }

        /// <summary>
        /// The update server's apps folder: the environment variable UPDATE_URL, read each time it
        /// is used, else the fixed address.
        /// </summary>
        static string UpdateBase
        {
            get { return Environment.GetEnvironmentVariable("UPDATE_URL") ?? "https://updates.example/apps/"; }
        }

        /* 새 버전 확인 (백그라운드, 실패해도 조용히 넘어감) */
        public static void CheckUpdate(Control owner, LinkLabel link, string appId, string version)
        {
            new Thread(delegate()
            {
                try
                {
                    // The OR adds TLS 1.2 to the allowed protocols for the whole process and keeps
                    // those already enabled.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                    using (WebClient wc = new WebClient())
                    {
                        wc.Encoding = Encoding.UTF8;
                        // The current tick count in the query gives each request a different
                        // address, so a cached copy is not reused.
                        var dict = new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(
                            wc.DownloadString(UpdateBase + "versions.json?t=" + DateTime.Now.Ticks));
                        // If the entry for appId is missing or is not an object, the check stops
                        // quietly. A missing or unparsable version throws instead, and the outer
                        // catch swallows it.
                        if (!dict.ContainsKey(appId)) return;
                        var me = dict[appId] as System.Collections.Generic.Dictionary<string, object>;
                        if (me == null) return;
                        string v = Convert.ToString(me["version"]);
                        string url = me.ContainsKey("url") ? Convert.ToString(me["url"]) : UpdateBase;
                        // System.Version compares each component as a number, so 1.0.10 counts as
                        // newer than 1.0.9.
                        if (new Version(v) > new Version(version))
                        {
                            // The link is a control, and this code runs on the background thread,
                            // so the change is posted with BeginInvoke.
                            owner.BeginInvoke(new Action(delegate()
                            {
                                link.Text = "새 버전 " + v + " 받기 →";
                                link.Tag = url;
                                link.Visible = true;
                            }));
                        }
                    }
                }
                catch { }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Divides by 1024 until the value is under 1024 or the unit reaches TB, showing one
        /// decimal below 10. Examples: 1536 gives 1.5 KB, and 5368709120 gives 5.0 GB.
        /// </summary>
        public static string Size(long n)
        {
            if (n < 1024) return n + " B";
            double v = n;
            string[] u = { "KB", "MB", "GB", "TB" };
            int i = -1;
            do { v /= 1024; i++; } while (v >= 1024 && i < u.Length - 1);
            return v.ToString(v < 10 ? "0.0" : "0") + " " + u[i];
        }

        /// <summary>
        /// Shows the two largest units, truncated. For example, 3725 seconds gives 1시간 2분.
        /// </summary>
        public static string FormatDuration(TimeSpan t)
        {
            if (t.TotalSeconds < 60) return ((int)t.TotalSeconds) + "초";
            if (t.TotalMinutes < 60) return ((int)t.TotalMinutes) + "분 " + t.Seconds + "초";
            if (t.TotalHours < 24) return ((int)t.TotalHours) + "시간 " + t.Minutes + "분";
            return ((int)t.TotalDays) + "일 " + t.Hours + "시간";
        }
    }
}
