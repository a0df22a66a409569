/*
 * Routes mouse clicks on the page picture box to the matching action and exposes helpers that drop
 * annotations and reset selection or pen state. The click handler tries the cases in a fixed
 * order: a left click on a link rectangle, a pending note placement, text-edit mode, image mode,
 * Alt plus right click for protection, Ctrl plus right click for per-type edit menus, and a plain
 * right click on notes or text. Hit tests turn screen points into PDF coordinates by dividing by
 * _zoom and look only at annotations of _currentPage in _document. Removal first clears any
 * selection that points at the annotation, then undoes the annotation through the page's action
 * history when an add action for it exists. Changes to protection are saved to JSON at once and
 * also mark the viewer as modified.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PelsaTor.Forms;
using PelsaTor.Models;
using PelsaTor.Services;
namespace PelsaTor.Controls
{
    public partial class PdfViewer : UserControl
    {
        #region private methods
        /// <summary>
        /// Handles every click on the page image, using the location relative to the picture box.
        /// Each branch that acts ends with a return, so at most one action runs per click, and the
        /// order of the checks sets which one wins.
        /// </summary>
        private void PictureBox_Click(object? sender, EventArgs e)
        {
            // Only mouse clicks carry a button and a location, so any other EventArgs is ignored.
            if (e is not MouseEventArgs mouse)
                return;

            // Links are checked before every mode, so a left click inside a link rectangle never
            // places a note or inserts text or an image.
            if (mouse.Button == MouseButtons.Left)
            {
                foreach (var link in _linkRects)
                {
                    // Link rectangles are in screen pixels, like mouse.Location, so they are
                    // compared without dividing by zoom.
                    if (link.Rect.Contains(mouse.Location))
                    {
                        // Once the click falls in a link rectangle, handling ends whether or not
                        // the URL passes the scheme check. An invalid or unsupported URL is
                        // silently ignored.
                        try
                        {
                            // UseShellExecute hands the absolute URI to the system's default
                            // handler, such as a browser for http or https or a mail client for
                            // mailto.
                            if (TryGetLinkUri(link.Url, out var linkUri))
                                Process.Start(new ProcessStartInfo(linkUri!.AbsoluteUri) { UseShellExecute = true });
                            return;
                        }
                        catch (Exception ex)
                        {
                            // Any failure to start the handler is shown to the user instead of
                            // escaping the event handler.
                            CustomMessageBox.Show(
                                $"Не удалось открыть ссылку: {ex.Message}",
                                "Ошибка",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                            return;
                        }
                    }
                }
            }

            // Note placement only reacts to the left button, so a right click while waiting for a
            // note goes on to the checks below.
            if (_waitingForNotePlacement && e is MouseEventArgs m && m.Button == MouseButtons.Left)
            {
                PlaceNote(m.Location);
                return;
            }

            // The position is stored for every button before the mode checks, so text or image
            // insertion can read where the click happened.
            _lastClickPosition = mouse.Location;

            // Text-edit mode needs both the flag and a settings object. Any button opens the
            // editor at the click point.
            if (_textEditMode && _currentTextSettings != null)
            {
                ShowTextEditor(mouse.Location);
                return;
            }

            // Image mode runs on any button and takes priority over every right-click menu below.
            if (_imageMode)
            {
                ProcessImageInsertion();
                return;
            }

            // ==================== ПКМ + ALT — защита от редактирования ====================
            bool altHeld = (ModifierKeys & Keys.Alt) != 0;
            // Alt plus right click opens the protection dialog for the annotation under the
            // cursor, of any type.
            if (mouse.Button == MouseButtons.Right && altHeld)
            {
                // Screen pixels become PDF units by dividing by _zoom. At zoom 2, a click at (300,
                // 400) maps to (150, 200).
                PointF pdfPosAlt = new PointF(mouse.X / _zoom, mouse.Y / _zoom);
                // When bounds overlap, the smallest area wins, so the innermost annotation is
                // picked. A 20×10 box (area 200) inside a 100×50 box (area 5000) is chosen over
                // the larger one.
                var annAtClick = _document?.Annotations
                    .Where(a => a.PageNumber == _currentPage && a.Bounds.Contains(pdfPosAlt))
                    .OrderBy(a => a.Bounds.Width * a.Bounds.Height)
                    .FirstOrDefault();

                if (annAtClick == null)
                {
                    CustomMessageBox.Show(
                        "Аннотация под курсором не найдена.",
                        "Информация",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                using var protectDlg = new AnnotationProtectionDialog(annAtClick);
                // Cancel leaves everything untouched. With OK, saving and the modified flag are
                // only applied when the protection value actually changes.
                if (protectDlg.ShowDialog(this) == DialogResult.OK)
                {
                    if (annAtClick.IsProtectedFromEditing != protectDlg.IsProtected)
                    {
                        annAtClick.IsProtectedFromEditing = protectDlg.IsProtected;
                        // The annotation list is saved at once, separately from the document's
                        // modified flag, which is raised through ModifiedStateChanged for
                        // listeners.
                        _document!.SaveAnnotationsToJson();
                        _isModified = true;
                        ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
                        RebuildSelectableList();
                    }
                }
                return;
            }

            // ==================== ПКМ без Alt — контекстное меню аннотаций ====================
            if (mouse.Button == MouseButtons.Right)
            {
                PointF pdfPos = new PointF(mouse.X / _zoom, mouse.Y / _zoom);

                // ---- Ctrl + ПКМ → Редактировать текст/карандаш/фигуру/линию/выделение/изображение/таблицу ----
                bool ctrlHeld = (ModifierKeys & Keys.Control) != 0;
                // With Ctrl held, types are tried in a fixed order: text, pen stroke, shape, line,
                // highlight, image, table. The first type with a hit decides the menu. Within a
                // type, FirstOrDefault takes the first match in collection order, not the
                // smallest.
                if (ctrlHeld)
                {
                    var textAnn = _document?.Annotations
                        .FirstOrDefault(a => a.PageNumber == _currentPage
                                          && a.Type == AnnotationType.Text
                                          && a.Bounds.Contains(pdfPos));
                    if (textAnn != null)
                    {
                        // Each menu offers an edit item that only raises an event carrying the
                        // annotation, so the editing itself is done by whoever handles it. A
                        // protection item applies the same dialog rules as the Alt path.
                        var ctxMenu = new ContextMenuStrip();
                        var editItem = new ToolStripMenuItem("Редактировать текст");
                        editItem.Click += (s, ev) =>
                        {
                            // Text edits are requested through EditTextEventArgs, while the other
                            // types pass the annotation itself as the event argument.
                            EditTextRequested?.Invoke(this, new EditTextEventArgs(textAnn));
                        };
                        ctxMenu.Items.Add(editItem);
                        ctxMenu.Show(_pictureBox, mouse.Location);
                        ctxMenu.Items.Add(new ToolStripSeparator());
                        var protItem5 = new ToolStripMenuItem("Защита… (Alt+ПКМ)");
                        protItem5.Click += (s, ev) =>
                        {
                            using var dlg = new AnnotationProtectionDialog(textAnn);
                            if (dlg.ShowDialog(this) != DialogResult.OK) return;
                            if (textAnn.IsProtectedFromEditing == dlg.IsProtected) return;
                            textAnn.IsProtectedFromEditing = dlg.IsProtected;
                            _document!.SaveAnnotationsToJson();
                            _isModified = true;
                            ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
                        };
                        ctxMenu.Items.Add(protItem5);
                        return;
                    }

                    // Карандаш
                    var penAnn = _document?.Annotations
                        .FirstOrDefault(a => a.PageNumber == _currentPage
                                          && a.Type == AnnotationType.PenStroke
                                          && a.Bounds.Contains(pdfPos));
                    if (penAnn != null)
                    {
                        var ctxMenu = new ContextMenuStrip();
                        var item = new ToolStripMenuItem("Редактировать карандаш");
                        item.Click += (s, ev) =>
                        {
                            EditPenRequested?.Invoke(this, penAnn);
                        };
                        ctxMenu.Items.Add(item);
                        ctxMenu.Show(_pictureBox, mouse.Location);
                        ctxMenu.Items.Add(new ToolStripSeparator());
                        var protItem = new ToolStripMenuItem("Защита… (Alt+ПКМ)");
                        protItem.Click += (s, ev) =>
                        {
                            using var dlg = new AnnotationProtectionDialog(penAnn);
                            if (dlg.ShowDialog(this) != DialogResult.OK) return;
                            if (penAnn.IsProtectedFromEditing == dlg.IsProtected) return;
                            penAnn.IsProtectedFromEditing = dlg.IsProtected;
                            _document!.SaveAnnotationsToJson();
                            _isModified = true;
                            ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
                        };
                        ctxMenu.Items.Add(protItem);
                        return;
                    }

                    // Фигуры
                    var shapeAnn = _document?.Annotations
                        .FirstOrDefault(a => a.PageNumber == _currentPage
                                          && a.Type == AnnotationType.Shape
                                          && a.Bounds.Contains(pdfPos));
                    if (shapeAnn != null)
                    {
                        var ctxMenu = new ContextMenuStrip();
                        var item = new ToolStripMenuItem("Редактировать фигуру");
                        item.Click += (s, ev) =>
                        {
                            EditShapeRequested?.Invoke(this, shapeAnn);
                        };
                        ctxMenu.Items.Add(item);
                        ctxMenu.Show(_pictureBox, mouse.Location);
                        ctxMenu.Items.Add(new ToolStripSeparator());
                        var protItem2 = new ToolStripMenuItem("Защита… (Alt+ПКМ)");
                        protItem2.Click += (s, ev) =>
                        {
                            using var dlg = new AnnotationProtectionDialog(shapeAnn);
                            if (dlg.ShowDialog(this) != DialogResult.OK) return;
                            if (shapeAnn.IsProtectedFromEditing == dlg.IsProtected) return;
                            shapeAnn.IsProtectedFromEditing = dlg.IsProtected;
                            _document!.SaveAnnotationsToJson();
                            _isModified = true;
                            ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
                        };
                        ctxMenu.Items.Add(protItem2);
                        return;
                    }

                    // Линии
                    var lineAnn = FindLineAt(pdfPos);
                    if (lineAnn != null)
                    {
                        var ctxMenu = new ContextMenuStrip();
                        var item = new ToolStripMenuItem("Редактировать линию");
                        item.Click += (s, ev) =>
                        {
                            EditLineRequested?.Invoke(this, lineAnn);
                        };
                        ctxMenu.Items.Add(item);
                        ctxMenu.Show(_pictureBox, mouse.Location);
                        ctxMenu.Items.Add(new ToolStripSeparator());
                        var protItem3 = new ToolStripMenuItem("Защита… (Alt+ПКМ)");
                        protItem3.Click += (s, ev) =>
                        {
                            using var dlg = new AnnotationProtectionDialog(lineAnn);
                            if (dlg.ShowDialog(this) != DialogResult.OK) return;
                            if (lineAnn.IsProtectedFromEditing == dlg.IsProtected) return;
                            lineAnn.IsProtectedFromEditing = dlg.IsProtected;
                            _document!.SaveAnnotationsToJson();
                            _isModified = true;
                            ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
                        };
                        ctxMenu.Items.Add(protItem3);
                        return;
                    }

                    // Ctrl + ПКМ на Highlight — редактирование выделения
                    var highlightAnn = _document?.Annotations
                        .FirstOrDefault(a => a.PageNumber == _currentPage
                                          && a.Type == AnnotationType.Highlight
                                          && a.Bounds.Contains(pdfPos));
                    // Highlights come after shapes and lines, so a highlight lying under a shape
                    // or near a line is only reached when those tests fail.
                    if (highlightAnn != null)
                    {
                        var ctxMenu = new ContextMenuStrip();
                        var item = new ToolStripMenuItem("Редактировать выделение");
                        item.Click += (s, ev) =>
                        {
                            EditHighlightRequested?.Invoke(this, highlightAnn);
                        };
                        ctxMenu.Items.Add(item);
                        ctxMenu.Show(_pictureBox, mouse.Location);
                        ctxMenu.Items.Add(new ToolStripSeparator());
                        var protItem4 = new ToolStripMenuItem("Защита… (Alt+ПКМ)");
                        protItem4.Click += (s, ev) =>
                        {
                            using var dlg = new AnnotationProtectionDialog(highlightAnn);
                            if (dlg.ShowDialog(this) != DialogResult.OK) return;
                            if (highlightAnn.IsProtectedFromEditing == dlg.IsProtected) return;
                            highlightAnn.IsProtectedFromEditing = dlg.IsProtected;
                            _document!.SaveAnnotationsToJson();
                            _isModified = true;
                            ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
                        };
                        ctxMenu.Items.Add(protItem4);
                        return;
                    }

                    // ---- Изображение ----
                    var imageAnn = _document?.Annotations
                        .FirstOrDefault(a => a.PageNumber == _currentPage
                                          && a.Type == AnnotationType.Image
                                          && a.Bounds.Contains(pdfPos));
                    if (imageAnn != null)
                    {
                        var ctxMenu = new ContextMenuStrip();
                        var item = new ToolStripMenuItem("Редактировать изображение");
                        item.Click += (s, ev) =>
                        {
                            EditImageRequested?.Invoke(this, imageAnn);
                        };
                        ctxMenu.Items.Add(item);
                        ctxMenu.Show(_pictureBox, mouse.Location);
                        ctxMenu.Items.Add(new ToolStripSeparator());
                        var protItem5 = new ToolStripMenuItem("Защита… (Alt+ПКМ)");
                        protItem5.Click += (s, ev) =>
                        {
                            using var dlg = new AnnotationProtectionDialog(imageAnn);
                            if (dlg.ShowDialog(this) != DialogResult.OK) return;
                            if (imageAnn.IsProtectedFromEditing == dlg.IsProtected) return;
                            imageAnn.IsProtectedFromEditing = dlg.IsProtected;
                            _document!.SaveAnnotationsToJson();
                            _isModified = true;
                            ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
                        };
                        ctxMenu.Items.Add(protItem5);
                        return;
                    }

                    // ---- Таблица ----
                    var tableAnn = _document?.Annotations
                        .FirstOrDefault(a => a.PageNumber == _currentPage
                                          && a.Type == AnnotationType.Table
                                          && a.Bounds.Contains(pdfPos));
                    if (tableAnn != null)
                    {
                        var ctxMenu = new ContextMenuStrip();
                        var item = new ToolStripMenuItem("Редактировать таблицу");
                        item.Click += (s, ev) =>
                        {
                            EditTableRequested?.Invoke(this, tableAnn);
                        };
                        ctxMenu.Items.Add(item);
                        ctxMenu.Show(_pictureBox, mouse.Location);
                        ctxMenu.Items.Add(new ToolStripSeparator());
                        var protItem6 = new ToolStripMenuItem("Защита… (Alt+ПКМ)");
                        protItem6.Click += (s, ev) =>
                        {
                            using var dlg = new AnnotationProtectionDialog(tableAnn);
                            if (dlg.ShowDialog(this) != DialogResult.OK) return;
                            if (tableAnn.IsProtectedFromEditing == dlg.IsProtected) return;
                            tableAnn.IsProtectedFromEditing = dlg.IsProtected;
                            _document!.SaveAnnotationsToJson();
                            _isModified = true;
                            ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
                        };
                        ctxMenu.Items.Add(protItem6);
                        return;
                    }
                    // With Ctrl held and no annotation of these seven types under the cursor, the
                    // click does nothing and the plain right-click cases below are skipped.
                    return;
                }

                // ---- ПКМ без Ctrl на Note (С раскрытым текстом) ----
                var noteTextAnn = _document?.Annotations
                    .Where(a => a.PageNumber == _currentPage
                                      && a.Type == AnnotationType.Note
                                      && string.IsNullOrEmpty(a.ParentAnnotationId)) // только заметки без родителя (не ответы)
                    .FirstOrDefault(a =>
                         Math.Abs(pdfPos.X - (a.Bounds.X + 7)) < 15 &&
                         Math.Abs(pdfPos.Y - (a.Bounds.Y + 7)) < 15);
                if (noteTextAnn != null)
                {
                    // Notes are checked before text, so a note icon over a text block takes the
                    // right click. The host decides what to do through NoteRightClicked.
                    NoteRightClicked?.Invoke(this, noteTextAnn);
                    return;
                }

                // ПКМ без Ctrl на Text — редактирование текста
                var textAnn2 = _document?.Annotations
                    .FirstOrDefault(a => a.PageNumber == _currentPage
                                      && a.Type == AnnotationType.Text
                                      && a.Bounds.Contains(pdfPos));
                if (textAnn2 != null)
                {
                    var ctxMenu = new ContextMenuStrip();
                    var item = new ToolStripMenuItem("Редактировать текст");
                    item.Click += (s, ev) =>
                    {
                        EditTextRequested?.Invoke(this, new EditTextEventArgs(textAnn2));
                    };
                    ctxMenu.Items.Add(item);
                    ctxMenu.Show(_pictureBox, mouse.Location);
                    ctxMenu.Items.Add(new ToolStripSeparator());
                    var protItem7 = new ToolStripMenuItem("Защита… (Alt+ПКМ)");
                    protItem7.Click += (s, ev) =>
                    {
                        using var dlg = new AnnotationProtectionDialog(textAnn2);
                        if (dlg.ShowDialog(this) != DialogResult.OK) return;
                        if (textAnn2.IsProtectedFromEditing == dlg.IsProtected) return;
                        textAnn2.IsProtectedFromEditing = dlg.IsProtected;
                        _document!.SaveAnnotationsToJson();
                        _isModified = true;
                        ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
                    };
                    ctxMenu.Items.Add(protItem7);
                    return;
                }
            }
        }
        /// <summary>
        /// Ищет аннотацию Line вблизи точки (в координатах PDF) с допуском 8 пикселей на экране.
        /// </summary>
        private Annotation? FindLineAt(PointF pdfPos)
        {
            // Returns null when no document is loaded or the current page has no lines.
            var lines = _document?.Annotations
                .Where(a => a.PageNumber == _currentPage && a.Type == AnnotationType.Line)
                .ToList();
            if (lines == null || lines.Count == 0)
                return null;

            // The bounds pass runs over all lines before the distance pass, so a line whose
            // rectangle contains the point wins over a closer line found later.
            foreach (var line in lines)
            {
                if (line.Bounds.Contains(pdfPos))
                    return line;
            }

            // The tolerance is a fixed 8 screen pixels turned into PDF units. At zoom 2 that is 4
            // PDF units, and at zoom 0.5 it is 16, so the grab distance feels the same on screen
            // at any zoom.
            float tolerancePdf = 8f / _zoom;
            foreach (var line in lines)
            {
                // The endpoints are in PDF coordinates, matching pdfPos, so the distance and
                // tolerance compare in the same units.
                PointF p1 = new PointF(line.StartPoint.X, (float)line.StartPoint.Y);
                PointF p2 = new PointF(line.EndPoint.X, (float)line.EndPoint.Y);
                if (DistancePointToSegment(pdfPos, p1, p2) < tolerancePdf)
                    return line;
            }
            return null;
        }

        /// <summary>
        /// Returns the shortest distance from p to the segment from a to b, not to the infinite
        /// line through them.
        /// </summary>
        private float DistancePointToSegment(PointF p, PointF a, PointF b)
        {
            float dx = b.X - a.X, dy = b.Y - a.Y;
            float lenSq = dx * dx + dy * dy;
            // A near-zero length would make the projection divide by almost nothing, so such a
            // segment is treated as the point a.
            if (lenSq < 0.0001f)
                return (float)Math.Sqrt((p.X - a.X) * (p.X - a.X) + (p.Y - a.Y) * (p.Y - a.Y));
            // t is where p projects onto the line, with 0 at a and 1 at b. Clamping to [0, 1]
            // moves projections beyond the ends back to the nearest endpoint. For a=(0,0),
            // b=(10,0), p=(15,3): t=150/100=1.5, clamped to 1, giving projection (10,0) and
            // distance √34 ≈ 5.83.
            float t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lenSq;
            t = Math.Max(0, Math.Min(1, t));
            float projX = a.X + t * dx;
            float projY = a.Y + t * dy;
            return (float)Math.Sqrt((p.X - projX) * (p.X - projX) + (p.Y - projY) * (p.Y - projY));
        }

        /// <summary>
        /// Accepts only absolute http, https or mailto URIs, after trimming whitespace. Relative
        /// paths, other schemes and null input all give false with uri set to null.
        /// </summary>
        private static bool TryGetLinkUri(string? url, out Uri? uri)
        {
            // A null url turns into a null string through url?.Trim(), for which Uri.TryCreate
            // returns false.
            if (Uri.TryCreate(url?.Trim(), UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp
                    || uri.Scheme == Uri.UriSchemeHttps
                    || uri.Scheme == Uri.UriSchemeMailto))
                return true;
            uri = null;
            return false;
        }

        #endregion
        #region public methods

        /// <summary>
        /// Removes an annotation through the undo history of its page when possible. The first add
        /// action for a pen stroke, shape, table, image or image annotation whose Id matches is
        /// removed via RemoveActionFromHistory, and RemoveAnnotation is then not called here. Only
        /// when no such action exists is the annotation removed directly. Null input does nothing.
        /// </summary>
        public void RemoveAnnotationFromHistory(Annotation annotation)
        {
            if (annotation == null) return;

            // The selection is cleared before removal, so nothing stays selected that points at an
            // annotation no longer in the document.
            ClearSelectionIfDeleted(annotation);

            var history = GetHistoryForPage(annotation.PageNumber);
            var actions = history.Actions;
            // The scan stops at the first matching action. Action types other than these five
            // never match, so their annotations always go to the direct removal at the end.
            for (int i = 0; i < actions.Count; i++)
            {
                IAction action = actions[i];
                // Ids are compared with ==, which for strings is ordinal and case-sensitive, and
                // actions with a null Annotation never match.
                if (action is AddPenStrokeAction penAction && penAction.Annotation?.Id == annotation.Id)
                {
                    RemoveActionFromHistory(annotation.PageNumber, i);
                    return;
                }
                else if (action is AddShapeAction shapeAction && shapeAction.Annotation?.Id == annotation.Id)
                {
                    RemoveActionFromHistory(annotation.PageNumber, i);
                    return;
                }
                else if (action is AddTableAction tableAction && tableAction.Annotation?.Id == annotation.Id)
                {
                    RemoveActionFromHistory(annotation.PageNumber, i);
                    return;
                }
                else if (action is AddImageAction imgAction && imgAction.Annotation?.Id == annotation.Id)
                {
                    RemoveActionFromHistory(annotation.PageNumber, i);
                    return;
                }
                else if (action is AddImageAnnotationAction imgAnnAction && imgAnnAction.Annotation?.Id == annotation.Id)
                {
                    RemoveActionFromHistory(annotation.PageNumber, i);
                    return;
                }
            }
            RemoveAnnotation(annotation);
        }

        /// <summary>
        /// Очищает текущее выделение аннотации если выделенная аннотация была удалена.
        /// </summary>
        private void ClearSelectionIfDeleted(Annotation? deleted)
        {
            // Clears the selection only when it points at the given annotation, and ignores null.
            if (deleted == null) return;

            bool mustClear = false;

            // Проверяем через SelectableAnnotation (серый квадрат)
            if (_selectedItem is AnnotationSelectable annSel)
            {
                var ann = annSel.GetAnnotation();
                if (ann != null && string.Equals(ann.Id, deleted.Id, StringComparison.Ordinal))
                    mustClear = true;
            }

            // Проверяем через старый способ (для совместимости)
            if (!mustClear && _selectedAnnotation != null &&
                string.Equals(_selectedAnnotation.Id, deleted.Id, StringComparison.Ordinal))
                mustClear = true;

            // When nothing matching is selected, no state changes and SelectionCleared is not
            // raised.
            if (!mustClear) return;

            // Selection mode and both selection fields are reset together, so neither view is left
            // pointing at the deleted annotation. Invalidate repaints the picture box without the
            // selection box.
            _annotationSelectionMode = false;
            _selectedItem = null;
            _selectedAnnotation = null;
            _pictureBox.Invalidate();
            SelectionCleared?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Принудительный сброс выделения (вызывается снаружи при очистке страницы).
        /// </summary>
        public void ResetSelection()
        {
            // Unlike ClearSelectionIfDeleted, this always resets and raises SelectionCleared, even
            // when nothing was selected.
            _annotationSelectionMode = false;
            _selectedItem = null;
            _selectedAnnotation = null;
            // The null check lets this run even when the picture box does not exist yet. The event
            // is still raised in that case.
            if (_pictureBox != null)
                _pictureBox.Invalidate();
            SelectionCleared?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Внешне сбрасывает режим пера (вызывается из MainForm при нажатии ESC).
        /// </summary>
        public void ResetPenMode()
        {
            // Both the mode flag and the in-progress drawing flag are cleared, along with the
            // points collected so far, so a stroke cut off mid-drag is thrown away rather than
            // finished later. No repaint is requested here.
            _penMode = false;
            _isPenDrawing = false;
            _currentPenStroke.Clear();

            this.Cursor = Cursors.Default;
        }

        #endregion
    }
}
