/*
 * Exercises the services without any form: PdfCreator writes documents, PdfRenderer and PdfEditor
 * open them, PdfMergeSplitService merges and splits with formulas following their pages, the text
 * and CSV converters write PDFs, and FormulaSolverService solves lines and expressions. Each PDF
 * produced is read back with PdfPig, so the checks do not go through the code that wrote it. Merge
 * and split show message boxes, so they run inside AnswerMessageBoxes and the messages go into the
 * assert text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using PelsaTor.Models;
using PelsaTor.Services;
using PelsaTor.Services.Converters;
using UglyToad.PdfPig;
using Xunit;

namespace PelsaTor.Tests
{
    public class ServicesTests : TempFolderTest
    {
        /// <summary>
        /// Writes an A4 portrait PDF with the given page count; the creator is disposed before the
        /// path is returned.
        /// </summary>
        private string CreatePdf(string name, int pages)
        {
            string path = PathOf(name);
            using (var creator = new PdfCreator())
                creator.CreateNewDocument(PageSize.A4, PageOrientation.Portrait, pages, path);
            return path;
        }

        [Fact]
        public void RendersPageOfWrittenPdf()
        {
            string pdf = CreatePdf("two.pdf", 2);
            using (var renderer = new PdfRenderer(pdf))
            {
                Assert.Equal(2, renderer.PageCount);
                // A4 is 595 × 842 points, and at zoom 1.0 the bitmap has the same size in pixels.
                Assert.Equal(new SizeF(595, 842), renderer.GetPageSize(0));
                using (Bitmap bmp = renderer.RenderPage(0, 1.0f))
                {
                    Assert.Equal(new Size(595, 842), bmp.Size);
                    bool anyInk = false;
                    // Looks for any pixel with brightness below 0.9 in the strip x 250..349, y
                    // 780..841, where the page number is expected.
                    for (int y = 780; y < 842 && !anyInk; y++)
                        for (int x = 250; x < 350 && !anyInk; x++)
                            anyInk = bmp.GetPixel(x, y).GetBrightness() < 0.9f;
                    Assert.True(anyInk, "the page number should be drawn at the bottom");
                }
                // Index 2 is past the last page, since the two pages are numbered 0 and 1.
                Assert.Throws<ArgumentOutOfRangeException>(() => renderer.RenderPage(2, 10, 10));
            }
            // A file that does not exist is reported as needing a password.
            Assert.True(PdfRenderer.RequiresPassword(PathOf("missing.pdf")));
            Assert.False(PdfRenderer.RequiresPassword(pdf));
            // The editor the viewer opens beside the renderer reports a file it cannot open.
            Assert.ThrowsAny<Exception>(() => new PdfEditor(PathOf("missing.pdf")));
        }

        [Fact]
        public void MergesAndSplitsByPageGroups()
        {
            string a = CreatePdf("a.pdf", 2);
            string b = CreatePdf("b.pdf", 3);
            string merged = PathOf("merged.pdf");

            bool ok = false;
            // 2 + 3 pages give 5 in the merged file.
            var boxes = AnswerMessageBoxes(() => ok = PdfMergeSplitService.MergePdfDocuments(new[] { a, b }, merged));
            Assert.True(ok, string.Join("; ", boxes));
            using (var doc = PdfDocument.Open(merged))
                Assert.Equal(5, doc.NumberOfPages);
            // PDFs never opened in the editor have no metadata; their pages still count.
            Assert.Equal(5, DocumentMetadata.Load(merged).TotalPages);

            // The formula goes on page index 4, the fifth page; the split jobs below number pages
            // from 1, so it is their page 5.
            new FormulaStorage(merged).Add(4, "{}", new RectangleF(1, 2, 3, 4));
            var outDir = Directory.CreateDirectory(PathOf("parts")).FullName;
            // The second job names page 3 twice and lists pages out of order; its part has 3
            // pages, so duplicates are dropped.
            var jobs = new List<SplitJob>
            {
                new SplitJob { OutputFileName = "first.pdf", PageNumbers = new List<int> { 1, 2 } },
                new SplitJob { OutputFileName = "rest.pdf", PageNumbers = new List<int> { 5, 3, 4, 3 } },
                new SplitJob { OutputFileName = "last.pdf", PageNumbers = new List<int> { 5 } }
            };
            boxes = AnswerMessageBoxes(() => ok = PdfMergeSplitService.SplitPdfDocument(merged, jobs, outDir));
            Assert.True(ok, string.Join("; ", boxes));
            using (var first = PdfDocument.Open(Path.Combine(outDir, "first.pdf")))
            using (var rest = PdfDocument.Open(Path.Combine(outDir, "rest.pdf")))
            {
                Assert.Equal(2, first.NumberOfPages);
                Assert.Equal(3, rest.NumberOfPages);
                // Pages keep their order in the source, whatever order the group lists them in.
                Assert.Contains("- 1 -", rest.GetPage(1).Text);
                Assert.Contains("- 3 -", rest.GetPage(3).Text);
            }
            // The formula on page 5 goes with page 5 into every part that takes it.
            Assert.Equal(2, new FormulaStorage(Path.Combine(outDir, "rest.pdf")).GetAllFormulas().Single().PageNumber);
            // In the second part page 5 comes third, index 2; in the last part it is the only
            // page, index 0.
            Assert.Equal(0, new FormulaStorage(Path.Combine(outDir, "last.pdf")).GetAllFormulas().Single().PageNumber);
        }

        [Fact]
        public void MergeAndSplitRefuseEmptyInput()
        {
            bool merged = true, split = true;
            var boxes = AnswerMessageBoxes(() =>
            {
                // No input files, then no jobs for a file that does not exist: each returns false
                // and shows one message, giving 2 in all.
                merged = PdfMergeSplitService.MergePdfDocuments(new string[0], PathOf("x.pdf"));
                split = PdfMergeSplitService.SplitPdfDocument(PathOf("none.pdf"), new List<SplitJob>(), Dir);
            });
            Assert.False(merged);
            Assert.False(split);
            Assert.Equal(2, boxes.Count);
        }

        [Fact]
        public void ConvertsTxtToPdfWithCyrillicText()
        {
            string txt = PathOf("note.txt");
            // UTF-8 with a BOM, CRLF line ends and a check-mark symbol; the Cyrillic words must
            // still come out as text.
            File.WriteAllText(txt, "Привет мир\r\nвторая строка ✓", new UTF8Encoding(true));
            string pdf = PathOf("note.pdf");
            new TxtToPdfConverter().ConvertToPdf(txt, pdf);
            using (var doc = PdfDocument.Open(pdf))
            {
                string text = string.Join(" ", doc.GetPage(1).GetWords().Select(w => w.Text));
                Assert.Contains("Привет", text);
                Assert.Contains("строка", text);
            }
        }

        [Fact]
        public void ConvertsCsvToPdfTable()
        {
            string csv = PathOf("table.csv");
            // Semicolons separate the fields, so the commas inside 1,65 and 1,8 are decimal
            // commas.
            File.WriteAllText(csv, "Имя;Возраст;Рост\nАнна;31;1,65\nБорис;42;1,8\n", Encoding.UTF8);
            string pdf = PathOf("table.pdf");
            var converter = new CsvToPdfConverter();
            Assert.Contains(".csv", converter.SupportedExtensions);
            converter.ConvertToPdf(csv, pdf);
            using (var doc = PdfDocument.Open(pdf))
            {
                var words = doc.GetPage(1).GetWords().Select(w => w.Text).ToList();
                Assert.Contains("Возраст", words);
                Assert.Contains("Борис", words);
                Assert.Contains("42", words);
                // A decimal comma stays inside its cell when the file is separated by semicolons.
                Assert.Contains("1,65", words);
            }
        }

        [Fact]
        public void SolvesEquationLinesAndExpressions()
        {
            // Lines are solved in order with one dictionary: the first gives x = 5, the second 5 ×
            // 2 + 1 = 11, and the third fails because q has no value.
            var results = FormulaSolverService.SolveLines(
                new List<string> { "x + 5 = 10", "y = x * 2 + 1", "z = q + 1" },
                new Dictionary<string, double>());
            Assert.Contains("5", results[0].Outcome);
            Assert.False(results[0].IsError);
            Assert.Equal("y = 11", results[1].Outcome);
            Assert.True(results[2].IsError);
            // Names with Cyrillic letters, including ё, work as variables.
            var withYo = FormulaSolverService.SolveLines(
                new List<string> { "объём = 5", "масса = объём * 2" }, new Dictionary<string, double>());
            Assert.Equal("масса = 10", withYo[1].Outcome);

            // With a = 3: 3 × 2 + 1 = 7.
            Assert.Equal(7, FormulaSolverService.Evaluate("a*2+1", new Dictionary<string, double> { ["a"] = 3 }));
            // Evaluate returns a nullable result; sin(π/2) is 1, compared to 6 decimal places.
            Assert.Equal(1, FormulaSolverService.Evaluate("sin(pi/2)").Value, 6);
            // A leading "=" and a malformed expression both give null rather than an exception.
            Assert.Null(FormulaSolverService.Evaluate("=5"));
            Assert.Null(FormulaSolverService.Evaluate("2 +* ("));
        }
    }
}
