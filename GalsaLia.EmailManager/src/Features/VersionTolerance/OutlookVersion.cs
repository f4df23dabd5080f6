/*
 * Reports Outlook's major version from the application's version string, and falls back to
 * Outlook2003Version when parsing fails.
 */
using System;

namespace GalsaLia.EmailManager.Features.VersionTolerance
{
	public class OutlookVersion
	{
		public const int Outlook2003Version = 11;

		public static Func<int> DefaultGetter = () =>
		{
			var version = 0;
			// For "16.0.0.1234", the first dot-separated part "16" parses to 16; a failed parse
			// leaves 0, which the check below turns into 11.
			int.TryParse(OutlookApplication.Current.Version.Split('.')[0], out version);

			if (version <= 0)
			{
				return OutlookVersion.Outlook2003Version;
			}

			return version;
		};

		public static int Current()
			=> DefaultGetter();

		public static bool Is2003OrGreater()
			=> Current() >= Outlook2003Version;

	}
}
