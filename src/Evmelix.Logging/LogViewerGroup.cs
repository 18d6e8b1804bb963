/*
 * Keeps log viewers in a dictionary keyed by each viewer's Info.Name, so lookups go by logger name
 * and each name holds at most one viewer.
 */
using System.Collections.Generic;

namespace Evmelix.Logging
{
    class LogViewerGroup : ILogViewerGroup
    {
        private Dictionary<string, ILogViewer> m_logViewers = new Dictionary<string, ILogViewer>();

        #region ILogViewerGroup members

        public void Add(ILogViewer viewer)
        {
            // A later viewer with a name already present is dropped silently, so the first one
            // added wins.
            if(!m_logViewers.ContainsKey(viewer.Info.Name))
                m_logViewers.Add(viewer.Info.Name, viewer);
        }

        public ILogViewer this[string viewer]
        {
            get
            {
                if (m_logViewers.ContainsKey(viewer))
                    return m_logViewers[viewer];
                return null;
            }
        }

        public bool Contains(string viewer)
        {
            return m_logViewers.ContainsKey(viewer);
        }

        public List<ILogViewer> Viewers
        {
            get { return new List<ILogViewer>(m_logViewers.Values); }
        }
        #endregion
    }
}
