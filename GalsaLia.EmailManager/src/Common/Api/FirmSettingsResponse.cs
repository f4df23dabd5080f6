/*
 * Holds a firm's settings: its id, its name, and whether client selection is forced.
 */
namespace GalsaLia.EmailManager.Common.Api
{
    public class FirmSettingsResponse
    {
        public int FirmId { get; set; }

        public string Name { get; set; }

        public bool ForceClientSelection { get; set; }
    }
}
