using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PelsaTor.Controls;
using PelsaTor.Models;
using System;
using System.Collections.Generic;

namespace PelsaTor.Services
{
    /// <summary>
    /// Writes the open document with its annotations drawn into the pages, then encrypts the file
    /// with AES-128 when a password is given.
    /// </summary>
    public static class OdtExporter
    {
        /// <summary>
        /// The pages come from the viewer's own export: display order, deleted pages left out,
        /// document annotations plus the formulas from the viewer's storages, which is the same
        /// list the callers build. renderer, zoom, annotations and totalPages therefore add nothing
        /// and are not read. progress, when given, gets 100 once the file is written.
        /// </summary>
        public static void ExportToPdf(PdfRenderer renderer, float zoom, List<Annotation> annotations, int totalPages,
            string outputPath, PdfViewer viewer, string password, Action<int> progress)
        {
            viewer.ExportToPdf(outputPath);

            if (!string.IsNullOrEmpty(password))
            {
                using (var document = PdfReader.Open(outputPath, PdfDocumentOpenMode.Modify))
                {
                    document.SecurityHandler.SetEncryptionToV4UsingAES();
                    document.SecuritySettings.UserPassword = password;
                    document.SecuritySettings.OwnerPassword = password;
                    document.Save(outputPath);
                }
            }

            progress?.Invoke(100);
        }
    }
}
