namespace ChamCong.InterfaceHub
{
    /// <summary>
    /// What a sync does with the given rows on the terminal.
    /// </summary>
    public enum eSyncTB
    {
        set,
        delete,
        get
    }
}
