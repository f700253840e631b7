namespace Milevan.Managers
{
    internal enum UpdateCheckStatus
    {
        Failed,
        UpToDate,
        UpdateAvailable,
        Deferred,
        Unsupported
    }
}
