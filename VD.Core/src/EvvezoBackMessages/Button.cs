namespace EvvezoBackMessages
{
    /// <summary>
    /// An action button of a <see cref="Broadcast"/>. The texts "accept", "decline" and "cancel"
    /// have a fixed meaning for the viewer; other buttons hand "Link;Param" to the caller.
    /// </summary>
    public class Button
    {
        public string Text { get; set; }

        public string Link { get; set; }

        public string Param { get; set; }
    }
}
