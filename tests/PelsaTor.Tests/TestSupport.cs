using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PelsaTor.Forms;
using PelsaTor.Helpers;

namespace PelsaTor.Tests
{
    /// <summary>
    /// Temporary folder per test and the font registration the program's start makes.
    /// </summary>
    public abstract class TempFolderTest : IDisposable
    {
        protected readonly string Dir;

        protected TempFolderTest()
        {
            PdfFontResolver.Register();
            Dir = Path.Combine(Path.GetTempPath(), "pelsator-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
        }

        protected string PathOf(string name) => Path.Combine(Dir, name);

        public virtual void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch { }
        }

        /// <summary>
        /// Runs an action that may open modal CustomMessageBox windows, closing each one as it
        /// appears, or clicking its button named answer where it has one, and returning the texts
        /// they showed.
        /// </summary>
        protected static List<string> AnswerMessageBoxes(Action action, string answer = null)
        {
            var shown = new List<string>();
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (var box in Application.OpenForms.OfType<CustomMessageBox>().ToList())
                    {
                        shown.Add(string.Join(" ", box.Controls.Cast<Control>().SelectMany(Flatten).Select(c => c.Text)));
                        var button = Flatten(box).OfType<Button>().FirstOrDefault(b => b.Text == answer);
                        if (button != null) button.PerformClick();
                        else box.Close();
                    }
                };
                timer.Start();
                action();
            }
            return shown;
        }

        /// <summary>
        /// Raises a control's input event the way Windows Forms does, through its protected
        /// On... method (OnClick, OnMouseDown, OnKeyDown...).
        /// </summary>
        protected static void Raise(Control control, string onMethod, EventArgs args) =>
            typeof(Control).GetMethod(onMethod, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
                null, new[] { args.GetType() }, null).Invoke(control, new object[] { args });

        /// <summary>
        /// Pumps the UI message loop until the condition holds or the time runs out.
        /// </summary>
        protected static bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < until)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            return condition();
        }

        protected static IEnumerable<Control> Flatten(Control c) =>
            new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(Flatten));
    }
}
