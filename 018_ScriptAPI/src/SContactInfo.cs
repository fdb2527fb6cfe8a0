/*
 * A record of one recipient: address type, display name, email, numeric type and display type. It
 * also holds an expanded address, which ParseRecipients fills in from envelope lines.
 */
using System;

namespace ScriptAPI
{
	public class SContactInfo
	{
		private int _type;
		private int _displayType;
		private String _addressType = String.Empty;
		private String _displayName = String.Empty;
		private String _email = String.Empty;
		/// <summary>
		/// Stays empty unless an ', Expanded:' or ', Forwarded:' part was parsed.
		/// </summary>
		private String _expandedAddress = String.Empty;

		public SContactInfo(String addressType, String displayName, String email, int type, int displayType)
		{
			_addressType = addressType;
			_displayName = displayName;
			_email = email;
			_type = type;
			_displayType = displayType;
		}

		public string AddressType
		{
			get
			{
				return _addressType;
			}
		}

		public String DisplayName
		{
			set
			{
				_displayName = value;
			}
			get
			{
				return _displayName;
			}
		}

		public String Email
		{
			set
			{
				_email = value;
			}
			get
			{
				return _email;
			}
		}

		/// <summary>
		/// Settable so AnalyseJournalEx can replace the -1 given to 'Recipient:' lines with the
		/// type of the matching MAPI recipient.
		/// </summary>
		public int Type
		{
			set
			{
				_type = value;
			}
			get
			{
				return _type;
			}
		}

		public int DisplayType
		{
			get
			{
				return _displayType;
			}
		}

		public String ExpandedAddress
		{
			set
			{
				_expandedAddress = value;
			}
			get
			{
				return _expandedAddress;
			}

		}
	}
}
