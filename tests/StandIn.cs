using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SqlServerStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MiriVex.Tests
{
    /// <summary>The SQL Server stand-in, in-process, answering from the lines a test gives.</summary>
    public sealed class StandIn : IDisposable
    {
        private readonly StringWriter log = new StringWriter();
        private readonly Server server;

        public StandIn(int port, params string[] answers)
        {
            server = new Server(port, Answers.Parse(answers), log);
        }

        public string ConnectionString
        {
            get { return "Data Source=127.0.0.1," + server.Port + ";Initial Catalog=Melvinix;User ID=t;Password=t;Pooling=false"; }
        }

        public IntegrityRunner Runner() { return new IntegrityRunner(ConnectionString); }

        /// <summary>What the program sent: each batch with its parameters, and the transactions.</summary>
        public string Log { get { lock (log) return log.ToString(); } }

        /// <summary>The batches logged, each ending at GO.</summary>
        public List<string> Batches
        {
            get
            {
                return Log.Split(new[] { "\nGO" }, StringSplitOptions.None)
                    .Select(b => string.Join("\n", b.Trim().Split('\n').SkipWhile(l => l.StartsWith("-- "))))
                    .Where(b => b.Length > 0).ToList();
            }
        }

        public void Dispose() { server.Dispose(); }
    }

    /// <summary>Reads and calls the private parts of a form, and waits on its message loop.</summary>
    public static class Ui
    {
        public static T Get<T>(object form, string name)
        {
            return (T)form.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        public static void Call(object form, string name, params object[] args)
        {
            form.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, args);
        }

        public static DataGridView Grid(Control gridControl)
        {
            return gridControl.Controls.OfType<DataGridView>().Single();
        }

        /// <summary>Runs the message loop until the condition holds, or fails after 30 seconds.</summary>
        public static void WaitFor(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Answers each dialog that opens over the forms open now, in turn, with the handler;
        /// returns the texts of the dialogs answered.
        /// </summary>
        public static List<string> Answer(Action action, Action<Form> handler)
        {
            var open = new HashSet<Form>(Application.OpenForms.Cast<Form>());
            var seen = new List<string>();
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => !open.Contains(f) && f.Visible).ToList())
                {
                    open.Add(dialog);
                    seen.Add(string.Join("\n", new[] { dialog.Text }.Concat(Texts(dialog))));
                    handler(dialog);
                }
            };
            timer.Start();
            try { action(); }
            finally { timer.Dispose(); }
            return seen;
        }

        /// <summary>The first control of the type under the given one that matches.</summary>
        public static T Find<T>(Control parent, Func<T, bool> match) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                T found = c as T != null && match((T)c) ? (T)c : Find(c, match);
                if (found != null) return found;
            }
            return null;
        }

        private static IEnumerable<string> Texts(Control control)
        {
            foreach (Control c in control.Controls)
            {
                if (!string.IsNullOrEmpty(c.Text)) yield return c.Text;
                foreach (string t in Texts(c)) yield return t;
            }
        }
    }
}
