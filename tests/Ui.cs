using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace WelvoNex.Tests
{
    // WinForms on two threads at once crashes Mono, so every test that makes a form runs in this one collection.
    [CollectionDefinition("ui", DisableParallelization = true)]
    public class UiCollection { }

    // The program started as a user starts it (Program.Main on its own UI thread), and its window driven
    // through its buttons, boxes and message boxes.
    sealed class App : IDisposable
    {
        public FruitForm Form;
        readonly Thread ui;
        Exception crash;

        public App()
        {
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            ui = new Thread(() => { try { main.Invoke(null, null); } catch (Exception e) { crash = e; } }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Wait(() => crash != null || (Form = Application.OpenForms.OfType<FruitForm>().FirstOrDefault()) != null && Form.Visible && Form.IsHandleCreated);
            if (crash != null) throw new Exception("the program died", crash);
        }

        public static void Wait(Func<bool> condition, int seconds = 30)
        {
            for (var sw = Stopwatch.StartNew(); !condition(); Thread.Sleep(20))
                if (sw.Elapsed.TotalSeconds > seconds) throw new TimeoutException("condition not met in " + seconds + " s");
        }

        public T On<T>(Func<T> f)
        {
            if (crash != null) throw new Exception("the program died", crash);
            return (T)Form.Invoke(f);
        }

        public T Field<T>(string name)
        {
            return (T)typeof(FruitForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public string Text(string field) { return On(() => Field<Control>(field).Text); }

        public string Log { get { return Text("logBox"); } }

        public string Stat(int i) { return On(() => Field<Label[]>("statValue")[i].Text); }

        // Types into a text box, or picks an item of a drop-down list.
        public void Set(string field, string text)
        {
            Assert.True(On(() =>
            {
                var combo = Field<Control>(field) as ComboBox;
                if (combo == null) Field<Control>(field).Text = text;
                else combo.SelectedItem = text;
                return combo == null || text.Equals(combo.SelectedItem);
            }), field + " has no item " + text);
        }

        // Clicks the button that shows this text, without waiting for what it opens.
        public void Press(string text, Form on = null)
        {
            Form target = on ?? Form;
            target.BeginInvoke((MethodInvoker)delegate { Find(target, text).PerformClick(); });
        }

        static Button Find(Control parent, string text)
        {
            foreach (Control c in parent.Controls)
            {
                if (c is Button && c.Text == text && c.Visible) return (Button)c;
                Button b = Find(c, text);
                if (b != null) return b;
            }
            return null;
        }

        // Waits for the open message box, answers it, and returns "caption|message".
        public string Answer(DialogResult result = DialogResult.OK)
        {
            Form box = null;
            string said = null;
            Func<Form> open = () => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible && f != box);
            Wait(() => On(() =>
            {
                box = open();
                if (box == null) return false;
                said = box.Text + "|" + box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                box.DialogResult = result;
                return true;
            }));
            // The window takes input again once the modal loop has ended, unless the next box is up.
            Wait(() => On(() => !box.Visible && (Form.Enabled || open() != null)));
            return said;
        }

        public void WaitLog(string text, int times = 1)
        {
            Wait(() => Count(Log, text) >= times);
        }

        public static int Count(string s, string part)
        {
            int n = 0;
            for (int i = s.IndexOf(part); i >= 0; i = s.IndexOf(part, i + 1)) n++;
            return n;
        }

        // Picks the stand-in's port and connects with the factory settings.
        public App Connect(Sensor sensor)
        {
            Set("cmbPort", sensor.Port);
            Press("连接设备");
            Wait(() => Text("statusLbl") == "● 已连接");
            return this;
        }

        public void Dispose()
        {
            // Mono may drop a close that comes as a dialog ends, so it is asked again until the window goes.
            for (int i = 0; i < 20 && Form != null && !ui.Join(500); i++)
            {
                try { Form.BeginInvoke((MethodInvoker)Form.Close); } catch (InvalidOperationException) { }
            }
            if (ui.IsAlive) throw new TimeoutException("the window did not close: " + string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name + " " + f.Text)));
        }
    }

    // The stand-in sensor from stubs/ on its own port path, with the displacement it measures as its input.
    sealed class Sensor : IDisposable
    {
        public readonly string Port;
        readonly Process proc;
        readonly StringBuilder said = new StringBuilder();

        public Sensor(string name, double mm)
        {
            Port = "/dev/ttyUSB" + name;
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/fruit_sensor.py");
            proc = Process.Start(new ProcessStartInfo("python3", script + " " + Port + " " + mm.ToString(CultureInfo.InvariantCulture))
                { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            proc.OutputDataReceived += (s, e) => { lock (said) said.AppendLine(e.Data); };
            proc.BeginOutputReadLine();
            App.Wait(() => Said("ready"));
        }

        public bool Said(string text) { lock (said) return said.ToString().Contains(text); }

        public void Measure(double mm)
        {
            string v = mm.ToString("F2", CultureInfo.InvariantCulture);
            proc.StandardInput.WriteLine(v);
            App.Wait(() => Said("displacement " + v));
        }

        // SIGTERM lets the stand-in remove its port link.
        public void Dispose()
        {
            if (proc.HasExited) return;
            Process.Start("kill", proc.Id.ToString()).WaitForExit();
            proc.WaitForExit();
        }
    }
}
