using Forms.ClientOptions;
using Forms.FormBinders;
using Forms.Reflection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using System.Web.Mvc.Html;
using System.Web.Routing;
using System.Web.UI;

namespace Forms.Mvc.Helpers
{
    /// <summary>
    /// Extension helpers for Razor views. Every piece of client state they set is stored in
    /// HttpContext.Items, so it lasts for one request only and is shared by every view and partial
    /// that request renders.
    /// </summary>
    public static class MvcHtmlHelpers
    {
        #region > Fields <

        /// <summary>
        /// Prefix for the per-request marker keys that SetClass writes into HttpContext.Items, e.g.
        /// "_classDic_btn" for class "btn".
        /// </summary>
        const string _classDictionary = "_classDic";

        #endregion

        #region > Methods Forms Client Validition<

        public static void RegisterFormForValidation(this HtmlHelper helper)
        {
            if (helper.ViewContext.FormContext == null)
            {
                helper.ViewContext.FormContext = new FormContext();
            }
        }

        #endregion

        #region > HTML Templates <

        /// <summary>
        /// Renders the template to rendering as script statement. This helper wraps the HTML of the specfied view
        /// in a script block with the id us
        /// </summary>
        /// <param name="htmlHelper"></param>
        /// <param name="viewName">The partial view to render. This has an optimized template lookup so you can specicify just the view name and the ASP.NET view engine will do a search for the file.</param>
        /// <param name="id">An Id to use on the script tag. If not specified the viewName is used.</param>
        /// <param name="model">You can optionally pass in an explicit model instance to the template. If not passed the htmlHelper.ViewData.Model is used.</param>
        /// <returns></returns>
        public static MvcHtmlString Template(this HtmlHelper htmlHelper, string viewName, string id = null, object model = null)
        {
            // Templates are always looked up under a "Templates" folder, so "Row" becomes
            // "Templates/Row" before the view engine searches its usual locations.
            string effectiveViewName = string.Format("{1}/{0}", viewName, "Templates");

            // allow overriding of script id to map to a different element in the page
            id = !string.IsNullOrEmpty(id) ? id : viewName;

            // A copy of the caller's ViewData, so that replacing the model below does not change
            // the model of the calling view.
            var viewData = new ViewDataDictionary(htmlHelper.ViewData);

            // Allow model override for template - otherwise html.ViewData.Model is already set
            if (model != null)
                viewData.Model = model;

            using (StringWriter writer = new StringWriter())
            {
                // FindPartialView returns a result with a null View when no view matches. The
                // Render call below then throws, so the template must exist.
                ViewEngineResult viewEngineResult = ViewEngines.Engines.FindPartialView(htmlHelper.ViewContext.Controller.ControllerContext, effectiveViewName);

                // Render View to StringWriter
                var viewContext = new ViewContext(htmlHelper.ViewContext.Controller.ControllerContext, viewEngineResult.View, viewData,
                                                  htmlHelper.ViewContext.Controller.TempData, writer);
                // The view is rendered into a private writer, not the page output, so its HTML can
                // be wrapped in a script block before it is written.
                viewEngineResult.View.Render(viewContext, writer);
                // The view is released once rendering is done, as the view engine protocol
                // requires.
                viewEngineResult.ViewEngine.ReleaseView(htmlHelper.ViewContext.Controller.ControllerContext, viewEngineResult.View);

                // The type "text/stache" stops the browser from running the block, so client code
                // can read its contents by id. The id and markup are inserted as they are, so a
                // quote in the id would break the attribute.
                return MvcHtmlString.Create(string.Format("<script type='text/stache' id='{0}'>{1}</script>", id, writer.GetStringBuilder().ToString()));
            }
        }
        /// <summary>
        /// Returns a URL  to the template using filesystem (BuildManager) paths. For local templates
        /// </summary>
        /// <param name="htmlHelper"></param>
        /// <param name="viewName">Name of the view to pare, in the form of Templates/TemplateName</param>
        /// <param name="useCache">Optional caching for timestamp of the view lookups. Used for Application_Start</param>
        /// <returns></returns>
        public static string TemplateUrl(this HtmlHelper htmlHelper, string viewName, bool useCache = false)
        {
            // Uses the same "Templates" folder rule as Template, so the URL points at the view
            // that Template would render.
            string effectiveViewName = string.Format("{1}/{0}", viewName, "Templates");

            var viewData = new ViewDataDictionary(htmlHelper.ViewData);

            using (StringWriter writer = new StringWriter())
            {
                // The view is resolved only to learn its physical path. It is never rendered here,
                // so the writer and viewContext below do not affect the result.
                ViewEngineResult viewEngineResult = ViewEngines.Engines.FindPartialView(htmlHelper.ViewContext.Controller.ControllerContext, effectiveViewName);

                // Render View to StringWriter
                var viewContext = new ViewContext(htmlHelper.ViewContext.Controller.ControllerContext, viewEngineResult.View,
                                                  viewData, htmlHelper.ViewContext.TempData,
                                                  writer);

                // The timestamp stays null when the view is not compiled by BuildManager. The URL
                // then has no version segment.
                string viewPath = string.Empty;
                Nullable<DateTime> lastWriteTime = null;

                if (viewEngineResult.View is BuildManagerCompiledView)
                {
                    BuildManagerCompiledView aspxView = viewEngineResult.View as BuildManagerCompiledView;

                    if (useCache)
                    {
                        // With useCache, the application cache keyed by the virtual view path
                        // keeps the first timestamp it reads. Later edits to the file do not
                        // change the URL until that cache entry is evicted.
                        if (htmlHelper.ViewContext.HttpContext.Cache[aspxView.ViewPath] != null)
                        {
                            lastWriteTime = htmlHelper.ViewContext.HttpContext.Cache[aspxView.ViewPath] as DateTime?;
                        }
                        else
                        {
                            // UTC keeps the version segment independent of the server's time zone.
                            // MapPath turns the virtual view path into a file path for the file
                            // system call.
                            lastWriteTime = File.GetLastWriteTime(htmlHelper.ViewContext.HttpContext.Server.MapPath(aspxView.ViewPath)).ToUniversalTime();
                            // The timestamp is boxed as a DateTime? and read back with "as
                            // DateTime?". A non-DateTime value stored under the same key would
                            // read back as null.
                            htmlHelper.ViewContext.HttpContext.Cache[aspxView.ViewPath] = lastWriteTime;
                        }
                    }
                    else
                        lastWriteTime = File.GetLastWriteTime(htmlHelper.ViewContext.HttpContext.Server.MapPath(aspxView.ViewPath)).ToUniversalTime();
                }

                // The view is released before the URL is built. Only the timestamp is kept.
                viewEngineResult.ViewEngine.ReleaseView(htmlHelper.ViewContext.Controller.ControllerContext, viewEngineResult.View);

                // use injected HtmlHelper to avoid .TemplateUrl() been assciated with a specific view
                RouteData routeData = htmlHelper.ViewContext.HttpContext.Request.RequestContext.RouteData;
                // The controller comes from the current request's route, not from the view, so the
                // URL targets the controller that is serving this page. GetRequiredString throws
                // when the route has no "controller" value.
                string controllerName = routeData.GetRequiredString("controller");
                // The area is read from DataTokens, where MVC area registration places it. It is
                // null outside an area.
                string areaName = routeData.DataTokens.ContainsKey("area") ? routeData.DataTokens["area"] as string : null;

                // The version segment changes whenever the file's write time changes, so browsers
                // fetch the template again after an edit. ToBinary gives a single signed 64-bit
                // number that is safe in a path. Example: "/Home/Template/<binary ticks>/Row" with
                // a timestamp, "/Home/Row" without one.
                var templateUrl = lastWriteTime.HasValue
                                    ? string.Format("/{0}/Template/{1}/{2}", controllerName, lastWriteTime.Value.ToBinary(), viewName)
                                    : string.Format("/{0}/{1}", controllerName, viewName);

                // Example: area "Admin" turns "/Home/Row" into "/Admin/Home/Row".
                if (areaName != null)
                    return string.Format("/{0}{1}", areaName, templateUrl);
                else
                    return templateUrl;
            }
        }
        #endregion

