/*
 * Accumulates JSON-valued var statements in one buffer. Render never clears the buffer, so it can
 * be called any number of times and returns every statement added so far.
 */
using System.Text;
using Newtonsoft.Json;

namespace Forms.ClientOptions
{
    /// <summary>
    /// Builds a script of variable declarations, optionally wrapped in a script element.
    /// </summary>
    public class JavaScriptBuilder
    {
        private readonly bool _wrapInScriptTag;
        private readonly StringBuilder _script = new StringBuilder();

        public JavaScriptBuilder(bool wrapInScriptTag)
        {
            _wrapInScriptTag = wrapInScriptTag;
        }

        public void SerializeAsVariable(object value, string name)
        {
            // Example: value new { a = 1 } with name opts appends var opts = {"a":1}; followed by
            // a line break.
            _script.AppendFormat("var {0} = {1};", name, JsonConvert.SerializeObject(value)).AppendLine();
        }

        public string Render()
        {
            return _wrapInScriptTag ? string.Format("<script type=\"text/javascript\">{0}</script>", _script) : _script.ToString();
        }
    }
}
