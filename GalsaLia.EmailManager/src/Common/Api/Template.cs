/*
 * Holds a template's integer id and its name.
 */
namespace GalsaLia.EmailManager.Common.Api
{
    /// <summary>
    /// Template
    /// </summary>
    public class Template
    {
        public int Id { get; set; }

        public string Name { get; set; }
    }
}
