/*
 * Maps a MIME content type to a file extension through a static case-insensitive table, filled
 * once in the static constructor. Any type not in the table falls back to .temp.
 */
using System;
using System.Collections;

namespace Melsatia.Update
{
    public class MimeDecoder
    {
        #region Private Members

        private const string m_strTempExtension = ".temp";

        private static Hashtable m_tableMimeMaping;

        #endregion

        #region Constructor

        static MimeDecoder()
        {
            // Case-insensitive hashing and comparison make "IMAGE/PNG" match the "image/png"
            // entry. It also means Add throws on a key that differs only by case, which would fail
            // the static constructor.
            m_tableMimeMaping = new Hashtable(new CaseInsensitiveHashCodeProvider(), new CaseInsensitiveComparer());
            m_tableMimeMaping.Add("image/jpeg", ".jpg");
            m_tableMimeMaping.Add("image/png", ".png");
            m_tableMimeMaping.Add("text/css", ".css");
            m_tableMimeMaping.Add("text/html", ".htm");
            m_tableMimeMaping.Add("text/plain", ".txt");
            m_tableMimeMaping.Add("text/xml", ".xml");
            m_tableMimeMaping.Add("image/gif", ".gif");
            // Two script MIME types both map to .js, so an extension does not identify a single
            // content type.
            m_tableMimeMaping.Add("application/x-javascript", ".js");
            m_tableMimeMaping.Add("text/javascript", ".js");
        }

        #endregion

        #region Public Methods

        public static string Decode(String strContentType)
        {
            try
            {
                // Matching is on the whole string, so "text/html; charset=utf-8" is not a key and
                // decodes to .temp. A null argument makes ContainsKey throw, and the exception
                // propagates.
                if (m_tableMimeMaping.ContainsKey(strContentType))
                {
                    return m_tableMimeMaping[strContentType].ToString();
                }
                else
                {
                    return m_strTempExtension;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion
    }
}
