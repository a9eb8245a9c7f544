/*
 * Runs Ui.CheckUpdate against a local HttpListener that answers one request with a JSON version
 * entry, and checks that the header link appears only when that version is newer than the running
 * 1.0.0. The server answers on a pool thread while the test pumps the form's messages, so the link
 * can be updated on the UI thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MideRen;
using Xunit;

namespace MelleRex.Tests
{
    [Collection("Windows")]
    public class UpdateTests
    {
        [Theory]
        [InlineData("1.0.1", true)]
        [InlineData("1.0.0", false)]
        public void CheckUpdateShowsTheLinkOnlyForANewerVersion(string version, bool shown)
        {
            // Binding port 0 lets the system pick a free port; the listener is stopped at once so
            // HttpListener can take that same port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string apps = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/apps/";
            free.Stop();
            string url = apps + "usbcheck/";
            using (var server = new HttpListener())
            using (var form = new Form())
            {
                server.Prefixes.Add(apps);
                server.Start();
                Task answered = server.GetContextAsync().ContinueWith(c =>
                {
                    byte[] body = Encoding.UTF8.GetBytes("{\"usbcheck\": {\"version\": \"" + version + "\", \"url\": \"" + url + "\"}}");
                    c.Result.Response.OutputStream.Write(body, 0, body.Length);
                    c.Result.Response.Close();
                });
                LinkLabel link = Ui.Header(form, "제목", "설명");
                form.Show();
                // Points the check at the local server through UPDATE_URL; clearing it in finally
                // keeps the setting from reaching other tests.
                Environment.SetEnvironmentVariable("UPDATE_URL", apps);
                try
                {
                    Ui.CheckUpdate(form, link, "usbcheck", "1.0.0");
                    // Waits for the answer, then gives the link's BeginInvoke time to run.
                    for (int i = 0; i < 200 && !answered.IsCompleted; i++) { Application.DoEvents(); Thread.Sleep(50); }
                    for (int i = 0; i < 20 && !link.Visible; i++) { Application.DoEvents(); Thread.Sleep(50); }
                }
                finally { Environment.SetEnvironmentVariable("UPDATE_URL", null); }
                Assert.True(answered.IsCompleted);
                Assert.Equal(shown, link.Visible);
                if (shown)
                {
                    Assert.Equal("새 버전 1.0.1 받기 →", link.Text);
                    // The link keeps the download address in Tag, apart from its visible text.
                    Assert.Equal(url, link.Tag);
                }
            }
        }
    }
}
