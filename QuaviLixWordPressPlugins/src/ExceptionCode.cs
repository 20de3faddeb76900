/*
 * Numeric error codes, one per failure kind, numbered in sequence from a shared base. The
 * licensing codes sit in a separate block one hundred above that base, so the two groups can be
 * told apart by range.
 */
namespace QuaviLix.WordPressPlugins
{
    public enum ExceptionCode
    {
        NoException = 763010000,
        InvalidLicenseException = 763010001,
        InvalidPermissionsException = 763010002,
        RecordNotFoundException = 763010003,
        InvalidRequestException = 763010004,
        InvalidArgumentException = 763010005,
        InactiveContactException = 763010006,
        LoginDisabledException = 763010007,
        LoginBlockedException = 763010008,
        UnexpectedErrorException = 763010009,
        UnknownSiteException = 763010010,
        ForbiddenActionException = 763010011,

        //Licensing
        EnvironmentNotLicensed = 763010100,
        NoActiveLicense = 763010101,
        LicenseExpired = 763010102,
        NumberOfProductionInstancesExceeded = 763010103,
        NumberOfInstancesExceeded = 763010104
    }
}
