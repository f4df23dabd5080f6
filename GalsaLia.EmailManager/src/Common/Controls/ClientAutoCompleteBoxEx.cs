using System.Windows.Controls;
using GalsaLia.EmailManager.Common.Api;

namespace GalsaLia.EmailManager.Common.Controls
{
    /// <summary>
    /// An editable box over clients: typing completes to the first client whose name starts with
    /// the text, and the list drops down to pick one.
    /// </summary>
    public class ClientAutoCompleteBoxEx : ComboBox
    {
        public ClientAutoCompleteBoxEx()
        {
            IsEditable = true;
            IsTextSearchEnabled = true;
            DisplayMemberPath = nameof(Client.Name);
        }
    }
}
