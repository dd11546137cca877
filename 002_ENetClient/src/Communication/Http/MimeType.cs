namespace ENetClient.Communication.Http
{
    public static class MimeType
    {
        /// <summary>
        /// The content type for a file, by its extension.
        /// </summary>
        public static string getMimeType(string filePath)
        {
            return System.Web.MimeMapping.GetMimeMapping(filePath);
        }
    }
}
