namespace GalsaLia.EmailManager.Common.Api
{
    /// <summary>
    /// A GalsaLia Online client, identified by its integer Id.
    /// </summary>
    public class Client
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
