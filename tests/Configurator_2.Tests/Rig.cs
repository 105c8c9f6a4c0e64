/*
 * Gives tests a user's actions on the form: picking combo items, clicking buttons on their page,
 * and waiting with messages pumped. The script's standard output becomes the log that Expect and
 * Logged search. Message box texts go into the list that LastMessage and Said read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Configurator_2.Tests
{
    /// <summary>
    /// The real Form1, shown and driven as a user does, beside the device stand-in (stubs/device.py)
    /// on a pseudo-terminal. The message boxes the form opens are read and closed by a timer.
    /// </summary>
    sealed class Rig : IDisposable
    {
        public const string Port = "/dev/ttyUSB0";
        public static readonly string Root = FindRoot();
        public readonly Form1 Form = new Form1();
        readonly List<string> messages = new List<string>();
        readonly List<string> log = new List<string>();
        /// <summary>
        /// Boxes already recorded. Close is only posted, so a box may still be open at the next
        /// tick and must not be counted twice.
        /// </summary>
        readonly HashSet<Form> closed = new HashSet<Form>();
        readonly Process device;
        /// <summary>
        /// A WinForms timer ticks on the UI thread whenever messages are pumped, including inside a
        /// message box's own modal loop.
        /// </summary>
        readonly System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 50 };

        public Rig(int cfg2, int cfg1 = 0, string options = "")
        {
            device = Process.Start(new ProcessStartInfo("python3",
                $"\"{Root}/stubs/device.py\" --port {Port} --cfg1 {cfg1} --cfg2 {cfg2} {options}")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Output lines arrive on another thread, hence the lock. A null Data marks the end of
            // the stream.
            device.OutputDataReceived += (s, e) => { if (e.Data != null) lock (log) log.Add(e.Data); };
            device.BeginOutputReadLine();
            // The form is shown only after the script reports it is up, so the port already exists
            // when the form lists and opens ports.
            WaitFor(() => Logged("device on"));
            closer.Tick += (s, e) => CloseMessages();
            closer.Start();
            Form.Show();
            Application.DoEvents();
        }

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test binaries. If no ancestor holds stubs/device.py, dir becomes
            // null and the loop throws.
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "device.py")))
                dir = dir.Parent;
            return dir.FullName;
        }

        void CloseMessages()
        {
            List<Form> boxes;
            try
            {
                boxes = Application.OpenForms.Cast<Form>().ToList();
            }
            catch (InvalidOperationException)       // a box opened by the update thread meanwhile; next tick
            {
                return;
            }
            foreach (var box in boxes.Where(f => f != Form && f.IsHandleCreated && closed.Add(f)))
            {
                // A box whose type has a private msgbox_text field yields that text; any other
                // form yields its caption.
                var text = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                lock (messages) messages.Add((string)text?.GetValue(box) ?? box.Text);
                // BeginInvoke runs Close on the box's own thread, including boxes shown by the
                // update thread.
                box.BeginInvoke(new Action(box.Close));
            }
        }

        public T Get<T>(string name) =>
            (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);

        public SerialPort SerialPort => Get<SerialPort>("port");

        public string[] Pages => Get<TabControl>("tabControl1").TabPages.Cast<TabPage>().Select(p => p.Name).ToArray();

        public string LastMessage { get { lock (messages) return messages.LastOrDefault(); } }

        public bool Said(string text) { lock (messages) return messages.Contains(text); }

        public bool Logged(string part) { lock (log) return log.Any(l => l.Contains(part)); }

        /// <summary>Waits, pumping the form's messages, until the condition holds.</summary>
        public void WaitFor(Func<bool> condition)
        {
            // At most 6000 rounds of 10 ms, about a minute. The final check fails the test and
            // prints the whole device log.
            for (int i = 0; i < 6000 && !condition(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            lock (log) Assert.True(condition(), "waited in vain; the device logged:\n" + string.Join("\n", log));
        }

        public void Expect(params string[] lines)
        {
            // Each line only has to appear somewhere in the log, so the lines' order is not
            // checked.
            foreach (var line in lines)
                WaitFor(() => Logged(line));
        }

        /// <summary>A user's pick in a combo box: the item chosen, then SelectionChangeCommitted.</summary>
        public void Pick(string combo, object item)
        {
            var box = Get<ComboBox>(combo);
            box.SelectedItem = item;
            // Setting SelectedItem from code does not raise SelectionChangeCommitted, so it is
            // raised here by reflection.
            typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(box, new object[] { EventArgs.Empty });
            Application.DoEvents();
        }

        /// <summary>The stand-in's port picked, then a protocol chosen by hand.</summary>
        public void Connect(string protocol)
        {
            Pick("CommunicationBox", Port);
            Pick("ProtocolBox", protocol);
        }

        /// <summary>Selects the page, as a user would, and clicks the button on it.</summary>
        public void Click(string page, string button)
        {
            // PerformClick does nothing unless the button can be selected, which needs it visible
            // and enabled, so its page is selected first.
            Get<TabControl>("tabControl1").SelectedTab = Get<TabPage>(page);
            Application.DoEvents();
            Get<Button>(button).PerformClick();
            Application.DoEvents();
        }

        public void Dispose()
        {
            closer.Stop();
            Form.Close();
            Form.Dispose();
            // The script is ended with kill and then waited for, so the next rig can take the
            // port.
            Process.Start("kill", device.Id.ToString()).WaitForExit();
            device.WaitForExit();
        }
    }
}
