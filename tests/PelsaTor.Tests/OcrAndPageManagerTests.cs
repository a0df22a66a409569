/*
 * Covers OCR and page management. OcrService is tested directly: recognition of drawn bitmaps, and
 * the store it keeps beside a PDF as an .ocr.json file, which SaveOcrData replaces whole and
 * Search reads word and phrase hits from. The viewer tests open a one-page PDF in a PdfViewer,
 * then drive OcrZoneManager and OcrZonePanel either by pumping messages while a task runs or by
 * calling the protected mouse handlers through reflection. The PageManager tests build a
 * PdfDocumentModel in memory whose PageOrder and ActivePages come from the given order, then check
 * trash, restore, permanent deletion, events and validation, partly against what
 * DocumentMetadata.Load reads back from disk.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using PdfSharp.Drawing;
using PelsaTor.Controls;
using PelsaTor.Models;
using PelsaTor.Services;
using Xunit;

namespace PelsaTor.Tests
{
    public class OcrAndPageManagerTests : TempFolderTest
    {
        // ---------- OCR ----------

        [Fact]
        public void RecognizeImage_FindsDrawnWords_InDoubledPixelCoordinates()
        {
            List<OcrWord> words;
            // 600×160 white bitmap with two 36 pt lines, one starting at y 5 and one at y 85.
            using (var bmp = new Bitmap(600, 160))
            {
                using (var g = Graphics.FromImage(bmp))
                using (var font = new Font("DejaVu Sans", 36))
                {
                    g.Clear(Color.White);
                    g.DrawString("Привет мир", font, Brushes.Black, 20, 5);
                    g.DrawString("Hello world", font, Brushes.Black, 20, 85);
                }
                // Recognition runs inside the using block so the bitmap is still alive while it is
                // read.
                words = new OcrService().RecognizeImage(bmp);
            }

            // Exactly these four words, in reading order: the upper line first, each line left to
            // right.
            Assert.Equal(new[] { "Привет", "мир", "Hello", "world" }, words.Select(w => w.Text).ToArray());
            // Every recognised word must report a confidence above 50.
            Assert.All(words, w => Assert.True(w.Confidence > 50));
            // PdfViewer divides word boxes by 2 × zoom, so they come in twice the bitmap's pixels:
            // the lower line (y 85..160) lies in 170..320.
            var hello = words[2];
            // With the doubling, the lower line's band is 170..320; the range starts at 160,
            // leaving 10 units of slack above it.
            Assert.InRange(hello.Bounds.Top, 160f, 320f);
            Assert.InRange(hello.Bounds.Bottom, 160f, 320f);
        }

        [Fact]
        public void OcrData_SaveReplacesStoredPages_SearchMatchesWordsAndPhrasesIgnoringCase()
        {
            // The PDF need not exist; the store is written next to it as скан.ocr.json, the
            // document's name with its extension replaced.
            string doc = PathOf("скан.pdf");
            var service = new OcrService();
            var privet = new OcrWord { Text = "Привет", Bounds = new RectangleF(10, 20, 50, 12), Confidence = 90 };
            var mir = new OcrWord { Text = "мир", Bounds = new RectangleF(65, 22, 30, 10), Confidence = 80 };
            // Pages 0 and 2 only; page 1 has no stored words.
            service.SaveOcrData(doc, new List<OcrPageData>
            {
                new OcrPageData { PageNumber = 0, Words = new List<OcrWord> { new OcrWord { Text = "Титул", Bounds = new RectangleF(1, 1, 5, 5) } } },
                new OcrPageData { PageNumber = 2, Words = new List<OcrWord> { privet, mir } }
            });
            Assert.True(File.Exists(PathOf("скан.ocr.json")));

            var loaded = service.LoadOcrData(doc);
            Assert.Equal(new[] { 0, 2 }, loaded.Pages.Select(p => p.PageNumber).ToArray());
            // Word bounds come back exactly as saved.
            Assert.Equal(mir.Bounds, loaded.Pages[1].Words[1].Bounds);

            // Upper-case query, one hit: search ignores case, and the hit carries the page and the
            // word's bounds, with IsAnnotation false.
            var word = service.Search(doc, "ПРИВЕТ").Single();
            Assert.Equal(2, word.PageNumber);
            Assert.Equal(privet.Bounds, word.Bounds);
            Assert.False(word.IsAnnotation);

            // Two spaces and mixed case still match the two neighbouring words; the bounds are
            // their union: X 10, Y 20, right edge 65 + 30 = 95, so width 85, and height 12, since
            // both bottoms are at 32.
            var phrase = service.Search(doc, "привет  Мир").Single();
            Assert.Equal("Привет мир", phrase.Word.Text);
            Assert.Equal(new RectangleF(10, 20, 85, 12), phrase.Bounds);
            // The same words in reverse order give no hit, so a phrase must match in order.
            Assert.Empty(service.Search(doc, "мир привет"));

            // What the viewer does when it clears one page: the list saved is the whole store.
            loaded.Pages.RemoveAll(p => p.PageNumber == 2);
            // Saving the list without page 2 removes page 2 from the file, because a save replaces
            // the stored pages.
            service.SaveOcrData(doc, loaded.Pages);
            Assert.Equal(new[] { 0 }, service.LoadOcrData(doc).Pages.Select(p => p.PageNumber).ToArray());
            Assert.Empty(service.Search(doc, "мир"));
        }

        [Fact]
        public void OcrData_WithoutFile_IsEmptyAndSearchFindsNothing()
        {
            var service = new OcrService();
            // For a document with no store, loading gives an empty page list rather than null.
            var data = service.LoadOcrData(PathOf("новый.pdf"));
            Assert.NotNull(data.Pages);
            Assert.Empty(data.Pages);
            Assert.Empty(service.Search(PathOf("новый.pdf"), "текст"));
        }

        // ---------- OCR on the viewer ----------

        private PdfViewer OpenViewer(string text)
        {
            // One page with the text drawn at x 60, baseline 150, in 32 pt.
            string path = PathOf("страница.pdf");
            using (var doc = new PdfSharp.Pdf.PdfDocument())
            {
                using (var gfx = XGraphics.FromPdfPage(doc.AddPage()))
                    gfx.DrawString(text, new XFont("Arial", 32), XBrushes.Black, 60, 150);
                doc.Save(path);
            }
            var viewer = new PdfViewer();
            // Loading must show no message box.
            Assert.Empty(AnswerMessageBoxes(() => viewer.LoadDocument(path)));
            return viewer;
        }

        /// <summary>
        /// Calls Control's protected OnMouseDown, OnMouseMove or OnMouseUp through reflection, so
        /// the control's handlers run as for a real left-button event at (x, y) in control pixels.
        /// </summary>
        private static void Mouse(Control c, string handler, int x, int y) =>
            typeof(Control).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });

        [Fact]
        public void ProcessOcrPage_StoresWordsAtTheirPlaceOnThePage()
        {
            using (var viewer = OpenViewer("Привет мир"))
            {
                // The viewer's awaits resume on this thread's WinForms context, as on the UI
                // thread, so messages are pumped while the task runs.
                Task ocr = new OcrZoneManager(viewer).ProcessOcrPageAsync();
                while (!ocr.IsCompleted) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
                // The task has completed here; GetResult rethrows any exception it ended with, so
                // a failed recognition fails the test.
                ocr.GetAwaiter().GetResult();

                // The page's recognised words joined with single spaces.
                Assert.Equal("Привет мир", viewer.GetOcrTextForPage(0));
                // Stored in page points: the text was drawn at x 60, baseline 150, 32 pt.
                var hit = new OcrService().Search(viewer.GetDocument().FilePath, "привет").Single();
                // X near the drawn x of 60; the glyph top lies about one font size above the
                // baseline, 150 − 32 = 118, hence 115..135.
                Assert.InRange(hit.Bounds.X, 55f, 70f);
                Assert.InRange(hit.Bounds.Y, 115f, 135f);
            }
        }

        [Fact]
        public void ZoneDrag_GivesPageRect_ItsRegionIsRecognised_TempHighlightIsNeverSaved()
        {
            using (var viewer = OpenViewer("Привет мир"))
            {
                var zones = new OcrZoneManager(viewer);
                RectangleF? zone = null;
                zones.OcrZoneSelected += (s, r) => zone = r;
                zones.SetOcrZoneMode(true);

                // Drag points are page coordinates multiplied by the zoom, so the reported zone
                // must come back in page units: X 40 and width 340 − 40 = 300, within 1 for the
                // int rounding.
                float zoom = viewer.GetZoom();
                var box = viewer.GetPictureBox();
                Mouse(box, "OnMouseDown", (int)(40 * zoom), (int)(100 * zoom));
                Mouse(box, "OnMouseMove", (int)(340 * zoom), (int)(165 * zoom));
                Mouse(box, "OnMouseUp", (int)(340 * zoom), (int)(165 * zoom));

                Assert.True(zone.HasValue);
                Assert.InRange(zone.Value.X, 39f, 41f);
                Assert.InRange(zone.Value.Width, 299f, 301f);
                // The zone spans y 100..165 on the page, which holds the line drawn at baseline
                // 150, so its bitmap must be recognised as containing the word.
                using (var region = zones.GetRegionBitmap(zone.Value))
                    Assert.Contains("Привет", string.Join(" ", new OcrService().RecognizeImage(region).Select(w => w.Text)));

                var document = viewer.GetDocument();
                // The temporary highlight joins the document's annotations, and adding highlights
                // for text annotations must leave it there.
                var highlight = zones.AddTempHighlight(zone.Value);
                zones.AddTempHighlightsForTextAnnotations();
                Assert.Contains(highlight, document.Annotations);
                document.SaveAnnotationsToJson();
                // The page-0 annotation file written by the save must not contain the temporary
                // highlight's Id.
                Assert.DoesNotContain(highlight.Id, File.ReadAllText(DocumentMetadata.GetPageAnnotationsPath(document.FilePath, 0)));

                zones.ClearAllTempHighlights();
                // After clearing, no temporary annotation is left in the document.
                Assert.DoesNotContain(document.Annotations, a => a.IsTemporary);
            }
        }

        [Fact]
        public void ZoneScan_LocksScanAndResetWhileRecognising_AndAnotherViewerDropsTheUnsavedText()
        {
            using (var viewer = OpenViewer("Привет мир"))
            using (var other = new PdfViewer())
            using (var form = new Form())
            {
                // The panel is placed on a shown form so its buttons work through PerformClick.
                var panel = new OcrZonePanel(viewer);
                form.Controls.Add(panel);
                form.Show();
                var buttons = Flatten(panel).OfType<Button>().ToList();
                Button scan = buttons.Single(b => b.Text == "Сканировать"), reset = buttons.Single(b => b.Text == "Сбросить");
                // This button puts the viewer into zone-selection mode, so the drag below defines
                // the zone.
                buttons.Single(b => b.Text == "Выделить").PerformClick();
                float zoom = viewer.GetZoom();
                var box = viewer.GetPictureBox();
                Mouse(box, "OnMouseDown", (int)(40 * zoom), (int)(100 * zoom));
                Mouse(box, "OnMouseMove", (int)(340 * zoom), (int)(165 * zoom));
                Mouse(box, "OnMouseUp", (int)(340 * zoom), (int)(165 * zoom));

                var document = viewer.GetDocument();
                Assert.Empty(AnswerMessageBoxes(() =>
                {
                    scan.PerformClick();
                    // Checked right after the click, while recognition is still running.
                    Assert.False(scan.Enabled || reset.Enabled, "scan and reset stay usable during recognition");
                    // Recognition ends by adding a Text annotation to the document; WaitFor
                    // returns true once one appears.
                    Assert.True(WaitFor(() => document.Annotations.Any(a => a.Type == AnnotationType.Text)));
                }));
                // Reset is usable again once recognition has finished.
                Assert.True(reset.Enabled);

                // Opening another document hands the panel a new viewer; the unsaved text goes.
                panel.SetViewer(other);
                // The recognised text was never saved, so after the switch the first document
                // holds no Text annotation.
                Assert.DoesNotContain(document.Annotations, a => a.Type == AnnotationType.Text);
            }
        }

        // ---------- PageManager ----------

        private PdfDocumentModel NewDocument(params int[] order)
        {
            // ActivePages is a set of the given pages and PageOrder a copy of the order; FilePath
            // is in the temporary folder, so metadata saved by PageManager lands there.
            return new PdfDocumentModel
            {
                FilePath = PathOf("doc.pdf"),
                TotalPages = order.Length,
                Metadata = new DocumentMetadata
                {
                    ActivePages = new HashSet<int>(order),
                    PageOrder = order.ToList()
                }
            };
        }

        /// <summary>
        /// The page number is in the text, so a restored annotation can be recognised by its text.
        /// </summary>
        private static Annotation TextOn(int page) =>
            new Annotation { PageNumber = page, Type = AnnotationType.Text, Text = "стр " + page, Bounds = new RectangleF(1, 2, 3, 4) };

        [Fact]
        public void Trash_HidesPageAndIsSaved_RestorePutsItBackInItsPlace()
        {
            // The order 3, 1, 0, 2 is unsorted, so a restore must return page 1 to its old place,
            // not to its sorted one.
            var doc = NewDocument(3, 1, 0, 2);
            doc.Annotations.Add(TextOn(1));
            var pages = new PageManager(doc);
            int changed = 0;
            pages.PagesChanged += (s, e) => changed++;

            pages.MoveToTrash(1);

            Assert.Equal(new[] { 3, 0, 2 }, pages.GetPagesInOrder());
            Assert.True(pages.IsPageDeleted(1));
            Assert.Equal(new[] { 1 }, pages.GetDeletedPages());
            // Trashing writes the metadata to disk at once.
            Assert.Contains(1, DocumentMetadata.Load(doc.FilePath).DeletedPages);
            // One PagesChanged event per operation.
            Assert.Equal(1, changed);

            pages.RestoreFromTrash(1);

            Assert.Equal(new[] { 3, 1, 0, 2 }, pages.GetPagesInOrder());
            Assert.False(pages.IsPageDeleted(1));
            // The annotation on the restored page is there exactly once, not lost and not
            // duplicated.
            Assert.Single(doc.Annotations, a => a.PageNumber == 1);
            Assert.Equal(2, changed);
        }

        [Fact]
        public void TrashedPage_KeepsItsAnnotationsThroughSavesAndReopen()
        {
            var doc = NewDocument(0, 1, 2);
            doc.Annotations.Add(TextOn(1));
            new PageManager(doc).MoveToTrash(1);
            doc.SaveAnnotationsToJson();   // any later edit saves all pages

            // A new model built only from what is on disk.
            var reopened = new PdfDocumentModel { FilePath = doc.FilePath, TotalPages = 3 };
            reopened.LoadMetadata();
            // The trashed page's annotation is not loaded into the reopened model.
            Assert.DoesNotContain(reopened.Annotations, a => a.PageNumber == 1);

            new PageManager(reopened).RestoreFromTrash(1);

            // Restoring brings the annotation back from disk with its text.
            Assert.Equal("стр 1", reopened.Annotations.Single(a => a.PageNumber == 1).Text);
            Assert.Equal(new[] { 0, 1, 2 }, new PageManager(reopened).GetPagesInOrder());
        }

        [Fact]
        public void PermanentDelete_OnlyFromTrash_AndPageNeverComesBack()
        {
            var doc = NewDocument(0, 1, 2);
            doc.Annotations.Add(TextOn(2));
            var pages = new PageManager(doc);

            // Page 0 is not in the trash, so permanent deletion leaves it in place.
            pages.PermanentlyDeletePage(0);
            Assert.Equal(new[] { 0, 1, 2 }, pages.GetPagesInOrder());

            pages.MoveToTrash(2);
            pages.PermanentlyDeletePage(2);
            // Once permanently deleted, restoring the page does nothing.
            pages.RestoreFromTrash(2);

            Assert.Equal(new[] { 0, 1 }, pages.GetPagesInOrder());
            Assert.Empty(pages.GetDeletedPages());
            Assert.Equal(new[] { 2 }, pages.GetPermanentlyDeletedPages());
            // The permanent deletion is saved to disk.
            Assert.Equal(new[] { 2 }, DocumentMetadata.Load(doc.FilePath).PermanentlyDeletedPages);
            // Page 2's annotation, the only one, is removed with the page.
            Assert.Empty(doc.Annotations);
        }

        [Fact]
        public void NotifyPagesUpdated_RaisesPageOrderChangedOnlyForAReorder()
        {
            var doc = NewDocument(0, 1, 2, 3);
            var pages = new PageManager(doc);
            int changed = 0, reordered = 0;
            pages.PagesChanged += (s, e) => changed++;
            pages.PageOrderChanged += (s, e) => reordered++;

            // The page panel's move: pages 0 and 1 after page 3.
            doc.Metadata.PageOrder = new List<int> { 2, 3, 0, 1 };
            // Called after PageOrder was changed directly, as the page panel does.
            pages.NotifyPagesUpdated();
            Assert.Equal(new[] { 2, 3, 0, 1 }, pages.GetPagesInOrder());
            // One PagesChanged and one PageOrderChanged for the reorder.
            Assert.Equal((1, 1), (changed, reordered));

            pages.MoveToTrash(3);
            // Trashing raises PagesChanged only, although page 3 leaves the order.
            Assert.Equal((2, 1), (changed, reordered));
        }

        [Fact]
        public void Validate_TrashWinsOverActive_DropsUnknownPages_AppendsUnorderedOnes()
        {
            var doc = NewDocument(0, 1, 2);
            // A duplicate 0, an unknown page 9, and page 1 not listed at all.
            doc.Metadata.PageOrder = new List<int> { 2, 0, 0, 9 };
            // Page 7 is active though the document has only 3 pages.
            doc.Metadata.ActivePages.Add(7);
            doc.Metadata.DeletedPages.Add(0);   // as DeletePageFromHistory leaves it
            var pages = new PageManager(doc);

            // Page 0 is in both the active and deleted sets and becomes inactive; 7 and 9 are
            // dropped and the duplicate 0 collapses, leaving stored order [2, 0]; the pages in
            // order are [2, 1], with the trashed 0 left out and the unlisted page 1 added at the
            // end.
            pages.ValidateAllPages();

            Assert.False(doc.IsPageActive(0));
            Assert.False(doc.IsPageActive(7));
            Assert.Equal(new[] { 2, 1 }, pages.GetPagesInOrder());
            Assert.Equal(new[] { 2, 0 }, doc.Metadata.PageOrder);
        }
    }
}
