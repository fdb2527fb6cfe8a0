using System;

namespace FTObjects
{
	/// <summary>
	/// Selects mailboxes by id, or locations by id or name; the three arrays are separate and may
	/// differ in length.
	/// </summary>
	[Serializable]
	public class MbxLoc
	{
		int[] _mbxids = new int[]{};

		int[] _locationIds = new int[]{};

		string[] _locationName = new string[]{};

		public MbxLoc(){}

		/// <summary>
		/// Assigns the arrays as passed, so a null argument replaces the empty default.
		/// </summary>
		public MbxLoc (int[] mbxIds, int[] locationIds, string[] locationNames)
		{
			this.MbxIds=mbxIds;
			this.LocationIds=locationIds;
			this.LocationNames=locationNames;
		}

		/// <summary>
		/// Stari tip formata upita "idmailbox1,idmailbox2, .. , idmailboxn;fpmachineid"
		/// </summary>
		public int[] MbxIds
		{
			get
			{
				return _mbxids;
			}
			set
			{
				_mbxids = value;
			}
		}
        /// <summary>
		/// Novi tip formata upita "locationid1,locationid2, ..., locationidn;fpmachineid"
		/// </summary>
		public int[] LocationIds
        {
			get
			{
				return _locationIds;
			}
			set
			{
				_locationIds = value;
			}
		}
		/// <summary>
		/// Novi tip formata upita "locationname1,locationname2,..., locationnamen;fpmachinename"
		/// </summary>
		public string[] LocationNames
		{
			get
			{
				return _locationName;
			}
			set
			{
				_locationName = value;
			}
		}
	}
}
