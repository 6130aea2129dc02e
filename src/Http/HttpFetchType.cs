/*
 * This fetch type selects plain HTTP streams in HttpManager.
 */
using System;

namespace Melsatia.Update.Http
{
    [Serializable]
    public class HttpFetchType : IFetchType
    {

        /// <summary>
        /// It is a type test only: true for any HttpFetchType or subclass, false for null or an
        /// HttpChunkedFetchType.
        /// </summary>
        public bool isEquals(IFetchType type)
        {
            HttpFetchType httpType = type as HttpFetchType;
            if (httpType != null)
                return true;

            return false;
        }
    }
}
