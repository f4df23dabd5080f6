/*
 * Names the three pages of the options view: account, general and support.
 */
namespace GalsaLia.EmailManager.Common.Enums
{
    public enum TfOptionsPage
    {
        Account,
        General,
        Support
    }
}
