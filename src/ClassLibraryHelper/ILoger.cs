namespace ClassLibraryHelper
{
    /// <summary>
    /// Where a helper writes its log lines; the caller hands it in.
    /// </summary>
    public interface ILoger
    {
        void _log(string msg);
    }
}
