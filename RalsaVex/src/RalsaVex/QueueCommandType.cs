namespace RalsaVex
{
    /// <summary>
    /// What a queued command asks the Worker loop to do.
    /// </summary>
    enum QueueCommandType
    {
        Sync,
        RestartService
    }
}