        #region > JSON_Client_Values <

        /// <summary>
        /// Render the js options in the <head></head> to bring them to client ASAP!
        /// </summary>
        /// <param name="helper">Html helper</param>
        /// <returns></returns>
        public static MvcHtmlString RenderJsOptions(this HtmlHelper helper, JsOptionsScope? scope = null)
        {
            // JsOptions wraps HttpContext.Items, so this reads everything that earlier SetId,
            // SetClass and SetOptions calls stored during the request. Call it after those
            // helpers, or their values are not rendered.
            var options = new JsOptions(helper.ViewContext.HttpContext.Items);
            var jsBuilder = new JavaScriptBuilder(true);
            // With no scope, both the global and page variables are written.
            if (!scope.HasValue)
            {
                jsBuilder.SerializeAsVariable(options.GetGlobalOptions(), "globalOptions");
                jsBuilder.SerializeAsVariable(options.GetPageOptions(), "pageOptions");
            }
            else
            {
                switch (scope.Value)
                {
                    case JsOptionsScope.Global:
                        jsBuilder.SerializeAsVariable(options.GetGlobalOptions(), "globalOptions");
                        break;
                    // Every scope other than Global renders the page options.
                    default:
                        jsBuilder.SerializeAsVariable(options.GetPageOptions(), "pageOptions");
                        break;
                }
            }
            // The output is raw script, not HTML-encoded, so it must be placed where script markup
            // is allowed.
            return MvcHtmlString.Create(jsBuilder.Render());
        }

