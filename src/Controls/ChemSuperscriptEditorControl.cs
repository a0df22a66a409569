/*
 * Reuses the subscript editor for superscripts by passing its own title and "^" to the base
 * constructor. Its base and index accessors point at the element's Base and Super.
 */
using System;

namespace PelsaTor.Controls
{
    /// <summary>
    /// The subscript editor working on Base and Super of a superscript element.
    /// </summary>
    public class ChemSuperscriptEditorControl : ChemSubscriptEditorControl
    {
        public ChemSuperscriptEditorControl(ChemSuperscriptElement superscript, EventHandler onChange, EventHandler<ChemEditRequestEventArgs> onEditRequested)
            : base(superscript, "Редактор верхнего индекса", "^", onChange, onEditRequested)
        {
        }

        /// <summary>
        /// The setter writes straight into the edited superscript, so replacing the base changes
        /// that element.
        /// </summary>
        protected override IChemFormulaElement BaseElement
        {
            get => ((ChemSuperscriptElement)EditedElement).Base;
            set => ((ChemSuperscriptElement)EditedElement).Base = value;
        }

        /// <summary>
        /// Only a getter is given, so the index is read but never replaced here.
        /// </summary>
        protected override IChemFormulaElement IndexElement => ((ChemSuperscriptElement)EditedElement).Super;
    }
}
