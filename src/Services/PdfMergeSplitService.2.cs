/*
 * Merges several PDFs into one and splits one PDF into several, carrying each document's side data
 * along: page metadata, per-page annotation JSON files, and the formula and chemical-formula
 * stores. Both operations copy pages with PdfSharp in import mode and renumber the side data to
 * match the new page positions. They then save the PDF and write fresh metadata that marks every
 * page active in natural order. After that they write one annotation file per output page and
 * rewrite both formula stores for the output path. Failures are shown to the user in a message box
 * and end in a false return instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PelsaTor.Models;
using PelsaTor.Forms;
using Newtonsoft.Json;

namespace PelsaTor.Services
{
    public static class PdfMergeSplitService
    {
        /// <summary>
        /// Объединяет несколько PDF файлов в один (без переноса истории)
        /// </summary>
        /// <param name="sourceFiles">Массив путей к PDF-файлам в порядке объединения</param>
        /// <param name="outputFile">Путь к итоговому PDF файлу</param>
        /// <param name="copyHistory">Переносить ли историю (отменено для объединения)</param>
        public static bool MergePdfDocuments(string[] sourceFiles, string outputFile, bool copyHistory = false)
        {
            // A null or empty list is rejected before any file is opened or created.
            if (sourceFiles == null || sourceFiles.Length == 0)
            {
                CustomMessageBox.Show("Не выбрано ни одного PDF-файла.", "Ошибка",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return false;
            }

            try
            {
                // Running offset: the number of pages already appended from earlier files, added
                // to every page index of the current file to get its position in the merged
                // document.
                int totalPages = 0;
                // Side data is buffered in memory and written only after the merged PDF is saved,
                // because annotation paths and formula storages are keyed by the output file.
                var tempAnnotations = new List<Annotation>();
                var tempFormulas = new List<FormulaData>();
                var tempChemFormulas = new List<ChemFormulaData>();
                var pageSizes = new List<PageSizeInfo>();

                using (var mergedDoc = new PdfSharp.Pdf.PdfDocument())
                {
                    foreach (var file in sourceFiles)
                    {
                        // Metadata is loaded before the PDF so that its page count and page sizes
                        // decide how many pages this file contributes.
                        var meta = DocumentMetadata.Load(file);
                        // Import mode is required by PdfSharp to copy pages into another document;
                        // every page counted by the metadata is copied, including pages absent from
                        // ActivePages, and metadata-only pages are added as blank pages.
                        using (var srcDoc = PdfReader.Open(file, PdfDocumentOpenMode.Import))
                        {
                            // A PDF without metadata reports TotalPages 0; all its pages still count.
                            meta.TotalPages = Math.Max(meta.TotalPages, srcDoc.PageCount);
                            for (int i = 0; i < meta.TotalPages; i++)
                            {
                                if (i < srcDoc.PageCount)
                                {
                                    mergedDoc.AddPage(srcDoc.Pages[i]);
                                }
                                else
                                {
                                    var newPage = mergedDoc.AddPage();
                                    // A blank page takes the size recorded in metadata for that
                                    // index, or else 595 by 842.
                                    var blankSize = meta.GetPageSize(i);
                                    if (blankSize != null)
                                    {
                                        newPage.Width = blankSize.Width;
                                        newPage.Height = blankSize.Height;
                                    }
                                    else
                                    {
                                        newPage.Width = 595;
                                        newPage.Height = 842;
                                    }
                                }
                            }
                        }
                        // Annotations and page sizes are collected only for indices in
                        // ActivePages; the bound is the TotalPages value raised above.
                        for (int pageIdx = 0; pageIdx < meta.TotalPages; pageIdx++)
                        {
                            if (!meta.ActivePages.Contains(pageIdx)) continue;

                            string annPath = DocumentMetadata.GetPageAnnotationsPath(file, pageIdx);
                            if (File.Exists(annPath))
                            {
                                var pageAnns = System.Text.Json.JsonSerializer.Deserialize<List<Annotation>>(File.ReadAllText(annPath));
                                if (pageAnns != null)
                                    foreach (var ann in pageAnns)
                                    {
                                        // Example: if the first file contributed 3 pages,
                                        // annotations on page index 1 of the second file get
                                        // PageNumber 4.
                                        ann.PageNumber = totalPages + pageIdx;
                                        tempAnnotations.Add(ann);
                                    }
                            }

                            var sizeInfo = meta.GetPageSize(pageIdx);
                            if (sizeInfo != null)
                            {
                                pageSizes.Add(new PageSizeInfo { PageNumber = totalPages + pageIdx, Width = sizeInfo.Width, Height = sizeInfo.Height });
                            }
                            else
                            {
                                // Reopens the source PDF for each page without a recorded size;
                                // for an index past the PDF's page count this returns 595 by 842.
                                var (w, h) = GetPageSizeFromPdf(file, pageIdx);
                                pageSizes.Add(new PageSizeInfo { PageNumber = totalPages + pageIdx, Width = w, Height = h });
                            }
                        }

                        var storage = new FormulaStorage(file);
                        // Formula page numbers are shifted by the same offset as annotations, so
                        // both kinds of side data stay aligned with the merged pages.
                        foreach (var f in storage.GetAllFormulas()) { f.PageNumber += totalPages; tempFormulas.Add(f); }
                        var chemStorage = new ChemFormulaStorage(file);
                        foreach (var f in chemStorage.GetAllFormulas()) { f.PageNumber += totalPages; tempChemFormulas.Add(f); }

                        // Advances by the possibly raised TotalPages, so blank metadata-only pages
                        // also take up index space in later files' offsets.
                        totalPages += meta.TotalPages;
                    }

                    mergedDoc.Save(outputFile);
                }

                // The merged result gets identity ordering: every index from 0 to totalPages-1 is
                // active and in place, and nothing is marked deleted.
                var newMeta = new DocumentMetadata
                {
                    DocumentPath = outputFile,
                    TotalPages = totalPages,
                    ActivePages = Enumerable.Range(0, totalPages).ToHashSet(),
                    DeletedPages = new HashSet<int>(),
                    PageOrder = Enumerable.Range(0, totalPages).ToList(),
                    PageSizes = pageSizes
                };
                newMeta.Save(outputFile);

                var annotationsByPage = tempAnnotations.GroupBy(a => a.PageNumber)
                                                       .ToDictionary(g => g.Key, g => g.ToList());
                // An annotation file is written for every output page, with an empty list where
                // there are none, so any file already at those paths is overwritten.
                for (int i = 0; i < totalPages; i++)
                {
                    string annPath = DocumentMetadata.GetPageAnnotationsPath(outputFile, i);
                    string json = System.Text.Json.JsonSerializer.Serialize(
                        annotationsByPage.ContainsKey(i) ? annotationsByPage[i] : new List<Annotation>(),
                        new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                    File.WriteAllText(annPath, json);
                }

                var storage2 = new FormulaStorage(outputFile);
                // Cleared before adding so that entries already held for the output path don't mix
                // with the merged set; AddWithId keeps each formula's original Id.
                storage2.ClearAllFormulas();
                foreach (var f in tempFormulas) storage2.AddWithId(f.Id, f.PageNumber, f.FormulaDataJson, f.Bounds);
                storage2.Save();

                var chemStorage2 = new ChemFormulaStorage(outputFile);
                chemStorage2.ClearAllFormulas();
                foreach (var f in tempChemFormulas) chemStorage2.AddWithId(f.Id, f.PageNumber, f.FormulaDataJson, f.Bounds);
                chemStorage2.Save();

                // History is never carried over; the flag only produces a warning after a
                // successful merge.
                if (copyHistory)
                {
                    CustomMessageBox.Show("История изменений не переносится при объединении.\nОтмена/повтор действий будут недоступны.",
                        "Предупреждение", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including a missing or unreadable source, ends here; files already
                // written before the exception are left in place.
                CustomMessageBox.Show($"Ошибка при объединении PDF: {ex.Message}", "Ошибка",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Разбивает PDF файл на несколько файлов согласно заданиям (порядок страниц соответствует порядку в файле)
        /// </summary>
        public static bool SplitPdfDocument(string sourceFile, List<SplitJob> jobs, string outputFolder)
        {
            // Only the source file and the job list are validated here; the output folder is not
            // checked.
            if (!File.Exists(sourceFile))
            {
                CustomMessageBox.Show("Исходный PDF-файл не найден.", "Ошибка",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return false;
            }
            if (jobs == null || jobs.Count == 0)
            {
                CustomMessageBox.Show("Не задано ни одного задания на разбиение.", "Ошибка",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return false;
            }

            try
            {
                // Source metadata and both formula lists are loaded once and reused by every job.
                var sourceMeta = DocumentMetadata.Load(sourceFile);
                var allFormulas = new FormulaStorage(sourceFile).GetAllFormulas();
                var allChemFormulas = new ChemFormulaStorage(sourceFile).GetAllFormulas();

                int totalFormulaPages;
                // The real PDF page count decides which requested pages are imported and which are
                // created blank with a size taken from metadata.
                using (var srcDoc = PdfReader.Open(sourceFile, PdfDocumentOpenMode.Import))
                    totalFormulaPages = srcDoc.PageCount;

                foreach (var job in jobs)
                {
                    string outputFile = Path.Combine(outputFolder, job.OutputFileName);

                    // Job page numbers are 1-based; they become 0-based, deduplicated and sorted,
                    // so the job's own order is ignored. Example: [5, 2, 2] gives [1, 4].
                    var pagesToCopy = job.PageNumbers
                        .Select(p => p - 1)
                        .Distinct()
                        .OrderBy(p => p)
                        .ToList();

                    // The source is reopened in import mode for each job.
                    using (var srcDoc = PdfReader.Open(sourceFile, PdfDocumentOpenMode.Import))
                    using (var newDoc = new PdfSharp.Pdf.PdfDocument())
                    {
                        var annotations = new List<Annotation>();
                        var formulas = new List<FormulaData>();
                        var chemFormulas = new List<ChemFormulaData>();
                        var pageSizes = new List<PageSizeInfo>();

                        int newPageIndex = 0;
                        foreach (int oldPageIdx in pagesToCopy)
                        {
                            if (oldPageIdx < totalFormulaPages)
                            {
                                newDoc.AddPage(srcDoc.Pages[oldPageIdx]);
                            }
                            else
                            {
                                var newPage = newDoc.AddPage();
                                var sizeInfo = sourceMeta.GetPageSize(oldPageIdx);
                                if (sizeInfo != null)
                                {
                                    newPage.Width = sizeInfo.Width;
                                    newPage.Height = sizeInfo.Height;
                                }
                                else
                                {
                                    newPage.Width = 595;
                                    newPage.Height = 842;
                                }
                            }

                            // Annotations are read from disk again for each job, so setting them
                            // to the new page index does not affect later jobs.
                            string annPath = DocumentMetadata.GetPageAnnotationsPath(sourceFile, oldPageIdx);
                            if (File.Exists(annPath))
                            {
                                var pageAnns = System.Text.Json.JsonSerializer.Deserialize<List<Annotation>>(File.ReadAllText(annPath));
                                if (pageAnns != null)
                                    foreach (var ann in pageAnns)
                                    {
                                        ann.PageNumber = newPageIndex;
                                        annotations.Add(ann);
                                    }
                            }

                            // Sizes are looked up in order: the metadata first, then the PDF page
                            // itself when it exists, and otherwise 595 by 842.
                            var sizeInfo2 = sourceMeta.GetPageSize(oldPageIdx);
                            if (sizeInfo2 != null)
                            {
                                pageSizes.Add(new PageSizeInfo { PageNumber = newPageIndex, Width = sizeInfo2.Width, Height = sizeInfo2.Height });
                            }
                            else if (oldPageIdx < totalFormulaPages)
                            {
                                var (w, h) = GetPageSizeFromPdf(sourceFile, oldPageIdx);
                                pageSizes.Add(new PageSizeInfo { PageNumber = newPageIndex, Width = w, Height = h });
                            }
                            else
                            {
                                pageSizes.Add(new PageSizeInfo { PageNumber = newPageIndex, Width = 595, Height = 842 });
                            }

                            newPageIndex++;
                        }

                        // A formula's new page is its position in pagesToCopy; with [1, 4], a
                        // formula on old page 4 moves to page 1. Formulas on pages that were not
                        // requested are dropped.
                        foreach (var f in allFormulas.Where(f => pagesToCopy.Contains(f.PageNumber)))
                        {
                            f.PageNumber = pagesToCopy.IndexOf(f.PageNumber);
                            formulas.Add(f);
                        }
                        foreach (var cf in allChemFormulas.Where(cf => pagesToCopy.Contains(cf.PageNumber)))
                        {
                            cf.PageNumber = pagesToCopy.IndexOf(cf.PageNumber);
                            chemFormulas.Add(cf);
                        }

                        newDoc.Save(outputFile);

                        var newMeta = new DocumentMetadata
                        {
                            DocumentPath = outputFile,
                            TotalPages = newPageIndex,
                            ActivePages = Enumerable.Range(0, newPageIndex).ToHashSet(),
                            DeletedPages = new HashSet<int>(),
                            PageOrder = Enumerable.Range(0, newPageIndex).ToList(),
                            PageSizes = pageSizes
                        };
                        newMeta.Save(outputFile);

                        var jsonOptions = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
                        var annotationsByPage = annotations.GroupBy(a => a.PageNumber)
                                                          .ToDictionary(g => g.Key, g => g.ToList());
                        for (int i = 0; i < newPageIndex; i++)
                        {
                            string annPath = DocumentMetadata.GetPageAnnotationsPath(outputFile, i);
                            string json = System.Text.Json.JsonSerializer.Serialize(
                                annotationsByPage.ContainsKey(i) ? annotationsByPage[i] : new List<Annotation>(),
                                jsonOptions);
                            File.WriteAllText(annPath, json);
                        }

                        var storage = new FormulaStorage(outputFile);
                        storage.ClearAllFormulas();
                        foreach (var f in formulas) storage.AddWithId(f.Id, f.PageNumber, f.FormulaDataJson, f.Bounds);
                        storage.Save();
                        // These objects come from allFormulas, which every job reuses, so their
                        // original page numbers are restored here; otherwise a later job would
                        // filter on values already renumbered for this output.
                        foreach (var f in formulas) f.PageNumber = pagesToCopy[f.PageNumber];

                        var chemStorage = new ChemFormulaStorage(outputFile);
                        chemStorage.ClearAllFormulas();
                        foreach (var f in chemFormulas) chemStorage.AddWithId(f.Id, f.PageNumber, f.FormulaDataJson, f.Bounds);
                        chemStorage.Save();
                        // The same restoration for the chemical formulas shared across jobs.
                        foreach (var f in chemFormulas) f.PageNumber = pagesToCopy[f.PageNumber];
                    }
                }

                // The count shown is the number of jobs, and each job has written one file by this
                // point.
                CustomMessageBox.Show($"Разбиение завершено. Создано файлов: {jobs.Count}", "Успех",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return true;
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"Ошибка при разбиении PDF: {ex.Message}", "Ошибка",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Opens the PDF on every call and returns that page's size in points, or 595 by 842 when
        /// the index is outside the document.
        /// </summary>
        private static (float width, float height) GetPageSizeFromPdf(string pdfPath, int pageIndex)
        {
            using (var doc = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import))
            {
                if (pageIndex < 0 || pageIndex >= doc.PageCount)
                    return (595f, 842f);
                var page = doc.Pages[pageIndex];
                return ((float)page.Width, (float)page.Height);
            }
        }
    }

    /// <summary>
    /// Describes one output of a split: a file name combined with the output folder, and 1-based
    /// page numbers that may be unordered or repeated.
    /// </summary>
    public class SplitJob
    {
        public string OutputFileName { get; set; }
        public List<int> PageNumbers { get; set; }
    }
}
