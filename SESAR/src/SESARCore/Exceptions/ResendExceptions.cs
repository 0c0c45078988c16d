using System;

namespace SESARCore.Exceptions
{
    /// <summary>
    /// Failure of a signature resend request: a short reason (reported back to the server) and a
    /// detail (the message, for the log).
    /// </summary>
    public class ResendProcessingException : Exception
    {
        public string Reason { get; }

        public string Detail { get; }

        public ResendProcessingException(string reason, string detail, Exception inner = null)
            : base(detail ?? reason, inner)
        {
            Reason = reason;
            Detail = detail;
        }
    }

    /// <summary>The request could not be served now; it is tried again later.</summary>
    public class ResendRetryLaterException : ResendProcessingException
    {
        public ResendRetryLaterException(string reason, string detail, Exception inner = null)
            : base(reason, detail, inner)
        {
        }
    }

    /// <summary>The request cannot be served; it is rejected.</summary>
    public class ResendErrorException : ResendProcessingException
    {
        public ResendErrorException(string reason, string detail, Exception inner = null)
            : base(reason, detail, inner)
        {
        }
    }
}
