using System;
using System.Reflection;
using System.Threading;

using log4net;

namespace Melsatia.Utilities
{
    /// <summary>
    /// Wraps a thread's start method so that the exception that ends it is logged under the
    /// thread's name.
    /// </summary>
    public class SafeThread
    {
        private static readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private string m_name;
        private ThreadStart m_start;

        public SafeThread(string name, ThreadStart start)
        {
            m_name = name;
            m_start = start;
        }

        public void WrapThread()
        {
            try
            {
                m_start();
            }
            catch (Exception e)
            {
                LOG.Error("Thread " + m_name + " ended by an exception", e);
            }
        }
    }
}
