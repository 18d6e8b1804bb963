/*
 * A LogWriter whose every operation does nothing, so headers, footers, errors, warnings and
 * messages written to it are discarded.
 */
namespace Evmelix.Logging
{
    using System;

    public class NullLogWriter : LogWriter
    {
        /// <summary>
        /// Takes a new Guid, so each parameterless instance has its own id.
        /// </summary>
        public NullLogWriter() : base(Guid.NewGuid(), "NullLogWriter")
        {
        }

        public NullLogWriter(Guid id, string name) : base(id, name)
        {
        }

        public override void ActivateLogger()
        {
        }

        public override void WriteHeader(string msg)
        {
        }

        public override void WriteFooter(string msg)
        {
        }

        public override void WriteError(string msg)
        {
        }

        public override void WriteWarning(string msg)
        {
        }

        public override void WriteMessage(string msg)
        {
        }

        public override void Dispose()
        {
        }
    }
}
