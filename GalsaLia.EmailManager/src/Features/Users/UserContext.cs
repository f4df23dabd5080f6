/*
 * Returns the current Outlook session user wrapped in LandLord through a replaceable delegate.
 * Assigning DefaultStrategy changes what GetCurrentUser returns, and callers dispose the returned
 * wrapper.
 */
using GalsaLia.EmailManager.Features.Com;
using System;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace GalsaLia.EmailManager.Features.Users
{
	public static class UserContext
	{
		public static Func<LandLord<Outlook.Recipient>> DefaultStrategy = () =>
		{
			return new LandLord<Outlook.Recipient>(OutlookApplication.Current.Session.CurrentUser);
		};

		public static LandLord<Outlook.Recipient> GetCurrentUser()
			=> DefaultStrategy();
	}
}
