/*
 * Tests the per-page action history of PdfViewer: JSON round trips of single actions, undo and
 * redo, replay of the saved history on reopening, and page deletion. Each annotation is put into
 * the document by hand, and then an action holding it is recorded in the page's history; undo and
 * redo on that history remove and restore the annotation. The last test exports a page with text
 * and table annotations and uses PdfPig to check that their words are real page text at the
 * annotation's position.
 */
using PdfSharp.Drawing;
using PelsaTor.Controls;
using PelsaTor.Helpers;
using PelsaTor.Models;
using PelsaTor.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;
using Annotation = PelsaTor.Models.Annotation;
using PigDocument = UglyToad.PdfPig.PdfDocument;

namespace PelsaTor.Tests
{
    public class HistoryActionsTests : TempFolderTest
    {
        // The options PdfViewer.SaveHistoryToJson writes the history with.
        private static readonly JsonSerializerOptions HistoryOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new ActionConverter() }
        };

        /// <summary>
        /// Alpha 128 of 255 makes the colour about half transparent; every call builds a new
        /// annotation on page 0.
        /// </summary>
        private static Annotation Ann(AnnotationType type) => new Annotation
        {
            PageNumber = 0,
            Type = type,
            Bounds = new RectangleF(60, 80, 200, 40),
            Color = Color.FromArgb(128, 200, 40, 10),
            CreatedAt = DateTime.Now
        };

        /// <summary>
        /// One entry per action kind; the viewer argument is null because only serialisation runs
        /// here.
        /// </summary>
        public static IEnumerable<object[]> SavedActions() => new[]
        {
            // TextSettings keeps BackgroundColor and BorderColor without the colour converter, so
            // only their empty value survives; the annotation holds the colours the page shows.
            new object[] { new AddTextAction(null, 0, new PointF(60, 80),
                new TextSettings { Text = "Привет", FontSize = 14, Color = Color.Navy, BackgroundColor = Color.Empty,
                                   BorderColor = Color.Empty }, Ann(AnnotationType.Text)) },
            new object[] { new AddHighlightAction(null, 0, new RectangleF(60, 80, 200, 40),
                Color.FromArgb(90, 255, 255, 0), Ann(AnnotationType.Highlight)) },
            new object[] { new AddShapeAction(null, 0, new RectangleF(10, 20, 30, 40), ShapeType.Triangle,
                Color.Red, 3f, true, 8f, TriangleOrientation.Left, Ann(AnnotationType.Shape)) },
            new object[] { new AddNoteAction(null, 0, new PointF(5, 6), "flag.png", "Текст заметки", "Автор",
                Ann(AnnotationType.Note)) },
            new object[] { new DeletePageAction(null, 2, 1, new List<Annotation> { Ann(AnnotationType.Line) }) },
        };

        [Theory]
        [MemberData(nameof(SavedActions))]
        public void HistoryJson_RestoresConcreteActionWithItsData(IAction action)
        {
            // Each action is wrapped in a list because the history is read back as a list of
            // IAction.
            string json = JsonSerializer.Serialize(new List<IAction> { action }, HistoryOptions);

            IAction back = JsonSerializer.Deserialize<List<IAction>>(json, HistoryOptions).Single();

            Assert.IsType(action.GetType(), back);
            // Serialising the restored action again must give identical text, so every field that
            // was written survived the round trip.
            Assert.Equal(json, JsonSerializer.Serialize(new List<IAction> { back }, HistoryOptions));
        }

        private string WritePdf(int pages)
        {
            string path = PathOf("документ.pdf");
            using (var doc = new PdfSharp.Pdf.PdfDocument())
            {
                // Each page gets its own label, Страница 1, Страница 2 and so on, so every page
                // carries known words.
                for (int i = 0; i < pages; i++)
                {
                    using (var gfx = XGraphics.FromPdfPage(doc.AddPage()))
                        gfx.DrawString($"Страница {i + 1}", new XFont("Arial", 14), XBrushes.Black, 60, 400);
                }
                doc.Save(path);
            }
            return path;
        }

        private PdfViewer OpenViewer(string pdf)
        {
            var viewer = new PdfViewer();
            // Opening must show no message box; AnswerMessageBoxes would close one and return its
            // text.
            Assert.Empty(AnswerMessageBoxes(() => viewer.LoadDocument(pdf)));
            return viewer;
        }

        private static byte[] Png()
        {
            using (var bmp = new Bitmap(8, 8))
            using (var ms = new MemoryStream())
            {
                // Fills the bitmap so the PNG has known pixels; the bytes are compared again after
                // reopening.
                using (var g = Graphics.FromImage(bmp)) g.Clear(Color.SeaGreen);
                bmp.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        [Fact]
        public void UndoRedoAndReopen_RemoveAndRestoreTheActionsAnnotations()
        {
            string pdf = WritePdf(1);
            var shape = Ann(AnnotationType.Shape);
            shape.ShapeType = ShapeType.Ellipse;
            var image = Ann(AnnotationType.Image);
            image.ImageData = Png();

            using (var viewer = OpenViewer(pdf))
            {
                var doc = viewer.GetDocument();
                doc.Annotations.Add(shape);
                // The annotation is added before its action is recorded, so undo and redo work on
                // that very object.
                viewer.CurrentPageHistory.AddAction(new AddShapeAction(viewer, 0, shape.Bounds, ShapeType.Ellipse,
                    shape.Color, 2f, false, 0f, TriangleOrientation.Top, shape));
                doc.Annotations.Add(image);
                viewer.CurrentPageHistory.AddAction(new AddImageAnnotationAction(viewer, 0, image));

                // Undo takes back only the latest action, the image, and leaves the shape.
                viewer.UndoCurrentPage();
                Assert.DoesNotContain(image, doc.Annotations);
                Assert.Contains(shape, doc.Annotations);

                viewer.RedoCurrentPage();
                Assert.Contains(image, doc.Annotations);
            }

            // The reopened document replays the saved history: each annotation comes back once,
            // the pasted image too, although it is read back as an AddImageAction.
            using (var reopened = OpenViewer(pdf))
            {
                var ids = reopened.GetDocument().Annotations.Where(a => a.PageNumber == 0).Select(a => a.Id).ToList();
                // Ids are compared sorted, so order does not matter, but each must appear exactly
                // once.
                Assert.Equal(new[] { image.Id, shape.Id }.OrderBy(i => i), ids.OrderBy(i => i));
                Assert.Equal(image.ImageData, reopened.GetDocument().Annotations.Single(a => a.Id == image.Id).ImageData);

                // Turning the shape off in the history panel rebuilds the page from the active
                // entries; a pen stroke drawn since stays.
                var stroke = Ann(AnnotationType.PenStroke);
                var points = new List<PointF> { new PointF(10, 10), new PointF(40, 30) };
                reopened.GetDocument().Annotations.Add(stroke);
                reopened.CurrentPageHistory.AddAction(new AddPenStrokeAction(reopened, 0, points, Color.Black, 2f, stroke));
                // The shape's position in the replayed history is looked up, because the toggle
                // works by list index.
                reopened.CurrentPageHistory.ToggleActionCanceled(
                    reopened.CurrentPageHistory.Actions.ToList().FindIndex(a => a is AddShapeAction));
                reopened.RebuildPageFromActiveActions();
                Assert.DoesNotContain(reopened.GetDocument().Annotations, a => a.Id == shape.Id);
                Assert.Contains(stroke, reopened.GetDocument().Annotations);
            }
        }

        [Fact]
        public void DeletedPage_UndoRestoresItWithItsAnnotationsOnce_RedoDeletesAgain()
        {
            string pdf = WritePdf(2);
            using (var viewer = OpenViewer(pdf))
            {
                var doc = viewer.GetDocument();
                var line = Ann(AnnotationType.Line);
                doc.Annotations.Add(line);
                doc.SaveAnnotationsToJson();

                viewer.DeletePage(0);
                Assert.True(doc.IsPageDeleted(0));
                // The entry goes to the history of the page shown while deleting, which the page
                // manager has already moved on from the deleted one.
                var history = Enumerable.Range(0, 2).Select(viewer.GetHistoryForPage)
                    .Single(h => h.Actions.OfType<DeletePageAction>().Any());

                history.Undo();
                Assert.True(doc.IsPageActive(0));
                // After undo exactly one annotation has the line's Id, so restoring must not add
                // it twice.
                Assert.Single(doc.Annotations, a => a.Id == line.Id);

                history.Redo();
                Assert.True(doc.IsPageDeleted(0));
                // Redo removes every annotation of page 0 again.
                Assert.DoesNotContain(doc.Annotations, a => a.PageNumber == 0);
            }
        }

        [Fact]
        public void Export_FlattensAnnotationsAsRealTextAtTheirPlace()
        {
            string pdf = WritePdf(1);
            string output = PathOf("экспорт.pdf");
            using (var viewer = OpenViewer(pdf))
            {
                var doc = viewer.GetDocument();
                var text = Ann(AnnotationType.Text);
                text.FontSize = 12;
                // Two fragments with different weight and colour; each must come out as its own
                // word in the export.
                text.Fragments = new List<TextFragment>
                {
                    new TextFragment { Text = "Жирный ", Bold = true, Color = Color.Black },
                    new TextFragment { Text = "обычный", Color = Color.DarkRed }
                };
                var table = Ann(AnnotationType.Table);
                table.Bounds = new RectangleF(60, 300, 200, 40);
                // Two rows and two columns of 100 units each; InitializeCells creates the cells
                // before they are filled, and the two cells left unset add no words.
                table.TableData = new TableData { RowCount = 2, ColumnCount = 2, ColumnWidths = new[] { 100f, 100f } };
                table.TableData.InitializeCells();
                table.TableData.Cells[0][0] = "Имя";
                table.TableData.Cells[1][1] = "Значение";
                // The highlight is included too; the exact word list below shows that it adds no
                // text.
                doc.Annotations.AddRange(new[] { Ann(AnnotationType.Highlight), text, table });

                // Export reports through a message box, and its text must announce success
                // (успешно).
                var shown = AnswerMessageBoxes(() => viewer.ExportToPdf(output));
                Assert.Contains(shown, s => s.Contains("успешно"));
            }

            using (var result = PigDocument.Open(output))
            {
                var page = result.GetPage(1);
                var words = page.GetWords().ToList();
                // Both sides are sorted, so only the set of words counts: the annotation texts
                // plus the page's own Страница 1, and nothing more.
                Assert.Equal(new[] { "Жирный", "обычный", "Имя", "Значение", "Страница", "1" }.OrderBy(w => w),
                    words.Select(w => w.Text).OrderBy(w => w));

                // PDF y runs upwards: a word at page units (60, 80..120) sits 80..120 below the top.
                var first = words.Single(w => w.Text == "Жирный").BoundingBox;
                Assert.InRange(first.Left, 59, 62);
                // For example, with a page height of 842 and a word top at 760, the word sits 842
                // − 760 = 82 below the top, inside 80..95.
                Assert.InRange(page.Height - first.Top, 80, 95);
            }
        }
    }
}
