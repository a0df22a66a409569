/*
 * Two WinForms tests of custom dialogs. InputDialog.Show and TextInputDialog.Show block until
 * their dialog closes, so each test first starts a 100 ms WinForms Timer whose Tick runs inside
 * the dialog's message loop. The Tick finds the open dialog, stops the timer, works the controls
 * and clicks OK so that Show returns a value the test can check. The first test also opens the
 * folder browser without blocking and checks that it is shown.
 */
using System.Drawing;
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
                // Show does not block, so DoEvents runs the pending window messages and lets the
                // opening code run before Visible is read.
                Application.DoEvents();
                Assert.True(browser.Visible);
                browser.Close();
            }

            // Dragging InputDialog by its title bar goes through ReleaseCapture and SendMessage.
            string answer;
            // The timer is started before InputDialog.Show because that call does not return until
            // the Tick handler clicks OK.
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    // The dialog is picked out by its empty caption and a top-docked panel used as
                    // its title bar. A null result returns early so a later tick can try again.
                    var dialog = Application.OpenForms.OfType<Form>().FirstOrDefault(f => f.Text == "" && f.Controls.OfType<Panel>().Any(p => p.Dock == DockStyle.Top));
                    if (dialog == null) return;
                    timer.Stop();
                    // A left-button press at (5, 5) on the title-bar panel starts the drag path
                    // named above.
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

        [Fact]
        public void CellTextDialog_OpensForARowTallerThanItsSpinner_WithThePromptBelowTheTitleBar()
        {
            bool promptClear = false;
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    var dialog = Application.OpenForms.OfType<TextInputDialog>().FirstOrDefault();
                    if (dialog == null) return;
                    timer.Stop();
                    var titleBar = dialog.Controls.OfType<Panel>().Single(p => p.Dock == DockStyle.Top);
                    var prompt = Flatten(dialog).OfType<Label>().Single(l => l.Text == "Текст ячейки:");
                    // The prompt's top-left corner is mapped from screen to dialog client
                    // coordinates and compared with the title bar's bottom edge.
                    promptClear = dialog.PointToClient(prompt.PointToScreen(Point.Empty)).Y >= titleBar.Bottom;
                    Flatten(dialog).OfType<Button>().Single(b => b.Text == "OK").PerformClick();
                };
                timer.Start();
                // 400 pt at 96 dpi is 533 px, more than the height spinner's 300.
                var result = TextInputDialog.Show("Ячейка", "Текст ячейки:", "текст", 100, 400, 12);
                // The requested 400 pt comes back as 225 pt (±0.05), which is 300 px × 72 / 96,
                // the spinner's 300.
                Assert.Equal(225f, result.Value.heightPoints, 1);
            }
            // The flag is checked only after the modal Show has returned and the timer has been
            // disposed.
            Assert.True(promptClear, "the title bar covers the prompt");
        }
    }
}
