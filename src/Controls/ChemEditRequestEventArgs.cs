using System;
using System.Drawing;

namespace PelsaTor.Controls
{
    /// <summary>
    /// Chemistry counterpart of EditRequestEventArgs: the element to edit is an IChemFormulaElement.
    /// </summary>
    public class ChemEditRequestEventArgs : EventArgs
    {
        public string Context { get; set; }
        public string DisplayName { get; set; }
        public Color PanelColor { get; set; }
        public IChemFormulaElement TargetElement { get; set; }
        public string Path { get; set; }
        public object Tag { get; set; }
    }
}
