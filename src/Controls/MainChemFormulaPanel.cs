/*
 * Hosts the top-level elements of a formula as a wrapping row of thumbnail controls, keeping the
 * list _elements and the controls of _elementsPanel in the same order. Append operations add to
 * both directly. Every positional insert adds to the list, and then ReorderControls rebuilds all
 * controls from it. Each thumbnail receives callbacks: edit raises OnEditRequested with a context,
 * label, colour and path for that element kind; delete removes the control and its element;
 * insert-before and insert-after look up the element's current position and dispatch through
 * InsertElementAt. ContentChanged follows each change, and GetRootElement hands the list out as a
 * composite tree.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;


namespace PelsaTor.Controls
{
    public class MainChemFormulaPanel : Panel
    {
        /// <summary>
        /// Raised after every insert, delete or replacement that alters the element list.
        /// </summary>
        public event EventHandler ContentChanged;
        /// <summary>
        /// Raised only from thumbnail edit callbacks, carrying the element to edit plus the context
        /// string, label, colour and path the editor uses.
        /// </summary>
        public event EventHandler<ChemEditRequestEventArgs> OnEditRequested;
        private FlowLayoutPanel _elementsPanel;
        /// <summary>
        /// Top-level elements in display order. The append and remove-last paths assume that
        /// element i is shown by control i of _elementsPanel.
        /// </summary>
        private List<IChemFormulaElement> _elements = new List<IChemFormulaElement>();

        public MainChemFormulaPanel()
        {
            this.BackColor = Color.White;
            this.BorderStyle = BorderStyle.FixedSingle;
            this.Dock = DockStyle.Fill;
            this.Margin = new Padding(0);
            this.Padding = new Padding(0);
            this.AutoScroll = true;

            InitializeElementsPanel();

            // Keeps the flow panel the size of the client area whenever this panel is resized.
            this.Resize += (s, e) =>
            {
                if (_elementsPanel != null)
                {
                    _elementsPanel.Size = new Size(ClientSize.Width, ClientSize.Height);
                }
            };
        }

        private void InitializeElementsPanel()
        {
            // Left-to-right flow with wrapping, so thumbnails run on like a line of text and break
            // onto new rows when the width runs out.
            _elementsPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                AutoScroll = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true
            };

            this.Controls.Add(_elementsPanel);
        }

        public void InsertText()
        {
            var textElement = new ChemTextElement();
            var textControl = CreateTextThumbnailControl(textElement, _elements.Count);

            _elements.Add(textElement);
            _elementsPanel.Controls.Add(textControl);

            // Вызываем только ContentChanged, НЕ OnEditRequested
            ContentChanged?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// index must be in 0..Count, as List.Insert requires. The whole control row is then
        /// rebuilt so every thumbnail again matches its element's position.
        /// </summary>
        public void InsertTextAt(int index)
        {
            var textElement = new ChemTextElement();
            var textControl = CreateTextThumbnailControl(textElement, index);

            _elements.Insert(index, textElement);
            ReorderControls();

            ContentChanged?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Both insert callbacks look up the element's position by reference at the moment they
        /// run, because earlier inserts and deletes shift positions after this control is created.
        /// </summary>
        private Control CreateTextThumbnailControl(ChemTextElement element, int index)
        {
            return new ChemTextThumbnailControl(element,
                editCallback: (s, t) =>
                {
                    OnEditRequested?.Invoke(this, new ChemEditRequestEventArgs
                    {
                        Context = "text",
                        DisplayName = "Текст",
                        PanelColor = Color.FromArgb(200, 220, 255),
                        TargetElement = t,
                        Path = "основа/текст"
                    });
                },
                deleteCallback: (sender) =>
                {
                    // The Contains check turns a second delete from the same control into a no-op.
                    if (sender is Control ctrl && _elementsPanel.Controls.Contains(ctrl))
                    {
                        _elementsPanel.Controls.Remove(ctrl);
                        _elements.Remove(element);
                        ContentChanged?.Invoke(this, EventArgs.Empty);
                    }
                },
                insertBefore: (elementType) =>
                {
                    // IndexOf returns -1 once the element has been removed from the list, and then
                    // nothing is inserted.
                    var currentIndex = _elements.IndexOf(element);
                    if (currentIndex >= 0)
                    {
                        InsertElementAt(currentIndex, elementType);
                    }
                },
                insertAfter: (elementType) =>
                {
                    var currentIndex = _elements.IndexOf(element);
                    if (currentIndex >= 0)
                    {
                        // The new element lands just after this one: with this element at position
                        // 2, it is inserted at 3.
                        InsertElementAt(currentIndex + 1, elementType);
                    }
                });
        }
        private void ReorderControls()
        {
            // Controls are copied to an array first because Clear empties the collection being
            // read; the old thumbnails are disposed rather than reused.
            var oldControls = _elementsPanel.Controls.Cast<Control>().ToArray();
            _elementsPanel.Controls.Clear();
            foreach (var oldControl in oldControls)
                oldControl.Dispose();
            // Only text, superscript, subscript and image elements get a thumbnail here; an
            // element of any other type is skipped.
            for (int i = 0; i < _elements.Count; i++)
            {
                Control control = null;
                var element = _elements[i];

                if (element is ChemTextElement text)
                {
                    control = CreateTextThumbnailControl(text, i);
                }
                else if (element is ChemSuperscriptElement sup)
                {
                    control = CreateSuperscriptControl(sup, i);
                }
                else if (element is ChemSubscriptElement sub)
                {
                    control = CreateSubscriptControl(sub, i);
                }
                else if (element is ChemImageElement img)
                {
                    control = CreateImageThumbnailControl(img, i);
                }

                if (control != null)
                {
                    _elementsPanel.Controls.Add(control);
                }
            }
        }

        public void InsertSuperscript()
        {
            // Example: elements [text "H"] become [superscript with Base "H" and an empty Super].
            // With no elements, or a last element that is not text or has empty content, a
            // superscript with the "?" base is appended instead.
            var lastElement = _elements.LastOrDefault();

            if (lastElement is ChemTextElement lastText && !string.IsNullOrEmpty(lastText.Content))
            {
                // Случай: есть текст перед элементом - конвертируем текст в Base
                var superscript = new ChemSuperscriptElement(false); // false = пустой Base
                // A fresh text node carries the content so that its Parent is the superscript; the
                // original node leaves the list.
                var baseText = new ChemTextElement { Parent = superscript, Content = lastText.Content };
                superscript.Base = baseText;

                // Удаляем оригинальный текст и добавляем superscript
                _elements.RemoveAt(_elements.Count - 1);
                // Removes the last control as the thumbnail of the element just removed.
                _elementsPanel.Controls.RemoveAt(_elementsPanel.Controls.Count - 1);

                _elements.Add(superscript);
                var superControl = CreateSuperscriptControl(superscript, _elements.Count - 1);
                _elementsPanel.Controls.Add(superControl);
            }
            else
            {
                // Случай: простая вставка в конец с placeholder
                var superscript = new ChemSuperscriptElement(true); // true = с placeholder "?"
                var superControl = CreateSuperscriptControl(superscript, _elements.Count);

                _elements.Add(superscript);
                _elementsPanel.Controls.Add(superControl);
            }

            ContentChanged?.Invoke(this, EventArgs.Empty);
        }

        public void InsertSuperscriptAt(int index)
        {
            var superscript = new ChemSuperscriptElement(true); // с placeholder
            var superControl = CreateSuperscriptControl(superscript, index);

            // Unlike InsertSuperscript, positional inserts never absorb neighbouring text and
            // always start with the placeholder base.
            _elements.Insert(index, superscript);
            ReorderControls();

            ContentChanged?.Invoke(this, EventArgs.Empty);
        }

        private Control CreateSuperscriptControl(ChemSuperscriptElement element, int index)
        {
            return new ChemSuperscriptThumbnailControl(
                element,
                editCallback: (s, sup) =>
                {
                    // Superscript, subscript and image thumbnails differ from text only in the
                    // context string, label, colour and path sent here; delete and insert follow
                    // the same rules.
                    OnEditRequested?.Invoke(this, new ChemEditRequestEventArgs
                    {
                        Context = "superscript",
                        DisplayName = "Верхний индекс",
                        PanelColor = Color.FromArgb(255, 220, 220),
                        TargetElement = sup,
                        Path = "основа/верхний индекс"
                    });
                },
                deleteCallback: (sender) =>
                {
                    if (sender is Control ctrl && _elementsPanel.Controls.Contains(ctrl))
                    {
                        _elementsPanel.Controls.Remove(ctrl);
                        _elements.Remove(element);
                        ContentChanged?.Invoke(this, EventArgs.Empty);
                    }
                },
                insertBefore: (elementType) =>
                {
                    var currentIndex = _elements.IndexOf(element);
                    if (currentIndex >= 0)
                    {
                        InsertElementAt(currentIndex, elementType);
                    }
                },
                insertAfter: (elementType) =>
                {
                    var currentIndex = _elements.IndexOf(element);
                    if (currentIndex >= 0)
                    {
                        InsertElementAt(currentIndex + 1, elementType);
                    }
                }
            );
        }

        public void InsertSubscript()
        {
            var lastElement = _elements.LastOrDefault();

            // Same conversion rule as InsertSuperscript: trailing non-empty text such as "H"
            // becomes the Base of a subscript with an empty index.
            if (lastElement is ChemTextElement lastText && !string.IsNullOrEmpty(lastText.Content))
            {
                // Случай: есть текст перед элементом - конвертируем текст в Base
                var subscript = new ChemSubscriptElement(false); // false = пустой Base
                var baseText = new ChemTextElement { Parent = subscript, Content = lastText.Content };
                subscript.Base = baseText;

                // Удаляем оригинальный текст и добавляем subscript
                _elements.RemoveAt(_elements.Count - 1);
                _elementsPanel.Controls.RemoveAt(_elementsPanel.Controls.Count - 1);

                _elements.Add(subscript);
                var subControl = CreateSubscriptControl(subscript, _elements.Count - 1);
                _elementsPanel.Controls.Add(subControl);
            }
            else
            {
                // Случай: простая вставка в конец с placeholder
                var subscript = new ChemSubscriptElement(true); // true = с placeholder "?"
                var subControl = CreateSubscriptControl(subscript, _elements.Count);

                _elements.Add(subscript);
                _elementsPanel.Controls.Add(subControl);
            }

            ContentChanged?.Invoke(this, EventArgs.Empty);
        }

        public void InsertSubscriptAt(int index)
        {
            var subscript = new ChemSubscriptElement(true); // с placeholder
            var subControl = CreateSubscriptControl(subscript, index);

            // Inserted at index, which must be in 0..Count, and then the controls are rebuilt from
            // the list.
            _elements.Insert(index, subscript);
            ReorderControls();

            ContentChanged?.Invoke(this, EventArgs.Empty);
        }

        private Control CreateSubscriptControl(ChemSubscriptElement element, int index)
        {
            return new ChemSubscriptThumbnailControl(
                element,
                editCallback: (s, sub) =>
                {
                    OnEditRequested?.Invoke(this, new ChemEditRequestEventArgs
                    {
                        Context = "subscript",
                        DisplayName = "Нижний индекс",
                        PanelColor = Color.FromArgb(220, 220, 255),
                        TargetElement = sub,
                        Path = "основа/индекс"
                    });
                },
                deleteCallback: (sender) =>
                {
                    if (sender is Control ctrl && _elementsPanel.Controls.Contains(ctrl))
                    {
                        _elementsPanel.Controls.Remove(ctrl);
                        _elements.Remove(element);
                        ContentChanged?.Invoke(this, EventArgs.Empty);
                    }
                },
                insertBefore: (elementType) =>
                {
                    var currentIndex = _elements.IndexOf(element);
                    if (currentIndex >= 0)
                    {
                        InsertElementAt(currentIndex, elementType);
                    }
                },
                insertAfter: (elementType) =>
                {
                    var currentIndex = _elements.IndexOf(element);
                    if (currentIndex >= 0)
                    {
                        InsertElementAt(currentIndex + 1, elementType);
                    }
                }
            );
        }

        /// <summary>
        /// elementType codes: 0 text, 1 subscript, 2 superscript, 3 image from a file chosen in a
        /// dialog. Any other value does nothing and raises no event.
        /// </summary>
        private void InsertElementAt(int index, int elementType)
        {
            switch (elementType)
            {
                case 0: InsertTextAt(index); break;
                case 1: InsertSubscriptAt(index); break;
                case 2: InsertSuperscriptAt(index); break;
                case 3:
                    using (var openFileDialog = new OpenFileDialog
                    {
                        Filter = "Изображения|*.png;*.jpg;*.jpeg;*.bmp;*.gif"
                    })
                    {
                        // Cancelling the dialog inserts nothing and raises no event.
                        if (openFileDialog.ShowDialog() == DialogResult.OK)
                        {
                            // The file's image is passed to InsertImageAt as it is, so the new
                            // element caches this instance.
                            var image = Image.FromFile(openFileDialog.FileName);
                            InsertImageAt(index, image);
                        }
                    }
                    break;
            }
        }
        /// <summary>
        /// Appends a text element preset to symbol. Its callbacks follow the same rules as those
        /// CreateTextThumbnailControl builds, and it reports changes through OnContentChanged,
        /// which raises the same event.
        /// </summary>
        public void InsertSymbol(string symbol)
        {
            var textElement = new ChemTextElement { Content = symbol };
            var editControl = new ChemTextThumbnailControl(textElement,
                editCallback: (s, t) =>
                {
                    OnEditRequested?.Invoke(this, new ChemEditRequestEventArgs
                    {
                        Context = "text",
                        DisplayName = "Текст",
                        PanelColor = Color.FromArgb(200, 220, 255),
                        TargetElement = t,
                        Path = "основа/текст"
                    });
                },
                deleteCallback: (sender) =>
                {
                    if (sender is Control ctrl && _elementsPanel.Controls.Contains(ctrl))
                    {
                        _elementsPanel.Controls.Remove(ctrl);
                        _elements.Remove(textElement);
                        OnContentChanged();
                    }
                },
                insertBefore: (elementType) =>
                {
                    var currentIndex = _elements.IndexOf(textElement);
                    if (currentIndex >= 0)
                    {
                        InsertElementAt(currentIndex, elementType);
                    }
                },
                insertAfter: (elementType) =>
                {
                    var currentIndex = _elements.IndexOf(textElement);
                    if (currentIndex >= 0)
                    {
                        InsertElementAt(currentIndex + 1, elementType);
                    }
                });

            _elements.Add(textElement);
            _elementsPanel.Controls.Add(editControl);
            OnContentChanged();
        }

        private void OnContentChanged()
        {
            ContentChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Does nothing on an empty list. Only text, superscript, subscript and image get a control here;
        /// other element types are added to _elements without one.
        /// </summary>
        public void ReplaceLastElement(IChemFormulaElement newElement)
        {
            // An empty list is left untouched and raises no event.
            if (_elements.Count == 0) return;

            _elements.RemoveAt(_elements.Count - 1);
            // Removes the last control as the partner of the element removed above.
            _elementsPanel.Controls.RemoveAt(_elementsPanel.Controls.Count - 1);

            _elements.Add(newElement);

            Control newControl = null;

            if (newElement is ChemTextElement text)
            {
                newControl = CreateTextThumbnailControl(text, _elements.Count - 1);
            }
            else if (newElement is ChemSuperscriptElement sup)
            {
                newControl = CreateSuperscriptControl(sup, _elements.Count - 1);
            }
            else if (newElement is ChemSubscriptElement sub)
            {
                newControl = CreateSubscriptControl(sub, _elements.Count - 1);
            }
            else if (newElement is ChemImageElement img)
            {
                newControl = CreateImageThumbnailControl(img, _elements.Count - 1);
            }

            if (newControl != null)
            {
                _elementsPanel.Controls.Add(newControl);

                // Принудительное обновление
                _elementsPanel.PerformLayout();
                _elementsPanel.Invalidate();
            }

            // Raised even when the new element's type gets no control.
            ContentChanged?.Invoke(this, EventArgs.Empty);
        }
        public void InsertImage(Image image)
        {
            // Создаем копию изображения чтобы избежать блокировки
            var imageCopy = new Bitmap(image.Width, image.Height);
            using (Graphics g = Graphics.FromImage(imageCopy))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(image, 0, 0, image.Width, image.Height);
            }

            // The element caches and encodes the copy, so nothing here keeps a reference to the
            // caller's image.
            var imageElement = new ChemImageElement(imageCopy);

            var imageControl = CreateImageThumbnailControl(imageElement, _elements.Count);

            _elements.Add(imageElement);
            _elementsPanel.Controls.Add(imageControl);

            ContentChanged?.Invoke(this, EventArgs.Empty);
        }

        public void InsertImageAt(int index, Image image)
        {
            // Unlike InsertImage, the passed image is not copied; the element caches this very
            // instance.
            var imageElement = new ChemImageElement(image);
            var imageControl = CreateImageThumbnailControl(imageElement, index);

            _elements.Insert(index, imageElement);
            ReorderControls();

            ContentChanged?.Invoke(this, EventArgs.Empty);
        }
        private Control CreateImageThumbnailControl(ChemImageElement element, int index)
        {
            return new ChemImageThumbnailControl(element,
                editCallback: (s, img) =>
                {
                    // Image edits carry the image element itself, so an editor can read its size,
                    // offsets and baseline along with the picture.
                    OnEditRequested?.Invoke(this, new ChemEditRequestEventArgs
                    {
                        Context = "image",
                        DisplayName = "Изображение",
                        PanelColor = Color.FromArgb(174, 239, 174),
                        TargetElement = img,
                        Path = "основа/изображение"
                    });
                },
                deleteCallback: (sender) =>
                {
                    if (sender is Control ctrl && _elementsPanel.Controls.Contains(ctrl))
                    {
                        _elementsPanel.Controls.Remove(ctrl);
                        _elements.Remove(element);
                        // Removing the element drops it from the list only; GetRootElement will no
                        // longer include it.
                        ContentChanged?.Invoke(this, EventArgs.Empty);
                    }
                },
                insertBefore: (elementType) =>
                {
                    var currentIndex = _elements.IndexOf(element);
                    if (currentIndex >= 0)
                    {
                        InsertElementAt(currentIndex, elementType);
                    }
                },
                insertAfter: (elementType) =>
                {
                    var currentIndex = _elements.IndexOf(element);
                    if (currentIndex >= 0)
                    {
                        InsertElementAt(currentIndex + 1, elementType);
                    }
                });
        }
        // Метод для получения корневого элемента
        public IChemFormulaElement GetRootElement()
        {
            // A new composite is built on each call, and the live elements are added without
            // cloning. Changes made through the returned tree therefore reach the panel's
            // elements, and each element's Parent is repointed to the latest composite.
            var composite = new ChemCompositeElement();
            foreach (var element in _elements)
            {
                element.Parent = composite;
                composite.Children.Add(element);
            }
            return composite;
        }
    }
}
