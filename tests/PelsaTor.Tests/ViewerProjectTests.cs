/*
 * Drives PdfViewer end to end the way a user would, by raising the same mouse, key and click
 * handlers Windows Forms would call, and then checks what the document's Annotations list holds.
 * Each scenario writes a one-page source PDF into the per-test folder, turns it into a .dika
 * project or loads it directly, edits it, saves, and reopens it with a fresh viewer. Every load is
 * wrapped in AnswerMessageBoxes, and the empty result asserts that no message box appeared.
 * Exported output is read back with PdfPig to check the words on the page.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PdfSharp.Drawing;
using PelsaTor.Controls;
using PelsaTor.Models;
using Xunit;
using PigDocument = UglyToad.PdfPig.PdfDocument;

namespace PelsaTor.Tests
{
    /// <summary>
    /// The fixture inherits the temporary folder and the font registration from TempFolderTest, so
    /// each test gets its own empty folder and the Cyrillic text drawn with Arial can be resolved.
    /// </summary>
    public class ViewerProjectTests : TempFolderTest
    {
        /// <summary>
        /// Builds a single-page PDF with one line of text whose baseline sits at page point (60,
        /// 600), and returns its path. Each call writes to the same source.pdf name, overwriting
        /// any earlier copy in the folder.
        /// </summary>
        private string WritePdf()
        {
            string path = PathOf("source.pdf");
            using (var doc = new PdfSharp.Pdf.PdfDocument())
            {
                using (var gfx = XGraphics.FromPdfPage(doc.AddPage()))
                    gfx.DrawString("Исходный текст", new XFont("Arial", 14), XBrushes.Black, 60, 600);
                doc.Save(path);
            }
            return path;
        }

        /// <summary>
        /// Left-button, single-click mouse arguments at a picture-box pixel position, with a wheel
        /// delta of zero.
        /// </summary>
        private static MouseEventArgs At(int x, int y) => new MouseEventArgs(MouseButtons.Left, 1, x, y, 0);

        [Fact]
        public void AnnotationsAddedWithTheMouse_SurviveSaveAndReopen_AndExport()
        {
            string dika = PathOf("проект.dika");
            PdfViewer.ConvertPdfToDika(WritePdf(), dika);
            Assert.True(File.Exists(dika));

            using (var viewer = new PdfViewer { Size = new Size(900, 1200) })
            {
                // The viewer is sized explicitly so that the page picture box has room for the
                // clicks and drags below.
                Assert.Empty(AnswerMessageBoxes(() => viewer.LoadFromDika(dika)));
                Assert.Equal(1, viewer.TotalPages);
                PictureBox page = viewer.GetPictureBox();

                // Text: click in text mode opens the inline editor, Ctrl+Enter commits it.
                viewer.ActivateTextMode(new TextSettings { FontName = "Arial", FontSize = 14, Color = Color.Black });
                Raise(page, "OnClick", At(100, 100));
                // Single with the Visible filter fails if the click opened no inline editor or
                // more than one.
                var editor = Flatten(page).OfType<RichTextBox>().Single(r => r.Visible);
                editor.Text = "Заметка редактора";
                Raise(editor, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.Enter));

                // Highlight: a drag in highlight mode.
                viewer.ActivateHighlightMode();
                Raise(page, "OnMouseDown", At(60, 300));
                Raise(page, "OnMouseMove", At(260, 340));
                Raise(page, "OnMouseUp", At(260, 340));

                // The kinds are read back from the model rather than the screen, so this checks
                // that both mouse gestures reached the document.
                var kinds = viewer.GetDocument().Annotations.Select(a => a.Type).ToList();
                Assert.Contains(AnnotationType.Text, kinds);
                Assert.Contains(AnnotationType.Highlight, kinds);

                // Undo takes the highlight away, redo brings it back.
                viewer.UndoCurrentPage();
                Assert.DoesNotContain(viewer.GetDocument().Annotations, a => a.Type == AnnotationType.Highlight);
                viewer.RedoCurrentPage();
                Assert.Contains(viewer.GetDocument().Annotations, a => a.Type == AnnotationType.Highlight);

                // SaveCurrentToDika reports success as a bool, and the reopen below depends on
                // that save having been written.
                Assert.True(viewer.SaveCurrentToDika());
                viewer.CloseProject();
            }

            string exported = PathOf("экспорт.pdf");
            using (var reopened = new PdfViewer())
            {
                Assert.Empty(AnswerMessageBoxes(() => reopened.LoadFromDika(dika)));
                var annotations = reopened.GetDocument().Annotations;
                // Single rather than Contains also catches the note being duplicated on load.
                Assert.Single(annotations, a => a.Type == AnnotationType.Text && a.Text.Contains("Заметка редактора"));
                Assert.Single(annotations, a => a.Type == AnnotationType.Highlight);

                // Any message boxes raised by the export are closed without answering, and their
                // texts are not checked.
                AnswerMessageBoxes(() => reopened.ExportToPdf(exported));
                reopened.CloseProject();
            }

            using (var pdf = PigDocument.Open(exported))
            {
                var words = pdf.GetPage(1).GetWords().Select(w => w.Text).ToList();
                Assert.Contains("Заметка", words);
                Assert.Contains("редактора", words);
                // Besides the added note, the original page text must still be present, so the
                // export keeps the source content.
                Assert.Contains("Исходный", words);
            }
        }

        [Fact]
        public void WatermarkZoneTextAndInsertedPicture_SurviveSavesAndReopens()
        {
            string dika = PathOf("знак.dika");
            PdfViewer.ConvertPdfToDika(WritePdf(), dika);
            using (var viewer = new PdfViewer { Size = new Size(900, 1200) })
            {
                Assert.Empty(AnswerMessageBoxes(() => viewer.LoadFromDika(dika)));

                // The watermark as the Водяной знак panel stores and applies it.
                var meta = viewer.GetDocument().Metadata;
                meta.WatermarkText = "ЧЕРНОВИК";
                meta.IsWatermarkVisible = true;
                viewer.ApplyWatermarkToAllPagesInternal(meta.WatermarkText, meta.WatermarkColor, meta.WatermarkFontSize,
                    meta.WatermarkOpacity, meta.WatermarkRotation, meta.WatermarkTileMode);

                // Zone text: «Выделить» over the source text, «Сканировать», «Сохранить».
                var zonePanel = new OcrZonePanel(viewer);
                var buttons = Flatten(zonePanel).OfType<Button>().ToList();
                Raise(buttons.Single(b => b.Text == "Выделить"), "OnClick", EventArgs.Empty);
                float zoom = viewer.GetZoom();
                var page = viewer.GetPictureBox();
                // Picture-box pixels are page points scaled by the viewer's zoom, so the drag
                // covers points 40–300 by 575–615 around the line drawn by WritePdf. At a zoom of
                // 1.5, the press lands at (60, 862).
                Raise(page, "OnMouseDown", At((int)(40 * zoom), (int)(575 * zoom)));
                Raise(page, "OnMouseMove", At((int)(300 * zoom), (int)(615 * zoom)));
                Raise(page, "OnMouseUp", At((int)(300 * zoom), (int)(615 * zoom)));
                var finish = buttons.Single(b => b.Text == "Сохранить");
                Raise(buttons.Single(b => b.Text == "Сканировать"), "OnClick", EventArgs.Empty);
                // WaitFor pumps messages for up to 30 seconds until «Сохранить» is enabled, and
                // its final check decides the assertion, so the save click only happens after the
                // scan has finished.
                Assert.True(WaitFor(() => finish.Enabled));
                Raise(finish, "OnClick", EventArgs.Empty);

                // The picture the Чат AI panel inserts.
                using (var picture = new Bitmap(40, 30))
                    viewer.InsertImageOnCurrentPage(picture, "картинка");
                // Both are in the page's history: undo takes the picture away, redo brings it back.
                viewer.UndoCurrentPage();
                Assert.DoesNotContain(viewer.GetDocument().Annotations, a => a.Type == AnnotationType.Image);
                viewer.RedoCurrentPage();
                // Redo restores the picture before saving, which is why each reopen below expects
                // exactly one image.
                Assert.True(viewer.SaveCurrentToDika());
                viewer.CloseProject();
            }

            // Two reopen-and-save rounds check that repeated saves neither duplicate nor drop the
            // watermark, the zone text or the picture.
            for (int reopen = 0; reopen < 2; reopen++)
                using (var reopened = new PdfViewer())
                {
                    Assert.Empty(AnswerMessageBoxes(() => reopened.LoadFromDika(dika)));
                    var annotations = reopened.GetDocument().Annotations;
                    Assert.Single(annotations, a => a.Type == AnnotationType.Watermark && a.Text == "ЧЕРНОВИК");
                    Assert.Single(annotations, a => a.Type == AnnotationType.Text && a.Text.Contains("Исходный"));
                    Assert.Single(annotations, a => a.Type == AnnotationType.Image && a.Text == "картинка");
                    Assert.True(reopened.SaveCurrentToDika());
                    reopened.CloseProject();
                }
        }

        [Fact]
        public void TextPlacedWithSizeBoldAndColour_KeepsThem_AndOpensAgainForEditing()
        {
            using (var viewer = new PdfViewer { Size = new Size(900, 1200) })
            {
                Assert.Empty(AnswerMessageBoxes(() => viewer.LoadDocument(WritePdf())));
                viewer.ActivateTextMode(new TextSettings { FontName = "Arial", FontSize = 20, Bold = true, Color = Color.Red });
                Raise(viewer.GetPictureBox(), "OnClick", At(100, 100));
                var editor = Flatten(viewer.GetPictureBox()).OfType<RichTextBox>().Single(r => r.Visible);
                editor.Text = "Крупно";
                Raise(editor, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.Enter));

                var placed = viewer.GetDocument().Annotations.Single(a => a.Type == AnnotationType.Text);
                var fragment = Assert.Single(placed.Fragments);
                // The range allows for the point size shifting slightly on its way through the
                // rich text box.
                Assert.InRange(fragment.FontSize.Value, 19.5f, 20.5f);
                Assert.True(fragment.Bold);
                Assert.Equal(Color.Red.ToArgb(), fragment.Color.ToArgb());

                // «Редактировать текст»: MainForm hands the viewer's EditTextEventArgs to the panel.
                using (var form = new Form())
                {
                    var panel = new RichTextEditorPanel(viewer) { Dock = DockStyle.Fill };
                    form.Controls.Add(panel);
                    form.Show();
                    // The event arguments derive the settings and full text from the placed
                    // annotation itself.
                    var edit = new EditTextEventArgs(placed);
                    panel.EnterEditMode(edit.Annotation, edit.Settings, edit.FullText);
                    Application.DoEvents();
                    var panelEditor = Flatten(panel).OfType<RichTextBox>().Single(r => r.Text == "Крупно");
                    // Reading the fragments back out of the panel's editor shows that size, bold
                    // and colour reached the panel rather than only the model.
                    var reread = Assert.Single(viewer.ExtractFragmentsFromRichTextBox(panelEditor));
                    Assert.InRange(reread.FontSize.Value, 19.5f, 20.5f);
                    Assert.True(reread.Bold);
                    Assert.Equal(Color.Red.ToArgb(), reread.Color.ToArgb());
                }
            }
        }

        [Fact]
        public void TextWithoutFragments_OpensInThePanelEditor_AndBoldOnASelectionSurvivesReopening()
        {
            using (var viewer = new PdfViewer { Size = new Size(900, 1200) })
            using (var form = new Form())
            {
                Assert.Empty(AnswerMessageBoxes(() => viewer.LoadDocument(WritePdf())));
                // A zone text as the OCR zone panel saves it: plain text, no fragments.
                var zoneText = new Annotation
                {
                    Type = AnnotationType.Text, PageNumber = 0, Text = "Текст новой зоны", FontName = "Arial", FontSize = 14,
                    Color = Color.Black, Bounds = new RectangleF(60, 60, 200, 30)
                };
                viewer.GetDocument().Annotations.Add(zoneText);
                var panel = new RichTextEditorPanel(viewer) { Dock = DockStyle.Fill };
                form.Controls.Add(panel);
                form.Show();

                // Opening a text sized beyond the panel's size list writes nothing back.
                var large = new Annotation
                {
                    Type = AnnotationType.Text, PageNumber = 0, Text = "Крупно", FontName = "Arial", FontSize = 90,
                    Color = Color.Black, Bounds = new RectangleF(60, 200, 300, 100)
                };
                viewer.GetDocument().Annotations.Add(large);
                var largeEdit = new EditTextEventArgs(large);
                panel.EnterEditMode(largeEdit.Annotation, largeEdit.Settings, largeEdit.FullText);
                // Opening this text must leave its size at 90 and must not mark the viewer
                // modified, even though 90 is not among the panel's sizes.
                Assert.Equal(90f, large.FontSize);
                Assert.False(viewer.IsModified);

                var edit = new EditTextEventArgs(zoneText);
                panel.EnterEditMode(edit.Annotation, edit.Settings, edit.FullText);
                Application.DoEvents();
                var editor = Flatten(panel).OfType<RichTextBox>().Single(r => r.Visible);
                Assert.Equal("Текст новой зоны", editor.Text);

                // Bold on the middle word, «Применить изменения», then the editor opens again.
                editor.Select(6, 5);
                Flatten(panel).OfType<CheckBox>().Single(c => c.Text == "Жирный").Checked = true;
                Raise(Flatten(panel).OfType<Button>().Single(b => b.Text == "Применить изменения"), "OnClick", EventArgs.Empty);
                edit = new EditTextEventArgs(zoneText);
                panel.EnterEditMode(edit.Annotation, edit.Settings, edit.FullText);
                Application.DoEvents();
                // The editor found earlier is read again, so this relies on the panel keeping the
                // same RichTextBox across EnterEditMode calls. Only the selected word may come
                // back bold.
                var bold = viewer.ExtractFragmentsFromRichTextBox(editor).Where(f => f.Bold).Select(f => f.Text);
                Assert.Equal(new[] { "новой" }, bold);
            }
        }

        [Fact]
        public void NoteOfTheSourcePdf_IsImportedOnce_ThroughSaveAndReopen()
        {
            string pdf = PathOf("note.pdf");
            using (var doc = new PdfSharp.Pdf.PdfDocument())
            {
                var page = doc.AddPage();
                // Builds a raw /Text note annotation by hand. Its /NM name is what the viewer is
                // expected to use as the annotation Id.
                var note = new PdfSharp.Pdf.PdfDictionary(doc);
                note.Elements["/Type"] = new PdfSharp.Pdf.PdfName("/Annot");
                note.Elements["/Subtype"] = new PdfSharp.Pdf.PdfName("/Text");
                // /Rect gives the note a 20 by 20 point box, with corners at (100, 700) and (120,
                // 720).
                note.Elements["/Rect"] = new PdfSharp.Pdf.PdfArray(doc, new PdfSharp.Pdf.PdfReal(100), new PdfSharp.Pdf.PdfReal(700),
                    new PdfSharp.Pdf.PdfReal(120), new PdfSharp.Pdf.PdfReal(720));
                note.Elements["/Contents"] = new PdfSharp.Pdf.PdfString("Заметка из файла");
                note.Elements["/NM"] = new PdfSharp.Pdf.PdfString("note-1");
                // Registering the dictionary as an indirect object gives it the Reference that the
                // page's /Annots array points to.
                doc.Internals.AddObject(note);
                page.Elements["/Annots"] = new PdfSharp.Pdf.PdfArray(doc, note.Reference);
                doc.Save(pdf);
            }
            string dika = PathOf("note.dika");
            PdfViewer.ConvertPdfToDika(pdf, dika);

            // Opening, saving and reopening twice shows that the note imported from the source PDF
            // is neither re-imported nor lost once the project already holds it.
            for (int open = 0; open < 2; open++)
                using (var viewer = new PdfViewer())
                {
                    Assert.Empty(AnswerMessageBoxes(() => viewer.LoadFromDika(dika)));
                    Assert.Single(viewer.GetDocument().Annotations, a => a.Id == "note-1");
                    Assert.True(viewer.SaveCurrentToDika());
                    viewer.CloseProject();
                }
        }
    }
}
