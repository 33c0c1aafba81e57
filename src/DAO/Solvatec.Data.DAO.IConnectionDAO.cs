/*
 * Contract for a disposable database connection with begin, commit and rollback of a transaction.
 * Each of the three execution kinds, scalar, reader and non-query, has four overloads: a SQL
 * string or a prepared command, each with or without a list of parameters to append.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Solvatec.Data.DAO
{
    public interface IConnectionDAO : IDisposable
    {
        void BeginTransaction();
        void CommitTransaction();
        void RollBackTransaction();

        object ExecuteScalar(string query);
        object ExecuteScalar(IDbCommand cmd);
        object ExecuteScalar(string query, IList<IDataParameter> parameters);
        object ExecuteScalar(IDbCommand cmd, IList<IDataParameter> parameters);

        IDataReader ExecuteReader(string query);
        IDataReader ExecuteReader(IDbCommand cmd);
        IDataReader ExecuteReader(string query, IList<IDataParameter> parameters);
        IDataReader ExecuteReader(IDbCommand cmd, IList<IDataParameter> parameters);

        int ExecuteNonQuery(string query);
        int ExecuteNonQuery(IDbCommand cmd);
        int ExecuteNonQuery(string query, IList<IDataParameter> parameters);
        int ExecuteNonQuery(IDbCommand cmd, IList<IDataParameter> parameters);
    }
}
