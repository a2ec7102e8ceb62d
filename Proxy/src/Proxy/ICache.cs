namespace Proxy
{
    using System.IO;

    /// <summary>
    /// Video cache that the TCP listener writes captured video bodies into.
    /// </summary>
    public interface ICache
    {
        /// <summary>
        /// Tells whether the video at the url is already saved in the cache.
        /// </summary>
        /// <param name="url">The video url.</param>
        /// <returns><c>true</c> when its body is cached.</returns>
        bool IsCached(string url);

        /// <summary>
        /// Creates or updates the history item of the url and returns the stream its body is written to.
        /// </summary>
        /// <param name="url">The video url.</param>
        /// <returns>A writable stream, or <c>null</c> to skip the video.</returns>
        Stream GetCacheItemTargetStream(string url);

        /// <summary>
        /// Finishes the body of the url: closes its stream and completes its history item. A second call does nothing.
        /// </summary>
        /// <param name="url">The video url.</param>
        void CloseStream(string url);
    }
}
