using System;

namespace Brimerel.MIP.Platform.Domain
{
    [Flags]
    public enum SessionState
    {
        None = 0,
        SignedBySystemOk = 1,
        SignedByUser = 2
    }

    /// <summary>
    /// A session of the platform, as far as the recent-session list records it.
    /// </summary>
    public class Session
    {
        private readonly string _loadedPath;

        public Session(string loadedPath)
        {
            _loadedPath = loadedPath;
        }

        public bool IsExecutingOrExecuted { get; set; }

        public SessionState State { get; set; }

        public Instrument Instrument { get; set; }

        /// <summary>
        /// The file the session was loaded from or saved to.
        /// </summary>
        public string GetLoadedPath()
        {
            return _loadedPath;
        }
    }
}
