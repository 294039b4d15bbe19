/*
 * Picks where JsOptions files an option; the tests read Local ones back as page options.
 */
namespace Forms.ClientOptions
{
    public enum JsOptionsScope
    {
        Global,
        Local
    }
}
