/*
 * Enumerations used in requests and answers: the client and auth kinds go into the auth request by
 * their names, and the error codes fill a transaction's ErrorCode, whether set by the host or on
 * this side.
 */
namespace pclibCS.External
{
    public enum ELnDpClientType
    {
        ServiceTool,
        ServerTool,
        CommandLine,
    }

    public enum ELnDpAuthType
    {
        Administrator,
        User,
    }

    /// <summary>
    /// Error codes a transaction carries; 0 is success.
    /// </summary>
    public enum ELnDpErrorCodes
    {
        /// <summary>
        /// Finish treats any nonzero code from the host as a rejection.
        /// </summary>
        DP_ERROR_OK = 0,
        DP_ERROR_GENERAL = 1,
        DP_ERROR_CANCELED = 2,
        DP_ERROR_DIRECTORY_NOT_FOUND = 3,
        DP_ERROR_CANNOT_OPEN_FILE = 4,
        DP_ERROR_SAVING_IMAGE_ONLY_IN_BREAK_IN = 5,
        DP_ERROR_AUTH_FAILED = 6,
        DP_ERROR_NOT_SUPPORTED = 7,
        DP_ERROR_TIMEOUT = 8,
        DP_ERROR_INVALID_VALUE = 9,
        DP_ERROR_NOT_FOUND = 10,
        DP_ERROR_DISCONNECTED = 11,
        DP_ERROR_TUNNEL_NOT_OPENED = 12,
    }
}
