namespace GalsaLia.EmailManager.Common.Reporting
{
    /// <summary>
    /// Records the decision taken for a sent email: filed to GalsaLia or not.
    /// </summary>
    public class FileSentEmailToGalsaLiaEvent : IReportEvent
    {
        public FileSentEmailToGalsaLiaEvent(bool filedToGalsaLia)
        {
            EventName = "FileSentEmailToGalsaLia";
            ValidEvent = true;
            FiledToGalsaLia = filedToGalsaLia;
        }

        public string EventName { get; set; }
        public bool ValidEvent { get; set; }
        public bool FiledToGalsaLia { get; }
    }
}
