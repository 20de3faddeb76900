/*
 * License check results: ValidLicense is 200, and the failures and grace period are 441–446.
 */
namespace QuaviLix.WordPressPlugins.Model {
	public enum LicenseResponseCode {
		EnvironmentNotLicensed =		441,
		NoActiveLicense =				442,
		LicenseExpired =				443,
		IsInGracePeriod =				444,
		NumberOfProductionInstancesExceeded = 445,
		NumberOfInstancesExceeded =     446,
		ValidLicense =					200
	}
}
