/*
 * Reads a mail's sender straight from its MAPI object through MAPI32.DLL. GetSender queries the
 * item's IUnknown for the interface named by iidIMAPIProp and reads PR_SENDER_ADDRTYPE. For "SMTP"
 * it then reads PR_SENDER_EMAIL_ADDRESS, and for "EX" it reads PR_SENDER_NAME. Each buffer from
 * HrGetOneProp is freed with MAPIFreeBuffer, and the interface pointers and COM object are
 * released in finally. Exceptions are swallowed, so a failed read or any other address type yields
 * an empty string.
 */
using GalsaLia.EmailManager.Features.Com;
using System;
using System.Runtime.InteropServices;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace GalsaLia.EmailManager.Features.VersionTolerance
{
	public static class MapiPropertyRetriever
	{
		public static string GetSender(Outlook._MailItem item)
		{
			var senderMail = String.Empty;

			// When the item exposes no MAPI object, the empty string is returned at once.
			object o = item.MAPIOBJECT;
			if (o != null)
			{
				var addressType = String.Empty;
				IntPtr propObj = IntPtr.Zero;
				IntPtr pi = IntPtr.Zero;

				try
				{
					pi = Marshal.GetIUnknownForObject(o);
					var iidIMAPIProp = new Guid("00020303-0000-0000-C000-000000000046");
					Marshal.QueryInterface(pi, ref iidIMAPIProp, out propObj);

					if (propObj != IntPtr.Zero)
					{
						var propvalObj = IntPtr.Zero;

						try
						{
							MAPI.HrGetOneProp(propObj, MAPI.PR_SENDER_ADDRTYPE, out propvalObj);
							var propvalValue = (MAPI.SPropValue)Marshal.PtrToStructure(propvalObj, typeof(MAPI.SPropValue));
							// Value holds a pointer to the property's string, which is read as
							// ANSI text.
							addressType = Marshal.PtrToStringAnsi(new IntPtr(propvalValue.Value));
						}
						catch { }

						if (propvalObj != IntPtr.Zero)
						{
							MAPI.MAPIFreeBuffer(propvalObj);
						}

						if (addressType == "SMTP")
						{
							// Reset so that the free check below applies only to a buffer returned
							// by this second call.
							propvalObj = IntPtr.Zero;

							try
							{
								MAPI.HrGetOneProp(propObj, MAPI.PR_SENDER_EMAIL_ADDRESS, out propvalObj);
								var propvalValue = (MAPI.SPropValue)Marshal.PtrToStructure(propvalObj, typeof(MAPI.SPropValue));
								senderMail = Marshal.PtrToStringAnsi(new IntPtr(propvalValue.Value));
							}
							catch { }

							if (propvalObj != IntPtr.Zero)
							{
								MAPI.MAPIFreeBuffer(propvalObj);
							}
						}
						else if (addressType == "EX")
						{
							propvalObj = IntPtr.Zero;

							try
							{
								MAPI.HrGetOneProp(propObj, MAPI.PR_SENDER_NAME, out propvalObj);
								var propvalValue = (MAPI.SPropValue)Marshal.PtrToStructure(propvalObj, typeof(MAPI.SPropValue));
								senderMail = Marshal.PtrToStringAnsi(new IntPtr(propvalValue.Value));
							}
							catch { }

							if (propvalObj != IntPtr.Zero)
							{
								MAPI.MAPIFreeBuffer(propvalObj);
							}
						}
					}
				}
				catch { }
				finally
				{
					// Runs on success or failure; ReleaseComObject also drops the runtime wrapper
					// obtained from MAPIOBJECT.
					Marshal.Release(pi);

					if (propObj != IntPtr.Zero)
					{
						Marshal.Release(propObj);
					}

					Marshal.ReleaseComObject(o);
				}
			}

			return senderMail;
		}

		private class MAPI
		{
			public const uint PR_TRANSPORT_MESSAGE_HEADERS = 0x007D001E;

			public const uint PR_BODY = 0x1000001E;

			public const uint PR_BODY_HTML = 0x101F001E;

			public const uint PR_HTML = 0x101F0102;

			public const uint PT_STRING8 = 0x0000001E;

			public const uint PR_SENDER_ADDRTYPE = 0x0C1E001E;

			public const uint PR_SENDER_EMAIL_ADDRESS = 0x0C1F001E;

			public const uint PR_SENDER_NAME = 0x0C1A001E;

			/// <summary>
			/// Managed view of the start of a MAPI property value; for the string tags used here,
			/// Value is read as a pointer.
			/// </summary>
			public struct SPropValue
			{
				public uint ulPropTag;			// PropTag of this property
				public uint dwAlignPad;			// Ensures 8 byte alignment with the Value entry
				public long Value;              // This can either be a pointer or an unsigned integer (or other data type _but_ we don't need it here).
			}

			/// <summary>
			/// The entry points use the stdcall-decorated export names.
			/// </summary>
			[DllImport("MAPI32.DLL", EntryPoint = "HrGetOneProp@12", CharSet = CharSet.Ansi)]
			public static extern void HrGetOneProp(IntPtr pmp, uint ulPropTag, out IntPtr ppProp);

			[DllImport("MAPI32.DLL", EntryPoint = "MAPIFreeBuffer@4", CharSet = CharSet.Ansi)]
			public static extern void MAPIFreeBuffer(IntPtr lpBuffer);
		}
	}
}
