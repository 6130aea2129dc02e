using System;

using Melsatia.Settings;

namespace Melsatia.XMLStore
{
    /// <summary>
    /// Singleton store of the data locations; this library has one, the settings' data path.
    /// </summary>
    public class MetaDataStore
    {
        private MetaDataStore() { }

        private static object m_lock = new Object();
        private static MetaDataStore _instance = null;

        public static MetaDataStore Instance
        {
            get
            {
                lock (m_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new MetaDataStore();
                    }
                }
                return _instance;
            }
        }

        public string[] GetAllLocations()
        {
            return new string[] { MelsatiaAppSettings.Instance.AbsDataPath };
        }
    }
}
