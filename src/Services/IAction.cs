using System;

namespace PelsaTor.Services
{
    /// <summary>
    /// Base of every history entry. Type is written to the history JSON as a number, which
    /// ActionConverter reads to pick the concrete class.
    /// </summary>
    public abstract class IAction
    {
        public ActionType Type { get; set; }
        public DateTime Timestamp { get; set; }
        public string Description { get; set; }
        public bool IsCanceled { get; set; }

        public abstract void Apply();
        public abstract void Revert();
    }
}
