namespace Milevan.Managers
{
    /// <summary>
    /// Saved as its integer value in the powerMode setting, whose default 1 is Smart.
    /// </summary>
    public enum PowerMode
    {
        Silent = 0,
        Smart = 1,
        Professional = 2
    }
}
