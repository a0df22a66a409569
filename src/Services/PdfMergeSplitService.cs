/*
 * Merges several PDFs into one, or splits one PDF into several, and carries each document's side
 * data along with its pages. The side data is the per-page annotation JSON files, the page sizes
 * held in DocumentMetadata, and the formula and chemical-formula stores. Both operations copy
 * pages with PdfSharp and renumber every side item to its page's index in the new file. They then
 * save the PDF and write new metadata in which every page is active and in natural order. Errors
 * are shown through CustomMessageBox and turned into a false result. GetPageSizeFromPdf provides a
 * size when the metadata has none.
 */
using PelsaTor.Forms;
using PelsaTor.Models;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace PelsaTor.Services
{
    public static class PdfMergeSplitService
    {
        // Объединение PDF-файлов
        public static bool MergePdfDocuments(string[] sourceFiles, string outputFile, bool copyHistory = false)
        {
            // Nothing is written when the list is null or empty.
            if (sourceFiles == null || sourceFiles.Length == 0)
            {
                CustomMessageBox.Show("Не выбрано ни одного PDF-файла.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            try
            {
                // Counts the pages already placed, so a file's local page i lands at
                // globalPageOffset + i.
                int globalPageOffset = 0;
                // These lists collect side data from all the files. They are written only after
                // the merged PDF is saved, because every side file is keyed on the output path.
                List<Annotation> allAnnotations = new List<Annotation>();
                List<FormulaData> allFormulas = new List<FormulaData>();
                List<ChemFormulaData> allChemFormulas = new List<ChemFormulaData>();
                List<PageSizeInfo> allPageSizes = new List<PageSizeInfo>();

                // Создаём новый PDF
                using (PdfDocument outputDocument = new PdfDocument())
                {
                    // Обрабатываем каждый входящий файл
                    foreach (string file in sourceFiles)
                    {
                        // Загружаем метаданные исходного документа
                        DocumentMetadata metadata = DocumentMetadata.Load(file);

                        // Открываем исходный PDF
                        using (PdfDocument inputDocument = PdfReader.Open(file, PdfDocumentOpenMode.Import))
                        {
                            // A PDF without metadata reports TotalPages 0; all its pages still count,
                            // and pages kept only in metadata are added blank, so the offset below
                            // matches the merged PDF.
                            metadata.TotalPages = Math.Max(metadata.TotalPages, inputDocument.PageCount);
                            // Копируем страницы в выходной документ
                            for (int i = 0; i < metadata.TotalPages; i++)
                            {
                                // Indices beyond the PDF's own page count get a blank page. It is
                                // sized from the metadata, or 595×842 when the metadata has no
                                // size for that index.
                                if (i < inputDocument.PageCount)
                                {
                                    // Pages marked as deleted are copied too: every index below
                                    // TotalPages goes into the output, whatever ActivePages holds.
                                    outputDocument.AddPage(inputDocument.Pages[i]);
                                }
                                else
                                {
                                    PdfPage blankPage = outputDocument.AddPage();
                                    PageSizeInfo blankSize = metadata.GetPageSize(i);
                                    blankPage.Width = blankSize != null ? blankSize.Width : 595;
                                    blankPage.Height = blankSize != null ? blankSize.Height : 842;
                                }
                            }
                        }

                        // Обрабатываем аннотации (пропускаем удалённые страницы)
                        for (int i = 0; i < metadata.TotalPages; i++)
                        {
                            // Only annotations and page sizes skip pages missing from ActivePages.
                            // Such a page still occupies its slot in the merged PDF and in the
                            // offset, but arrives with no annotations and no stored size.
                            if (!metadata.ActivePages.Contains(i))
                                continue; // Пропускаем удалённую страницу

                            string annotationsPath = DocumentMetadata.GetPageAnnotationsPath(file, i);
                            if (File.Exists(annotationsPath))
                            {
                                string json = File.ReadAllText(annotationsPath);
                                // Each annotation's page number is set to its merged index, not
                                // shifted from its old value.
                                var annotations = JsonSerializer.Deserialize<List<Annotation>>(json);
                                if (annotations != null)
                                {
                                    foreach (var ann in annotations)
                                    {
                                        ann.PageNumber = globalPageOffset + i;
                                        allAnnotations.Add(ann);
                                    }
                                }
                            }

                            // Обрабатываем размеры страниц
                            PageSizeInfo pageSize = metadata.GetPageSize(i);
                            // A stored size is used first. Otherwise the size is read from the
                            // source PDF, which reopens the file on each call. For a page beyond
                            // the PDF's page count this gives 595×842, matching the blank page
                            // made above.
                            if (pageSize != null)
                            {
                                allPageSizes.Add(new PageSizeInfo
                                {
                                    PageNumber = globalPageOffset + i,
                                    Width = pageSize.Width,
                                    Height = pageSize.Height
                                });
                            }
                            else
                            {
                                // Получаем фактический размер страницы из PDF
                                var (width, height) = GetPageSizeFromPdf(file, i);
                                allPageSizes.Add(new PageSizeInfo
                                {
                                    PageNumber = globalPageOffset + i,
                                    Width = width,
                                    Height = height
                                });
                            }
                        }

                        // Обрабатываем формулы (включая удалённые страницы - нумерация остаётся неизменной)
                        var formulaStorage = new FormulaStorage(file);
                        // Formulas keep their own page numbers, including those on deleted pages,
                        // and are shifted by the offset. In the A+B example, a formula on B's page
                        // 1 moves to page 4.
                        var formulas = formulaStorage.GetAllFormulas();
                        foreach (var formula in formulas)
                        {
                            formula.PageNumber += globalPageOffset;
                            allFormulas.Add(formula);
                        }

                        // Обрабатываем химические формулы
                        var chemFormulaStorage = new ChemFormulaStorage(file);
                        var chemFormulas = chemFormulaStorage.GetAllFormulas();
                        foreach (var chemFormula in chemFormulas)
                        {
                            // Chemical formulas are shifted the same way.
                            chemFormula.PageNumber += globalPageOffset;
                            allChemFormulas.Add(chemFormula);
                        }

                        // Обновляем смещение для следующего файла
                        globalPageOffset += metadata.TotalPages;
                    }

                    // Сохраняем объединённый PDF
                    outputDocument.Save(outputFile);
                }

                // Создаём метаданные для объединённого документа
                DocumentMetadata newMetadata = new DocumentMetadata
                {
                    DocumentPath = outputFile,
                    TotalPages = globalPageOffset,
                    ActivePages = new HashSet<int>(Enumerable.Range(0, globalPageOffset)),
                    DeletedPages = new HashSet<int>(),
                    PageOrder = Enumerable.Range(0, globalPageOffset).ToList(),
                    PageSizes = allPageSizes
                };
                // TotalPages is the sum of the sources' TotalPages. Every page is active, none is
                // deleted and the order is 0 to n−1, so the merged document starts with no deleted
                // pages even if its sources had some.
                newMetadata.Save(outputFile);

                // Генерируем и сохраняем аннотации
                var annotationsByPage = allAnnotations
                    .GroupBy(a => a.PageNumber)
                    .ToDictionary(g => g.Key, g => g.ToList());

                // An annotation file is written for every page, holding an empty list when the
                // page has none. Each page index below the total therefore has a file at the
                // output path.
                for (int i = 0; i < globalPageOffset; i++)
                {
                    string annotationsPath = DocumentMetadata.GetPageAnnotationsPath(outputFile, i);
                    var pageAnnotations = annotationsByPage.ContainsKey(i) ? annotationsByPage[i] : new List<Annotation>();
                    string json = JsonSerializer.Serialize(pageAnnotations, new JsonSerializerOptions { WriteIndented = true });
                    File.WriteAllText(annotationsPath, json);
                }

                // Сохраняем формулы в хранилище нового документа
                var newFormulaStorage = new FormulaStorage(outputFile);
                // The output store is emptied first so that the saved store holds only the entries
                // added here. AddWithId keeps each formula's Id.
                newFormulaStorage.ClearAllFormulas();
                foreach (var formula in allFormulas)
                {
                    newFormulaStorage.AddWithId(formula.Id, formula.PageNumber, formula.FormulaDataJson, formula.Bounds);
                }
                newFormulaStorage.Save();

                // Сохраняем химические формулы в хранилище нового документа
                var newChemFormulaStorage = new ChemFormulaStorage(outputFile);
                // The chemical formula store is emptied and refilled the same way.
                newChemFormulaStorage.ClearAllFormulas();
                foreach (var chemFormula in allChemFormulas)
                {
                    newChemFormulaStorage.AddWithId(chemFormula.Id, chemFormula.PageNumber, chemFormula.FormulaDataJson, chemFormula.Bounds);
                }
                newChemFormulaStorage.Save();

                // copyHistory copies nothing. When it is true, the user is only warned, after
                // everything has been written, that undo and redo history was not carried over.
                if (copyHistory)
                {
                    CustomMessageBox.Show("История изменений не переносится при объединении.\nОтмена/повтор действий будут недоступны.", "Предупреждение", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception ends the merge with false. Files written before the exception,
                // such as the PDF or its metadata, stay on disk.
                CustomMessageBox.Show($"Ошибка при объединении PDF: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        // Разбиение PDF-файла на части с сохранением аннотаций
        public static bool SplitPdfDocument(string sourceFile, List<SplitJob> jobs, string outputFolder)
        {
            if (!File.Exists(sourceFile))
            {
                CustomMessageBox.Show("Исходный PDF-файл не найден.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // A null or empty job list fails before anything is written.
            if (jobs == null || jobs.Count == 0)
            {
                CustomMessageBox.Show("Не задано ни одного задания на разбиение.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            try
            {
                // Загружаем метаданные и данные исходного документа
                DocumentMetadata sourceMetadata = DocumentMetadata.Load(sourceFile);
                // The formula lists are shared by all jobs. This is why the page numbers changed
                // for one job are restored after it is saved.
                var sourceFormulas = new FormulaStorage(sourceFile).GetAllFormulas();
                var sourceChemFormulas = new ChemFormulaStorage(sourceFile).GetAllFormulas();

                // Открываем исходный PDF
                int sourcePageCount;
                // Only the page count is read here. Each job reopens the file in import mode to
                // copy its pages.
                using (PdfDocument inputDocument = PdfReader.Open(sourceFile, PdfDocumentOpenMode.ReadOnly))
                {
                    sourcePageCount = inputDocument.PageCount;
                }

                // Обрабатываем каждую задачу
                foreach (var job in jobs)
                {
                    string outputFilePath = Path.Combine(outputFolder, job.OutputFileName);

                    // Определяем страницы (преобразуем из 1-based в 0-based)
                    var pagesToCopy = job.PageNumbers.Select(p => p - 1).Distinct().OrderBy(p => p).ToList();

                    // Создаём новый PDF
                    using (PdfDocument outputDocument = new PdfDocument())
                    {
                        using (PdfDocument inputDocument = PdfReader.Open(sourceFile, PdfDocumentOpenMode.Import))
                        {
                            // Новые данные для метаданных
                            List<Annotation> allAnnotations = new List<Annotation>();
                            List<FormulaData> newFormulas = new List<FormulaData>();
                            List<ChemFormulaData> newChemFormulas = new List<ChemFormulaData>();
                            List<PageSizeInfo> newPageSizes = new List<PageSizeInfo>();

                            int newPageIndex = 0;
                            foreach (int originalPageIndex in pagesToCopy)
                            {
                                // Копируем страницу (если существует в исходном документе)
                                if (originalPageIndex < sourcePageCount)
                                {
                                    // Pages that exist in the PDF are copied. Indices beyond the
                                    // PDF's page count become blank pages, sized from the metadata
                                    // or set to 595×842.
                                    outputDocument.AddPage(inputDocument.Pages[originalPageIndex]);
                                }
                                else
                                {
                                    PdfPage pdfPage = outputDocument.AddPage();
                                    // Получаем размер страницы из метаданных или дефолтный
                                    var metaPageSize = sourceMetadata.GetPageSize(originalPageIndex);
                                    if (metaPageSize != null)
                                    {
                                        pdfPage.Width = metaPageSize.Width;
                                        pdfPage.Height = metaPageSize.Height;
                                    }
                                    else
                                    {
                                        // Дефолтный размер A4
                                        pdfPage.Width = 595;
                                        pdfPage.Height = 842;
                                    }
                                }

                                // Копируем аннотации
                                string sourceAnnotationsPath = DocumentMetadata.GetPageAnnotationsPath(sourceFile, originalPageIndex);
                                if (File.Exists(sourceAnnotationsPath))
                                {
                                    string json = File.ReadAllText(sourceAnnotationsPath);
                                    var annotations = JsonSerializer.Deserialize<List<Annotation>>(json);
                                    if (annotations != null)
                                    {
                                        foreach (var ann in annotations)
                                        {
                                            ann.PageNumber = newPageIndex;
                                            allAnnotations.Add(ann);
                                        }
                                    }
                                }

                                // Обрабатываем размеры страниц
                                PageSizeInfo pageSize = sourceMetadata.GetPageSize(originalPageIndex);
                                // Sizes are chosen in this order: the stored size, then the size
                                // read from the PDF, then 595×842 for a page found in neither.
                                if (pageSize != null)
                                {
                                    newPageSizes.Add(new PageSizeInfo
                                    {
                                        PageNumber = newPageIndex,
                                        Width = pageSize.Width,
                                        Height = pageSize.Height
                                    });
                                }
                                else if (originalPageIndex < sourcePageCount)
                                {
                                    var size = GetPageSizeFromPdf(sourceFile, originalPageIndex);
                                    newPageSizes.Add(new PageSizeInfo
                                    {
                                        PageNumber = newPageIndex,
                                        Width = size.Width,
                                        Height = size.Height
                                    });
                                }
                                else
                                {
                                    // Дефолтный размер A4
                                    newPageSizes.Add(new PageSizeInfo { PageNumber = newPageIndex, Width = 595, Height = 842 });
                                }

                                // newPageIndex is the page's position in the output, and at the
                                // end of the loop it equals the output page count.
                                newPageIndex++;
                            }

                            // Копируем формулы
                            var pageFormulas = sourceFormulas.Where(f => pagesToCopy.Contains(f.PageNumber)).ToList();
                            foreach (var formula in pageFormulas)
                            {
                                formula.PageNumber = pagesToCopy.IndexOf(formula.PageNumber);
                                newFormulas.Add(formula);
                            }

                            // Копируем химические формулы
                            var pageChemFormulas = sourceChemFormulas.Where(cf => pagesToCopy.Contains(cf.PageNumber)).ToList();
                            foreach (var chemFormula in pageChemFormulas)
                            {
                                chemFormula.PageNumber = pagesToCopy.IndexOf(chemFormula.PageNumber);
                                newChemFormulas.Add(chemFormula);
                            }

                            // Сохраняем PDF
                            outputDocument.Save(outputFilePath);

                            // Создаём метаданные
                            DocumentMetadata newMetadata = new DocumentMetadata
                            {
                                DocumentPath = outputFilePath,
                                TotalPages = newPageIndex,
                                ActivePages = new HashSet<int>(Enumerable.Range(0, newPageIndex)),
                                DeletedPages = new HashSet<int>(),
                                PageOrder = Enumerable.Range(0, newPageIndex).ToList(),
                                PageSizes = newPageSizes
                            };
                            // The metadata follows the same pattern as in a merge: every output
                            // page is active and in natural order, and the page sizes are the ones
                            // collected above.
                            newMetadata.Save(outputFilePath);

                            // Сохраняем аннотации
                            var annotationsByPage = allAnnotations
                                .GroupBy(a => a.PageNumber)
                                .ToDictionary(g => g.Key, g => g.ToList());

                            // Every output page gets an annotation file, holding an empty list
                            // where it has no annotations.
                            for (int i = 0; i < newPageIndex; i++)
                            {
                                string annotationsPath = DocumentMetadata.GetPageAnnotationsPath(outputFilePath, i);
                                var pageAnnotations = annotationsByPage.ContainsKey(i) ? annotationsByPage[i] : new List<Annotation>();
                                string json = JsonSerializer.Serialize(pageAnnotations, new JsonSerializerOptions { WriteIndented = true });
                                File.WriteAllText(annotationsPath, json);
                            }

                            // Сохраняем формулы
                            var newFormulaStorage = new FormulaStorage(outputFilePath);
                            // The store is emptied so that only this job's formulas, with their
                            // original Ids, are saved.
                            newFormulaStorage.ClearAllFormulas();
                            foreach (var formula in newFormulas)
                            {
                                newFormulaStorage.AddWithId(formula.Id, formula.PageNumber, formula.FormulaDataJson, formula.Bounds);
                            }
                            newFormulaStorage.Save();
                            // The formulas are the source's own objects, shared by every job, so
                            // their source page numbers are restored for the next job's filter.
                            foreach (var formula in newFormulas) formula.PageNumber = pagesToCopy[formula.PageNumber];

                            // Сохраняем химические формулы
                            var newChemFormulaStorage = new ChemFormulaStorage(outputFilePath);
                            newChemFormulaStorage.ClearAllFormulas();
                            foreach (var chemFormula in newChemFormulas)
                            {
                                newChemFormulaStorage.AddWithId(chemFormula.Id, chemFormula.PageNumber, chemFormula.FormulaDataJson, chemFormula.Bounds);
                            }
                            newChemFormulaStorage.Save();
                            // Restores the chemical formulas' source page numbers in the same way.
                            foreach (var chemFormula in newChemFormulas) chemFormula.PageNumber = pagesToCopy[chemFormula.PageNumber];
                        }
                    }
                }

                // The count reports the number of jobs, and the message appears only after every
                // job has finished.
                CustomMessageBox.Show($"Разбиение завершено. Создано файлов: {jobs.Count}", "Успех", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return true;
            }
            catch (Exception ex)
            {
                // An exception in any job skips the remaining jobs. Files written by earlier jobs
                // stay on disk.
                CustomMessageBox.Show($"Ошибка при разбиении PDF: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        // Получение размера страницы из PDF
        private static (float Width, float Height) GetPageSizeFromPdf(string pdfPath, int pageIndex)
        {
            // Opens the PDF read-only on every call and returns one page's size in points. An
            // index outside the document gives 595×842.
            using (PdfDocument document = PdfReader.Open(pdfPath, PdfDocumentOpenMode.ReadOnly))
            {
                if (pageIndex < 0 || pageIndex >= document.PageCount)
                    return (595f, 842f); // A4 по умолчанию

                PdfPage page = document.Pages[pageIndex];
                return ((float)page.Width, (float)page.Height);
            }
        }
    }
}
