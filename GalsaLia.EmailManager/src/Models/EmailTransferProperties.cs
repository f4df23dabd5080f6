/*
 * Holds a mail entry ID and whether Ctrl was pressed, as public fields.
 */
namespace GalsaLia.EmailManager.Models
{
    class EmailTransferProperties
    {
        public string EntryId;
        public bool IsCtrlPressed;
    }
}
