/*
 * Routes mouse clicks on the page picture box to link opening, note placement, text and image
 * insertion, annotation protection and per-type context menus, and provides the hit-testing,
 * history-removal and reset helpers those paths rely on. Mouse positions are divided by _zoom to
 * get page coordinates, which are compared with the Bounds of annotations on _currentPage. Every
 * protection change goes through AnnotationProtectionDialog. Only when the flag actually changes
 * does it save annotations to JSON, set _isModified, raise ModifiedStateChanged and rebuild the
 * selectable list. Removing an annotation first clears any selection that points at it, then
 * either drops its add-action from the page history or falls back to RemoveAnnotation.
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
        #region Обработчики событий мыши

        /// <summary>
        /// Handles clicks in a fixed priority order, where the first branch that applies consumes
        /// the click: left-click on a link, left-click while waiting to place a note, text edit
        /// mode, image mode, Alt+right for protection, Ctrl+right for the typed context menus, then
        /// plain right for notes and text fields.
        /// </summary>
        private void PictureBox_Click(object sender, EventArgs e)
        {
            // Every branch needs the button and the location, so any click whose args are not
            // MouseEventArgs is ignored entirely.
            if (!(e is MouseEventArgs mouseEvent)) return;

            // Проверка ссылок
            if (mouseEvent.Button == MouseButtons.Left)
            {
                // Link rectangles are compared with the raw mouse location, not with zoom-divided
                // coordinates, so _linkRects must hold positions in the control's current
                // on-screen scale. The first rectangle containing the point wins.
                foreach (var link in _linkRects)
                {
                    if (link.Rect.Contains(mouseEvent.Location))
                    {
                        try
                        {
                            // Only absolute http, https and mailto URIs are opened. A hit on any
                            // other link still returns here, so that click is swallowed and never
                            // reaches note placement or the active tool.
                            if (!Uri.TryCreate(link.Url, UriKind.Absolute, out var linkUri) ||
                                (linkUri.Scheme != Uri.UriSchemeHttp && linkUri.Scheme != Uri.UriSchemeHttps && linkUri.Scheme != Uri.UriSchemeMailto))
                                return;
                            // Any exception from starting the process is caught below and reported
                            // as an information message. The click is consumed whether or not the
                            // link opens.
                            Process.Start(link.Url);
                            return;
                        }
                        catch (Exception ex) { CustomMessageBox.Show($"Не удалось открыть ссылку: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                    }
                }
            }

            // Режим ожидания бумажек
            if (_waitingForNotePlacement && mouseEvent.Button == MouseButtons.Left)
            {
                // Note placement outranks text and image modes, and it returns before
                // _lastClickPosition is updated.
                PlaceNote(mouseEvent.Location);
                return;
            }

            // Stored in raw control coordinates, not divided by _zoom, for every click that
            // reaches this point, whatever the button.
            _lastClickPosition = mouseEvent.Location;

            // Neither text edit mode nor image mode checks the button, so a right click in these
            // modes also triggers them and never reaches the protection or context-menu branches.
            if (_textEditMode && _currentTextSettings != null)
            {
                ShowTextEditor(mouseEvent.Location);
                return;
            }

            if (_imageMode)
            {
                ProcessImageInsertion();
                return;
            }

            // Обработка клика по графической аннотации для изменения защиты
            bool isAltPressed = (Control.ModifierKeys & Keys.Alt) != 0;
            // This must be tested before the plain right-click branch below, which would otherwise
            // also match an Alt+right click.
            if (mouseEvent.Button == MouseButtons.Right && isAltPressed)
            {
                // Converts the control position to page units, for example a click at (300, 400)
                // with _zoom 2 gives (150, 200).
                PointF pdfPosAlt = new PointF(mouseEvent.X / _zoom, mouseEvent.Y / _zoom);
                // When annotations overlap, the one with the smallest area is chosen: a 20x10 box
                // (area 200) beats a 100x50 box (area 5000) that also contains the point. A null
                // _document yields null here, which leads to the "not found" message.
                var annotation = _document?.Annotations
                    .Where(a => a.PageNumber == _currentPage && a.Bounds.Contains(pdfPosAlt))
                    .OrderBy(a => a.Bounds.Width * a.Bounds.Height) // берём самую маленькую, если их несколько
                    .FirstOrDefault();
                if (annotation != null)
                {
                    using (var dialog = new AnnotationProtectionDialog(annotation))
                    {
                        if (dialog.ShowDialog(this) == DialogResult.OK)
                        {
                            // Cancelling the dialog, or confirming it without changing the flag,
                            // leaves the document, the modified state and the selectable list
                            // untouched.
                            if (annotation.IsProtectedFromEditing != dialog.IsProtected)
                            {
                                annotation.IsProtectedFromEditing = dialog.IsProtected;
                                _document.SaveAnnotationsToJson();
                                _isModified = true;
                                ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
                                RebuildSelectableList();
                            }
                        }
                    }
                }
                else
                {
                    CustomMessageBox.Show("Аннотация под курсором не найдена.", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return;
            }


            // ========== ПКМ (без Alt) — контекстные меню ==========
            if (mouseEvent.Button == MouseButtons.Right)
            {
                // Same conversion as the Alt path, so annotation Bounds are compared in page units
                // at any zoom.
                PointF pdfPos = new PointF(mouseEvent.X / _zoom, mouseEvent.Y / _zoom);

                // 1. Текстовое поле – приоритет (Ctrl + ПКМ)
                if ((Control.ModifierKeys & Keys.Control) != 0)
                {
                    // Types are probed in a fixed order (text, pen, shape, line, highlight, image,
                    // table), and the first type with a hit wins. Within a type, the first
                    // matching annotation in collection order is taken, not the smallest one as in
                    // the Alt path.
                    var textAnn = _document?.Annotations
                        .FirstOrDefault(a => a.PageNumber == _currentPage && a.Type == AnnotationType.Text && a.Bounds.Contains(pdfPos));
                    if (textAnn != null)
                    {
                        ContextMenuStrip menu = new ContextMenuStrip();
                        var editItem = new ToolStripMenuItem("Редактировать текст");
                        // The closure captures the annotation found now. The menu item only raises
                        // EditTextRequested, and the actual editing is left to subscribers.
                        editItem.Click += (s, ev) => EditTextRequested?.Invoke(this, new EditTextEventArgs(textAnn));
                        menu.Items.Add(editItem);
                        menu.Show(_pictureBox, mouseEvent.Location);

                        menu.Items.Add(new ToolStripSeparator());
                        var protectItem = new ToolStripMenuItem("Защита… (Alt+ПКМ)");
                        // The dialog opens only when this item is clicked, owned by this control
                        // and disposed afterwards. It updates the captured annotation in place.
                        protectItem.Click += (s, ev) =>
                        {
                            using (var dialog = new AnnotationProtectionDialog(textAnn))
                            {
                                if (dialog.ShowDialog(this) == DialogResult.OK)
                                {
                                    if (textAnn.IsProtectedFromEditing != dialog.IsProtected)
                                    {
                                        textAnn.IsProtectedFromEditing = dialog.IsProtected;
                                        // As in the Alt path, the menu handlers rebuild the
                                        // selectable list after a protection change.
                                        _document.SaveAnnotationsToJson();
                                        _isModified = true;
                                        ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
                                        RebuildSelectableList();
                                    }
                                }
                            }
                        };
                        menu.Items.Add(protectItem);
                        return;
                    }


                    // 2. Карандашная аннотация
                    var penAnn = _document?.Annotations
                        .FirstOrDefault(a => a.PageNumber == _currentPage && a.Type == AnnotationType.PenStroke && a.Bounds.Contains(pdfPos));
                    if (penAnn != null)
                    {
                        ContextMenuStrip menu = new ContextMenuStrip();
                        var editItem = new ToolStripMenuItem("Редактировать карандаш");
                        // Pen, shape, line, highlight, image and table menus follow the text
                        // menu's pattern. Only the label and the raised event differ, and the
                        // annotation itself is passed as the event argument.
                        editItem.Click += (s, ev) => EditPenRequested?.Invoke(this, penAnn);
                        menu.Items.Add(editItem);
                        menu.Show(_pictureBox, mouseEvent.Location);

                        menu.Items.Add(new ToolStripSeparator());
                        var protectItem = new ToolStripMenuItem("Защита… (Alt+ПКМ)");
                        protectItem.Click += (s, ev) =>
                        {
                            using (var dialog = new AnnotationProtectionDialog(penAnn))
                            {
                                if (dialog.ShowDialog(this) == DialogResult.OK)
                                {
                                    if (penAnn.IsProtectedFromEditing != dialog.IsProtected)
                                    {
                                        penAnn.IsProtectedFromEditing = dialog.IsProtected;
                                        _document.SaveAnnotationsToJson();
                                        _isModified = true;
                                        ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
                                        RebuildSelectableList();
                                    }
                                }
                            }
                        };
                        menu.Items.Add(protectItem);
                        return;
                    }

                    // 3. Фигура
                    var shapeAnn = _document?.Annotations
                        .FirstOrDefault(a => a.PageNumber == _currentPage && a.Type == AnnotationType.Shape && a.Bounds.Contains(pdfPos));
                    if (shapeAnn != null)
                    {
                        ContextMenuStrip menu = new ContextMenuStrip();
                        var editItem = new ToolStripMenuItem("Редактировать фигуру");
                        editItem.Click += (s, ev) => EditShapeRequested?.Invoke(this, shapeAnn);
                        menu.Items.Add(editItem);
                        menu.Show(_pictureBox, mouseEvent.Location);

                        menu.Items.Add(new ToolStripSeparator());
                        var protectItem = new ToolStripMenuItem("Защита… (Alt+ПКМ)");
                        protectItem.Click += (s, ev) =>
                        {
                            using (var dialog = new AnnotationProtectionDialog(shapeAnn))
                            {
                                if (dialog.ShowDialog(this) == DialogResult.OK)
                                {
                                    if (shapeAnn.IsProtectedFromEditing != dialog.IsProtected)
                                    {
                                        shapeAnn.IsProtectedFromEditing = dialog.IsProtected;
                                        _document.SaveAnnotationsToJson();
                                        _isModified = true;
                                        ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
                                        RebuildSelectableList();
                                    }
                                }
                            }
                        };
                        menu.Items.Add(protectItem);
                        return;
                    }

                    // 4. Линия (ищем среди аннотаций с типом Line)
                    var lineAnn = FindLineAt(pdfPos);
                    if (lineAnn != null)
                    {
                        ContextMenuStrip menu = new ContextMenuStrip();
                        var editItem = new ToolStripMenuItem("Редактировать линию");
                        editItem.Click += (s, ev) => EditLineRequested?.Invoke(this, lineAnn);
                        menu.Items.Add(editItem);
                        menu.Show(_pictureBox, mouseEvent.Location);

                        menu.Items.Add(new ToolStripSeparator());
                        var protectItem = new ToolStripMenuItem("Защита… (Alt+ПКМ)");
                        protectItem.Click += (s, ev) =>
                        {
                            using (var dialog = new AnnotationProtectionDialog(lineAnn))
                            {
                                if (dialog.ShowDialog(this) == DialogResult.OK)
                                {
                                    if (lineAnn.IsProtectedFromEditing != dialog.IsProtected)
                                    {
                                        lineAnn.IsProtectedFromEditing = dialog.IsProtected;
                                        _document.SaveAnnotationsToJson();
                                        _isModified = true;
                                        ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
                                        RebuildSelectableList();
                                    }
                                }
                            }
                        };
                        menu.Items.Add(protectItem);
                        return;
                    }

                    // 5. Выделение
                    var highlightAnn = _document?.Annotations
                        .FirstOrDefault(a => a.PageNumber == _currentPage && a.Type == AnnotationType.Highlight && a.Bounds.Contains(pdfPos));
                    if (highlightAnn != null)
                    {
                        ContextMenuStrip menu = new ContextMenuStrip();
                        var editItem = new ToolStripMenuItem("Редактировать выделение");
                        editItem.Click += (s, ev) => EditHighlightRequested?.Invoke(this, highlightAnn);
                        menu.Items.Add(editItem);
                        menu.Show(_pictureBox, mouseEvent.Location);
                        
                        menu.Items.Add(new ToolStripSeparator());
                        var protectItem = new ToolStripMenuItem("Защита… (Alt+ПКМ)");
                        protectItem.Click += (s, ev) =>
                        {
                            using (var dialog = new AnnotationProtectionDialog(highlightAnn))
                            {
                                if (dialog.ShowDialog(this) == DialogResult.OK)
                                {
                                    if (highlightAnn.IsProtectedFromEditing != dialog.IsProtected)
                                    {
                                        highlightAnn.IsProtectedFromEditing = dialog.IsProtected;
                                        _document.SaveAnnotationsToJson();
                                        _isModified = true;
                                        ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
                                        RebuildSelectableList();
                                    }
                                }
                            }
                        };
                        menu.Items.Add(protectItem);
                        return;
                    }

                    // 6. Изображение
                    var imageAnn = _document?.Annotations
                        .FirstOrDefault(a => a.PageNumber == _currentPage && a.Type == AnnotationType.Image && a.Bounds.Contains(pdfPos));
                    if (imageAnn != null)
                    {
                        ContextMenuStrip menu = new ContextMenuStrip();
                        var editItem = new ToolStripMenuItem("Редактировать изображение");
                        editItem.Click += (s, ev) => EditImageRequested?.Invoke(this, imageAnn);
                        menu.Items.Add(editItem);
                        menu.Show(_pictureBox, mouseEvent.Location);

                        menu.Items.Add(new ToolStripSeparator());
                        var protectItem = new ToolStripMenuItem("Защита… (Alt+ПКМ)");
                        protectItem.Click += (s, ev) =>
                        {
                            using (var dialog = new AnnotationProtectionDialog(imageAnn))
                            {
                                if (dialog.ShowDialog(this) == DialogResult.OK)
                                {
                                    if (imageAnn.IsProtectedFromEditing != dialog.IsProtected)
                                    {
                                        imageAnn.IsProtectedFromEditing = dialog.IsProtected;
                                        _document.SaveAnnotationsToJson();
                                        _isModified = true;
                                        ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
                                        RebuildSelectableList();
                                    }
                                }
                            }
                        };
                        menu.Items.Add(protectItem);
                        return;
                    }

                    // 7. Таблица
                    var tableAnn = _document?.Annotations
                        .FirstOrDefault(a => a.PageNumber == _currentPage && a.Type == AnnotationType.Table && a.Bounds.Contains(pdfPos));
                    if (tableAnn != null)
                    {
                        ContextMenuStrip menu = new ContextMenuStrip();
                        var editItem = new ToolStripMenuItem("Редактировать таблицу");
                        editItem.Click += (s, ev) => EditTableRequested?.Invoke(this, tableAnn);
                        menu.Items.Add(editItem);
                        menu.Show(_pictureBox, mouseEvent.Location);
                        menu.Items.Add(new ToolStripSeparator());
                        var protectItem = new ToolStripMenuItem("Защита… (Alt+ПКМ)");
                        protectItem.Click += (s, ev) =>
                        {
                            using (var dialog = new AnnotationProtectionDialog(tableAnn))
                            {
                                if (dialog.ShowDialog(this) == DialogResult.OK)
                                {
                                    if (tableAnn.IsProtectedFromEditing != dialog.IsProtected)
                                    {
                                        tableAnn.IsProtectedFromEditing = dialog.IsProtected;
                                        _document.SaveAnnotationsToJson();
                                        _isModified = true;
                                        ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
                                        RebuildSelectableList();
                                    }
                                }
                            }
                        };
                        menu.Items.Add(protectItem);
                        return;
                    }
                    // A Ctrl+right click that hits nothing ends here, so notes are never checked
                    // while Ctrl is held.
                    return;
                }

                // 8. Бумажки
                var noteAnn = _document?.Annotations
                    .Where(a => a.PageNumber == _currentPage && a.Type == AnnotationType.Note && string.IsNullOrEmpty(a.ParentAnnotationId)) // только корневые бумажки
                    .FirstOrDefault(a => Math.Abs(pdfPos.X - (a.Bounds.X + 7)) < 15 && Math.Abs(pdfPos.Y - (a.Bounds.Y + 7)) < 15);
                if (noteAnn != null)
                {
                    // Notes get no menu from this control; the event hands the note to
                    // subscribers.
                    NoteRightClicked?.Invoke(this, noteAnn);
                    return;
                }

                // 9. Текстовое поле 
                var textAnn2 = _document?.Annotations
                    .FirstOrDefault(a => a.PageNumber == _currentPage && a.Type == AnnotationType.Text && a.Bounds.Contains(pdfPos));
                if (textAnn2 != null)
                {
                    ContextMenuStrip menu = new ContextMenuStrip();
                    var editItem = new ToolStripMenuItem("Редактировать текст");
                    editItem.Click += (s, ev) => EditTextRequested?.Invoke(this, new EditTextEventArgs(textAnn2));
                    menu.Items.Add(editItem);
                    menu.Show(_pictureBox, mouseEvent.Location);

                    menu.Items.Add(new ToolStripSeparator());
                    var protectItem = new ToolStripMenuItem("Защита… (Alt+ПКМ)");
                    protectItem.Click += (s, ev) =>
                    {
                        using (var dialog = new AnnotationProtectionDialog(textAnn2))
                        {
                            if (dialog.ShowDialog(this) == DialogResult.OK)
                            {
                                if (textAnn2.IsProtectedFromEditing != dialog.IsProtected)
                                {
                                    textAnn2.IsProtectedFromEditing = dialog.IsProtected;
                                    _document.SaveAnnotationsToJson();
                                    _isModified = true;
                                    ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
                                    RebuildSelectableList();
                                }
                            }
                        }
                    };
                    menu.Items.Add(protectItem);
                    return;
                }

                // ========== 10. Если ничего не найдено — обычный ПКМ ничего не делает ==========

            }
        }
        /// <summary>
        /// Finds a Line annotation on the current page at a page-space point. It returns null when
        /// there is no document or no lines.
        /// </summary>
        private Annotation FindLineAt(PointF pdfPos)
        {
            var lines = _document?.Annotations
                .Where(a => a.PageNumber == _currentPage && a.Type == AnnotationType.Line)
                .ToList();
            // Materialised into a list so the two passes below enumerate the same snapshot.
            if (lines == null || lines.Count == 0) return null;

            // Сначала по Bounds
            foreach (var l in lines)
                if (l.Bounds.Contains(pdfPos))
                    return l;

            // Дистанция до сегмента
            float threshold = 8f / _zoom;
            // The first pass, by Bounds, wins outright. This pass accepts a point within 8 screen
            // pixels of the segment: 8 / _zoom page units, so 4 units at zoom 2 and 16 at zoom
            // 0.5. The first line under the threshold is returned, not the nearest.
            foreach (var l in lines)
            {
                // The segment runs between StartPoint and EndPoint, not along the Bounds edges, so
                // diagonal lines are hit along their stroke.
                var p1 = new PointF(l.StartPoint.X, (float)l.StartPoint.Y);
                var p2 = new PointF(l.EndPoint.X, (float)l.EndPoint.Y);
                if (DistancePointToSegment(pdfPos, p1, p2) < threshold)
                    return l;
            }
            return null;
        }
        // Расстояние от точки до отрезка
        private float DistancePointToSegment(PointF p, PointF a, PointF b)
        {
            // Projects p onto the line through a and b, clamps the projection to the segment and
            // returns the Euclidean distance. For a = (0, 0), b = (10, 0) and p = (5, 3): t = 50 /
            // 100 = 0.5, the projection is (5, 0), and the distance is 3.
            float dx = b.X - a.X;
            float dy = b.Y - a.Y;
            float lenSq = dx * dx + dy * dy;
            // A segment shorter than 0.01 units is treated as the single point a, which avoids
            // dividing by a near-zero length.
            if (lenSq < 0.0001f)
                return (float)Math.Sqrt((p.X - a.X) * (p.X - a.X) + (p.Y - a.Y) * (p.Y - a.Y));
            float t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lenSq;
            // Clamping keeps the nearest point on the segment. For p = (15, 4), t = 1.5 becomes 1,
            // the projection is b = (10, 0), and the distance is sqrt(25 + 16), about 6.4.
            t = Math.Max(0, Math.Min(1, t));
            float projX = a.X + t * dx;
            float projY = a.Y + t * dy;
            return (float)Math.Sqrt((p.X - projX) * (p.X - projX) + (p.Y - projY) * (p.Y - projY));
        }

        /// <summary>
        /// Deletes an annotation through the undo history of its page when an add-action for it
        /// exists, otherwise directly. A null argument does nothing.
        /// </summary>
        public void RemoveAnnotationFromHistory(Annotation annotation)
        {
            if (annotation == null) return;
            // Runs before any removal, so no selection keeps pointing at the annotation once it is
            // gone.
            ClearSelectionIfDeleted(annotation);
            var actions = GetHistoryForPage(annotation.PageNumber).Actions;
            // Matches by Id, not by reference, and only among pen, shape, table and image
            // add-actions. Only the first matching action is removed, and the method returns right
            // after it.
            for (int i = 0; i < actions.Count; i++)
            {
                var action = actions[i];
                if (action is AddPenStrokeAction ps && ps.Annotation?.Id == annotation.Id)
                {
                    RemoveActionFromHistory(annotation.PageNumber, i);
                    return;
                }
                if (action is AddShapeAction sh && sh.Annotation?.Id == annotation.Id)
                {
                    RemoveActionFromHistory(annotation.PageNumber, i);
                    return;
                }
                if (action is AddTableAction tb && tb.Annotation?.Id == annotation.Id)
                {
                    RemoveActionFromHistory(annotation.PageNumber, i);
                    return;
                }
                if (action is AddImageAction img && img.Annotation?.Id == annotation.Id)
                {
                    RemoveActionFromHistory(annotation.PageNumber, i);
                    return;
                }
            }
            // Reached when no matching add-action exists, for example for text, line, highlight or
            // note annotations, or for pen, shape, table and image annotations whose add-action is
            // not in this page's history.
            RemoveAnnotation(annotation);
        }
        /// <summary>
        /// Clears selection state only if the deleted annotation is the one currently selected,
        /// matching Ids ordinally through either _selectedItem or _selectedAnnotation. Two null Ids
        /// compare as equal.
        /// </summary>
        private void ClearSelectionIfDeleted(Annotation deleted)
        {
            if (deleted == null) return;

            // Either selection source is enough to count as selected. The second check is skipped
            // once the first matches.
            bool wasSelected = false;

            // Проверяем абстрактное выделение
            if (_selectedItem is AnnotationSelectable sel &&
                sel.GetAnnotation() is Annotation selAnn &&
                string.Equals(selAnn.Id, deleted.Id, StringComparison.Ordinal))
            {
                wasSelected = true;
            }

            // Проверяем _selectedAnnotation
            if (!wasSelected &&
                _selectedAnnotation != null &&
                string.Equals(_selectedAnnotation.Id, deleted.Id, StringComparison.Ordinal))
            {
                wasSelected = true;
            }

            // A deletion that does not touch the selection leaves the selection unchanged, causes
            // no repaint and raises no SelectionCleared event.
            if (!wasSelected) return;

            // Полностью сбрасываем состояние выделения
            _annotationSelectionMode = false;
            // Both the abstract selection and the direct annotation reference are cleared, and
            // annotation selection mode is switched off too.
            _selectedItem = null;
            _selectedAnnotation = null;

            _pictureBox.Invalidate();
            SelectionCleared?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Clears every kind of selection unconditionally and raises SelectionCleared even when
        /// nothing was selected. The null-conditional repaint lets it run when _pictureBox is null.
        /// </summary>
        public void ResetSelection()
        {
            _annotationSelectionMode = false;
            _selectedItem = null;
            _selectedAnnotation = null;
            _pictureBox?.Invalidate();
            SelectionCleared?.Invoke(this, EventArgs.Empty); // сообщаем MainForm, чтобы он обновил кнопку
        }


        /// <summary>
        /// Leaves pen mode and abandons any stroke in progress. It raises no event and does not
        /// repaint.
        /// </summary>
        public void ResetPenMode()
        {
            _penMode = false;
            _isPenDrawing = false;
            // The collected points of the stroke in progress are discarded, not saved.
            _currentPenStroke.Clear();
            this.Cursor = Cursors.Default;
        }

        #endregion
    }
}
