namespace Melsatia.Utilities
{
    /// <summary>
    /// Shared between a worker and whoever stops it: StopRequested asks the worker to end, and
    /// CanStop is false while the worker is in a step that must not be aborted.
    /// </summary>
    public class SafeStop
    {
        private volatile bool m_StopRequested = false;
        private volatile bool m_CanStop = true;

        public bool StopRequested
        {
            get { return m_StopRequested; }
            set { m_StopRequested = value; }
        }

        public bool CanStop
        {
            get { return m_CanStop; }
            set { m_CanStop = value; }
        }
    }
}
