namespace MitaFen
{
    /// <summary>
    /// One entry of the update server's news.json. Image is relative to the server's base URL.
    /// </summary>
    internal record NewsItem(string Title, string Date, string Url, string Image);
}
