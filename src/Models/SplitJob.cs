/*
 * Pairs an output file name with the page numbers to put in it.
 */
using System.Collections.Generic;

namespace PelsaTor.Models
{
    public class SplitJob
    {
        public string OutputFileName { get; set; }
        public List<int> PageNumbers { get; set; }
    }
}