        #endregion

        #region > CSS client values <

        /// <summary>
        /// Get a unique name for the class in page. It should be used by Selector class in JsOptions for Js Selector.
        /// </summary>
        /// <param name="className"></param>
        /// <returns></returns>
        private static string GetClassItemName(string className)
        {
            // Example: "btn" gives "_classDic_btn".
            return string.Format("{0}_{1}", _classDictionary, className);
        }

        /// <summary>
        /// Returns the css property id and add the the js options for the client.
        /// </summary>
        /// <param name="helper">Html helper.</param>
        /// <param name="cssProperty">Css id name.</param>
        /// <param name="key">Js options key. Default is cssProperty.</param>
        /// <param name="encloseInAttribute">Enclose the id in a html attribute format 'id="x"'</param>
        /// <returns></returns>
        public static MvcHtmlString SetId(this HtmlHelper helper, string cssProperty, string key = null, bool encloseInAttribute = false)
        {
            // A null key falls back to the css name. An empty string is kept as given.
            if (key == null)
                key = cssProperty;

            var dicSelectors = new Dictionary<string, object>();
            // The selector is stored with a leading "#" for client scripts, while the page markup
            // gets the bare id.
            dicSelectors.Add(key, string.Format("#{0}", cssProperty));

            var options = new JsOptions(helper.ViewContext.HttpContext.Items);
            // The selector is merged into the shared "Selectors" entry of the page-scope options.
            // The last argument is false here and true in SetOptions, so the two helpers pass a
            // different final flag to JsOptions.Add.
            options.Add("Selectors", dicSelectors, JsOptionsScope.Local, false);

            // The id is inserted unencoded inside single quotes, so it must not contain a quote.
            if (encloseInAttribute)
                return new MvcHtmlString(string.Format("id='{0}'", cssProperty));
            else
                return new MvcHtmlString(cssProperty);
        }
        /// <summary>
        /// Sets options for client scripts js_loaded, js_loading, js_error. Any key thats defined in the client. 
        /// This function should be called before all the client script start running, like RenderJsOptions
        /// </summary>
        /// <param name="helper">The instance of HtmlHelper{TModel}</param>
        /// <param name="key">Class selector for the script to run.</param>
        public static void SetOptions(this HtmlHelper helper, string key, object data)
        {
            // This writes to the same page-scope store that RenderJsOptions reads, so it has an
            // effect only if it runs before that render.
            var options = new JsOptions(helper.ViewContext.HttpContext.Items);
            options.Add(key, data, JsOptionsScope.Local, true);
        }
        /// <summary>
        /// Returns the css property class adn add the the js options for the client.
        /// </summary>
        /// <param name="helper">Html helper.</param>
        /// <param name="cssProperty">Css class name.</param>
        /// <param name="key">Js options key. Default is cssProperty.</param>
        /// <param name="encloseInAttribute">Enclose the class in a html attribute format 'class="x"'</param>
        /// <returns></returns>
        public static MvcHtmlString SetClass(this HtmlHelper helper, string cssProperty, string key = null, bool encloseInAttribute = false)
        {
            if (key == null)
                key = cssProperty;

            // A marker in HttpContext.Items is checked first, so a selector is only registered
            // while no marker exists for this key in the current request.
            if (!helper.ViewContext.HttpContext.Items.Contains(GetClassItemName(key)))
            {
                var dicSelectors = new Dictionary<string, object>();
                // Class selectors get a leading "." for client scripts.
                dicSelectors.Add(key, string.Format(".{0}", cssProperty));

                var options = new JsOptions(helper.ViewContext.HttpContext.Items);
                options.Add("Selectors", dicSelectors, JsOptionsScope.Local, false);

                helper.ViewContext.HttpContext.Items.Add(GetClassItemName(key), true);
            }
            // The class is inserted unencoded inside single quotes.
            if (encloseInAttribute)
                return new MvcHtmlString(string.Format("class='{0}'", cssProperty));
            else
                return new MvcHtmlString(cssProperty);
        }
        #endregion

