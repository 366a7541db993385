namespace ChessMelee.AI
{
    internal sealed partial class AiSearchContext
    {
        /// <summary>
        /// Once aborted, stays aborted. Cancellation is checked first, then the hard deadline, then
        /// the node budget; a limit of 0 is no limit. The soft deadline never aborts.
        /// </summary>
        public bool ShouldAbort()
        {
            if (IsAborted)
                return true;

            if (_cancellationToken.IsCancellationRequested)
                StopReason = AiSearchStopReason.Cancelled;
            else if (_hardDeadlineMilliseconds > 0 && _stopwatch.ElapsedMilliseconds >= _hardDeadlineMilliseconds)
                StopReason = AiSearchStopReason.HardDeadline;
            else if (_maxVisitedNodes > 0 && VisitedNodes >= _maxVisitedNodes)
                StopReason = AiSearchStopReason.NodeBudget;
            else
                return false;

            return true;
        }
    }
}
