/*
 * Lets the user build the numerator and denominator of one FractionElement. Each side has a
 * FlowLayoutPanel whose thumbnails mirror, in the same order, the Children of _fraction.Numerator
 * or _fraction.Denominator. The constructor lays out the controls and fills both panels through
 * LoadElements, and the add buttons open ShowAddMenu. Both paths create thumbnails in
 * AddElementToPanel, which wires delete and edit callbacks that change the panel and the model
 * together. Plain text is edited inside its own thumbnail, while nested fractions, powers and
 * subscripts are handed to the host through _onEditRequested, and model changes are reported
 * through _onChange.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelsaTor.Controls
{
    public class FractionEditorControl : UserControl
    {
        private FractionElement _fraction;
        private FlowLayoutPanel _numeratorPanel;
        private FlowLayoutPanel _denominatorPanel;
        /// <summary>
        /// Host handler raised after a child is added, deleted or has its text edited.
        /// </summary>
        private EventHandler _onChange;
        /// <summary>
        /// Host handler asked to open a separate editor for a nested fraction, power or subscript.
        /// </summary>
        private EventHandler<EditRequestEventArgs> _onEditRequested;
        /// <summary>
        /// True only while the constructor runs LoadElements; callbacks that check it stay silent
        /// then, so rebuilding the panels from the model reports no change.
        /// </summary>
        private bool _isLoading = false;

        public FractionEditorControl(FractionElement fraction, EventHandler onChange, 
            EventHandler<EditRequestEventArgs> onEditRequested)
        {
            _fraction = fraction;
            _onChange = onChange;
            _onEditRequested = onEditRequested;

            this.Size = new Size(700, 240);
            this.BackColor = Color.FromArgb(240, 255, 240);
            this.Padding = new Padding(10);
            this.AutoScroll = true;

            var lblTitle = new Label
            {
                Text = "Редактор дроби",
                Location = new Point(10, 10),
                Size = new Size(200, 25),
                Font = new Font("Segoe UI", 11, FontStyle.Bold)
            };
            this.Controls.Add(lblTitle);

            var lblNumerator = new Label
            {
                Text = "Числитель:",
                Location = new Point(10, 45),
                Size = new Size(80, 20),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            this.Controls.Add(lblNumerator);

            _numeratorPanel = new FlowLayoutPanel
            {
                Location = new Point(100, 45),
                Size = new Size(1030, 60),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(220, 240, 255),
                AutoScroll = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false
            };
            this.Controls.Add(_numeratorPanel);

            var lblDenominator = new Label
            {
                Text = "Знаменатель:",
                Location = new Point(10, 110),
                Size = new Size(80, 20),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            this.Controls.Add(lblDenominator);

            _denominatorPanel = new FlowLayoutPanel
            {
                Location = new Point(100, 110),
                Size = new Size(1030, 60),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(255, 240, 220),
                AutoScroll = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false
            };
            this.Controls.Add(_denominatorPanel);

            var btnAddToNum = new Button
            {
                Text = "+ Добавить в числитель",
                Location = new Point(100, 175),
                Size = new Size(170, 30),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            // The lambda reads _fraction.Numerator at click time and passes it as the parent, so
            // new elements go into the numerator's Children and its panel; the position string is
            // later carried into edit requests.
            btnAddToNum.Click += (s, e) => ShowAddMenu(btnAddToNum, _numeratorPanel, _fraction.Numerator, "числитель");
            this.Controls.Add(btnAddToNum);

            var btnAddToDen = new Button
            {
                Text = "+ Добавить в знаменатель",
                Location = new Point(320, 175),
                Size = new Size(170, 30),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnAddToDen.Click += (s, e) => ShowAddMenu(btnAddToDen, _denominatorPanel, _fraction.Denominator, "знаменатель");
            this.Controls.Add(btnAddToDen);

            // LoadElements already passes isLoading true, which keeps existing children from being
            // added again; the field additionally silences callbacks fired while the constructor
            // runs.
            _isLoading = true;
            LoadElements();
            _isLoading = false;
        }

        /// <summary>
        /// Builds a fresh context menu for one side of the fraction. Each item creates an element
        /// whose Parent is parentElement and appends it at the end through AddElementToPanel with
        /// isLoading false, which also adds it to parentElement.Children and raises _onChange.
        /// </summary>
        private void ShowAddMenu(Button button, FlowLayoutPanel targetPanel, IFormulaElement parentElement, string position)
        {
            var menu = new ContextMenuStrip();

            menu.Items.Add("Текст", null, (s, e) =>
            {
                var text = new TextElement();
                text.Parent = parentElement;
                AddElementToPanel(targetPanel, text, parentElement, position, isLoading: false);
            });

            menu.Items.Add("Дробь", null, (s, e) =>
            {
                var fraction = new FractionElement();
                fraction.Parent = parentElement;
                AddElementToPanel(targetPanel, fraction, parentElement, position, isLoading: false);
            });

            menu.Items.Add("Степень", null, (s, e) =>
            {
                // Finds the model element behind the last thumbnail in the panel, which matches
                // the last child as long as panel and Children stay in the same order; controls of
                // any other type leave lastElement null.
                IFormulaElement lastElement = null;
                Control lastControl = null;
                if (targetPanel.Controls.Count > 0)
                {
                    lastControl = targetPanel.Controls[targetPanel.Controls.Count - 1];
                    if (lastControl is TextElementControl textCtrl)
                        lastElement = textCtrl.GetElement();
                    else if (lastControl is FractionThumbnailControl fracCtrl)
                        lastElement = fracCtrl.GetElement();
                    else if (lastControl is PowerThumbnailControl powerCtrl)
                        lastElement = powerCtrl.GetElement();
                    else if (lastControl is SubscriptThumbnailControl subCtrl)
                        lastElement = subCtrl.GetElement();
                }

                // A non-empty text as the last item becomes the base. For a trailing text "x", its
                // thumbnail and element are removed, and a PowerElement whose Base is a new
                // TextElement with content "x" is appended in their place. The panel then shows
                // one power thumbnail instead of the text.
                if (lastElement is TextElement textForPower && !string.IsNullOrEmpty(textForPower.Content))
                {
                    var power = new PowerElement(false);
                    // The base is a new element holding a copy of the content, so the removed
                    // TextElement is not reused inside the power.
                    var baseText = new TextElement { Content = textForPower.Content };
                    baseText.Parent = power;
                    power.Base = baseText;
                    targetPanel.Controls.Remove(lastControl);
                    parentElement.Children.Remove(lastElement);
                    power.Parent = parentElement;
                    AddElementToPanel(targetPanel, power, parentElement, position, isLoading: false);
                }
                else
                {
                    // With no usable text before it (empty panel, last item not text, or empty
                    // text), a PowerElement constructed with true is appended as is.
                    var power = new PowerElement(true);
                    power.Parent = parentElement;
                    AddElementToPanel(targetPanel, power, parentElement, position, isLoading: false);
                }
            });

            menu.Items.Add("Нижний индекс", null, (s, e) =>
            {
                // Same conversion as for powers: a trailing non-empty text becomes the Base of a
                // SubscriptElement constructed with false; otherwise one constructed with true is
                // appended.
                IFormulaElement lastElement = null;
                Control lastControl = null;
                if (targetPanel.Controls.Count > 0)
                {
                    lastControl = targetPanel.Controls[targetPanel.Controls.Count - 1];
                    if (lastControl is TextElementControl textCtrl)
                        lastElement = textCtrl.GetElement();
                    else if (lastControl is FractionThumbnailControl fracCtrl)
                        lastElement = fracCtrl.GetElement();
                    else if (lastControl is PowerThumbnailControl powerCtrl)
                        lastElement = powerCtrl.GetElement();
                    else if (lastControl is SubscriptThumbnailControl subCtrl)
                        lastElement = subCtrl.GetElement();
                }

                if (lastElement is TextElement textForSub && !string.IsNullOrEmpty(textForSub.Content))
                {
                    var subscript = new SubscriptElement(false);
                    var baseText = new TextElement { Content = textForSub.Content };
                    baseText.Parent = subscript;
                    subscript.Base = baseText;
                    targetPanel.Controls.Remove(lastControl);
                    parentElement.Children.Remove(lastElement);
                    subscript.Parent = parentElement;
                    AddElementToPanel(targetPanel, subscript, parentElement, position, isLoading: false);
                }
                else
                {
                    var subscript = new SubscriptElement(true);
                    subscript.Parent = parentElement;
                    AddElementToPanel(targetPanel, subscript, parentElement, position, isLoading: false);
                }
            });

            // Opens at the bottom-left corner of the button, in the button's coordinates.
            menu.Show(button, new Point(0, button.Height));
        }

        /// <summary>
        /// Rebuilds both panels from the model. Each child is passed with isLoading true because it
        /// is already in Children; adding it again would duplicate it in the very collection being
        /// enumerated.
        /// </summary>
        private void LoadElements()
        {
            _numeratorPanel.Controls.Clear();
            _denominatorPanel.Controls.Clear();

            foreach (var element in _fraction.Numerator.Children)
            {
                AddElementToPanel(_numeratorPanel, element, _fraction.Numerator, "числитель", isLoading: true);
            }

            foreach (var element in _fraction.Denominator.Children)
            {
                AddElementToPanel(_denominatorPanel, element, _fraction.Denominator, "знаменатель", isLoading: true);
            }
        }

        /// <summary>
        /// Creates the thumbnail that matches the element's runtime type and adds it at the end of
        /// panel; an element of any other type gets no thumbnail and is neither shown nor added to
        /// the model. The callbacks capture panel, element and parentElement, so a delete removes
        /// exactly that control and that model child.
        /// </summary>
        private void AddElementToPanel(FlowLayoutPanel panel, IFormulaElement element, IFormulaElement parentElement,
            string position, bool isLoading = false)
        {
            Control thumbControl = null;

            if (element is TextElement text)
            {
                thumbControl = new TextElementControl(text,
                    () =>
                    {
                        // Called by the text thumbnail after its content changes; the TextElement
                        // itself is edited in place, so only the notification is needed here.
                        if (!_isLoading) _onChange?.Invoke(this, EventArgs.Empty);
                    },
                    (sender) =>
                    {
                        // sender is the thumbnail itself; removing it together with the captured
                        // element keeps panel and Children aligned.
                        panel.Controls.Remove(sender as Control);
                        parentElement.Children.Remove(element);
                        if (!_isLoading) _onChange?.Invoke(this, EventArgs.Empty);
                    });
            }
            else if (element is FractionElement fraction)
            {
                thumbControl = new FractionThumbnailControl(fraction,
                    editCallback: (control, f) =>
                    {
                        if (!_isLoading)
                        {
                            // Nested fractions are not edited here: the host receives the target,
                            // its parent, the side and a Path such as "fraction/числитель" built
                            // from the position string.
                            _onEditRequested?.Invoke(this, new EditRequestEventArgs
                            {
                                Context = "fraction",
                                DisplayName = "Дробь",
                                PanelColor = Color.FromArgb(220, 255, 220),
                                TargetElement = f,
                                ParentElement = parentElement,
                                Position = position,
                                Path = $"fraction/{position}"
                            });
                        }
                    },
                    deleteCallback: (sender) =>
                    {
                        panel.Controls.Remove(sender as Control);
                        parentElement.Children.Remove(element);
                        if (!_isLoading) _onChange?.Invoke(this, EventArgs.Empty);
                    });
            }
            else if (element is PowerElement power)
            {
                thumbControl = new PowerThumbnailControl(power,
                    editCallback: (control, p) =>
                    {
                        if (!_isLoading)
                        {
                            // Same kind of request for a nested power, with context "power" and a
                            // Path such as "power/знаменатель".
                            _onEditRequested?.Invoke(this, new EditRequestEventArgs
                            {
                                Context = "power",
                                DisplayName = "Степень",
                                PanelColor = Color.FromArgb(255, 220, 255),
                                TargetElement = p,
                                ParentElement = parentElement,
                                Position = position,
                                Path = $"power/{position}"
                            });
                        }
                    },
                    deleteCallback: (sender) =>
                    {
                        panel.Controls.Remove(sender as Control);
                        parentElement.Children.Remove(element);
                        if (!_isLoading) _onChange?.Invoke(this, EventArgs.Empty);
                    });
            }
            else if (element is SubscriptElement subscript)
            {
                thumbControl = new SubscriptThumbnailControl(subscript,
                    editCallback: (control, sub) =>
                    {
                        // Subscript requests carry context "subscript" along with the same target,
                        // parent and position data.
                        _onEditRequested?.Invoke(this, new EditRequestEventArgs
                        {
                            Context = "subscript",
                            DisplayName = "Нижний индекс",
                            PanelColor = Color.FromArgb(220, 220, 255),
                            TargetElement = sub,
                            ParentElement = parentElement,
                            Position = position,
                            Path = $"fraction/{position}"
                        });
                    },
                    deleteCallback: (sender) =>
                    {
                        panel.Controls.Remove(sender as Control);
                        parentElement.Children.Remove(element);
                        _onChange?.Invoke(this, EventArgs.Empty);
                    });
            }

            // A new element is appended to Children right after its thumbnail is appended to the
            // panel, which keeps both in the same order; during loading the element is already a
            // child, so only the control is added.
            if (thumbControl != null)
            {
                panel.Controls.Add(thumbControl);
                if (!isLoading)
                {
                    parentElement.Children.Add(element);
                    _onChange?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }
}
