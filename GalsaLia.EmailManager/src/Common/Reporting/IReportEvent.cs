/*
 * Describes a reporting event by its name and a flag marking it valid.
 */
namespace GalsaLia.EmailManager.Common.Reporting
{
    public interface IReportEvent
    {
        string EventName { get; set; }
        bool ValidEvent { get; set; }
    }

}
