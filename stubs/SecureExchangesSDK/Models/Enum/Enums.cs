// Stand-in for the SecureExchanges SDK's enums of SecureExchangesSDK.Models.Enum, written from SESAR's call sites.
using System;

namespace SecureExchangesSDK.Models.Enum
{
    public enum MessengingMode
    {
        PKCS,
        WD
    }

    /// <summary>
    /// State of a signature-resend request. Pending and Executing come from SESAR; Executed, RetryLater
    /// and Error are what the exchange-server stand-in records (see Server/ExchangeStore.cs).
    /// </summary>
    public enum MessengingSignResendStatus
    {
        Pending,
        Executing,
        Executed,
        RetryLater,
        Error
    }

    public enum RestoreRequestStatus
    {
        Pending,
        Success,
        Error,
        RequestNotProcessed,
        FailedMessageNotFound,
        FailedMessageRetrieved,
        CompletedMessageRetrieved
    }

    /// <summary>
    /// The jobs of a SESAR instance, one bit each. NONE and NotSet both mean no job.
    /// </summary>
    [Flags]
    public enum SESARProcessExecution
    {
        NotSet = 0,
        NONE = 0,
        SYNC = 1,
        RESTORE = 2,
        RESENDSIGNATURE = 4,
        ADSYNC = 8,
        CLEANUP = 16,
        WEBHOOK = 32,
        MIGRATE = 64,
        DBHEALTHCHECK = 128,
        UpdateSESAR = 256
    }

    public enum SendMethodEnum
    {
        onlyEmail
    }
}
