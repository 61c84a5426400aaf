using SOLLATRA.Toolkit.Controls;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SOLLATRA.Toolkit.Tests
{
    public class Item
    {
        public int Id { get; set; }
        public string Descricao { get; set; } = "";
        public decimal? Preco { get; set; }
    }

    /// <summary>
    /// A host program's form with one LookupWin, driven through the control's own child boxes and
    /// button as a user would.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        public readonly Form Form = new Form();
        public readonly LookupWin Lookup = new LookupWin { Dock = DockStyle.Top };
        public readonly List<string> Queries = new List<string>();
        public int Changes;

        public TextBox Code => (TextBox)Lookup.Controls[0].Controls[0];
        public TextBox Desc => (TextBox)Lookup.Controls[0].Controls[1];
        public Button Button => (Button)Lookup.Controls[0].Controls[2];

        // The search runs off the UI thread, as a host's would, and matches Id or part of Descricao.
        public Host(params Item[] items) : this((q, token) => Task.Run(() => (IList<object>)items
            .Where(i => i.Id.ToString() == q || i.Descricao.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
            .Cast<object>().ToList(), token))
        { }

        public Host(Func<string, CancellationToken, Task<IList<object>>> search)
        {
            Lookup.SearchAsync = (q, token) => { Queries.Add(q); return search(q, token); };
            Lookup.SelectedItemChanged += (_, __) => Changes++;
            Form.Controls.Add(Lookup);
            Form.Show();
        }

        public void Enter(TextBox box, string text)
        {
            box.Text = text;
            Ui.Raise(box, "OnKeyDown", new KeyEventArgs(Keys.Enter));
            Ui.PumpUntil(() => !Lookup.UseWaitCursor);
        }

        public void Leave(TextBox box, string text)
        {
            box.Text = text;
            Ui.Raise(box, "OnLeave", EventArgs.Empty);
            Ui.PumpUntil(() => !Lookup.UseWaitCursor);
        }

        public void ClickButton()
        {
            Button.PerformClick();
            Ui.PumpUntil(() => !Lookup.UseWaitCursor);
        }

        public void Dispose() => Form.Dispose();
    }

    internal static class Ui
    {
        // Mono's WindowsFormsSynchronizationContext posts to the thread that first created it, so
        // every test runs on this one UI thread.
        private static readonly BlockingCollection<Action> Work = StartThread();

        private static BlockingCollection<Action> StartThread()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (var body in work.GetConsumingEnumerable()) body();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        /// <summary>
        /// This runs a test body on the UI thread and fails it if a window was left unanswered.
        /// </summary>
        public static void Run(Action body)
        {
            Exception? error = null;
            using var done = new ManualResetEventSlim();
            Work.Add(() =>
            {
                try { body(); } catch (Exception ex) { error = ex; } finally { done.Set(); }
            });
            if (!done.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException("The UI thread did not finish.");
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        public static void PumpUntil(Func<bool> done)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!done())
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException("The lookup did not finish.");
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// This pumps until every message posted so far, such as a late search result, was handled.
        /// </summary>
        public static void Drain()
        {
            var done = false;
            SynchronizationContext.Current!.Post(_ => done = true, null);
            PumpUntil(() => done);
        }

        public static void Raise(Control control, string method, EventArgs e) =>
            control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(control, new object[] { e });

        /// <summary>
        /// This answers the next modal window with the given caption, from a timer, while its
        /// modal loop runs.
        /// </summary>
        public static void OnNextForm(string caption, Action<Form> answer)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 20 };
            timer.Tick += (_, __) =>
            {
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == caption && f.Visible);
                if (form == null) return;
                timer.Dispose();
                answer(form);
            };
            timer.Start();
        }

        /// <summary>
        /// This answers the next message box with the given caption and returns a read-out of its
        /// text. Mono draws the text itself and keeps it in the form's msgbox_text field.
        /// </summary>
        public static Func<string?> OnNextMessage(string caption)
        {
            string? text = null;
            OnNextForm(caption, box =>
            {
                text = (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(box);
                box.Close();
            });
            return () => text;
        }

        public static DataGridView Grid(Form picker) => picker.Controls.OfType<DataGridView>().Single();

        public static void Click(Form picker, string text) =>
            picker.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();
    }
}
