/*
 * These are undoable layout changes for one page, each holding old and new layout settings. Apply
 * writes NewSettings into the document metadata and Revert writes OldSettings. Each then saves the
 * metadata to the document's file path and refreshes the viewer only when the affected page is the
 * one shown. The constructors with arguments set the viewer through SetViewer. The parameterless
 * ones leave it null, so Apply and Revert return without effect until SetViewer is called.
 */
using PelsaTor.Controls;

namespace PelsaTor.Models
{
    /// <summary>
    /// Базовый класс для действий с разметкой страниц
    /// </summary>
    public abstract class PageLayoutAction : Services.IAction
    {
        /// <summary>
        /// Subclasses use this field directly, and every Apply and Revert here checks it for null
        /// first.
        /// </summary>
        protected PdfViewer _viewer;

        public int PageNumber { get; set; }
        public PageLayoutSettings OldSettings { get; set; }
        public PageLayoutSettings NewSettings { get; set; }

        public abstract override void Apply();
        public abstract override void Revert();

        public void SetViewer(PdfViewer viewer)
        {
            _viewer = viewer;
        }
    }

    /// <summary>
    /// Действие изменения настроек разметки
    /// </summary>
    public class ChangeLayoutAction : PageLayoutAction
    {
        public ChangeLayoutAction()
        {
        }

        public ChangeLayoutAction(PdfViewer viewer, int pageNumber, PageLayoutSettings oldSettings, PageLayoutSettings newSettings)
        {
            SetViewer(viewer);
            PageNumber = pageNumber;
            // Clones are stored instead of the caller's objects, so undo and redo use copies taken
            // at construction. A null input stays null.
            OldSettings = oldSettings?.Clone();
            NewSettings = newSettings?.Clone();
            Type = Services.ActionType.ChangeLayout;
            Timestamp = System.DateTime.Now;
            // The page number is zero-based, and the description adds one, so page 0 reads as
            // "стр. 1".
            Description = $"Изменение разметки на стр. {pageNumber + 1}";
        }

        public override void Apply()
        {
            if (_viewer?.GetDocument() == null) return;

            var doc = _viewer.GetDocument();
            doc.Metadata.SetPageLayout(PageNumber, NewSettings);
            doc.Metadata.Save(doc.FilePath);

            // Only the page on screen is redrawn.
            if (PageNumber == _viewer.CurrentPage)
                _viewer.RefreshPage();
        }

        public override void Revert()
        {
            if (_viewer?.GetDocument() == null) return;

            var doc = _viewer.GetDocument();
            doc.Metadata.SetPageLayout(PageNumber, OldSettings);
            doc.Metadata.Save(doc.FilePath);

            if (PageNumber == _viewer.CurrentPage)
                _viewer.RefreshPage();
        }
    }

    /// <summary>
    /// Действие включения/выключения разметки
    /// </summary>
    public class ToggleLayoutAction : PageLayoutAction
    {
        private bool _newState;

        public ToggleLayoutAction()
        {
        }

        public ToggleLayoutAction(PdfViewer viewer, int pageNumber, PageLayoutSettings settings, bool newState)
        {
            SetViewer(viewer);
            PageNumber = pageNumber;
            OldSettings = settings?.Clone();
            // Both sides start as clones of the same settings. Only NewSettings gets the new
            // IsEnabled value, so OldSettings keeps the earlier state for Revert.
            NewSettings = settings?.Clone();
            _newState = newState;
            if (NewSettings != null) NewSettings.IsEnabled = _newState;
            Type = Services.ActionType.ToggleLayout;
            Timestamp = System.DateTime.Now;
            Description = _newState
                ? $"Включена разметка на стр. {pageNumber + 1}"
                : $"Выключена разметка на стр. {pageNumber + 1}";
        }

        public override void Apply()
        {
            // Unlike ChangeLayoutAction, a null NewSettings makes Apply return early instead of
            // passing null to SetPageLayout.
            if (_viewer?.GetDocument() == null || NewSettings == null) return;

            var doc = _viewer.GetDocument();
            doc.Metadata.SetPageLayout(PageNumber, NewSettings);
            doc.Metadata.Save(doc.FilePath);

            if (PageNumber == _viewer.CurrentPage)
                _viewer.RefreshPage();
        }

        public override void Revert()
        {
            if (_viewer?.GetDocument() == null || OldSettings == null) return;

            var doc = _viewer.GetDocument();
            doc.Metadata.SetPageLayout(PageNumber, OldSettings);
            doc.Metadata.Save(doc.FilePath);

            if (PageNumber == _viewer.CurrentPage)
                _viewer.RefreshPage();
        }
    }
}
