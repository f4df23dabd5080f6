using AddinExpress.MSO;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace GalsaLia.EmailManager
{
	/// <summary>
	///   Items events of one folder: every item added to it goes to AddinModule.OnAddToFolder.
	/// </summary>
	public class OutlookItemsEvents : ADXOutlookItemsEvents
	{
		public OutlookItemsEvents(AddinModule module) : base(module)
		{
		}

		public override void ProcessItemAdd(object item)
		{
			((AddinModule)Module).OnAddToFolder(FolderObj as Outlook.MAPIFolder, item);
		}
	}
}
