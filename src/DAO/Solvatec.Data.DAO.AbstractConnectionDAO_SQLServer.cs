/*
 * Wraps one SQL Server connection, opened at construction and kept for the object's lifetime, plus
 * the transaction started on it. Every execute overload funnels into the form taking an IDbCommand
 * and a parameter list, which binds the command to the held connection, enlists it in the
 * transaction while one is pending, appends the extra parameters and runs it. BeginTransaction
 * must come before CommitTransaction or RollBackTransaction, and commands run between them join
 * that transaction. Dispose releases the pending transaction and the connection, and derived
 * classes supply the connection string and can extend Dispose(bool).
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;

namespace Solvatec.Data.DAO
{
    public abstract class AbstractConnectionDAO : IConnectionDAO
    {
        private SqlConnection con;
        /// <summary>
        /// Still points at the last transaction after commit or rollback, so transactionEnabled,
        /// not a null check, decides whether commands enlist in it.
        /// </summary>
        private SqlTransaction trans;
        private bool transactionEnabled;
        private bool disposed;

        /// <summary>
        /// Opening here makes the instance usable at once; a bad connection string or an
        /// unreachable server makes the constructor throw.
        /// </summary>
        protected AbstractConnectionDAO(string connectionString)
        {
            con = new SqlConnection(connectionString);
            con.Open();
        }

        /// <summary>
        /// SqlClient does not support parallel transactions on one connection, so calling this
        /// again before a commit or rollback throws.
        /// </summary>
        public void BeginTransaction()
        {
            trans = con.BeginTransaction();
            transactionEnabled = true;
        }

        /// <summary>
        /// Requires a prior BeginTransaction; clearing the flag makes later commands run outside
        /// any transaction.
        /// </summary>
        public void CommitTransaction()
        {
            trans.Commit();
            transactionEnabled = false;
        }

        public void RollBackTransaction()
        {
            trans.Rollback();
            transactionEnabled = false;
        }

        public object ExecuteScalar(string query)
        {
            using (IDbCommand cmd = new SqlCommand(query, con))
            {
                return ExecuteScalar(cmd);
            }
        }

        public object ExecuteScalar(IDbCommand cmd)
        {
            return ExecuteScalar(cmd, new List<IDataParameter>());
        }

        public object ExecuteScalar(string query, IList<IDataParameter> parameters)
        {
            using (IDbCommand cmd = new SqlCommand(query, con))
            {
                return ExecuteScalar(cmd, parameters);
            }
        }

        /// <summary>
        /// Parameters are appended to those the command already holds, so the empty list passed by
        /// the single-argument overloads runs the command with only its own parameters.
        /// </summary>
        public object ExecuteScalar(IDbCommand cmd, IList<IDataParameter> parameters)
        {
            object result;
            try
            {
                cmd.Connection = this.con;
                // SqlClient rejects a command on a connection with a pending local transaction
                // unless the command's Transaction is set, so this step is needed while a
                // transaction is open.
                if (transactionEnabled)
                {
                    cmd.Transaction = this.trans;
                }
                string msg = String.Format("Scalar Text: {0}", cmd.CommandText);
                foreach (IDataParameter p in parameters)
                {
                    cmd.Parameters.Add(p);
                }

                foreach (IDataParameter dp in cmd.Parameters)
                {
                    msg += "\n\r" + String.Format("Parameter: {0}, Direction: {1}, Value: {2}", dp.ParameterName, dp.Direction.ToString(), dp.Value);
                }

                result = cmd.ExecuteScalar();
            }
            catch (SqlException)
            {
                throw;
            }
            return result;
        }

        public IDataReader ExecuteReader(string query)
        {
            // The command is disposed on return while the reader stays open; the caller owns the
            // reader and must close it, and until then the connection cannot run another command
            // unless multiple active result sets are enabled.
            using (IDbCommand cmd = new SqlCommand(query, con))
            {
                return ExecuteReader(cmd);
            }
        }

        public IDataReader ExecuteReader(IDbCommand cmd)
        {
            return ExecuteReader(cmd, new List<IDataParameter>());
        }

        public IDataReader ExecuteReader(string query, IList<IDataParameter> parameters)
        {
            using (IDbCommand cmd = new SqlCommand(query, con))
            {
                return ExecuteReader(cmd, parameters);
            }
        }

        public IDataReader ExecuteReader(IDbCommand cmd, IList<IDataParameter> parameters)
        {
            IDataReader dr;
            try
            {
                cmd.Connection = this.con;
                if (transactionEnabled)
                {
                    cmd.Transaction = this.trans;
                }
                string msg = String.Format("Reader Text: {0}", cmd.CommandText);
                foreach (IDataParameter p in parameters)
                {
                    cmd.Parameters.Add(p);
                }

                foreach (IDataParameter dp in cmd.Parameters)
                {
                    msg += "\n\r" + String.Format("Parameter: {0}, Direction: {1}, Value: {2}", dp.ParameterName, dp.Direction.ToString(), dp.Value);
                }

                dr = cmd.ExecuteReader();
            }
            catch (SqlException)
            {
                throw;
            }
            return dr;
        }

        public int ExecuteNonQuery(string query)
        {
            using (IDbCommand cmd = new SqlCommand(query, con))
            {
                return ExecuteNonQuery(cmd);
            }
        }

        public int ExecuteNonQuery(IDbCommand cmd)
        {
            return ExecuteNonQuery(cmd, new List<IDataParameter>());
        }

        public int ExecuteNonQuery(string query, IList<IDataParameter> parameters)
        {
            using (IDbCommand cmd = new SqlCommand(query, con))
            {
                return ExecuteNonQuery(cmd, parameters);
            }
        }

        public int ExecuteNonQuery(IDbCommand cmd, IList<IDataParameter> parameters)
        {
            int rows;
            try
            {
                cmd.Connection = this.con;
                if (transactionEnabled)
                {
                    cmd.Transaction = this.trans;
                }
                string msg = String.Format("NonQuery Text: {0}", cmd.CommandText);
                foreach (IDataParameter p in parameters)
                {
                    cmd.Parameters.Add(p);
                }

                foreach (IDataParameter dp in cmd.Parameters)
                {
                    msg += "\n\r" + String.Format("Parameter: {0}, Direction: {1}, Value: {2}", dp.ParameterName, dp.Direction.ToString(), dp.Value);
                }

                // SqlCommand reports the rows affected, for example 3 for an UPDATE touching three
                // rows, and -1 for statements that change no rows through INSERT, UPDATE or
                // DELETE.
                rows = cmd.ExecuteNonQuery();
            }
            catch (SqlException)
            {
                throw;
            }
            return rows;
        }

        /// <summary>
        /// The finalizer passes false because the connection and transaction may already have been
        /// finalized, so only the disposed flag is set on this path.
        /// </summary>
        ~AbstractConnectionDAO()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // The cleanup has already run, so the finalizer is suppressed.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposeManagedResources)
        {
            // The flag makes a repeated Dispose harmless: a second call only writes a trace line.
            if (!disposed)
            {
                Trace.WriteLine("ConnectionDAO: Resources not disposed");

                // If it dieposeManagedResources is true, dipose all managed resources.
                if (disposeManagedResources)
                {
                    Trace.WriteLine("ClassBeingTested: Disposing managed resources");
                    // Call the appropriate methods to clean up managed resources

                    // Dispose objects we are holding references to
                    if (transactionEnabled && trans != null)
                    {
                        trans.Dispose();
                        trans = null;
                    }

                    if (con != null)
                    {
                        con.Dispose();
                        con = null;
                    }
                }

                Trace.WriteLine("ConnectionDAO: Disposing unmanaged resouces");
                disposed = true;
            }
            else
            {
                Trace.WriteLine("ConnectionDAO: Resources already disposed");
            }
        }
    }
}
