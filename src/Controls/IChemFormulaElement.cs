/*
 * Declares the chemical formula element contract: a typed tree node with children, a parent link,
 * text output and cloning.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace PelsaTor.Controls
{
    public interface IChemFormulaElement
    {
        string Type { get; }
        List<IChemFormulaElement> Children { get; set; }
        IChemFormulaElement Parent { get; set; }

        string ToText();
        IChemFormulaElement Clone();
    }
}
