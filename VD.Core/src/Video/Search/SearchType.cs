namespace VD.Core.Video.Search
{
    /// <summary>
    /// What a search looks for. The names are the tags of SearchPanel's lists.
    /// </summary>
    public enum SearchType
    {
        /// <summary>Videos matching the keywords, on the chosen sites.</summary>
        Keyword,
        /// <summary>The signed-in YouTube user's own videos (as <see cref="Uploads"/>).</summary>
        MyVideos,
        /// <summary>The signed-in YouTube user's favourites.</summary>
        Favorites,
        /// <summary>The signed-in YouTube user's uploads.</summary>
        Uploads,
        /// <summary>The videos of the playlist whose ID is given as the keywords.</summary>
        Playlists
    }
}
