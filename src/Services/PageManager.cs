using System;
using System.Collections.Generic;
using System.Linq;
using PelsaTor.Models;

namespace PelsaTor.Services
{
    /// <summary>
    /// Порядок страниц, корзина и безвозвратное удаление поверх метаданных документа. Page indexes
    /// are zero-based real indexes. Nothing is cached: every call reads the metadata, so several
    /// managers over one document (viewer and page panel) always agree.
    /// </summary>
    public class PageManager
    {
        private readonly PdfDocumentModel _document;
        private List<int> _lastOrder;

        public event EventHandler PagesChanged;
        public event EventHandler PageOrderChanged;

        private DocumentMetadata Metadata => _document.Metadata;

        public PageManager(PdfDocumentModel document)
        {
            _document = document;
            _lastOrder = GetPagesInOrder();
        }

        /// <summary>
        /// Active pages in the stored order. Active pages missing from the order follow at the end,
        /// ascending.
        /// </summary>
        public List<int> GetPagesInOrder()
        {
            var order = (Metadata.PageOrder ?? new List<int>())
                .Where(p => Metadata.ActivePages.Contains(p))
                .Distinct()
                .ToList();
            order.AddRange(Metadata.ActivePages.Where(p => !order.Contains(p)).OrderBy(p => p));
            return order;
        }

        public IEnumerable<int> GetDeletedPages()
        {
            return Metadata.DeletedPages.OrderBy(p => p).ToList();
        }

        public List<int> GetPermanentlyDeletedPages()
        {
            return Metadata.PermanentlyDeletedPages.OrderBy(p => p).ToList();
        }

        public bool IsPageDeleted(int pageIndex)
        {
            return _document.IsPageDeleted(pageIndex);
        }

        /// <summary>
        /// The page keeps its place in PageOrder, so a restore puts it back where it was. Its
        /// annotations stay in memory (hidden with the page) and are still written to its file.
        /// </summary>
        public void MoveToTrash(int pageIndex)
        {
            if (!_document.IsPageActive(pageIndex)) return;
            _document.MarkPageAsDeleted(pageIndex);
            Metadata.Save(_document.FilePath);
            NotifyPagesUpdated();
        }

        /// <summary>
        /// Annotations are read back from the page file only when none are in memory, which is the
        /// case after the project was reopened with the page in the trash.
        /// </summary>
        public void RestoreFromTrash(int pageIndex)
        {
            if (!IsPageDeleted(pageIndex)) return;
            if (_document.Annotations.Any(a => a.PageNumber == pageIndex))
            {
                Metadata.DeletedPages.Remove(pageIndex);
                Metadata.ActivePages.Add(pageIndex);
            }
            else
            {
                _document.RestorePage(pageIndex);
            }
            if (!Metadata.PageOrder.Contains(pageIndex))
                Metadata.PageOrder.Add(pageIndex);
            Metadata.Save(_document.FilePath);
            NotifyPagesUpdated();
        }

        /// <summary>
        /// Only a page in the trash can be deleted for good. The PDF keeps the page, so the other
        /// indexes do not shift; the page just never comes back.
        /// </summary>
        public void PermanentlyDeletePage(int pageIndex)
        {
            if (!IsPageDeleted(pageIndex)) return;
            Metadata.DeletedPages.Remove(pageIndex);
            Metadata.PermanentlyDeletedPages.Add(pageIndex);
            Metadata.PageOrder.Remove(pageIndex);
            _document.Annotations.RemoveAll(a => a.PageNumber == pageIndex);
            Metadata.Save(_document.FilePath);
            NotifyPagesUpdated();
        }

        /// <summary>
        /// Called after the page sets or the order were changed from outside. PageOrderChanged is
        /// raised too when the same pages now come in a different order.
        /// </summary>
        public void NotifyPagesUpdated()
        {
            ValidateAllPages();
            var order = GetPagesInOrder();
            bool reordered = !order.SequenceEqual(_lastOrder)
                && order.OrderBy(p => p).SequenceEqual(_lastOrder.OrderBy(p => p));
            _lastOrder = order;

            PagesChanged?.Invoke(this, EventArgs.Empty);
            if (reordered)
                PageOrderChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Brings the sets into agreement in memory: indexes outside the document are dropped, a
        /// permanently deleted page is neither active nor in the trash, and a page both active and
        /// in the trash counts as trashed. PageOrder loses duplicates and unknown indexes.
        /// </summary>
        public void ValidateAllPages()
        {
            int total = _document.TotalPages;
            Func<int, bool> inRange = p => p >= 0 && p < total;

            Metadata.PermanentlyDeletedPages.RemoveWhere(p => !inRange(p));
            Metadata.DeletedPages.RemoveWhere(p => !inRange(p) || Metadata.PermanentlyDeletedPages.Contains(p));
            Metadata.ActivePages.RemoveWhere(p => !inRange(p)
                || Metadata.PermanentlyDeletedPages.Contains(p)
                || Metadata.DeletedPages.Contains(p));

            if (Metadata.PageOrder == null)
                Metadata.PageOrder = new List<int>();
            Metadata.PageOrder = Metadata.PageOrder
                .Where(p => inRange(p) && !Metadata.PermanentlyDeletedPages.Contains(p))
                .Distinct()
                .ToList();
        }
    }
}
