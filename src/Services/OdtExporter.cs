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
        /// Writes the viewer's pages in display order, deleted pages left out, with the callers'
        /// annotations drawn in, through the viewer's own export. Nothing is shown: a failure
        /// reaches the caller before any encryption. renderer, zoom and totalPages add nothing
        /// and are not read. progress, when given, gets 100 once the file is written.
        /// </summary>
        public static void ExportToPdf(PdfRenderer renderer, float zoom, List<Annotation> annotations, int totalPages,
            string outputPath, PdfViewer viewer, string password, Action<int> progress)
        {
            viewer.WriteAnnotatedPdf(outputPath, annotations);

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
