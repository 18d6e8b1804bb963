using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Evmelix.Logging
{
    /// <summary>
    /// LogViewerGroups are capable of load views for logs.
    /// </summary>
    public interface ILogViewerGroup
    {
        /// <summary>
        /// Adds a new <see cref="Evmelix.Logging.ILogViewer">log viewer</see> to the group.
        /// </summary>
        /// <param name="viewer">The Evmelix.Logging.ILogViewer to add.</param>
        void Add(ILogViewer viewer);

        /// <summary>
        /// Gets the logger with the specified name.
        /// </summary>
        ILogViewer this[string viewer] { get; }

        /// <summary>
        /// Returns a value indicating whether the <see cref="Evmelix.Logging.ILogViewerGroup"/> contains
        /// the specified <see cref="Evmelix.Logging.ILogViewer"/>.
        /// </summary>
        /// <param name="viewer">The name of the <see cref="Evmelix.Logging.ILogViewer">viewer</see> to find.</param>
        /// <returns>Boolean indicating match.</returns>
        bool Contains(string viewer);

        /// <summary>
        /// Gets a <see cref="System.Collections.Generic.List{T}">Generic Collection</see> of all viewers within
        /// this instance. 
        /// </summary>
        List<ILogViewer> Viewers { get; }
    }
}
