using System;
using System.Windows.Forms;

namespace Evmelix.Logging
{
    /// <summary>
    /// Log Viewers are capable creating logger forms that load and display logs.
    /// </summary>
    public interface ILogViewer
    {
        /// <summary>
        /// Object containing logger informational properties.
        /// </summary>
        LoggerInfo Info { get; }

        /// <summary>
        /// Represents the method that will handle an event that has no event data.
        /// </summary>
        /// <param name="sender">The viewer instance.</param>
        /// <param name="e">Unused event arguments.</param>
        event EventHandler Reloaded;

        /// <summary>
        /// Loads the first log viewer window.
        /// </summary>
        void LoadViewerWindow();

        /// <summary>
        /// Loads the log from the specified <paramref name="date"/>.
        /// </summary>
        /// <param name="date">The date instance containing the date to load.</param>
        void LoadViewerWindow(DateTime date);

        /// <summary>
        /// Represents a control reference that can contain the state and message viewers.
        /// </summary>
        Control ViewingPortal { get; }

        /// <summary>
        /// Represents a link that will trigger an emun operation on the log viewer instance.
        /// </summary>
        LinkLabel Volumes { get; }
    }
}
