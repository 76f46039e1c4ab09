namespace VelroRio.Updater
{
    /// <summary>
    /// The steps of the window, in the order that Window1.GetNextPhase follows.
    /// </summary>
    public enum PagePhase
    {
        Null,
        IsContinue,
        Check,
        Begin,
        Select,
        DoUpdate,
        Rollback,
        End,
    }
}