        #region > Indexed Dictionaries accesor <
        /// <summary>
        /// CShtml compilation error: ({NameWithIndexerFor(x => x.MyDictionary, someIndexer) is a @value to be set for the input name}), we can't
        /// use an actual string for the dictionary lookup (x => x.MyDictionary["IndexKey"]), so this Html.NameWithIndexerFor method
        /// will resolve the name into an indexed name
        /// </summary>
        /// <typeparam name="TModel">Type of Model being worked with from View</typeparam>
        /// <typeparam name="TProperty">Type of Property being worked with from action.</typeparam>
        /// <param name="html">HtmlHelper that is being used to hydrate from view</param>
        /// <param name="expressionFunc">Function that takes string index and returns an Expression of TModel, TProperty</param>
        /// <param name="indexer">Indexer for the Property (usually Model.SelectedKey)</param>
        /// <returns></returns>
        public static MvcHtmlString NameWithIndexerFor<TModel, TProperty>(this HtmlHelper<TModel> html, Func<int, Expression<Func<TModel, TProperty>>> expressionFunc, string indexer)
        {
            // A string key cannot be written as an index in the expression, so the indexer's hash
            // code stands in as an int index. The generated name is then searched for that number.
            // Example: indexer "Home" with hash 1234 gives "Addresses[1234].Street", which becomes
            // "Addresses[Home].Street". Any other run of the same digits in the name is replaced
            // as well.
            int magicHash = indexer.GetHashCode();

            // The caller's lambda must use its int argument as the dictionary index, or no
            // placeholder appears and the name is returned without the key.
            Expression<Func<TModel, TProperty>> expression = expressionFunc(magicHash);

            // also need to HtmlEncode this result
            var name = html.ViewData.TemplateInfo.GetFullHtmlFieldName(ExpressionHelper.GetExpressionText(expression)).Replace(magicHash.ToString(), indexer);
            
            // The name is attribute-encoded because the indexer text is user data placed inside an
            // attribute value.
            return MvcHtmlString.Create(html.AttributeEncode(name));
        }

        /// <summary>
        /// CShtml compilation error: ({@Html.IdFor(x => x.MyDictionary, someIndexer) is a @value to be set for the input id}), we can't
        /// use an actual string for the dictionary lookup (x => x.MyDictionary["IndexKey"]), so this Html.IdWithIndexerFor method
        /// will resolve the name into an indexed Id, using the string indexer as the "indexer"
        /// </summary>
        /// <typeparam name="TModel">Type of Model being worked with from View</typeparam>
        /// <typeparam name="TProperty">Type of Property being worked with from action.</typeparam>
        /// <param name="html">HtmlHelper that is being used to hydrate from view</param>
        /// <param name="expressionFunc">Function that takes string index and returns an Expression of TModel, TProperty</param>
        /// <param name="indexer">Indexer for the Property (usually Model.SelectedKey)</param>
        /// <returns></returns>
        public static MvcHtmlString IdWithIndexerFor<TModel, TProperty>(this HtmlHelper<TModel> html, Func<int, Expression<Func<TModel, TProperty>>> expressionFunc, string indexer)
        {
            // The same hash placeholder is used as in NameWithIndexerFor, but on the field id.
            // GetFullHtmlFieldId has already turned brackets and dots into underscores, e.g.
            // "Addresses_1234__Street" becomes "Addresses_Home__Street".
            int magicHash = indexer.GetHashCode();

            Expression<Func<TModel, TProperty>> expression = expressionFunc(magicHash);

            // The real key is put in after id sanitising, so characters in the indexer are not
            // converted to underscores.
            var id = html.ViewData.TemplateInfo.GetFullHtmlFieldId(ExpressionHelper.GetExpressionText(expression)).Replace(magicHash.ToString(), indexer);

            return MvcHtmlString.Create(html.AttributeEncode(id));
        }

        /// <summary>
        /// CShtml compilation error: ({@Html.ValidationMessageWithIndexerFor(x => x.MyDictionary, someIndexer) is a @value to be set for the attribute data-val-msg-for}), we can't
        /// use an actual string for the dictionary lookup (x.MyDictionary["IndexKey"]), so this Html.ValidationMessageWithIndexerFor method
        /// will resolve the name into an indexed validation message
        /// </summary>
        /// <typeparam name="TModel">Type of Model being worked with from View</typeparam>
        /// <typeparam name="TProperty">Type of Property being worked with from action.</typeparam>
        /// <param name="html">HtmlHelper that is being used to hydrate from view</param>
        /// <param name="expressionFunc">Function that takes string index and returns an Expression of TModel, TProperty</param>
        /// <param name="indexer">Indexer for the Property (usually Model.SelectedKey)</param>
        /// <returns></returns>
        public static MvcHtmlString ValidationMessageWithIndexerFor<TModel, TProperty>(this HtmlHelper<TModel> html, Func<int, Expression<Func<TModel, TProperty>>> expressionFunc, string indexer)
        {
            // MVC builds the message markup from the hash-indexed expression, so its
            // data-valmsg-for value holds the number. That value is rewritten afterwards.
            int magicHash = indexer.GetHashCode();

            Expression<Func<TModel, TProperty>> expression = expressionFunc(magicHash);

            // This is the name MVC wrote into data-valmsg-for. It must be computed the same way,
            // or ReplaceAttribute finds no match.
            string searchText = html.ViewData.TemplateInfo.GetFullHtmlFieldName(ExpressionHelper.GetExpressionText(expression));
            string replacementText = searchText.Replace(magicHash.ToString(), indexer);

            // ValidationMessageFor returns null when the field has no model state entry and client
            // validation is off. Nothing is written then, as MVC's own helper writes nothing.
            MvcHtmlString validation = System.Web.Mvc.Html.ValidationExtensions.ValidationMessageFor(html, expression);
            
            // Both values are encoded so they match the encoded text in the markup and so the
            // replacement stays encoded.
            return validation == null ? null : ReplaceAttribute(validation, "data-valmsg-for", html.AttributeEncode(searchText), html.AttributeEncode(replacementText));
        }
        #endregion

