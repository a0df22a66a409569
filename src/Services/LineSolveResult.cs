namespace PelsaTor.Services
{
    /// <summary>
    /// Outcome of one line of FormulaSolverService.SolveLines.
    /// </summary>
    public class LineSolveResult
    {
        public int LineIndex { get; set; }
        public string Expression { get; set; }
        public string Outcome { get; set; }
        public bool IsError { get; set; }
    }
}
