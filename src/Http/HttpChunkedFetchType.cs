/*
 * This fetch type selects chunked HTTP streams in HttpManager.
 */
using System;

namespace Melsatia.Update.Http
{
    [Serializable]
    public class HttpChunkedFetchType : IFetchType
    {
        /// <summary>
        /// It matches by type only: any HttpChunkedFetchType or subclass is equal, while null or an
        /// HttpFetchType gives false.
        /// </summary>
        public bool isEquals(IFetchType type)
        {
            HttpChunkedFetchType chunkedHttpType = type as HttpChunkedFetchType;
            if (chunkedHttpType != null)
                return true;

            return false;
        }
    }
}
