namespace CalvoVia.Views
{
    // where BreakPage is in a break: not started, started by hand, counting down to a deadline, or over
    public enum BreakDisplayStage
    {
        NotStarted,
        Manual,
        /// <summary>
        /// A custom period was picked, so customEndTime holds a real end.
        /// </summary>
        Deadline,
        Finished
    }
}
