namespace VD.Core
{
    /// <summary>
    /// Where a resource is fetched from: its URL and, for video pages, the downloader type that
    /// handles it. Persisted with feeds (XmlSerializer).
    /// </summary>
    public class ResourceLocation
    {
        public ResourceLocation()
        {
        }

        public ResourceLocation(string url)
        {
            URL = url;
        }

        /// <summary>
        /// Address of the resource.
        /// </summary>
        public string URL { get; set; }

        /// <summary>
        /// Assembly-qualified name of the type that handles the resource, or null.
        /// </summary>
        public string ProtocolProviderType { get; set; }

        public override string ToString()
        {
            return URL;
        }
    }

    /// <summary>
    /// Fetches resources of one protocol.
    /// </summary>
    public interface IProtocolProvider
    {
        /// <summary>
        /// Downloads the resource and returns it as text.
        /// </summary>
        string GetData(ResourceLocation location);
    }
}
