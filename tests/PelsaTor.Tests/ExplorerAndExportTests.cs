/*
 * Tests the file explorer panel and PDF export on real files in a temporary folder that each
 * instance creates. FileExplorerPanel converts .txt and .csv files to a PDF beside them and
 * reports the chosen path through FileSelected, while renaming and deleting raise their own
 * events. The export tests convert a generated PDF to a .dika project and load it into a
 * PdfViewer. They pass its renderer, zoom, annotations and page count to OdtExporter.ExportToPdf
 * and read the result back with PdfPig. A timer closes any CustomMessageBox the export opens,
 * because that box is modal.
 */
using PdfSharp.Drawing;
using PelsaTor.Controls;
using PelsaTor.Forms;
using PelsaTor.Helpers;
using PelsaTor.Services;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Exceptions;
using Xunit;
using PigDocument = UglyToad.PdfPig.PdfDocument;

namespace PelsaTor.Tests
{
    public class ExplorerAndExportTests : IDisposable
    {
        /// <summary>
        /// xUnit creates one instance per test, so each test gets its own folder and no files are
        /// shared.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "explorer-" + Guid.NewGuid().ToString("N"));

        public ExplorerAndExportTests()
        {
            Directory.CreateDirectory(_dir);
            PdfFontResolver.Register();
        }

        public void Dispose()
        {
            // A failed deletion, for example of a file still open, is ignored so it does not mask
            // the test's result.
            try { Directory.Delete(_dir, true); } catch { }
        }

        private FileExplorerPanel NewPanel()
        {
            var panel = new FileExplorerPanel();
            panel.SetCurrentFolder(_dir);
            return panel;
        }

        /// <summary>
        /// Item texts of the panel's single ListView in display order; Single fails if the panel
        /// has no ListView or several.
        /// </summary>
        private static string[] Listed(FileExplorerPanel panel) =>
            panel.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();

        /// <summary>
        /// Joins every word on every page with spaces, so Contains finds a word regardless of its
        /// page or line.
        /// </summary>
        private static string TextOf(PigDocument pdf) =>
            string.Join(" ", pdf.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));

        private string WritePdf(string name, string text)
        {
            string path = Path.Combine(_dir, name);
            using (var doc = new PdfSharp.Pdf.PdfDocument())
            {
                using (var gfx = XGraphics.FromPdfPage(doc.AddPage()))
                    gfx.DrawString(text, new XFont("Arial", 14), XBrushes.Black, 60, 80);
                doc.Save(path);
            }
            return path;
        }

