/*
 * Numeric error codes, all in the 763_010_xxx range. Codes 000–011 cover general request and
 * permission failures, and codes 100–104 cover licensing.
 */
namespace QuaviLix.WordPressPlugins {
	public enum ExceptionCode {
		NoException =									763_010_000,
		InvalidLicenseException =						763_010_001,
		InvalidPermissionsException =					763_010_002,
		RecordNotFoundException =						763_010_003,
		InvalidRequestException =						763_010_004,
		InvalidArgumentException =						763_010_005,
		InactiveContactException =						763_010_006,
		LoginDisabledException =						763_010_007,
		LoginBlockedException =							763_010_008,
		UnexpectedErrorException =						763_010_009,
		UnknownSiteException =							763_010_010,
		ForbiddenActionException =						763_010_011,
		/// <summary>
		/// The licensing codes match the LicenseResponseCode failures 441–446, though they have no
		/// grace-period entry.
		/// </summary>
		EnvironmentNotLicensed =						763_010_100,
		NoActiveLicense =								763_010_101,
		LicenseExpired =								763_010_102,
		NumberOfProductionInstancesExceeded =			763_010_103,
		NumberOfInstancesExceeded =						763_010_104
	}
}
