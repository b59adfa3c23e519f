/*
 * Declares query-option enums for public containers, objects and containers, plus default client
 * constants in a separate namespace.
 */
using Rackspace.Cloudfiles;

namespace N1Attacher
{
    public enum PublicContainerQuery
    {
        Limit,
        Marker,
        EnbaledOnly
    };

    public enum ObjectQuery
    {
        Prefix,
        Delimiter,
        Marker,
        Limit
    };

    public enum ContainerQuery
    {
        Prefix,
        Limit,
        Marker
    };

}

namespace N1Attacher.Constants
{
    /// <summary>
    /// The timeout value is in milliseconds, and all members are compile-time constants.
    /// </summary>
    public static class Misc
    {
        public const string DefaultUserAgent = @"csharp-cloudfiles/3.0.3.1";
        public const int DefaultTimeout = 3600000; //One hour
        public const string ProcessedHeadersMetadataKey = @"metadata";
        public const string ProcessedHeadersHeaderKey = @"headers";
    }
}
