namespace SESARCore.Models.Contract
{
    /// <summary>
    /// State of the MongoDB database of an instance, as the health check reads it.
    /// </summary>
    public interface ISESARMongoDB
    {
        /// <summary>True when the database answers a ping.</summary>
        bool IsDBAvailable { get; }

        /// <summary>True while the instance works in files mode because the database is unavailable.</summary>
        bool FallbackEngaged { get; }
    }
}
