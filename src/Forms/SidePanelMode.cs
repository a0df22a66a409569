namespace PelsaTor.Forms
{
    /// <summary>
    /// Selects which content the side panel shows; one mode at a time.
    /// </summary>
    public enum SidePanelMode
    {
        Start,
        Thumbnails,
        RichTextEditor,
        PageLayout,
        FileExplorer,
        Pen,           // Pen annotation settings panel
        GridSettings,  // Grid settings panel
        Shape,         // Shape settings panel
        LineSettings,  // Line settings panel
        HighlightSettings,  // Highlight settings panel
        ImageSettings,
        History,
        PageManager,
        Comments,
        Ocr,
        OcrZone,
        Watermark,       // Panel for Watermark settings
        AnnotationPosition, // Annotation positioning panel
        Merge,           // Merge PDF files panel
        ChatAI,
        Table, // Table editing panel
        ImageFormat // A4 frame for image pages (Shift+LMB on the page)
    }
    public enum CustomFolderBrowserMode
    {
        /// <summary>
        /// Modes for the custom folder browser: pick one, add several, or choose a save file.
        /// </summary>
        SingleSelect,
        MultiAdd,
        SaveFile
    }
}
