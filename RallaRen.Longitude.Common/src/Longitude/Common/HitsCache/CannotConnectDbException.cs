/*
 * Wraps a SqlException so callers read it through the SqlException property rather than through
 * InnerException.
 */
using Microsoft.Data.SqlClient;
using System;

namespace RallaRen.Longitude.Common.HitsCache
{
    public class CannotConnectDbException : ApplicationException
    {
        readonly SqlException m_InnerException;
        public CannotConnectDbException(SqlException ex)
        {
            m_InnerException = ex;
        }
        public SqlException SqlException
        {
            get
            {
                return m_InnerException;
            }
        }
    }
}
