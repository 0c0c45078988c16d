// Stand-in for the SecureExchanges SDK's enums of SecureExchangesSDK.SecureExchanges, written from SESAR's call sites.
namespace SecureExchangesSDK.SecureExchanges
{
    public enum InternalErrorDetail
    {
        exception
    }

    /// <summary>
    /// Kind of a log line sent to the exchange server. Error and ERROR are two distinct values, both used.
    /// </summary>
    public enum MessengingLogRequestType
    {
        Information,
        Error,
        ERROR,
        CRITICAL,
        SaveToLocal,
        SendEmail,
        BOTH,
        Write,
        Read,
        internalError
    }
}