        // The viewer's export confirms with a modal CustomMessageBox; this closes any that opens.
        private static IDisposable CloseMessageBoxes()
        {
            // A Windows Forms timer ticks on the UI thread, and the modal loop of an open box
            // keeps dispatching those ticks, so the box is closed from inside its own ShowDialog;
            // disposing the returned timer stops it.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (var box in Application.OpenForms.OfType<CustomMessageBox>().ToList()) box.Close();
            };
            timer.Start();
            return timer;
        }

        [Fact]
        public void OpeningTxt_SelectsPdfConvertedBesideIt()
        {
            string txt = Path.Combine(_dir, "заметки.txt");
            File.WriteAllText(txt, "Первая строка\r\nSecond line", Encoding.UTF8);
            using var panel = NewPanel();
            string selected = null;
            panel.FileSelected += (s, path) => selected = path;

            panel.OpenFile(txt);

            // Conversion keeps the base name and swaps the extension for .pdf.
            Assert.Equal(Path.Combine(_dir, "заметки.pdf"), selected);
            using (var pdf = PigDocument.Open(selected))
            {
                string text = TextOf(pdf);
                Assert.Contains("Первая", text);
                Assert.Contains("Second", text);
            }
            Assert.Contains("заметки.pdf", Listed(panel));
        }

        [Fact]
        public void OpeningCsvBesideExistingPdf_KeepsItAndWritesNumberedPdf()
        {
            string csv = Path.Combine(_dir, "таблица.csv");
            File.WriteAllText(csv, "Имя;Город\nАнна;Тверь", Encoding.UTF8);
            string existing = WritePdf("таблица.pdf", "old");
            byte[] before = File.ReadAllBytes(existing);
            using var panel = NewPanel();
            string selected = null;
            panel.FileSelected += (s, path) => selected = path;

            panel.OpenFile(csv);

            // With таблица.pdf taken, the new file gets the suffix (1), and the older file's bytes
            // stay unchanged.
            Assert.Equal(Path.Combine(_dir, "таблица (1).pdf"), selected);
            Assert.Equal(before, File.ReadAllBytes(existing));
            using (var pdf = PigDocument.Open(selected))
                Assert.Contains("Тверь", TextOf(pdf));
        }

        [Theory]
        [InlineData("документ.pdf")]
        [InlineData("проект.dika")]
        public void OpeningPdfOrProject_SelectsTheFileItself(string name)
        {
            string path = Path.Combine(_dir, name);
            File.WriteAllText(path, "x");
            using var panel = NewPanel();
            string selected = null;
            panel.FileSelected += (s, p) => selected = p;

            panel.OpenFile(path);

            Assert.Equal(path, selected);
            // The folder still holds only the file the test wrote, so opening made no converted
            // copy.
            Assert.Single(Directory.GetFiles(_dir));
        }

        [Fact]
        public void Folder_ListsSubfoldersFirstThenOnlyTheFourFileTypes()
        {
            Directory.CreateDirectory(Path.Combine(_dir, "Папка"));
            foreach (string name in new[] { "d.csv", "a.pdf", "e.docx", "c.txt", "f.png", "b.dika" })
                File.WriteAllText(Path.Combine(_dir, name), "x");

            using var panel = NewPanel();

            // The subfolder comes first, then the .pdf, .dika, .txt and .csv files, here in name
            // order; .docx and .png are left out.
            Assert.Equal(new[] { "Папка", "a.pdf", "b.dika", "c.txt", "d.csv" }, Listed(panel));
        }

        [Fact]
        public void RenamingProject_MovesFileAndRaisesProjectRenamed()
        {
            string dika = Path.Combine(_dir, "старый.dika");
            File.WriteAllText(dika, "x");
            using var panel = NewPanel();
            string renamed = null;
            panel.ProjectRenamed += (s, path) => renamed = path;

            // The new name is given without extension; the panel appends .dika.
            panel.RenameProject(dika, "новый");

            string expected = Path.Combine(_dir, "новый.dika");
            Assert.Equal(expected, renamed);
            Assert.True(File.Exists(expected));
            Assert.False(File.Exists(dika));
            // The listing refreshes after the rename and shows only the new name.
            Assert.Equal(new[] { "новый.dika" }, Listed(panel));
        }

        [Fact]
        public void DeletingFile_RemovesItAndRaisesFileDeleted()
        {
            string dika = Path.Combine(_dir, "проект.dika");
            File.WriteAllText(dika, "x");
            using var panel = NewPanel();
            string deleted = null;
            panel.FileDeleted += (s, path) => deleted = path;

            panel.DeleteFile(dika);

            Assert.Equal(dika, deleted);
            Assert.False(File.Exists(dika));
            Assert.Empty(Listed(panel));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("secret")]
        public void Export_WritesDocument_EncryptedOnlyWhenPasswordGiven(string password)
        {
            // Opened the way MainForm opens a PDF: converted to a .dika project, then loaded.
            string source = WritePdf("исходный.pdf", "Экспорт marker");
            string dika = Path.Combine(_dir, "исходный.dika");
            string output = Path.Combine(_dir, "экспорт.pdf");
            using (CloseMessageBoxes())
            using (var viewer = new PdfViewer())
            {
                PdfViewer.ConvertPdfToDika(source, dika, null);
                viewer.LoadFromDika(dika);
                var document = viewer.GetDocument();

                OdtExporter.ExportToPdf(viewer.GetRenderer(), viewer.GetZoom(), document.Annotations.ToList(),
                    document.TotalPages, output, viewer, password, null);
            }

            if (password == null)
            {
                using (var pdf = PigDocument.Open(output))
                    Assert.Contains("marker", TextOf(pdf));
                return;
            }
            // Without a password PdfPig refuses the encrypted file with
            // PdfDocumentEncryptedException; given the password through ParsingOptions, it opens
            // the file and yields the text.
            Assert.Throws<PdfDocumentEncryptedException>(() => PigDocument.Open(output).Dispose());
            using (var pdf = PigDocument.Open(output, new ParsingOptions { Password = password }))
                Assert.Contains("marker", TextOf(pdf));
        }

        [Fact]
        public void Export_ThatCannotWrite_ReachesTheCallerAsAnException()
        {
            string dika = Path.Combine(_dir, "исходный.dika");
            using (CloseMessageBoxes())
            using (var viewer = new PdfViewer())
            {
                PdfViewer.ConvertPdfToDika(WritePdf("исходный.pdf", "marker"), dika, null);
                viewer.LoadFromDika(dika);
                var document = viewer.GetDocument();

                // The target folder does not exist, so writing fails. ThrowsAny also accepts
                // IOException subclasses such as DirectoryNotFoundException, and the exception
                // must leave ExportToPdf instead of being caught inside it.
                Assert.ThrowsAny<IOException>(() => OdtExporter.ExportToPdf(viewer.GetRenderer(), viewer.GetZoom(),
                    document.Annotations.ToList(), document.TotalPages, Path.Combine(_dir, "нет такой папки", "экспорт.pdf"), viewer, null, null));
            }
        }
    }
}
