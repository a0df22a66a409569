// Services/ActionTypes.cs
namespace PelsaTor.Services
{
    // ==========================================
    // PAGE MANAGEMENT ENUMS
    // ==========================================

    public enum PageSize
    {
        /// <summary>
        /// Paper size choices for page management.
        /// </summary>
        A4,
        A5,
        Letter,
        Legal
    }

    /// <summary>
    /// Page orientation, either portrait or landscape.
    /// </summary>
    public enum PageOrientation
    {
        Portrait,
        Landscape
    }

    // ==========================================
    // HISTORY RECORDING ENUMS
    // ==========================================

    public enum ActionType
    {
        /// <summary>
        /// Most history entries name the kind of item added; the rest cover page, text and layout
        /// changes.
        /// </summary>
        AddText,
        AddHighlight,
        AddNote,
        AddLine,
        AddShape,
        AddImage,
        AddPage,
        DeletePage,
        ReplaceText,
        UnderlineText,
        ChangeLayout,
        ToggleLayout,
        AddFormula,
        AddChemFormula,
        AddPenStroke,
        Unknown,                   // fallback for unrecognized types
        /// <summary>
        /// AddTable comes after Unknown, so its implicit value is one higher than Unknown's, and
        /// inserting members earlier shifts every later stored number.
        /// </summary>
        AddTable,
    }
}
