namespace GalsaLia.EmailManager
{
    /// <summary>
    /// The nShowCmd values of ShellExecute.
    /// </summary>
    public enum ShowCommands : int
    {
        SW_SHOWNORMAL = 1
    }
}
