/*
 * Distinguishes regular clients from recent ones, with two named values.
 */
namespace GalsaLia.EmailManager.Common.Enums
{
    public enum DramevexClientType
    {
        Client,
        Recent
    }
}
