/*
 * Models a formula as a flat, ordered list of elements (text, fraction, power, subscript and
 * image) and shows each element as a thumbnail control inside a wrapping flow panel.
 * MainFormulaPanel keeps _elements and the flow panel's controls in the same order. Appends add to
 * the end of both, while positional inserts change the list and then rebuild every control through
 * ReorderControls. Each thumbnail gets four callbacks from the panel (edit, delete, insert before,
 * insert after), and the insert callbacks look up the element's current index before delegating to
 * InsertElementAt. Edits go out through OnEditRequested with a context string, color and path, and
 * every change to the top-level list raises ContentChanged. The element classes nest through
 * Parent links and render to plain text with ToText; for example, a power with base x and exponent
 * 2 gives "x^2".
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PelsaTor.Controls
{
    /// <summary>
    /// Carries an edit request from a thumbnail to the OnEditRequested handler. The panel's
    /// handlers fill Context (a lowercase kind such as "text" or "fraction"), DisplayName,
    /// PanelColor, TargetElement and Path, and leave ParentElement, Position and Tag at their
    /// defaults.
    /// </summary>
    public class EditRequestEventArgs : EventArgs
    {
        public string Context { get; set; }
        public string DisplayName { get; set; }
        public Color PanelColor { get; set; }
        public IFormulaElement ParentElement { get; set; }
        public IFormulaElement TargetElement { get; set; }
        public string Position { get; set; }

        // Добавленные свойства для полного пути
        public string Path { get; set; }
        public object Tag { get; set; } // Для передачи дополнительной информации
    }

    // Панели редактирования
    public class EditPanelInfo
    {
        /// <summary>
        /// Groups a panel with the display name, color and path that describe it, the same
        /// descriptive fields an edit request carries.
        /// </summary>
        public Panel Panel { get; set; }
        public string DisplayName { get; set; }
        public Color Color { get; set; }
        public string Path { get; set; }
    }

    // Элементы формулы (модели данных)
    public class CompositeElement : IFormulaElement
    {
        /// <summary>
        /// Ordered child sequence. ToText joins the children's text with single spaces, so children
        /// "a", "+", "b" render as "a + b".
        /// </summary>
        public List<IFormulaElement> Children { get; set; } = new List<IFormulaElement>();
        public string Type => "composite";
        public IFormulaElement Parent { get; set; }

        /// <summary>
        /// Deep copy: each child is cloned recursively and re-parented to the new composite, so the
        /// copy shares no element with the source. The clone's own Parent stays null until whoever
        /// places it sets it.
        /// </summary>
        public IFormulaElement Clone()
        {
            var clone = new CompositeElement();
            foreach (var child in Children)
            {
                var cloneChild = child.Clone();
                cloneChild.Parent = clone;
                clone.Children.Add(cloneChild);
            }
            return clone;
        }

        public string ToText()
        {
            // An empty child list yields "". Empty children still add separators, so "a", "", "b"
            // gives "a  b" with two spaces.
            return string.Join(" ", Children.Select(c => c.ToText()));
        }
    }
    /// <summary>
    /// Leaf element that renders exactly its Content. Its structure is the string itself, not the
    /// Children list.
    /// </summary>
    public class TextElement : IFormulaElement
    {
        public string Content { get; set; } = "";
        public List<IFormulaElement> Children { get; set; } = new List<IFormulaElement>();
        public string Type => "text";
        public IFormulaElement Parent { get; set; }

        public IFormulaElement Clone()
        {
            // Copies only Content and leaves Parent null, so the code that places the clone
            // (CompositeElement.Clone, or the re-parenting in the Power, Subscript and Fraction
            // clones) must set it.
            return new TextElement { Content = this.Content };
        }

        public string ToText()
        {
            return Content;
        }
    }

    public class FractionElement : IFormulaElement
    {
        /// <summary>
        /// Explicit JSON names pin the serialized keys for the numerator and denominator.
        /// </summary>
        [JsonProperty("Numerator")]
        public IFormulaElement Numerator { get; set; } = new CompositeElement();

        [JsonProperty("Denominator")]
        public IFormulaElement Denominator { get; set; } = new CompositeElement();

        /// <summary>
        /// A fraction's structure lives in Numerator and Denominator, and the code here leaves this
        /// list empty.
        /// </summary>
        public List<IFormulaElement> Children { get; set; } = new List<IFormulaElement>();
        public string Type => "fraction";

        /// <summary>
        /// Excluded from JSON, so serialization does not follow the back-reference from a part to
        /// its container.
        /// </summary>
        [JsonIgnore]
        public IFormulaElement Parent { get; set; }

        /// <summary>
        /// Links the two default empty composites back to this fraction so each part can reach its
        /// container.
        /// </summary>
        public FractionElement()
        {
            Numerator.Parent = this;
            Denominator.Parent = this;
        }

        public IFormulaElement Clone()
        {
            // The initializer replaces the empty composites made by the constructor with deep
            // copies of the source parts. Those copies come back without this clone as parent,
            // hence the two assignments below.
            var clone = new FractionElement
            {
                Numerator = Numerator.Clone(),
                Denominator = Denominator.Clone()
            };

            clone.Numerator.Parent = clone;
            clone.Denominator.Parent = clone;

            return clone;
        }

        public string ToText()
        {
            var num = Numerator.ToText();
            var den = Denominator.ToText();

            // Empty sides are dropped. Both empty gives "", only numerator "a" gives "a", and only
            // denominator "b" gives "1/b". Numerator "a+1" over denominator "b" gives "(a+1)/(b)",
            // with both sides bracketed.
            if (string.IsNullOrEmpty(num) && string.IsNullOrEmpty(den))
                return "";
            else if (string.IsNullOrEmpty(den))
                return num;
            else if (string.IsNullOrEmpty(num))
                return $"1/{den}";
            else
                return $"({num})/({den})";
        }
    }

    public class PowerElement : IFormulaElement
    {
        /// <summary>
        /// Text shown in the base until the user supplies one. HasPlaceholder and ToText compare
        /// against it.
        /// </summary>
        private const string PLACEHOLDER = "?";

        [JsonProperty("Base")]
        public IFormulaElement Base { get; set; }

        [JsonProperty("Super")]
        public IFormulaElement Super { get; set; }

        [JsonIgnore]
        public IFormulaElement Parent { get; set; }

        public List<IFormulaElement> Children { get; set; } = new List<IFormulaElement>();
        public string Type => "power";

        /// <summary>
        /// Default form: the base is the "?" placeholder text and the exponent is an empty
        /// composite, both linked back to this power.
        /// </summary>
        public PowerElement()
        {
            Base = new TextElement { Content = PLACEHOLDER, Parent = this };
            Super = new CompositeElement();

            Base.Parent = this;
            Super.Parent = this;
        }

        /// <summary>
        /// withPlaceholder chooses between the "?" text base and an empty composite base. Clone
        /// passes false because it overwrites the base anyway.
        /// </summary>
        public PowerElement(bool withPlaceholder)
        {
            Super = new CompositeElement();

            if (withPlaceholder)
            {
                Base = new TextElement { Content = PLACEHOLDER, Parent = this };
            }
            else
            {
                Base = new CompositeElement(); // Пустой
            }

            Base.Parent = this;
            Super.Parent = this;
        }

        public bool HasPlaceholder()
        {
            // True only when the base is a TextElement whose content is exactly the placeholder. A
            // composite base or any other text gives false.
            return Base is TextElement tb && tb.Content == PLACEHOLDER;
        }

        public IFormulaElement Clone()
        {
            // Starts from the empty-base form, then swaps in deep copies of both parts and links
            // them to the clone.
            var clone = new PowerElement(withPlaceholder: false);

            clone.Base = Base.Clone();
            clone.Super = Super.Clone();

            clone.Base.Parent = clone;
            clone.Super.Parent = clone;

            return clone;
        }

        /// <summary>
        /// The placeholder base counts as empty before the form is chosen. Base "x" with exponent
        /// "2" gives "x^2", a placeholder base with "2" gives "^2", base "x" with an empty exponent
        /// gives "x", and a placeholder with an empty exponent gives "".
        /// </summary>
        public string ToText()
        {
            // Получаем текст базы
            string baseText = Base.ToText();

            // Получаем текст степени
            string superText = Super.ToText();

            // Обработка плейсхолдера
            if (HasPlaceholder() && baseText == PLACEHOLDER)
            {
                baseText = ""; // Заменяем плейсхолдер на пустую строку
            }

            // Формируем выражение
            if (string.IsNullOrEmpty(baseText))
            {
                // Только степень (например, ^2)
                return string.IsNullOrEmpty(superText) ? "" : $"^{superText}";
            }
            else if (string.IsNullOrEmpty(superText))
            {
                // Только база (например, x)
                return baseText;
            }
            else
            {
                // Полное выражение
                return $"{baseText}^{superText}";
            }
        }


    }

    /// <summary>
    /// Same shape as PowerElement, but the lower index is held in Sub and the "?" placeholder is
    /// written inline instead of through a constant.
    /// </summary>
    public class SubscriptElement : IFormulaElement
    {
        [JsonProperty("Base")] // <-- ВАЖНО: Явное указание имени для сериализации
        public IFormulaElement Base { get; set; }

        [JsonProperty("Sub")] // <-- ВАЖНО: Явное указание имени для сериализации
        public IFormulaElement Sub { get; set; }

        [JsonIgnore]
        public IFormulaElement Parent { get; set; }

        public List<IFormulaElement> Children { get; set; } = new List<IFormulaElement>();
        public string Type => "subscript";

        public SubscriptElement()
        {
            // Конструктор без параметров - создает элемент с плейсхолдером
            Sub = new CompositeElement();
            Sub.Parent = this;

            Base = new TextElement { Content = "?", Parent = this };
        }

        /// <summary>
        /// withPlaceholder chooses between the "?" text base and an empty composite base. Both
        /// branches link the base back to this subscript.
        /// </summary>
        public SubscriptElement(bool withPlaceholder)
        {
            // Конструктор с параметром - выбор типа базы
            Sub = new CompositeElement();
            Sub.Parent = this;

            if (withPlaceholder)
            {
                Base = new TextElement { Content = "?", Parent = this };
            }
            else
            {
                Base = new CompositeElement();
                Base.Parent = this;
            }
        }

        public bool HasPlaceholder()
        {
            // True only for a TextElement base whose content is exactly "?".
            return Base is TextElement tb && tb.Content == "?";
        }

        public IFormulaElement Clone()
        {
            // Используем конструктор с параметром false, чтобы избежать создания плейсхолдера по умолчанию
            var clone = new SubscriptElement(withPlaceholder: false);

            // Устанавливаем клонированные значения
            clone.Base = Base.Clone();
            clone.Sub = Sub.Clone();

            // Устанавливаем parent для клонированных элементов
            clone.Base.Parent = clone;
            clone.Sub.Parent = clone;

            return clone;
        }

        /// <summary>
        /// The placeholder base counts as empty. "x" with index "i" gives "x_i", a lone index "i"
        /// gives "[i]", a lone base "x" gives "x", and nothing gives "".
        /// </summary>
        public string ToText()
        {
            // Получаем текст базы
            string baseText = Base.ToText();

            // Получаем текст нижнего индекса
            string subText = Sub.ToText();

            // Обработка плейсхолдера
            if (HasPlaceholder() && baseText == "?")
            {
                baseText = ""; // Заменяем плейсхолдер на пустую строку
            }

            // Формируем выражение
            if (string.IsNullOrEmpty(baseText))
            {
                // Только нижний индекс
                return string.IsNullOrEmpty(subText) ? "" : $"[{subText}]";
            }
            else if (string.IsNullOrEmpty(subText))
            {
                // Только база (без индекса)
                return baseText;
            }
            else
            {
                // Полное выражение
                return $"{baseText}_{subText}";
            }
        }
    }

    /// <summary>
    /// Editing surface that owns the top-level formula elements and their thumbnails. The two lists
    /// must stay index-aligned, because several methods remove the last control to match the last
    /// element.
    /// </summary>
    public class MainFormulaPanel : Panel
    {
        /// <summary>
        /// Raised by this class after each insert, delete or replacement of a top-level element.
        /// </summary>
        public event EventHandler ContentChanged;
        /// <summary>
        /// Raised from a thumbnail's edit callback with the target element and a context describing
        /// its kind.
        /// </summary>
        public event EventHandler<EditRequestEventArgs> OnEditRequested;

        // Добавляем FlowLayoutPanel для элементов
        private FlowLayoutPanel _elementsPanel;
        /// <summary>
        /// Authoritative order of the formula. ReorderControls regenerates the visible thumbnails
        /// from this list.
        /// </summary>
        private List<IFormulaElement> _elements = new List<IFormulaElement>();

        public MainFormulaPanel()
        {
            this.BackColor = Color.White;
            this.BorderStyle = BorderStyle.FixedSingle;
            this.Dock = DockStyle.Fill;
            this.Margin = new Padding(0);
            this.Padding = new Padding(0);
            this.AutoScroll = true;

            InitializeElementsPanel();
            // Keeps the inner flow panel sized to the client area whenever the outer panel is
            // resized.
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
            // Left-to-right flow with wrapping, so a long formula continues on the next row.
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

        /// <summary>
        /// Appends an empty text element. Because it goes at the end, adding the control at the end
        /// keeps both lists aligned without a rebuild.
        /// </summary>
        public void InsertText()
        {
            var el = new TextElement();
            var ctrl = CreateTextThumbnailControl(el, _elements.Count);

            _elements.Add(el);
            _elementsPanel.Controls.Add(ctrl);
            ContentChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Positional insert: the element goes into the list at index, then ReorderControls
        /// rebuilds every thumbnail in list order. index must lie in 0..Count, otherwise
        /// List.Insert throws ArgumentOutOfRangeException.
        /// </summary>
        public void InsertTextAt(int index)
        {
            var el = new TextElement();
            var ctrl = CreateTextThumbnailControl(el, index);

            _elements.Insert(index, el);
            ReorderControls();
            ContentChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Builds the text thumbnail and wires its four callbacks. Edit raises OnEditRequested,
        /// delete removes both the control and the element, and the two insert callbacks add a new
        /// element before or after this one.
        /// </summary>
        private Control CreateTextThumbnailControl(TextElement element, int index)
        {
            var textControl = new TextThumbnailControl(element,
                (s, t) =>
                {
                    // Событие редактирования текстового элемента
                    OnEditRequested?.Invoke(this, new EditRequestEventArgs
                    {
                        Context = "text",
                        DisplayName = "Текст",
                        PanelColor = Color.FromArgb(200, 220, 255),
                        TargetElement = t,
                        Path = "основа/текст" // Используем Path вместо Position
                    });
                },
                (sender) =>
                {
                    // The Contains check turns a delete from a control that is no longer in the
                    // panel into a no-op.
                    if (sender is Control control && _elementsPanel.Controls.Contains(control))
                    {
                        _elementsPanel.Controls.Remove(control);
                        _elements.Remove(element);
                        ContentChanged?.Invoke(this, EventArgs.Empty);
                    }
                },
                (elementType) =>
                {
                    // The index is looked up at click time rather than captured at creation,
                    // because inserts and deletes shift positions. A result of -1 means the
                    // element is gone, and nothing is inserted.
                    int currentIndex = _elements.IndexOf(element);
                    if (currentIndex >= 0)
                    {
                        InsertElementAt(currentIndex, elementType);
                    }
                },
                (elementType) =>
                {
                    int currentIndex = _elements.IndexOf(element);
                    if (currentIndex >= 0)
                    {
                        // Insert after: for an element at index 2 the new one goes to 3. For the
                        // last element this equals Count, which Insert accepts as an append.
                        InsertElementAt(currentIndex + 1, elementType);
                    }
                });

            return textControl;
        }

        /// <summary>
        /// Full rebuild: the old controls are removed and disposed, then one thumbnail is created
        /// per element in list order, with the factory chosen by runtime type. The new callbacks
        /// capture element references, not positions, so they stay correct after later rebuilds.
        /// </summary>
        private void ReorderControls()
        {
            // The controls are copied to an array first because Clear empties the collection being
            // read. Each one is disposed only after it has left the panel.
            var oldControls = _elementsPanel.Controls.Cast<Control>().ToArray();
            _elementsPanel.Controls.Clear();
            foreach (var oldControl in oldControls)
                oldControl.Dispose();

            for (int i = 0; i < _elements.Count; i++)
            {
                Control control = null;

                if (_elements[i] is TextElement text)
                {
                    control = CreateTextThumbnailControl(text, i);
                }
                else if (_elements[i] is FractionElement frac)
                {
                    control = CreateFractionControl(frac, i);
                }
                else if (_elements[i] is PowerElement power)
                {
                    control = CreatePowerControl(power, i);
                }
                else if (_elements[i] is SubscriptElement subscript)
                {
                    control = CreateSubscriptControl(subscript, i);
                }
                else if (_elements[i] is ImageElement img)
                {
                    control = CreateImageThumbnailControl(img, i);
                }

                // An element whose type matches none of the branches gets no thumbnail.
                if (control != null)
                    _elementsPanel.Controls.Add(control);
            }
        }

        /// <summary>
        /// Appends an empty fraction using the same end-of-list pattern as InsertText.
        /// </summary>
        public void InsertFraction()
        {
            var fraction = new FractionElement();
            var fractionControl = CreateFractionControl(fraction, _elements.Count);

            _elements.Add(fraction);
            _elementsPanel.Controls.Add(fractionControl);
            ContentChanged?.Invoke(this, EventArgs.Empty);
        }

        public void InsertFractionAt(int index)
        {
            var fraction = new FractionElement();
            var fractionControl = CreateFractionControl(fraction, index);

            _elements.Insert(index, fraction);
            ReorderControls();
            ContentChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// If the formula ends with non-empty text, that text becomes the base of a new power
        /// instead of staying a separate element. A trailing "x" turns into a power with base x and
        /// an empty exponent. Otherwise a power with the "?" base is appended.
        /// </summary>
        public void InsertPower()
        {
            // Если последний элемент - текст, превращаем его в степень с базой
            if (_elements.LastOrDefault() is TextElement tb && !string.IsNullOrEmpty(tb.Content))
            {
                var power = new PowerElement();
                // Copies the content into a fresh TextElement linked to the power, replacing the
                // placeholder base made by the constructor. The old text element is dropped.
                var baseTb = new TextElement { Content = tb.Content, Parent = power };
                power.Base = baseTb;

                _elements.RemoveAt(_elements.Count - 1);
                // Relies on the last control being the thumbnail of the last element.
                _elementsPanel.Controls.RemoveAt(_elementsPanel.Controls.Count - 1);

                _elements.Add(power);
                var powerControl = CreatePowerControl(power, _elements.Count - 1);
                _elementsPanel.Controls.Add(powerControl);
            }
            else
            {
                var power = new PowerElement();
                var powerControl = CreatePowerControl(power, _elements.Count);

                _elements.Add(power);
                _elementsPanel.Controls.Add(powerControl);
            }

            ContentChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Always uses the placeholder base and never merges neighbouring text, unlike InsertPower.
        /// </summary>
        public void InsertPowerAt(int index)
        {
            var power = new PowerElement();
            var powerControl = CreatePowerControl(power, index);

            _elements.Insert(index, power);
            ReorderControls();
            ContentChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Same wiring as the text thumbnail, with a fraction edit context. The trailing 0 is
        /// passed unchanged to the fraction control's constructor.
        /// </summary>
        private Control CreateFractionControl(FractionElement element, int index)
        {
            var fractionControl = new FractionThumbnailControl(element,
                (s, f) =>
                {
                    OnEditRequested?.Invoke(this, new EditRequestEventArgs
                    {
                        Context = "fraction",
                        DisplayName = "Дробь",
                        PanelColor = Color.FromArgb(220, 255, 220),
                        TargetElement = f,
                        Path = "основа/дробь"
                    });
                },
                (sender) =>
                {
                    if (sender is Control control && _elementsPanel.Controls.Contains(control))
                    {
                        _elementsPanel.Controls.Remove(control);
                        _elements.Remove(element);
                        ContentChanged?.Invoke(this, EventArgs.Empty);
                    }
                },
                (elementType) =>
                {
                    int currentIndex = _elements.IndexOf(element);
                    if (currentIndex >= 0)
                    {
                        InsertElementAt(currentIndex, elementType);
                    }
                },
                (elementType) =>
                {
                    int currentIndex = _elements.IndexOf(element);
                    if (currentIndex >= 0)
                    {
                        InsertElementAt(currentIndex + 1, elementType);
                    }
                },
                0);

            return fractionControl;
        }

        /// <summary>
        /// Power thumbnail with the same four callbacks as the other factories and a "power" edit
        /// context.
        /// </summary>
        private Control CreatePowerControl(PowerElement element, int index)
        {
            var powerControl = new PowerThumbnailControl(element,
                (s, p) =>
                {
                    OnEditRequested?.Invoke(this, new EditRequestEventArgs
                    {
                        Context = "power",
                        DisplayName = "Степень",
                        PanelColor = Color.FromArgb(255, 220, 255),
                        TargetElement = p,
                        Path = "основа/степень"
                    });
                },
                (sender) =>
                {
                    if (sender is Control control && _elementsPanel.Controls.Contains(control))
                    {
                        _elementsPanel.Controls.Remove(control);
                        _elements.Remove(element);
                        ContentChanged?.Invoke(this, EventArgs.Empty);
                    }
                },
                (elementType) =>
                {
                    int currentIndex = _elements.IndexOf(element);
                    if (currentIndex >= 0)
                    {
                        InsertElementAt(currentIndex, elementType);
                    }
                },
                (elementType) =>
                {
                    int currentIndex = _elements.IndexOf(element);
                    if (currentIndex >= 0)
                    {
                        InsertElementAt(currentIndex + 1, elementType);
                    }
                });

            return powerControl;
        }

        /// <summary>
        /// Wraps the current elements in a new composite and points each element's Parent at it.
        /// The elements are not copied, so changes to the returned tree change the panel's
        /// elements, and each call re-points Parent to the newest root.
        /// </summary>
        public IFormulaElement GetRootElement()
        {
            var root = new CompositeElement();
            foreach (var el in _elements)
            {
                el.Parent = root;
                root.Children.Add(el);
            }
            return root;
        }

        /// <summary>
        /// Mirrors InsertPower. Trailing non-empty text becomes the subscript base, built with
        /// withPlaceholder false so no "?" is created. Otherwise a subscript with the "?" base is
        /// appended.
        /// </summary>
        public void InsertSubscript()
        {
            // Если последний элемент - текст, оборачиваем его в SubscriptElement
            if (_elements.LastOrDefault() is TextElement tb && !string.IsNullOrEmpty(tb.Content))
            {
                var subscript = new SubscriptElement(withPlaceholder: false);
                var baseTb = new TextElement { Content = tb.Content, Parent = subscript };
                subscript.Base = baseTb;

                _elements.RemoveAt(_elements.Count - 1);
                _elementsPanel.Controls.RemoveAt(_elementsPanel.Controls.Count - 1);

                _elements.Add(subscript);
                var subscriptControl = CreateSubscriptControl(subscript, _elements.Count - 1);
                _elementsPanel.Controls.Add(subscriptControl);
            }
            else
            {
                var subscript = new SubscriptElement(withPlaceholder: true);
                var subscriptControl = CreateSubscriptControl(subscript, _elements.Count);

                _elements.Add(subscript);
                _elementsPanel.Controls.Add(subscriptControl);
            }

            ContentChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Inserts a placeholder subscript at index and rebuilds all thumbnails. Neighbouring text
        /// is never merged.
        /// </summary>
        public void InsertSubscriptAt(int index)
        {
            var subscript = new SubscriptElement(withPlaceholder: true);
            var subscriptControl = CreateSubscriptControl(subscript, index);

            _elements.Insert(index, subscript);
            ReorderControls();
            ContentChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Subscript thumbnail wired like the others, with a "subscript" edit context.
        /// </summary>
        private Control CreateSubscriptControl(SubscriptElement element, int index)
        {
            var subscriptControl = new SubscriptThumbnailControl(element,
                (s, sub) =>
                {
                    OnEditRequested?.Invoke(this, new EditRequestEventArgs
                    {
                        Context = "subscript",
                        DisplayName = "Нижний индекс",
                        PanelColor = Color.FromArgb(220, 220, 255),
                        TargetElement = sub,
                        Path = "основа/индекс"
                    });
                },
                (sender) =>
                {
                    if (sender is Control control && _elementsPanel.Controls.Contains(control))
                    {
                        _elementsPanel.Controls.Remove(control);
                        _elements.Remove(element);
                        ContentChanged?.Invoke(this, EventArgs.Empty);
                    }
                },
                (elementType) =>
                {
                    int currentIndex = _elements.IndexOf(element);
                    if (currentIndex >= 0)
                    {
                        InsertElementAt(currentIndex, elementType);
                    }
                },
                (elementType) =>
                {
                    int currentIndex = _elements.IndexOf(element);
                    if (currentIndex >= 0)
                    {
                        InsertElementAt(currentIndex + 1, elementType);
                    }
                });

            return subscriptControl;
        }

        // Вспомогательный метод для создания новых элементов в любых позициях
        private void InsertElementAt(int index, int elementType)
        {
            // Maps the code passed by a thumbnail's insert callbacks to a positional insert. Codes
            // outside 0 to 4 fall through with no insert and no ContentChanged.
            switch (elementType)
            {
                case 0: // Текст
                    InsertTextAt(index);
                    break;
                case 1: // Дробь
                    InsertFractionAt(index);
                    break;
                case 2: // Степень
                    InsertPowerAt(index);
                    break;
                case 3: // Нижний индекс
                    InsertSubscriptAt(index);
                    break;
                case 4: // Изображение
                    // The dialog is disposed by the using block. Cancelling it leaves the formula
                    // unchanged.
                    using (var ofd = new OpenFileDialog())
                    {
                        ofd.Filter = "Изображения|*.png;*.jpg;*.jpeg;*.bmp;*.gif";
                        if (ofd.ShowDialog() == DialogResult.OK)
                        {
                            // The loaded image goes into the element without the bitmap copy that
                            // InsertImage makes.
                            var image = Image.FromFile(ofd.FileName);
                            InsertImageAt(index, image);
                        }
                    }
                    break;
            }
        }

        // Метод для вставки символов
        public void InsertSymbol(string symbol)
        {
            // Appends a text element pre-filled with symbol. Its thumbnail is built inline with
            // the same callbacks as CreateTextThumbnailControl, and ContentChanged is raised
            // through OnContentChanged.
            var textElement = new TextElement { Content = symbol };
            var textControl = new TextThumbnailControl(textElement,
                (s, t) =>
                {
                    OnEditRequested?.Invoke(this, new EditRequestEventArgs
                    {
                        Context = "text",
                        DisplayName = "Текст",
                        PanelColor = Color.FromArgb(200, 220, 255),
                        TargetElement = t,
                        Path = "основа/текст"
                    });
                },
                (sender) =>
                {
                    if (sender is Control control && _elementsPanel.Controls.Contains(control))
                    {
                        _elementsPanel.Controls.Remove(control);
                        _elements.Remove(textElement);
                        OnContentChanged();
                    }
                },
                (elementType) =>
                {
                    int currentIndex = _elements.IndexOf(textElement);
                    if (currentIndex >= 0)
                    {
                        InsertElementAt(currentIndex, elementType);
                    }
                },
                (elementType) =>
                {
                    int currentIndex = _elements.IndexOf(textElement);
                    if (currentIndex >= 0)
                    {
                        InsertElementAt(currentIndex + 1, elementType);
                    }
                });

            _elements.Add(textElement);
            // Appended at the end, so the control list stays aligned without a rebuild.
            _elementsPanel.Controls.Add(textControl);
            OnContentChanged();
        }

        private void OnContentChanged()
        {
            ContentChanged?.Invoke(this, EventArgs.Empty);
        }

        public void ReplaceLastElement(IFormulaElement newElement)
        {
            // No-op on an empty formula. Otherwise the last element and last control are swapped
            // for newElement and a thumbnail matching its type.
            if (_elements.Count == 0) return;

            _elements.RemoveAt(_elements.Count - 1);
            _elementsPanel.Controls.RemoveAt(_elementsPanel.Controls.Count - 1);

            _elements.Add(newElement);

            Control newControl = null;

            if (newElement is TextElement text)
            {
                newControl = CreateTextThumbnailControl(text, _elements.Count - 1);
            }
            else if (newElement is FractionElement frac)
            {
                newControl = CreateFractionControl(frac, _elements.Count - 1);
            }
            else if (newElement is PowerElement power)
            {
                newControl = CreatePowerControl(power, _elements.Count - 1);
            }
            else if (newElement is SubscriptElement subscript)
            {
                newControl = CreateSubscriptControl(subscript, _elements.Count - 1);
            }
            else if (newElement is ImageElement img)
            {
                newControl = CreateImageThumbnailControl(img, _elements.Count - 1);
            }

            if (newControl != null)
                _elementsPanel.Controls.Add(newControl);

            ContentChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Draws the source into a new bitmap of the same size with bicubic interpolation, so the
        /// element holds its own pixels and the caller's image can be disposed separately.
        /// </summary>
        public void InsertImage(Image image)
        {
            // Создаем копию изображения для безопасности
            var imageBitmap = new Bitmap(image.Width, image.Height);
            using (var g = Graphics.FromImage(imageBitmap))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(image, 0, 0, image.Width, image.Height);
            }

            var imageElement = new ImageElement(imageBitmap);
            var imageControl = CreateImageThumbnailControl(imageElement, _elements.Count);

            _elements.Add(imageElement);
            _elementsPanel.Controls.Add(imageControl);
            ContentChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Wraps the given image directly and rebuilds all thumbnails after inserting at index.
        /// </summary>
        public void InsertImageAt(int index, Image image)
        {
            var imageElement = new ImageElement(image);
            var imageControl = CreateImageThumbnailControl(imageElement, index);

            _elements.Insert(index, imageElement);
            ReorderControls();
            ContentChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Image thumbnail with an "image" edit context and the same callbacks as the other
        /// factories.
        /// </summary>
        private Control CreateImageThumbnailControl(ImageElement element, int index)
        {
            var imageControl = new ImageThumbnailControl(element,
                (s, img) =>
                {
                    OnEditRequested?.Invoke(this, new EditRequestEventArgs
                    {
                        Context = "image",
                        DisplayName = "Изображение",
                        PanelColor = Color.FromArgb(174, 239, 174),
                        TargetElement = img,
                        Path = "основа/изображение"
                    });
                },
                (sender) =>
                {
                    if (sender is Control control && _elementsPanel.Controls.Contains(control))
                    {
                        _elementsPanel.Controls.Remove(control);
                        _elements.Remove(element);
                        ContentChanged?.Invoke(this, EventArgs.Empty);
                    }
                },
                (elementType) =>
                {
                    int currentIndex = _elements.IndexOf(element);
                    if (currentIndex >= 0)
                    {
                        InsertElementAt(currentIndex, elementType);
                    }
                },
                (elementType) =>
                {
                    int currentIndex = _elements.IndexOf(element);
                    if (currentIndex >= 0)
                    {
                        InsertElementAt(currentIndex + 1, elementType);
                    }
                });

            return imageControl;
        }
    }

    /// <summary>
    /// Text editor control: a textbox bound to a TextElement plus a delete button that shows only
    /// on hover. The control resizes itself to fit the text.
    /// </summary>
    public class TextElementControl : UserControl
    {
        private TextBox _textBox;
        private TextElement _element;
        private Button _btnDelete;

        public TextElement GetElement()
        {
            return _element;
        }

        /// <summary>
        /// onChange runs after each text change, once Content has been updated. onDelete receives
        /// this control as the sender.
        /// </summary>
        public TextElementControl(TextElement element, Action onChange, Action<object> onDelete)
        {
            _element = element;
            this.Size = new Size(100, 28);
            this.BackColor = Color.Transparent;

            _textBox = new TextBox
            {
                Text = element.Content,
                Location = new Point(0, 2),
                Size = new Size(80, 22),
                Font = new Font("Arial", 11),
                BorderStyle = BorderStyle.FixedSingle
            };

            _textBox.TextChanged += (s, e) =>
            {
                // Writes straight into the element, so the model follows the textbox with no
                // separate save step.
                element.Content = _textBox.Text;
                AdjustWidth();
                onChange?.Invoke();
            };

            // Sits in the top-right corner, 16 px from the right edge. AdjustWidth moves it
            // whenever the width changes.
            _btnDelete = new Button
            {
                Text = "×",
                Location = new Point(this.Width - 16, 0),
                Size = new Size(14, 14),
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Arial", 7, FontStyle.Bold),
                Visible = false
            };

            _btnDelete.Click += (s, e) => onDelete?.Invoke(this);

            this.Controls.Add(_textBox);
            this.Controls.Add(_btnDelete);

            this.MouseEnter += (s, e) => _btnDelete.Visible = true;
            // Moving the cursor from the control onto its own textbox or button raises MouseLeave
            // on the parent, so the button stays visible while the cursor is still inside the
            // client area.
            this.MouseLeave += (s, e) => _btnDelete.Visible = ClientRectangle.Contains(PointToClient(Cursor.Position));
            _textBox.MouseEnter += (s, e) => _btnDelete.Visible = true;
            _textBox.MouseLeave += (s, e) => _btnDelete.Visible = ClientRectangle.Contains(PointToClient(Cursor.Position));
            _btnDelete.MouseLeave += (s, e) => _btnDelete.Visible = ClientRectangle.Contains(PointToClient(Cursor.Position));

            // Sizes the control to its initial content before it is shown.
            AdjustWidth();
        }

        /// <summary>
        /// Measures the text, adds 20 px of padding and clamps the result to 70–180 px. The control
        /// is 18 px wider than the textbox to fit the delete button. Text measuring 100 px gives a
        /// 120 px textbox and a 138 px control, and empty text gives 70 and 88.
        /// </summary>
        private void AdjustWidth()
        {
            using (Graphics g = _textBox.CreateGraphics())
            {
                SizeF size = g.MeasureString(_textBox.Text, _textBox.Font);
                int newWidth = (int)size.Width + 20;
                newWidth = Math.Max(70, Math.Min(180, newWidth));

                _textBox.Width = newWidth;
                this.Width = newWidth + 18;
                _btnDelete.Location = new Point(this.Width - 16, 0);
            }
        }
    }
}
