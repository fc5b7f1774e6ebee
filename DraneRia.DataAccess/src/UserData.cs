using System.Linq;

namespace DraneRia.DataAccess
{
    public class UserData
    {
		// Id From UserManager table
        public int UserId;

		// Client Id From UserManager table
		public int ClientId;

		// User name aka account name
		public string UserName;

		public string FirstName;
		public string LastName;
		public int StaffId; // from DC_Staff

		public string[] Permissions;
		public bool Enable2FA;

		/// <summary>
		/// Additional Url for use By Zalvovel.Web (from Notifications)
		/// </summary>
		public string WebUrl;

		/// <summary>
		/// Generated Auth Object 
		/// </summary>
		public string AuthString;

		public bool AllowPermission(string permission)
		{
			// Only an exact, case-sensitive match grants the right; a null Permissions array
			// denies every permission instead of throwing.
			return Permissions != null && Permissions.FirstOrDefault(t => t == permission) != null;
		}

		public string GetAuthHeader()
		{
			// The scheme word and one space come before AuthString; a null AuthString leaves just
			// the scheme and the space.
			return string.Concat("ZalvovelWebAPIAuth ", AuthString);
		}

		/// <summary>
		/// With no first name only LastName is returned and the login suffix is dropped, even when
		/// includeLogin is true.
		/// </summary>
		public string GetFullName(bool includeLogin)
		{
			return string.IsNullOrEmpty(FirstName)
				? LastName
				: string.Concat(FirstName, " ", LastName, (includeLogin ? " (" + UserName + ")" : string.Empty));
		}
    }
}
