using System.IO;

namespace GalsaLia.EmailManager.Common
{
    /// <summary>
    /// Whether the GalsaLia program that the registry names can be reached.
    /// </summary>
    internal class Connection
    {
        internal static Connection Instance { get; } = new Connection();

        internal bool IsConnected
        {
            get
            {
                try
                {
                    var path = GalsaLiaUtils.GetGalsaLiaPath();
                    return path != null && Directory.Exists(path);
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
