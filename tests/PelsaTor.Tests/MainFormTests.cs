/*
 * Drives the main window end to end, either by starting the program as a separate mono process
 * with a PDF argument or by building a MainForm in this process, and checks that opening,
 * renaming, saving layout settings and opening merge results reach the project files on disk.
 * In-process tests go through WithMainForm, which points XDG_CONFIG_HOME at a temporary folder and
 * writes a fresh update-check time before the form exists, then restores the variable.
 * OpenFromExplorer builds on it: it opens a path through the explorer panel, waits for a viewer
 * with pages, requires that no message box was shown, and hands form, explorer and viewer to the
 * check. Several tests then reopen the saved .dika in a fresh PdfViewer, so they assert only what
 * was written to disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using PdfSharp.Drawing;
using PelsaTor.Controls;
using PelsaTor.Forms;
using PelsaTor.Models;
using Xunit;

namespace PelsaTor.Tests
{
    public class MainFormTests : TempFolderTest
    {
        /// <summary>
        /// Builds a PDF of the given page count under the test folder, with a label drawn on each
        /// page so that no page is blank, and returns its path.
        /// </summary>
        private string WritePdf(string name, int pages)
        {
            string path = PathOf(name);
            using (var doc = new PdfSharp.Pdf.PdfDocument())
            {
                // Each page's XGraphics is disposed before the next page is added and before Save,
                // so every page's drawing is finished when the document is written.
                for (int i = 0; i < pages; i++)
                    using (var gfx = XGraphics.FromPdfPage(doc.AddPage()))
                        gfx.DrawString($"Страница {i + 1}", new XFont("Arial", 14), XBrushes.Black, 60, 400);
                doc.Save(path);
            }
            return path;
        }

        /// <summary>
        /// Settings that say the update server was asked a moment ago, so the program's start
        /// does not contact it.
        /// </summary>
        private static void WriteRecentUpdateCheck(string configHome)
        {
            // CreateDirectory returns the existing folder when it is already there, so this helper
            // can run more than once for the same config home.
            string folder = Directory.CreateDirectory(Path.Combine(configHome, "PelsaTor")).FullName;
            // Overwrites any settings.json with only this key; the sortable "s" format writes
            // local time with no offset, so the stored check counts as just made.
            File.WriteAllText(Path.Combine(folder, "settings.json"),
                "{ \"LastUpdateCheck\": \"" + DateTime.Now.ToString("s") + "\" }");
        }

        [Fact]
        public void ProgramStartedWithPdf_ConvertsItToAProjectAndLoadsAllPages()
        {
            // The Cyrillic name with spaces checks that such a path passes through the command
            // line and becomes the project's file name.
            string pdf = WritePdf("с командной строки.pdf", 2);
            // Runs the built assembly under mono with the PDF as its only argument; both are
            // quoted so spaces in the paths stay inside one argument.
            var start = new ProcessStartInfo("mono", $"\"{typeof(MainForm).Assembly.Location}\" \"{pdf}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // The program keeps its projects and settings under HOME.
            start.EnvironmentVariables["HOME"] = Dir;
            // Without the XDG variables the paths below are built from HOME: settings under
            // Dir/.config, extracted projects under Dir/.local/share.
            start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            start.EnvironmentVariables.Remove("XDG_DATA_HOME");
            WriteRecentUpdateCheck(Path.Combine(Dir, ".config"));
            using (var process = Process.Start(start))
            {
                try
                {
                    string project = Path.Combine(Dir, "PelsaTor", "с командной строки.dika");
                    string extracted = Path.Combine(Dir, ".local", "share", "PelsaTor", "TempProjects");
                    // The project is written first, then extracted again by the load.
                    Func<string> loadedMeta = () => File.Exists(project) && Directory.Exists(extracted)
                        ? Directory.GetFiles(extracted, "document.meta.json", SearchOption.AllDirectories)
                            .FirstOrDefault(m => Directory.GetLastWriteTime(Path.GetDirectoryName(m)) >= File.GetLastWriteTime(project))
                        : null;
                    // Polls for up to 60 seconds but stops as soon as the process exits, so a
                    // crash fails here quickly rather than after the full wait.
                    Assert.True(WaitFor(() => loadedMeta() != null || process.HasExited, 60), "the project was not loaded");
                    // Standard error is read only after exit; ReadToEnd on a running process would
                    // block until the program closed its output.
                    Assert.False(process.HasExited, process.HasExited ? process.StandardError.ReadToEnd() : "");
                    // The matched text includes the space after the colon, so it depends on the
                    // metadata being written in indented JSON; 2 is the page count WritePdf was
                    // given.
                    Assert.Contains("\"TotalPages\": 2", File.ReadAllText(loadedMeta()));
                }
                finally
                {
                    // The program keeps running after the load, which the assert above requires,
                    // so it is killed here whether the asserts passed or failed.
                    if (!process.HasExited) process.Kill();
                }
            }
        }

        /// <summary>
        /// Starts the main form with the update server kept out and hands on the form and its
        /// explorer.
        /// </summary>
        private void WithMainForm(Action<MainForm, FileExplorerPanel> use)
        {
            // The previous value, possibly null, is kept so the finally block can put it back;
            // setting null removes the variable.
            string configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // Environment variables are shared by the whole test process, which is why the change
            // is undone in finally even when the form or the check throws.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", PathOf("config"));
            WriteRecentUpdateCheck(PathOf("config"));
            try
            {
                using (var form = new MainForm())
                {
                    form.Show();
                    // Pumps pending messages once so the form's show-time handlers run before the
                    // explorer is looked up and used.
                    Application.DoEvents();
                    // Single throws unless the form holds exactly one FileExplorerPanel.
                    use(form, Flatten(form).OfType<FileExplorerPanel>().Single());
                    form.Close();
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
            }
        }

        /// <summary>
        /// Opens a file from the started form's explorer without any message and hands on the
        /// form, the explorer and the loaded viewer.
        /// </summary>
        private void OpenFromExplorer(string path, Action<MainForm, FileExplorerPanel, PdfViewer> check) =>
            WithMainForm((form, explorer) =>
            {
                // Re-queried on each call because the viewer with pages may appear only after the
                // open finishes; viewers with no pages are skipped.
                Func<PdfViewer> viewer = () => Flatten(form).OfType<PdfViewer>().FirstOrDefault(v => v.TotalPages > 0);

                // WaitFor's result is ignored here; if the wait times out, the NotNull assert
                // below reports it.
                Assert.Empty(AnswerMessageBoxes(() =>
                {
                    explorer.OpenFile(path);
                    WaitFor(() => viewer() != null);
                }));
                Assert.NotNull(viewer());
                check(form, explorer, viewer());
            });

        [Fact]
        public void TxtChosenInExplorer_OpensItsConvertedPdfInTheViewer()
        {
            // The GUID makes the name unique because this project is written to the real Personal
            // folder rather than the temporary one, and is deleted in finally.
            string name = "заметки-" + Guid.NewGuid().ToString("N");
            string txt = PathOf(name + ".txt");
            File.WriteAllText(txt, "Первая строка\nВторая строка", Encoding.UTF8);
            // Only XDG_CONFIG_HOME is redirected in this test, so the converted project lands
            // under the user's Personal folder.
            string project = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "PelsaTor", name + ".dika");
            try
            {
                OpenFromExplorer(txt, (form, explorer, viewer) =>
                {
                    // Two short lines of text fit on one page of the converted PDF.
                    Assert.Equal(1, viewer.TotalPages);
                    Assert.True(File.Exists(project));
                    // The window title is the program name, a dash and the open project's file
                    // name.
                    Assert.Equal("PelsaTor - " + name + ".dika", form.Text);
                });
            }
            finally
            {
                File.Delete(project);
            }
        }

        [Fact]
        public void ExplorerRename_MovesTheViewerPathOnlyForTheOpenProject()
        {
            // Two projects are converted straight from PDFs without the form, so only one of them
            // is open when the renames run.
            string open = PathOf("открытый.dika"), other = PathOf("другой.dika");
            PdfViewer.ConvertPdfToDika(WritePdf("a.pdf", 1), open);
            PdfViewer.ConvertPdfToDika(WritePdf("b.pdf", 1), other);
            OpenFromExplorer(open, (form, explorer, viewer) =>
            {
                // Renaming a project that is not open must leave the viewer's project path
                // unchanged.
                explorer.RenameProject(other, "переименованный");
                Assert.Equal(open, viewer.GetProjectFilePath());

                // RenameProject returns the new path, and the viewer must now report exactly that
                // path.
                string moved = explorer.RenameProject(open, "новое имя");
                Assert.Equal(moved, viewer.GetProjectFilePath());
            });
        }

        [Fact]
        public void NumberingAppliedInThePageLayoutPanel_IsInTheProjectAfterSaveProject()
        {
            string project = PathOf("нумерация.dika");
            PdfViewer.ConvertPdfToDika(WritePdf("n.pdf", 2), project);
            OpenFromExplorer(project, (form, explorer, viewer) =>
            {
                // Items from every ToolStrip are gathered into one list and buttons are found by
                // tooltip text, so a changed tooltip breaks the lookups below.
                var toolbar = Flatten(form).OfType<ToolStrip>().SelectMany(t => t.Items.OfType<ToolStripItem>()).ToList();
                toolbar.Single(b => b.ToolTipText == "Разметка страницы, Колонтитулы").PerformClick();
                var panel = Flatten(form).OfType<PageLayoutPanel>().Single();
                // Enabling numbering at the top and on the right matches the Top and Right values
                // asserted after reopening.
                Flatten(panel).OfType<CheckBox>().Single(c => c.Text == "Включить нумерацию").Checked = true;
                Flatten(panel).OfType<RadioButton>().Single(r => r.Text == "Сверху").Checked = true;
                Flatten(panel).OfType<RadioButton>().Single(r => r.Text == "Справа").Checked = true;
                // Any messages raised by applying and saving are answered and not checked here;
                // the reopen below shows whether the save worked.
                AnswerMessageBoxes(() =>
                {
                    Flatten(panel).OfType<Button>().Single(b => b.Text == "Применить нумерацию").PerformClick();
                    toolbar.Single(b => b.ToolTipText == "Сохранить проект").PerformClick();
                });
            });

            // The form is closed by now, so this separate viewer sees only what the save wrote
            // into the .dika.
            using (var reopened = new PdfViewer())
            {
                Assert.Empty(AnswerMessageBoxes(() => reopened.LoadFromDika(project)));
                var numbering = reopened.GetDocument().Metadata.PageNumbering;
                Assert.True(numbering.Enabled);
                Assert.Equal(PelsaTor.Models.VerticalPosition.Top, numbering.VerticalPosition);
                Assert.Equal(PelsaTor.Models.TextAlignment.Right, numbering.Alignment);
                reopened.CloseProject();
            }
        }

        [Fact]
        public void MarginsChangedInAReopenedProject_AreThereOnTheNextOpen_AndAPageChangeLeavesItUnmodified()
        {
            string project = PathOf("поля.dika");
            PdfViewer.ConvertPdfToDika(WritePdf("m.pdf", 2), project);
            // Each call opens the project in a new main form, sets the left margin, applies it and
            // saves; enable ticks the per-page layout box, which the first run needs and the
            // second takes from the saved project.
            Action<int, bool> setLeftMargin = (left, enable) => OpenFromExplorer(project, (form, explorer, viewer) =>
            {
                var toolbar = Flatten(form).OfType<ToolStrip>().SelectMany(t => t.Items.OfType<ToolStripItem>()).ToList();
                toolbar.Single(b => b.ToolTipText == "Разметка страницы, Колонтитулы").PerformClick();
                var panel = Flatten(form).OfType<PageLayoutPanel>().Single();
                if (!enable)
                {
                    // Only on the second run: moving to page 1 and back to page 0 must not mark
                    // the document modified.
                    viewer.GoToPage(1);
                    viewer.GoToPage(0);
                    Assert.False(viewer.IsModified);
                }
                var margins = Flatten(panel).OfType<GroupBox>().Single(g => g.Text == "Ограничения страницы (отступы в px)");
                AnswerMessageBoxes(() =>
                {
                    if (enable) Flatten(panel).OfType<CheckBox>().Single(c => c.Text == "Включить разметку для этой страницы").Checked = true;
                    // The first NumericUpDown in the margins group is taken as the left margin, so
                    // this depends on the order of the group's controls.
                    margins.Controls.OfType<NumericUpDown>().First().Value = left;
                    margins.Controls.OfType<Button>().Single(b => b.Text == "Применить").PerformClick();
                    toolbar.Single(b => b.ToolTipText == "Сохранить проект").PerformClick();
                });
            });

            // Left margin 50 with layout turned on, then 80 in a second session; the reopen below
            // must find 80, so the change made in the reopened project was saved over the first.
            setLeftMargin(50, true);
            setLeftMargin(80, false);

            using (var reopened = new PdfViewer())
            {
                Assert.Empty(AnswerMessageBoxes(() => reopened.LoadFromDika(project)));
                Assert.Equal(80, reopened.GetDocument().Metadata.GetPageLayout(0).LeftMargin);
                reopened.CloseProject();
            }
        }

        [Fact]
        public void AProjectThatFailsToLoad_LeavesAnEmptyViewerTheToolbarCanUse()
        {
            string broken = PathOf("сломанный.dika");
            // Plain text rather than an archive, so loading this project must fail.
            File.WriteAllText(broken, "не архив");
            WithMainForm((form, explorer) =>
            {
                // The failed load must be reported with at least one message box.
                Assert.NotEmpty(AnswerMessageBoxes(() =>
                {
                    explorer.OpenFile(broken);
                    // The condition never holds, so this always runs out its 3 seconds and acts as
                    // a fixed wait for the load to fail.
                    WaitFor(() => false, 3);
                }));

                // After the failure there must still be exactly one viewer, and it must hold no
                // pages.
                var viewer = Flatten(form).OfType<PdfViewer>().Single();
                Assert.Equal(0, viewer.TotalPages);
                var toolbar = Flatten(form).OfType<ToolStrip>().SelectMany(t => t.Items.OfType<ToolStripItem>()).ToList();
                // On the empty viewer the pages button must show a prompt to open a file first
                // rather than throw.
                var shown = AnswerMessageBoxes(() => toolbar.Single(b => b.ToolTipText == "Страницы документа").PerformClick());
                Assert.Contains(shown, m => m.Contains("Сначала откройте или создайте PDF файл"));
            });
        }

        [Fact]
        public void AnnotationsOfferedForPositioning_AreListedByTheirType()
        {
            string project = PathOf("позиция.dika");
            PdfViewer.ConvertPdfToDika(WritePdf("p.pdf", 1), project);
            OpenFromExplorer(project, (form, explorer, viewer) =>
            {
                // Two annotations of different types; the list must name them by type in the order
                // they were passed.
                var text = new Annotation { Type = AnnotationType.Text, Bounds = new RectangleF(10, 10, 50, 20) };
                var line = new Annotation { Type = AnnotationType.Line, Bounds = new RectangleF(10, 10, 90, 40) };
                form.ShowAnnotationPositionPanel(new List<ISelectable>
                {
                    new AnnotationSelectable(text, viewer), new AnnotationSelectable(line, viewer)
                });
                // The panel's child controls are flattened to find its single ListBox.
                var list = Flatten(form).OfType<AnnotationPositionPanel>().Single().Controls.Cast<Control>().SelectMany(Flatten).OfType<ListBox>().Single();
                // GetItemText applies the ListBox's own formatting, so this compares the labels
                // the user sees rather than the raw items.
                Assert.Equal(new[] { "Текст", "Линия" }, list.Items.Cast<object>().Select(list.GetItemText));
            });
        }

        [Fact]
        public void OpenedMergeResult_KeepsAnExistingProjectOfTheSameName()
        {
            // A unique name, because the existing project is created in the real Personal folder
            // and deleted in finally.
            string name = "объединённый-" + Guid.NewGuid().ToString("N");
            string existing = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "PelsaTor", name + ".dika");
            Directory.CreateDirectory(Path.GetDirectoryName(existing));
            PdfViewer.ConvertPdfToDika(WritePdf("old.pdf", 1), existing);
            // The bytes are kept so the end of the test can show the existing project was left
            // untouched.
            byte[] before = File.ReadAllBytes(existing);
            // The merge result has the same base name as the existing project but 3 pages instead
            // of 1, so the viewer with 3 pages can only be the opened result.
            string merged = WritePdf(name + ".pdf", 3);
            string opened = null;
            try
            {
                OpenFromExplorer(existing, (form, explorer, viewer) =>
                {
                    // What the merge panel raises when the user asks to open the result.
                    var mergePanel = Flatten(form).OfType<MergeFilesPanel>().Single();
                    // Reads the event's backing delegate from the non-public field and invokes it
                    // with the panel and the merged file's path, as if the panel raised the event
                    // itself; no merge is run.
                    var completed = (MulticastDelegate)typeof(MergeFilesPanel).GetField("MergeCompleted",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(mergePanel);
                    Assert.Empty(AnswerMessageBoxes(() =>
                    {
                        completed.DynamicInvoke(mergePanel, merged);
                        WaitFor(() => Flatten(form).OfType<PdfViewer>().Any(v => v.TotalPages == 3));
                    }));
                    opened = Flatten(form).OfType<PdfViewer>().Single(v => v.TotalPages == 3).GetProjectFilePath();
                });
                // The result is opened as a new project under another path instead of replacing
                // the existing project of the same name.
                Assert.NotEqual(existing, opened);
                Assert.Equal(before, File.ReadAllBytes(existing));
            }
            finally
            {
                // Both projects live outside the temporary folder, so they are removed here;
                // opened stays null if the check never ran.
                File.Delete(existing);
                if (opened != null) File.Delete(opened);
            }
        }

        [Fact]
        public void LayoutForAllPages_WithMarginsThatFailValidation_IsNotCopiedNorReportedDone()
        {
            // A bare viewer and PageLayoutPanel on a plain form, without MainForm.
            using (var viewer = new PdfViewer())
            using (var form = new Form())
            {
                Assert.Empty(AnswerMessageBoxes(() => viewer.LoadDocument(WritePdf("все.pdf", 2))));
                var panel = new PageLayoutPanel(viewer) { Dock = DockStyle.Fill };
                form.Controls.Add(panel);
                form.Show();
                AnswerMessageBoxes(() => Flatten(panel).OfType<CheckBox>().Single(c => c.Text == "Включить разметку для этой страницы").Checked = true);
                var margins = Flatten(panel).OfType<GroupBox>().Single(g => g.Text == "Ограничения страницы (отступы в px)")
                    .Controls.OfType<NumericUpDown>().ToList();
                // Left and right margins of 400 each give 800 px together, which the assert below
                // expects to exceed the page width.
                margins[0].Value = 400;
                margins[1].Value = 400;

                // "Да" answers the shown prompts with yes, so the apply-to-all question goes on to
                // the margin check.
                var shown = AnswerMessageBoxes(() =>
                    Flatten(panel).OfType<Button>().Single(b => b.Text == "Применить разметку ко всем страницам").PerformClick(), "Да");

                Assert.Contains(shown, m => m.Contains("превышает ширину страницы"));
                Assert.DoesNotContain(shown, m => m.Contains("Настройки применены"));
                var second = viewer.GetDocument().Metadata.GetPageLayout(1);
                // Page 2 may have no layout at all or a disabled one; either way the invalid
                // margins were not copied to it.
                Assert.False(second != null && second.IsEnabled);
            }
        }
    }
}
