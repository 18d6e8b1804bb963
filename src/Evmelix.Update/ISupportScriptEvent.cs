using System;

namespace Evmelix.Update
{
    /// <summary>
    /// Contract for special processing supported on String Processing Events
    /// </summary>
    public interface ISupportScriptEvent
    {
        /// <summary>
        /// Prepend or Replace statement for the given 
        /// value.
        /// </summary>
        /// <param name="parameters">Parameters to be passed in.</param>
        /// <returns>String Processing Event</returns>
        string Fire(System.Collections.Hashtable parameters);
    }
}
