/*
 * Adapts an installer Session to IActionExecContext: the indexer reads and writes session
 * properties directly, and both Log overloads forward to the session log. Keys reports only the
 * names given to the constructor, which is an empty array when none are passed. A null session is
 * rejected at construction.
 */
using System;
using System.Collections.Generic;
using Microsoft.Deployment.WindowsInstaller;

namespace DalmeZo
{
    //adapts MSI installer session context to this library
    public class SessionActionExecContext : IActionExecContext
    {
        private readonly Session _session;
        private readonly string[] _keys;

        public SessionActionExecContext(Session session, params string[] keys)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }
            _session = session;
            _keys = keys;
        }

        public ICollection<string> Keys => _keys;

        public string this[string key]
        {
            get { return _session[key]; }
            set { _session[key] = value; }
        }

        public void Log(string message)
        {
            _session.Log(message);
        }

        public void Log(string format, params object[] args)
        {
            _session.Log(format, args);
        }
    }
}
