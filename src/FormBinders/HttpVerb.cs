/*
 * The request method a client form is rendered with; Post appears as method="post".
 */
namespace Forms.Mvc.FormBinders
{
    public enum HttpVerb
    {
        Get,
        Post
    }
}
