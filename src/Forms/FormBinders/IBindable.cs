using System.Collections.Generic;

namespace Forms.FormBinders
{
    /// <summary>
    /// A value bound to a form: its path from the page's root model, the name it is posted and
    /// registered under, and whether it is shown.
    /// </summary>
    public interface IBindable
    {
        string Name { get; }
        bool IsModel { get; set; }
        bool IsVisible { get; }
        string ParsedPath { get; }
        MappingStore MappingStore { get; }
        string OnChangeEvent { get; }
        object Unwrapped { get; }
        IEnumerable<string> RelatedPaths { get; }
        void SetPaths(IEnumerable<string> paths);
    }

    /// <summary>
    /// Current is the value that child bindables are taken from: the value itself, or for a list
    /// its current item.
    /// </summary>
    public interface IBindable<T> : IBindable
    {
        T Current { get; }
    }
}
