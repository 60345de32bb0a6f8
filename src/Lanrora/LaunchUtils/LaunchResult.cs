/*
 * Lists outcome codes for a launch attempt; Success is first, so it equals zero and is the enum's
 * default value.
 */
namespace Lanrora.LaunchUtils {
    public enum LaunchResult {
        Success,
        MissingSoftware,
        CouldNotFindStore,
        CouldNotContactStore,
        NoCredentials,
        Error,
        Cancelled,
        NotDownloaded,
        CertificateError,
    }
}
