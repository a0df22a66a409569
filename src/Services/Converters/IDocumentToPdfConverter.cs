namespace PelsaTor.Services.Converters
{
    /// <summary>
    /// Converts a document of one of SupportedExtensions into a PDF file.
    /// </summary>
    public interface IDocumentToPdfConverter
    {
        string[] SupportedExtensions { get; }
        bool IsAvailable { get; }
        void ConvertToPdf(string sourcePath, string outputPdfPath);
    }
}
