/*
 * Tests UpdateCheck against a small HTTP server on loopback. Footer points UpdateCheck.Url at that
 * server, attaches the check to a form and label, and pumps messages until the label changes or
 * the check is done. A newer version is appended to the label, while the same version or a closed
 * port leaves the label unchanged.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using HidTester;
using Xunit;

namespace HidTester.Tests
{
    public class UpdateCheckTests
    {
        // answers every request on loopback with the version file's text
        sealed class VersionServer : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free port; Url reads it once Start has run.
            /// </summary>
            readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            /// <summary>
            /// Incremented on the server thread with Interlocked and read by the test's checkDone
            /// lambda.
            /// </summary>
            public int Served;
            public string Url => $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/hidtester/version.txt";

            public VersionServer(string version)
            {
                _listener.Start();
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                            using (var client = _listener.AcceptTcpClient())
                            using (var stream = client.GetStream())
                            {
                                var reader = new StreamReader(stream);
                                // Reads header lines up to the blank line that ends them; the
                                // pattern is also false on null at end of stream.
                                while (reader.ReadLine() is { Length: > 0 }) { }
                                var writer = new StreamWriter(stream);
                                // The + 1 counts the trailing newline, and it equals the byte
                                // count only while the version text is one byte per character.
                                writer.Write($"HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Length: {version.Length + 1}\r\nConnection: close\r\n\r\n{version}\n");
                                writer.Flush();
                                // Counting after Flush means checkDone sees a request only once
                                // its answer has gone out.
                                Interlocked.Increment(ref Served);
                            }
                    }
                    catch (Exception) { }   // stopped
                }) { IsBackground = true }.Start();
            }

            public void Dispose() => _listener.Stop();
        }

        // the footer label after the form has shown and the check has had its time
        static string Footer(string url, Func<bool> checkDone)
        {
            // Url is static, so it is restored in finally for the other tests.
            string saved = UpdateCheck.Url;
            UpdateCheck.Url = url;
            try
            {
                using var form = new Form();
                var label = new Label { Text = MainForm.VersionText };
                form.Controls.Add(label);
                UpdateCheck.Attach(form, label);
                form.Show();
                var until = DateTime.Now.AddSeconds(5);
                // Waits at most 5 s and pumps the form's message queue in 20 ms steps.
                while (DateTime.Now < until && label.Text == MainForm.VersionText && !checkDone())
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                // Pumps about 500 ms more (25 × 20 ms), so a label change that comes after
                // checkDone turned true is still seen.
                for (int i = 0; i < 25; i++) { Application.DoEvents(); Thread.Sleep(20); }
                return label.Text;
            }
            finally
            {
                UpdateCheck.Url = saved;
            }
        }

        [Fact]
        public void ANewerVersionIsNamedInTheFooter()
        {
            using var server = new VersionServer("1.2.0");
            Assert.Equal(MainForm.VersionText + "  -  v.1.2.0 available", Footer(server.Url, () => false));
        }

        [Fact]
        public void TheSameVersionOrNoAnswerLeavesTheFooterAlone()
        {
            using (var server = new VersionServer("1.0.0"))
            {
                // The wait ends once the server has answered, and Served equal to 1 shows the
                // check sent a single request.
                Assert.Equal(MainForm.VersionText, Footer(server.Url, () => server.Served > 0));
                Assert.Equal(1, server.Served);
            }

            string closed;
            // Disposing stops the listener, so this URL points at a closed port and the wait runs
            // its full 5 s.
            using (var gone = new VersionServer("9.0.0")) closed = gone.Url;
            Assert.Equal(MainForm.VersionText, Footer(closed, () => false));
        }
    }
}
