namespace Forms.Mvc.FormBinders
{
    /// <summary>
    /// The form encodings of HTML: application/x-www-form-urlencoded, multipart/form-data and
    /// text/plain.
    /// </summary>
    public enum EncType
    {
        UrlEncoded,
        MultipartFormData,
        TextPlain
    }
}
