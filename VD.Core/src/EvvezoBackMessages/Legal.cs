namespace EvvezoBackMessages
{
    /// <summary>
    /// The legal documents a <see cref="Broadcast"/> asks the user to accept.
    /// </summary>
    public class Legal
    {
        /// <summary>
        /// End-user licence agreement; may be null.
        /// </summary>
        public LegalDocument Eula { get; set; }

        /// <summary>
        /// Privacy policy; may be null.
        /// </summary>
        public LegalDocument Privacy { get; set; }
    }

    /// <summary>
    /// A legal document shown in its own tab.
    /// </summary>
    public class LegalDocument
    {
        /// <summary>
        /// Address of the document (may hold "{lang}" and "{country}").
        /// </summary>
        public string Link { get; set; }

        /// <summary>
        /// Link and tab text; empty gives the localized default name.
        /// </summary>
        public string Name { get; set; }
    }
}
