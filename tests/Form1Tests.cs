/*
 * Exercises Form1 end to end through xUnit. Each test feeds short command strings over loopback
 * TCP connections and checks the log box, temp.txt, saved .HGL files and button states. The
 * constructor resets state before building and showing the form, and Dispose closes it and removes
 * the folder. Helpers poll while pumping messages, start reading on a system-chosen port, and
 * accept the save dialog from a timer, because that dialog blocks the click that opened it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DataLoggerGUI.Tests
{
    // Each test drives the real Form1 in a folder of its own (temp.txt is relative), with data
    // from a TcpClient on 127.0.0.1. Form1's flags are static, so each test starts them afresh.
    public class Form1Tests : IDisposable
    {
        /// <summary>
        /// Saved so Dispose can restore the process-wide working directory, which the constructor
        /// changes.
        /// </summary>
        readonly string oldDir = Directory.GetCurrentDirectory();
        readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly Form1 form;

        public Form1Tests()
        {
            Directory.CreateDirectory(dir);
            Directory.SetCurrentDirectory(dir);
            Form1.valFlg = 0;
            // ReadStart is private, so reflection is needed to reset it; if the field were
            // renamed, GetField would return null and SetValue would throw.
            typeof(Form1).GetField("ReadStart", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            // Created only after the directory change, so relative files the form writes land in
            // this test's folder.
            form = new Form1();
            // Show creates the window handle, which Invoke onto this thread needs.
            form.Show();
        }

        public void Dispose()
        {
            // Closed before the folder is deleted so the form releases its port and files first.
            form.Close();
            Directory.SetCurrentDirectory(oldDir);
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Searches only top-level controls by Name and yields null for an unknown name, so later
        /// casts or property reads throw.
        /// </summary>
        Control Find(string name) { return form.Controls[name]; }

        string Log { get { return Find("Logtxt").Text; } }

        void Click(string name) { ((Button)Find(name)).PerformClick(); }

        // Listen Invokes onto this thread, so it is kept pumping while a test waits.
        static void Until(Func<bool> done, int seconds = 10)
        {
            // Returns quietly on timeout; callers assert afterwards, so a timeout surfaces as an
            // assertion failure.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        // Start Read on port 0; the box then shows the port the system picked.
        int StartOnFreePort()
        {
            Find("Porttxt").Text = "0";
            Click("btnStartStop");
            // The box changes from 0 only once the form's listener has bound, so this also waits
            // for reading to start.
            Until(() => Find("Porttxt").Text.Trim() != "0");
            return int.Parse(Find("Porttxt").Text);
        }

        static void Send(int port, string data)
        {
            // Each call opens and closes its own connection; ASCII is one byte per char, so
            // data.Length equals the byte count.
            using (TcpClient client = new TcpClient("127.0.0.1", port))
                client.GetStream().Write(Encoding.ASCII.GetBytes(data), 0, data.Length);
        }

        // Clicks Save File and accepts the real dialog with its default name.
        void SaveWithDefaultName()
        {
            // A WinForms timer ticks on this thread's message loop, which keeps running inside the
            // modal dialog while PerformClick below is blocked.
            System.Windows.Forms.Timer accept = new System.Windows.Forms.Timer();
            accept.Interval = 300;
            accept.Tick += delegate
            {
                foreach (Form open in Application.OpenForms)
                    if (open != form && open.AcceptButton != null)
                    {
                        // Stopped before clicking so a later tick cannot click a second dialog.
                        accept.Stop();
                        open.AcceptButton.PerformClick();
                        return;
                    }
            };
            accept.Start();
            Click("btnCreateFile");
            // Reached only after the dialog has closed and the click has returned.
            accept.Dispose();
        }

        [Fact]
        public void OpensWithItsResources()
        {
            Assert.Equal("4872 Data Logger", form.Text);
            Assert.NotNull(form.Icon);
            Assert.Equal("Start Read", Find("btnStartStop").Text);
            Assert.Equal("9100", Find("Porttxt").Text);
            Assert.False(Find("ClearBtn").Enabled);
            Assert.False(Find("btnCreateFile").Enabled);
        }

        [Fact]
        public void StartReadCollectsEachConnectionInOrder()
        {
            int port = StartOnFreePort();
            Send(port, "IN;SP1;");
            Send(port, "PA100,200;PD;");
            // Two separate connections must appear joined in send order, with nothing between
            // them.
            Until(() => Log == "IN;SP1;PA100,200;PD;");

            Assert.Equal("IN;SP1;PA100,200;PD;", Log);
            Assert.Equal("IN;SP1;PA100,200;PD;", File.ReadAllText("temp.txt"));
            Assert.True(Find("ClearBtn").Enabled);
            Assert.True(Find("btnCreateFile").Enabled);
            Assert.Equal("Stop Read", Find("btnStartStop").Text);
        }

        [Fact]
        public void StopReadHoldsDataUntilContinueRead()
        {
            int port = StartOnFreePort();
            Click("btnStartStop");
            Assert.Equal("Continue Read", Find("btnStartStop").Text);
            Send(port, "PU;SP0;");
            // The log should stay empty, so this runs the full second as a plain wait.
            Until(() => Log != "", 1);
            Assert.Equal("", Log);
            Assert.False(File.Exists("temp.txt"));

            Click("btnStartStop");
            Until(() => Log == "PU;SP0;");
            Assert.Equal("PU;SP0;", Log);
            Assert.Equal("PU;SP0;", File.ReadAllText("temp.txt"));
        }

        [Fact]
        public void MonitorPortInUseShowsAnErrorAndAFreeOneWorksOnTheNextClick()
        {
            // Port 0 lets the system pick a port, which this listener then holds so the form's
            // bind fails.
            TcpListener other = new TcpListener(IPAddress.Any, 0);
            other.Start();
            string port = ((IPEndPoint)other.LocalEndpoint).Port.ToString();
            Find("Porttxt").Text = port;
            Click("btnStartStop");
            Until(() => Find("Errortxt").Visible);
            Assert.True(Find("Errortxt").Visible);
            Assert.Contains(port, Find("Errortxt").Text);

            other.Stop();
            Click("btnStartStop");
            Until(() => Log != "", 1);  // nothing shows yet: this gives the new listener a second to start
            Send(int.Parse(port), "SP2;");
            Until(() => Log == "SP2;");
            Assert.Equal("SP2;", Log);
        }

        [Fact]
        public void ClearDataDeletesTheDataUntilNewDataArrives()
        {
            int port = StartOnFreePort();
            Send(port, "IN;");
            Until(() => Log == "IN;");
            Click("ClearBtn");
            Assert.False(File.Exists("temp.txt"));
            Assert.Equal("Data Cleared", Log);
            Assert.False(Find("ClearBtn").Enabled);

            Send(port, "SP1;");
            Until(() => Find("ClearBtn").Enabled);
            Assert.True(Find("ClearBtn").Enabled);
            Assert.Equal("SP1;", File.ReadAllText("temp.txt"));
        }

        [Fact]
        public void SaveFileCopiesTheDataAndCountsTheDefaultName()
        {
            int port = StartOnFreePort();
            Send(port, "IN;PA1,1;");
            Until(() => Log == "IN;PA1,1;");
            SaveWithDefaultName();
            // The first default name is hpgl0.HGL in the working folder, and the log shows its
            // full path.
            string first = Path.Combine(dir, "hpgl0.HGL");
            Assert.Equal("IN;PA1,1;", File.ReadAllText(first));
            Assert.False(File.Exists("temp.txt"));
            Assert.Equal("Data saved to " + first + "\r\n", Log);
            Assert.Equal("Restart Read", Find("btnStartStop").Text);

            // The first save removed temp.txt, so this save has nothing to write and must not
            // create hpgl1.HGL.
            SaveWithDefaultName();
            Assert.Equal("No data to save", Find("Errortxt").Text);
            Assert.False(File.Exists(Path.Combine(dir, "hpgl1.HGL")));

            Click("btnStartStop");
            Send(port, "SP0;");
            Until(() => Log == "SP0;");
            SaveWithDefaultName();
            // The failed save did not use up a number: the next successful save gets hpgl1.
            Assert.Equal("SP0;", File.ReadAllText(Path.Combine(dir, "hpgl1.HGL")));
        }

        [Fact]
        public void ClosingTheWindowFreesThePort()
        {
            int port = StartOnFreePort();
            Send(port, "IN;");
            Until(() => Log == "IN;");
            form.Close();
            // With the listener gone the connection is refused, which TcpClient reports as
            // SocketException.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
        }
    }
}
