using System.Linq;
using System.Windows.Forms;
using PelsaTor.Forms;
using Xunit;

namespace PelsaTor.Tests
{
    public class DialogsTests : TempFolderTest
    {
        [Fact]
        public void DialogsCallingUser32_OpenDragAndAnswer()
        {
            // The folder browser hides its tree's scroll bars through ShowScrollBar as it opens.
            using (var browser = new CustomFolderBrowserDialog(Dir))
            {
                browser.Show();
                Application.DoEvents();
                Assert.True(browser.Visible);
                browser.Close();
            }

            // Dragging InputDialog by its title bar goes through ReleaseCapture and SendMessage.
            string answer;
            // A WinForms timer ticks on this thread inside the dialog's modal loop, the only
            // chance to act while InputDialog.Show blocks.
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    // Recognised by its empty title and top-docked title-bar panel.
                    var dialog = Application.OpenForms.OfType<Form>().FirstOrDefault(f => f.Text == "" && f.Controls.OfType<Panel>().Any(p => p.Dock == DockStyle.Top));
                    if (dialog == null) return;
                    // Stopped before acting, so no later tick touches the dialog again.
                    timer.Stop();
                    Raise(dialog.Controls.OfType<Panel>().First(p => p.Dock == DockStyle.Top), "OnMouseDown",
                        new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
                    Flatten(dialog).OfType<TextBox>().Single().Text = "ответ";
                    Flatten(dialog).OfType<Button>().Single(b => b.Text == "OK").PerformClick();
                };
                timer.Start();
                answer = InputDialog.Show("Заголовок", "Вопрос");
            }
            Assert.Equal("ответ", answer);
        }
    }
}
