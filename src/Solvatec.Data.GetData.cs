using System.Collections.Generic;

namespace Solvatec.Data
{
    /// <summary>
    /// A delegate that calls the GetData function.  It helps to make seperate controls (actually user interaces)
    /// more generic.  It allows us to pass references to functions using only an interface/contract rather than
    /// a concrete class.
    /// </summary>
    /// <typeparam name="T">The type that will be returned.</typeparam>
    /// <param name="filters">A dictionary of strings to use to filter the list.</param>
    /// <returns>A generic list of T.</returns>
    public delegate IList<T> GetData<T>(Dictionary<string, string> filters);
}
