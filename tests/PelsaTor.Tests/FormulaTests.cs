/*
 * Tests for the formula-editing code. Chemical formula previews are measured, drawn to bitmaps and
 * checked by scanning pixels for dark or red ink. The index editors, the math symbol panel and a
 * custom symbol's JSON round trip are checked through their controls and data. FormulaEditStorage
 * is tested for saving, re-reading, deletion and a corrupt file, using fresh instances on the same
 * document path. The ProLormedexTextBox editor is driven through private fields read by
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json;
using PelsaTor.Controls;
using Xunit;

namespace PelsaTor.Tests
{
    public class FormulaTests : TempFolderTest
    {
        /// <summary>
        /// Wraps the elements in a line composite, then in a root composite, the two-level shape
        /// passed to MeasureFormula and DrawFormula below.
        /// </summary>
        private static ChemCompositeElement Formula(params IChemFormulaElement[] lineElements)
        {
            var line = new ChemCompositeElement();
            line.Children.AddRange(lineElements);
            var root = new ChemCompositeElement();
            root.Children.Add(line);
            return root;
        }

        /// <summary>
        /// The base is a text element and the index is one text child appended to Sub. The
        /// constructor flag is passed as false as it stands.
        /// </summary>
        private static ChemSubscriptElement Subscript(string baseText, string index)
        {
            var sub = new ChemSubscriptElement(false) { Base = new ChemTextElement { Content = baseText } };
            sub.Sub.Children.Add(new ChemTextElement { Content = index });
            return sub;
        }

        /// <summary>
        /// Measures first, then draws on a white bitmap 10 px larger than the measured size each
        /// way so ink at the edges is kept. The caller disposes the bitmap.
        /// </summary>
        private static Bitmap Draw(ChemFormulaPreviewControl preview, ChemCompositeElement root, out SizeF size)
        {
            size = preview.MeasureFormula(root);
            // The cast truncates, so a measured 31.6 × 18.2 gives a 41 × 28 bitmap.
            var bmp = new Bitmap((int)size.Width + 10, (int)size.Height + 10);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                preview.DrawFormula(g, root, new Rectangle(0, 0, bmp.Width, bmp.Height));
            }
            return bmp;
        }

        /// <summary>
        /// Scans rows from the bottom up and returns the first y holding a pixel that ink accepts,
        /// or -1 if no pixel matches.
        /// </summary>
        private static int LowestRow(Bitmap bmp, Func<Color, bool> ink)
        {
            for (int y = bmp.Height - 1; y >= 0; y--)
                for (int x = 0; x < bmp.Width; x++)
                    if (ink(bmp.GetPixel(x, y)))
                        return y;
            return -1;
        }

        /// <summary>
        /// All three channels must be below 128, so the white background never counts as ink.
        /// </summary>
        private static bool Dark(Color c) => c.R < 128 && c.G < 128 && c.B < 128;

        [Fact]
        public void ChemPreview_DrawsSubscriptToTheRightOfAndBelowItsBase()
        {
            var plain = Formula(new ChemTextElement { Content = "H" });
            var indexed = Formula(Subscript("H", "2"));

            // One preview control draws both formulas. Draw passes the root explicitly, so the
            // formula given to the constructor does not decide what is drawn.
            using (var preview = new ChemFormulaPreviewControl(indexed, 1.0f))
            using (var plainBmp = Draw(preview, plain, out SizeF plainSize))
            using (var indexedBmp = Draw(preview, indexed, out SizeF indexedSize))
            {
                Assert.True(indexedSize.Width > plainSize.Width);
                Assert.True(indexedSize.Height > plainSize.Height);
                int plainBottom = LowestRow(plainBmp, Dark);
                Assert.True(plainBottom >= 0, "the base letter was not drawn");
                // The subscript is below its base when the indexed formula's lowest dark row is
                // lower than the plain H's lowest one.
                Assert.True(LowestRow(indexedBmp, Dark) > plainBottom, "the index is not drawn below the base");
            }
        }

        [Fact]
        public void ChemPreview_DrawsImageElements()
        {
            using (var red = new Bitmap(20, 20))
            {
                using (var g = Graphics.FromImage(red))
                    g.Clear(Color.Red);
                var root = Formula(new ChemImageElement(red));

                using (var preview = new ChemFormulaPreviewControl(root, 1.0f))
                using (var bmp = Draw(preview, root, out _))
                {
                    // Any strongly red pixel shows that the 20 × 20 red image was drawn.
                    Assert.True(LowestRow(bmp, c => c.R > 200 && c.G < 60 && c.B < 60) >= 0);
                }
            }
        }

        [Theory]
        [InlineData(false, "H_2")]
        [InlineData(true, "Fe^3+")]
        public void IndexEditor_WritesBaseAndIndexBoxesIntoItsElement(bool superscript, string expected)
        {
            IChemFormulaElement element;
            UserControl editor;
            int changes = 0;
            EventHandler onChange = (s, e) => changes++;
            if (superscript)
            {
                var sup = new ChemSuperscriptElement(true);
                element = sup;
                editor = new ChemSuperscriptEditorControl(sup, onChange, null);
            }
            else
            {
                var sub = new ChemSubscriptElement(true);
                element = sub;
                editor = new ChemSubscriptEditorControl(sub, onChange, null);
            }

            using (editor)
            {
                // The first box holds the base and the second the index. A new element's base
                // starts as "?".
                var boxes = editor.Controls.OfType<TextBox>().ToList();
                Assert.Equal("?", boxes[0].Text);
                boxes[0].Text = superscript ? "Fe" : "H";
                boxes[1].Text = superscript ? "3+" : "2";

                Assert.Equal(expected, element.ToText());
                // Each of the two Text assignments is expected to raise the change callback
                // exactly once.
                Assert.Equal(2, changes);
            }
        }

        [Fact]
        public void MathSymbolsPanel_PassesTheClickedSymbol()
        {
            var received = new List<object>();
            // received.Add is the callback, so the list collects every value the panel passes.
            using (var panel = new MathSymbolsPanel(received.Add))
            {
                var button = panel.Controls.OfType<FlowLayoutPanel>().Single()
                    .Controls.OfType<Button>().First(b => b.Text == "π");
                button.PerformClick();
            }
            // Exactly one value, the clicked button's text, must arrive.
            Assert.Equal(new object[] { "π" }, received);
        }

        [Fact]
        public void CustomSymbol_ImageSurvivesTheStorageJson()
        {
            var symbol = new CustomSymbol { Name = "s" };
            using (var bmp = new Bitmap(12, 7))
            {
                bmp.SetPixel(3, 4, Color.Blue);
                symbol.SetImage(bmp);
            }

            // CustomSymbolStorage writes to the user's AppData folder, so its JSON form is used here.
            string json = JsonConvert.SerializeObject(new List<CustomSymbol> { symbol }, Formatting.Indented);
            var loaded = JsonConvert.DeserializeObject<List<CustomSymbol>>(json).Single();

            Assert.Equal(symbol.Id, loaded.Id);
            // Width and Height survive as stored values, separate from the image data.
            Assert.Equal((12, 7), (loaded.Width, loaded.Height));
            var image = (Bitmap)loaded.GetImage();
            Assert.Equal(new Size(12, 7), image.Size);
            // ToArgb compares raw colour values, because Color equality also compares colour
            // names.
            Assert.Equal(Color.Blue.ToArgb(), image.GetPixel(3, 4).ToArgb());
        }

        [Fact]
        public void FormulaEditStorage_PersistsAddAndDelete()
        {
            // A new folder per run keeps this test's storage file apart from any other run.
            string dir = Path.Combine(Path.GetTempPath(), "pelsator-formula-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string doc = Path.Combine(dir, "doc.pdf");
                var line = new MainFormulaPanel();
                // Two inserts make two children in one line. The preview text joins them as "x+1",
                // and the restore must keep them apart.
                line.InsertSymbol("x");
                line.InsertSymbol("+1");

                // The last argument is the page, which GetFormulasByPage(3) looks up below.
                string id = new FormulaEditStorage(doc).AddFormula(new List<MainFormulaPanel> { line }, "f", 3);

                // A fresh instance on the same document path shows that the formula was written to
                // disk.
                var reopened = new FormulaEditStorage(doc);
                var record = reopened.GetFormula(id);
                Assert.Equal("x+1", record.PreviewText);
                Assert.Equal(new[] { id }, reopened.GetFormulasByPage(3).Select(r => r.Id));
                var restored = reopened.RestoreFormulaLines(record).Single();
                Assert.Equal(new[] { "x", "+1" }, restored.Children.Select(c => c.ToText()));

                Assert.True(reopened.DeleteFormula(id));
                // A third instance confirms that the deletion was saved as well.
                Assert.False(new FormulaEditStorage(doc).HasFormulas());
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Reads a private instance field by name. GetField returns null for a wrong name, so the
        /// call then fails with NullReferenceException.
        /// </summary>
        private static T Field<T>(object target, string name) =>
            (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

        [Fact]
        public void FormulaEditor_PutsAnElementInALiveLineAfterItsEditedLineIsDeleted_AndLoadingAFormulaClosesTheEditPanel()
        {
            using (var form = new Form())
            {
                var editor = new ProLormedexTextBox(PathOf("doc.pdf")) { Dock = DockStyle.Fill };
                form.Controls.Add(editor);
                // The form is shown so the editor and its controls are live before buttons are
                // clicked.
                form.Show();
                var lines = Field<List<MainFormulaPanel>>(editor, "_formulaLines");
                var fraction = Field<Button>(editor, "_btnFraction");

                // A fraction in a second line opens its edit panel; «Строки» goes back, and the
                // line is deleted with its «X».
                Field<Button>(editor, "_btnNewLine").PerformClick();
                // With the new second line current, the fraction goes into it and opens the
                // fraction's edit panel.
                fraction.PerformClick();
                var second = lines[1];
                Flatten(editor).OfType<Button>().Single(b => b.Text == "Строки").PerformClick();
                // The «X» button is looked up among the controls of the second line's parent
                // container.
                Raise(Flatten(second.Parent).OfType<Button>().Single(b => b.Text == "X"), "OnClick", EventArgs.Empty);

                fraction.PerformClick();
                // Once its line is gone, the fraction must land in the first line, and only once.
                Assert.Single(lines[0].GetRootElement().Children.OfType<FractionElement>());

                // The fraction's edit panel is open while a stored formula is loaded.
                string id = editor.SaveCurrentFormulaToStorage(0, "f");
                Assert.True(editor.LoadFormulaForEditing(id));
                // After loading, the edit area must hold only the lines container, which shows
                // that the fraction's panel was closed.
                Assert.Same(Field<Panel>(editor, "_linesContainer"), Field<Panel>(editor, "_editAreaPanel").Controls.Cast<Control>().Single());
            }
        }

        [Fact]
        public void FormulaEditStorage_StartsEmptyOnACorruptFile_KeepsACopyOfIt_AndOverwritesIt()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pelsator-formula-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string doc = Path.Combine(dir, "doc.pdf");
                // Invalid JSON is written under the name the storage uses for doc.pdf, next to the
                // document.
                File.WriteAllText(Path.Combine(dir, "doc.formula_edit.json"), "{ not json");
                var line = new MainFormulaPanel();
                line.InsertSymbol("y");

                var storage = new FormulaEditStorage(doc);
                // The unreadable file yields an empty storage instead of an exception.
                Assert.False(storage.HasFormulas());
                string id = storage.AddFormula(new List<MainFormulaPanel> { line });

                Assert.NotNull(new FormulaEditStorage(doc).GetFormula(id));
                // Exactly one backup copy must exist, and it keeps the corrupt text unchanged.
                string copy = Assert.Single(Directory.GetFiles(dir, "doc.formula_edit.json.*.bak"));
                Assert.Equal("{ not json", File.ReadAllText(copy));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
