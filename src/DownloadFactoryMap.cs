using System;
using System.Reflection;

namespace Melsatia.Update
{
    /// <summary>
    /// Describes a download manager type so that it can be created through reflection.
    /// </summary>
    internal class DownloadFactoryMap
    {
        /// <summary>
        /// Assembly that contains the type
        /// </summary>
        public Assembly assembly;

        /// <summary>
        /// Type of the threadmanager
        /// </summary>
        public Type type;

        /// <summary>
        /// String instance of the classpath of the threadmanager
        /// </summary>
        public string typeString;

    }
}