        #region > Html helpers <

        /// <summary>
        /// Finds the attribute of the given html chain ("class," or "data-valmsg-for") reading the value from the 
        /// third Parameter ("not-valid") or HtmlEncoded third Param from a HTML string's attribute value and replaces 
        /// it with the Fourth Param ("valid")
        /// </summary>
        /// <param name="html">The html string generated by your helper (as MvcHtmlString)</param>
        /// <param name="attribute">The html attribute you want to search (like "class," or "data-valmsg-for").</param>
        /// <param name="oldValue">The original value you have in the attribute</param>
        /// <param name="newValue">The new value you want the attribute in the above html string to have.</param>
        /// <returns>The new MvcHtmlString with the replaced attribute</returns>
        public static MvcHtmlString ReplaceAttribute(this MvcHtmlString html, string attribute, string oldValue, string newValue)
        {
            // Regex rewrite of one attribute value in the first matching tag. Group 1 keeps the
            // tag and the text before the old value, and the old value is replaced by newValue.
            // The attribute name goes into the pattern unescaped, so it is read as regex syntax.
            // oldValue is escaped and treated as literal, and null becomes empty. The lookbehind
            // and lookahead match oldValue only as a whole token delimited by a quote, space, "="
            // or ">". Example: for class "a-b c", oldValue "c" matches but "b" does not.
            // IgnorePatternWhitespace lets the pattern carry its inline comments, so literal
            // spaces in it are ignored.
            string originalHtml = html.ToString(); // retrieves the string representation of the MvcHtmlString

            // finds the attribute from the html and replace with new value
            string newHtml = Regex.Replace(originalHtml, String.Format(@"
    # Change HTML element class attribute value: 'abc' to: 'xyz'.
    (                   # $1: Everything up to 'abc'.
      <\w+              # Begin (X)HTML element open tag.
      (?:               # Match any attribute(s) preceding 'class'.
        \s+             # Whitespace required before each attribute.
        (?!{0}\b)     # Assert this attribute name is not 'class'.
        [\w\-.:]+       # Required attribute name.
        (?:             # Begin optional attribute value.
          \s*=\s*       # Attribute value separated by =.
          (?:           # Group for attrib value alternatives.
            ""[^""]*""  # Either a double quoted value,
          | '[^']*'     # or a single quoted value,
          | [\w\-.:]+   # or an unquoted value.
          )             # End group for attrib value alternatives.
        )?              # End optional attribute value.
      )*                # Zero or more attributes may precede class.
      \s+               # Whitespace required before class attribute.
      {1}       # Literal class attribute name.
      \s*=\s*           # Attribute value separated by =.
      (?:               # Group for attrib value alternatives.
        ""              # Either a double quoted value.
        [^""]*?         # Zero or more classes may precede 'abc'.
      | '               # Or a single quoted value.
        [^']*?          # Zero or more classes may precede 'abc'.
      )?                # Or 'abc' class attrib value is unquoted.
    )                   # End $1: Everything up to 'abc'.
    (?<=['""\s=])       # Assert 'abc' not part of '123-abc'.
    {2}                 # Match the 'abc' in class attribute value.
    (?=['""\s>])        # Assert 'abc' not part of 'abc-123'.",attribute, attribute, Regex.Escape(oldValue ?? string.Empty)), @"$1" + newValue, RegexOptions.IgnorePatternWhitespace);

            // When nothing matches, the input HTML is returned unchanged.
            return new MvcHtmlString(newHtml);
        }
        #endregion

        #region > Reflection Extensions <

        #region > NameOf <


        /// <summary>
        /// All NameOf overloads ignore their receiver. It exists only so the compiler can infer
        /// TModel from a view or collection type, and the name comes from the expression alone,
        /// e.g. x =&gt; x.Address.City gives a dotted path through ReflectionUtils.
        /// </summary>
        public static string NameOf<TModel, TProperty>(this HtmlHelper<IEnumerable<TModel>> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            return ReflectionUtils.GetFullPropertyName<TModel, TProperty>(expression);
        }

        public static string NameOf<TModel, TProperty>(this HtmlHelper<List<TModel>> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            return ReflectionUtils.GetFullPropertyName<TModel, TProperty>(expression);
        }

        public static string NameOf<TModel, TProperty>(this HtmlHelper<IQueryable<TModel>> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            return ReflectionUtils.GetFullPropertyName<TModel, TProperty>(expression);
        }

        public static string NameOf<TModel, TProperty>(this HtmlHelper<IList<TModel>> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            return ReflectionUtils.GetFullPropertyName<TModel, TProperty>(expression);
        }

        public static string NameOf<TModel, TProperty>(this HtmlHelper<ICollection<TModel>> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            return ReflectionUtils.GetFullPropertyName<TModel, TProperty>(expression);
        }
        public static string NameOf<TModel, TProperty>(this HtmlHelper<BindableList<TModel>> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            return ReflectionUtils.GetFullPropertyName<TModel, TProperty>(expression);
        }

        public static string NameOf<TModel, TProperty>(this HtmlHelper<ISet<TModel>> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            return ReflectionUtils.GetFullPropertyName<TModel, TProperty>(expression);
        }

        public static string NameOf<TModel, TProperty>(this HtmlHelper<IReadOnlyList<TModel>> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            return ReflectionUtils.GetFullPropertyName<TModel, TProperty>(expression);
        }

        public static string NameOf<TModel, TProperty>(this HtmlHelper<IReadOnlyCollection<TModel>> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            return ReflectionUtils.GetFullPropertyName<TModel, TProperty>(expression);
        }

        public static string NameOf<TModel, TProperty>(this HtmlHelper<HashSet<TModel>> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            return ReflectionUtils.GetFullPropertyName<TModel, TProperty>(expression);
        }

        public static string NameOf<TModel, TProperty>(this Maybe<IEnumerable<TModel>> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            return ReflectionUtils.GetFullPropertyName<TModel, TProperty>(expression);
        }

        public static string NameOf<TModel, TProperty>(this Maybe<List<TModel>> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            return ReflectionUtils.GetFullPropertyName<TModel, TProperty>(expression);
        }

        public static string NameOf<TModel, TProperty>(this Maybe<IQueryable<TModel>> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            return ReflectionUtils.GetFullPropertyName<TModel, TProperty>(expression);
        }

        public static string NameOf<TModel, TProperty>(this Maybe<IList<TModel>> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            return ReflectionUtils.GetFullPropertyName<TModel, TProperty>(expression);
        }

        public static string NameOf<TModel, TProperty>(this Maybe<ICollection<TModel>> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            return ReflectionUtils.GetFullPropertyName<TModel, TProperty>(expression);
        }
        public static string NameOf<TModel, TProperty>(this Maybe<BindableList<TModel>> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            return ReflectionUtils.GetFullPropertyName<TModel, TProperty>(expression);
        }

        public static string NameOf<TModel, TProperty>(this Maybe<ISet<TModel>> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            return ReflectionUtils.GetFullPropertyName<TModel, TProperty>(expression);
        }

        public static string NameOf<TModel, TProperty>(this Maybe<IReadOnlyList<TModel>> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            return ReflectionUtils.GetFullPropertyName<TModel, TProperty>(expression);
        }

        public static string NameOf<TModel, TProperty>(this Maybe<IReadOnlyCollection<TModel>> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            return ReflectionUtils.GetFullPropertyName<TModel, TProperty>(expression);
        }

        public static string NameOf<TModel, TProperty>(this Maybe<HashSet<TModel>> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            return ReflectionUtils.GetFullPropertyName<TModel, TProperty>(expression);
        }

        public static string NameOf<TModel, TProperty>(this Maybe<TModel> model, Expression<Func<TModel, TProperty>> expression)
        {
            return ReflectionUtils.GetFullPropertyName<TModel, TProperty>(expression);
        }

        public static string NameOf<TModel, TProperty>(this IEnumerable<TModel> list, Expression<Func<TModel, TProperty>> expression)
        {
            return ReflectionUtils.GetFullPropertyName<TModel, TProperty>(expression);
        }
        public static string NameOf<TModel, TProperty>(this ISet<TModel> list, Expression<Func<TModel, TProperty>> expression)
        {
            return ReflectionUtils.GetFullPropertyName<TModel, TProperty>(expression);
        }

        public static string NameOf<TModel, TProperty>(this ICollection<TModel> list, Expression<Func<TModel, TProperty>> expression)
        {
            return ReflectionUtils.GetFullPropertyName<TModel, TProperty>(expression);
        }

        public static string NameOf<TModel, TProperty>(this IList<TModel> list, Expression<Func<TModel, TProperty>> expression)
        {
            return ReflectionUtils.GetFullPropertyName<TModel, TProperty>(expression);
        }

        public static string NameOf<TModel, TProperty>(this IReadOnlyList<TModel> list, Expression<Func<TModel, TProperty>> expression)
        {
            return ReflectionUtils.GetFullPropertyName<TModel, TProperty>(expression);
        }

        public static string NameOf<TModel, TProperty>(this IReadOnlyCollection<TModel> list, Expression<Func<TModel, TProperty>> expression)
        {
            return ReflectionUtils.GetFullPropertyName<TModel, TProperty>(expression);
        }

        public static string NameOf<TModel, TProperty>(this List<TModel> list, Expression<Func<TModel, TProperty>> expression)
        {
            return ReflectionUtils.GetFullPropertyName<TModel, TProperty>(expression);
        }

        public static string NameOf<TModel, TProperty>(this IQueryable<TModel> list, Expression<Func<TModel, TProperty>> expression)
        {
            return ReflectionUtils.GetFullPropertyName<TModel, TProperty>(expression);
        }

        public static string NameOf<TModel, TProperty>(this HashSet<TModel> list, Expression<Func<TModel, TProperty>> expression)
        {
            return ReflectionUtils.GetFullPropertyName<TModel, TProperty>(expression);
        }

        public static string NameOf<TModel, TProperty>(this BindableList<TModel> list, Expression<Func<TModel, TProperty>> expression)
        {
            return ReflectionUtils.GetFullPropertyName<TModel, TProperty>(expression);
        }

        /// <summary>
        /// This overload accepts any receiver type, even null, since the receiver is never read.
        /// The more specific collection overloads win where they apply.
        /// </summary>
        public static string NameOf<TModel, TProperty>(this TModel model, Expression<Func<TModel, TProperty>> expression)
        {
            return ReflectionUtils.GetFullPropertyName<TModel, TProperty>(expression);
        }
        #endregion

        #region > Get < (Func)

        /// <summary>
        /// The collection and helper overloads of Get return an empty Maybe and never evaluate the
        /// expression.
        /// </summary>
        public static Maybe<TProperty> Get<TModel, TProperty>(this HtmlHelper<IEnumerable<TModel>> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            var maybe = new Maybe<TProperty>();
            return maybe;
        }

        public static Maybe<TProperty> Get<TModel, TProperty>(this HtmlHelper<List<TModel>> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            var maybe = new Maybe<TProperty>();
            return maybe;
        }

        public static Maybe<TProperty> Get<TModel, TProperty>(this HtmlHelper<IQueryable<TModel>> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            var maybe = new Maybe<TProperty>();
            return maybe;
        }

        public static Maybe<TProperty> Get<TModel, TProperty>(this HtmlHelper<IList<TModel>> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            var maybe = new Maybe<TProperty>();
            return maybe;
        }

        public static Maybe<TProperty> Get<TModel, TProperty>(this HtmlHelper<ICollection<TModel>> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            var maybe = new Maybe<TProperty>();
            return maybe;
        }

        public static Maybe<TProperty> Get<TModel, TProperty>(this HtmlHelper<BindableList<TModel>> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            var maybe = new Maybe<TProperty>();
            return maybe;
        }

        public static Maybe<TProperty> Get<TModel, TProperty>(this HtmlHelper<ISet<TModel>> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            var maybe = new Maybe<TProperty>();
            return maybe;
        }

        public static Maybe<TProperty> Get<TModel, TProperty>(this HtmlHelper<IReadOnlyList<TModel>> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            var maybe = new Maybe<TProperty>();
            return maybe;
        }

        public static Maybe<TProperty> Get<TModel, TProperty>(this HtmlHelper<IReadOnlyCollection<TModel>> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            var maybe = new Maybe<TProperty>();
            return maybe;
        }

        public static Maybe<TProperty> Get<TModel, TProperty>(this HtmlHelper<HashSet<TModel>> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            var maybe = new Maybe<TProperty>();
            return maybe;
        }

        public static Maybe<TProperty> Get<TModel, TProperty>(this IEnumerable<TModel> list, Expression<Func<TModel, TProperty>> expression)
        {
            var maybe = new Maybe<TProperty>();
            return maybe;
        }
        public static Maybe<TProperty> Get<TModel, TProperty>(this ISet<TModel> list, Expression<Func<TModel, TProperty>> expression)
        {
            var maybe = new Maybe<TProperty>();
            return maybe;
        }
        public static Maybe<TProperty> Get<TModel, TProperty>(this ICollection<TModel> list, Expression<Func<TModel, TProperty>> expression)
        {
            var maybe = new Maybe<TProperty>();
            return maybe;
        }

        public static Maybe<TProperty> Get<TModel, TProperty>(this IList<TModel> list, Expression<Func<TModel, TProperty>> expression)
        {
            var maybe = new Maybe<TProperty>();
            return maybe;
        }

        public static Maybe<TProperty> Get<TModel, TProperty>(this IReadOnlyList<TModel> list, Expression<Func<TModel, TProperty>> expression)
        {
            var maybe = new Maybe<TProperty>();
            return maybe;
        }

        public static Maybe<TProperty> Get<TModel, TProperty>(this IReadOnlyCollection<TModel> list, Expression<Func<TModel, TProperty>> expression)
        {
            var maybe = new Maybe<TProperty>();
            return maybe;
        }

        public static Maybe<TProperty> Get<TModel, TProperty>(this List<TModel> list, Expression<Func<TModel, TProperty>> expression)
        {
            var maybe = new Maybe<TProperty>();
            return maybe;
        }

        public static Maybe<TProperty> Get<TModel, TProperty>(this IQueryable<TModel> list, Expression<Func<TModel, TProperty>> expression)
        {
            var maybe = new Maybe<TProperty>();
            return maybe;
        }

        public static Maybe<TProperty> Get<TModel, TProperty>(this HashSet<TModel> list, Expression<Func<TModel, TProperty>> expression)
        {
            var maybe = new Maybe<TProperty>();
            return maybe;
        }

        public static Maybe<TProperty> Get<TModel, TProperty>(this BindableList<TModel> list, Expression<Func<TModel, TProperty>> expression)
        {
            var maybe = new Maybe<TProperty>();
            return maybe;
        }
        /// <summary>
        /// The expression is compiled through ExpressionCache, so repeated calls with the same
        /// expression can reuse the delegate. A null member on the path throws here, because this
        /// overload does not go through Maybe.
        /// </summary>
        public static Maybe<TProperty> Get<TModel, TProperty>(this TModel model, Expression<Func<TModel, TProperty>> expression)
        {
            var maybe = new Maybe<TProperty>(ExpressionCache.CompileAndCache(expression)(model));
            return maybe;
        }
        #endregion

        #region > Get < (Maybe)

        public static Maybe<TProperty> Get<TModel, TProperty>(this Maybe<IEnumerable<TModel>> maybe, Expression<Func<TModel, TProperty>> expression)
        {
            var newMaybe = new Maybe<TProperty>();
            return newMaybe;
        }

        public static Maybe<TProperty> Get<TModel, TProperty>(this Maybe<List<TModel>> maybe, Expression<Func<TModel, TProperty>> expression)
        {
            var newMaybe = new Maybe<TProperty>();
            return newMaybe;
        }

        public static Maybe<TProperty> Get<TModel, TProperty>(this Maybe<IQueryable<TModel>> maybe, Expression<Func<TModel, TProperty>> expression)
        {
            var newMaybe = new Maybe<TProperty>();
            return newMaybe;
        }

        public static Maybe<TProperty> Get<TModel, TProperty>(this Maybe<IList<TModel>> maybe, Expression<Func<TModel, TProperty>> expression)
        {
            var newMaybe = new Maybe<TProperty>();
            return newMaybe;
        }

        public static Maybe<TProperty> Get<TModel, TProperty>(this Maybe<ICollection<TModel>> maybe, Expression<Func<TModel, TProperty>> expression)
        {
            var newMaybe = new Maybe<TProperty>();
            return newMaybe;
        }

        public static Maybe<TProperty> Get<TModel, TProperty>(this Maybe<BindableList<TModel>> maybe, Expression<Func<TModel, TProperty>> expression)
        {
            var newMaybe = new Maybe<TProperty>();
            return newMaybe;
        }

        public static Maybe<TProperty> Get<TModel, TProperty>(this Maybe<ISet<TModel>> maybe, Expression<Func<TModel, TProperty>> expression)
        {
            var newMaybe = new Maybe<TProperty>();
            return newMaybe;
        }

        public static Maybe<TProperty> Get<TModel, TProperty>(this Maybe<IReadOnlyList<TModel>> maybe, Expression<Func<TModel, TProperty>> expression)
        {
            var newMaybe = new Maybe<TProperty>();
            return newMaybe;
        }

        public static Maybe<TProperty> Get<TModel, TProperty>(this Maybe<IReadOnlyCollection<TModel>> maybe, Expression<Func<TModel, TProperty>> expression)
        {
            var newMaybe = new Maybe<TProperty>();
            return newMaybe;
        }

        public static Maybe<TProperty> Get<TModel, TProperty>(this Maybe<HashSet<TModel>> maybe, Expression<Func<TModel, TProperty>> expression)
        {
            var newMaybe = new Maybe<TProperty>();
            return newMaybe;
        }

        /// <summary>
        /// The compiled delegate runs through the Maybe's own Execute, which decides how an empty
        /// source is handled.
        /// </summary>
        public static Maybe<TProperty> Get<TModel, TProperty>(this Maybe<TModel> maybe, Expression<Func<TModel, TProperty>> expression)
        {
            return new Maybe<TProperty>( maybe.Execute(ExpressionCache.CompileAndCache(expression)));
        }
        #endregion

        #endregion
    }
}
