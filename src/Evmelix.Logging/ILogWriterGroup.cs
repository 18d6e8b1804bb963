using System;

namespace Evmelix.Logging
{
    /// <summary>
    /// LogWriterGroups are capable of broadcasting operations to
    /// multiple <see cref="Evmelix.Logging.ILogWriter"/> instances.
    /// </summary>
    public interface ILogWriterGroup : ILogWriter, IDisposable
    {
        /// <summary>
        /// Adds a new <see cref="Evmelix.Logging.ILogWriter">logger</see> to the group.
        /// </summary>
        /// <param name="writer">The Evmelix.Logging.ILogWriter to add.</param>
        void Add(ILogWriter writer);

        /// <summary>
        /// Gets the logger with the specified name.
        /// </summary>
        ILogWriter this[string writer] { get; }

        /// <summary>
        /// Gets the the collection of <see cref="Evmelix.Logging.ILogWriter"/> instances contained
        /// within this instance.
        /// </summary>
        ILogWriter[] GetLoggers();

        /// <summary>
        /// Returns a value indicating whether the <see cref="Evmelix.Logging.ILogWriterGroup"/> contains
        /// the specified <see cref="Evmelix.Logging.ILogWriter"/>.
        /// </summary>
        /// <param name="writer">The name of the <see cref="Evmelix.Logging.ILogWriter">logger</see> to find.</param>
        /// <returns>Boolean indicating match.</returns>
        bool Contains(string writer);

        /// <summary>
        /// Releases all resources used by the current instance of the <see cref="Evmelix.Logging.ILogWriterGroup"/> class.
        /// </summary>
        void Close();

        /// <summary>
        /// Releases all resources used by the current instance of the <see cref="Evmelix.Logging.ILogWriterGroup"/> class.
        /// </summary>
        /// <param name="msg">The msg.</param>
        void Close(string msg);
    }
}
