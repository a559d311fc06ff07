/*
 * Well-known SEID values for everybody, for users in no group and for the owner, together with
 * their display names.
 */
namespace PlasticPipe5.Codice.CM.Common
{
	public class SEIDConsts
	{
		private const string EVERYBODY_SEID_DATA = "EVERY_USER_OR_GROUP";

		public static readonly SEID EVERYBODY_SEID = new SEID(EVERYBODY_SEID_DATA, false);
		public static readonly SEID NOTGROUPED_USERS = new SEID("NOT_GROUPED_USERS", true);
		public static readonly SEID OWNER_SEID = new SEID("OWNER", false);

		/// <summary>
		/// These names are read through Localization once, when the type is initialized, and are
		/// not refreshed later; the short name is not localized.
		/// </summary>
		public static readonly string EVERYBODY_SEID_NAME      = Localization.GetString("EVERYBODY_KEY");
		public static readonly string EVERYBODY_SEID_SHORT_NAME = "all"; 
		public static readonly string NOTGROUPED_USERS_NAME    = Localization.GetString("NOT_GROUPED_USERS_KEY");
		public static readonly string OWNER_SEID_NAME          = Localization.GetString("OWNER_KEY");
	}
}
