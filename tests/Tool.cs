using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using pelviVan;

namespace Tests
{
    /// <summary>The management tool's window on one UI thread, run from the output folder.</summary>
    sealed class Tool : IDisposable
    {
        static Form dispatcher;
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        public readonly dalledexSetupForm Form;

        static Tool()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            var ready = new ManualResetEvent(false);
            Form created = null;
            var ui = new Thread(() =>
            {
                created = new Form();
                created.Handle.ToString();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ready.WaitOne();
            dispatcher = created;
        }

        public static T Run<T>(Func<T> f)
        {
            return (T)dispatcher.Invoke(f);
        }

        public Tool()
        {
            Form = Run(() => { var f = new dalledexSetupForm(); f.Show(); return f; });
        }

        public T Control<T>(string name)
        {
            return (T)typeof(dalledexSetupForm).GetField(name, Private).GetValue(Form);
        }

        public string Text(string control)
        {
            return Run(() => Control<Control>(control).Text);
        }

        public string Error(string control)
        {
            return Run(() => Control<ErrorProvider>("errorProvider").GetError(Control<Control>(control)));
        }

        public string[] Devices
        {
            get { return Run(() => Control<ListBox>("lbDevices").Items.Cast<object>().Select(o => o.ToString()).ToArray()); }
        }

        /// <summary>Clicks a button without waiting, since a message box may come up.</summary>
        public void Click(string button)
        {
            dispatcher.BeginInvoke((Action)(() => Control<Button>(button).PerformClick()));
        }

        /// <summary>Types into a box and leaves it: the box's validation; true if it keeps the focus.</summary>
        public bool Enter(string box, string text)
        {
            return Run(() =>
            {
                var tb = Control<TextBox>(box);
                tb.Text = text;
                var e = new CancelEventArgs();
                typeof(Control).GetMethod("OnValidating", Private).Invoke(tb, new object[] { e });
                if (!e.Cancel)
                    typeof(Control).GetMethod("OnValidated", Private).Invoke(tb, new object[] { EventArgs.Empty });
                return e.Cancel;
            });
        }

        /// <summary>Answers the message box that is up, if one is, and returns its text.</summary>
        static string AnswerBox(DialogResult result)
        {
            return Run(() =>
            {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                if (box == null)
                    return null;
                box.DialogResult = result;
                return (string)box.GetType().GetField("msgbox_text", Private).GetValue(box);
            });
        }

        public string Answer(DialogResult result)
        {
            return Wait.For(() => AnswerBox(result), 40);
        }

        public bool Open
        {
            get { return Run(() => Form.Visible); }
        }

        public void Dispose()
        {
            dispatcher.BeginInvoke((Action)(() => Form.Close()));
            Wait.Until(() => AnswerBox(DialogResult.OK) == null && !Open);
        }
    }
}
