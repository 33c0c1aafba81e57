/*
 * Wraps one open SQL Server connection through SqlClient and runs scalar, reader and non-query
 * commands on it, enlisting each in the current transaction while one is active. Every execute
 * kind has four overloads: the string ones build a command on the shared connection, the
 * command-only ones pass an empty parameter list, and all end in one method that binds connection
 * and transaction, appends parameters, logs text and parameters, then executes. The connection,
 * transaction and flag are instance state shared by all calls, so BeginTransaction has to precede
 * CommitTransaction or RollBackTransaction. Dispose frees the transaction, then the connection,
 * and the finalizer only marks the object disposed.
 */
namespace Solvatec.Data.DAO
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Diagnostics;
    using System.Reflection;

    using Solvatec.Logging;

    /// <summary>
    /// Abstract; subclasses pass a connection string to the protected constructor and use the
    /// public execute methods.
    /// </summary>
    public abstract class SqlConnectionDAO : IConnectionDAO, IDisposable
    {
        /// <summary>
        /// Created in the static constructor, so entries are tagged with this class rather than a
        /// subclass.
        /// </summary>
        private static readonly SqlLogger log = new SqlLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Opened once in the constructor; all commands are pointed at it.
        /// </summary>
        private SqlConnection con;

        /// <summary>
        /// Last transaction begun; it stays referenced after commit or rollback until Dispose.
        /// </summary>
        private SqlTransaction trans;

        /// <summary>
        /// The execute methods enlist commands only while this is true.
        /// </summary>
        private bool transactionEnabled;

        /// <summary>
        /// The connection opens here, so connection failures surface when the object is created.
        /// </summary>
        protected SqlConnectionDAO(string connectionString)
        {
            this.con = new SqlConnection(connectionString);
            con.Open();
        }

        public void BeginTransaction()
        {
            trans = con.BeginTransaction();
            transactionEnabled = true;
        }

        public void CommitTransaction()
        {
            // Throws if BeginTransaction was never called, since trans is then null, and the flag
            // stays set in that case.
            trans.Commit();
            transactionEnabled = false;
        }

        public void RollBackTransaction()
        {
            // Clearing the flag after rollback keeps later commands off the ended transaction.
            trans.Rollback();
            transactionEnabled = false;
        }

        public object ExecuteScalar(string query)
        {
            // The command is disposed when the call returns; the scalar value has already been
            // read by then.
            using (IDbCommand cmd = new SqlCommand(query, con))
            {
                return ExecuteScalar(cmd);
            }
        }

        public object ExecuteScalar(IDbCommand cmd)
        {
            // Empty list: nothing is appended, and parameters the caller already put on cmd are
            // used as they are.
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
        /// Core of the scalar overloads; logs and rethrows SqlException, letting other exceptions
        /// pass without an error entry.
        /// </summary>
        public object ExecuteScalar(IDbCommand cmd, IList<IDataParameter> parameters)
        {
            object results;
            try
            {
                // Replaces the command's own connection, so a command built for another connection
                // is run on this one.
                cmd.Connection = con;
                if (transactionEnabled)
                {
                    cmd.Transaction = trans;
                }
                string text = string.Format("Scalar Text: {0}", cmd.CommandText);
                foreach (IDataParameter parameter in parameters)
                {
                    // Add appends, so reusing a command with the same list duplicates its
                    // parameters.
                    cmd.Parameters.Add(parameter);
                }
                foreach (IDataParameter parameter in cmd.Parameters)
                {
                    // Logs the whole collection after appending, including parameters that were on
                    // cmd beforehand.
                    text = text + "\n\r" + string.Format("Parameter: {0}, Direction: {1}, Value: {2}", parameter.ParameterName, parameter.Direction.ToString(), parameter.Value);
                }
                log.Debug(text);

                results = cmd.ExecuteScalar();   
            }
            catch (SqlException ex)
            {
                log.Error("ExecuteScalar", ex);
                // The bare throw rethrows the same exception with its stack trace intact.
                throw;
            }
            return results;
        }

        public IDataReader ExecuteReader(string query)
        {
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

        /// <summary>
        /// Returns the open reader to the caller, who must close it; the steps before execution
        /// match the scalar path.
        /// </summary>
        public IDataReader ExecuteReader(IDbCommand cmd, IList<IDataParameter> parameters)
        {
            IDataReader results;
            try
            {
                cmd.Connection = con;
                if (transactionEnabled)
                {
                    cmd.Transaction = trans;
                }
                string text = string.Format("Reader Text: {0}", cmd.CommandText);
                foreach (IDataParameter parameter in parameters)
                {
                    cmd.Parameters.Add(parameter);
                }
                foreach (IDataParameter parameter in cmd.Parameters)
                {
                    text = text + "\n\r" + string.Format("Parameter: {0}, Direction: {1}, Value: {2}", parameter.ParameterName, parameter.Direction.ToString(), parameter.Value);
                }
                log.Debug(text);

                results = cmd.ExecuteReader();
            }catch(SqlException ex)
            {
                // Only SqlException is logged before rethrowing.
                log.Error("ExecuteReader", ex);
                throw;
            }
            return results;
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

        /// <summary>
        /// Core of the non-query overloads; returns the affected-row count the provider reports.
        /// </summary>
        public int ExecuteNonQuery(IDbCommand cmd, IList<IDataParameter> parameters)
        {
            int results;
            try
            {
                cmd.Connection = con;
                if (transactionEnabled)
                {
                    cmd.Transaction = trans;
                }
                string text = string.Format("NonQuery Text: {0}", cmd.CommandText);
                foreach (IDataParameter parameter in parameters)
                {
                    cmd.Parameters.Add(parameter);
                }
                foreach (IDataParameter parameter in cmd.Parameters)
                {
                    // Example: "UPDATE t SET x = @x" with @x Input 3 logs "NonQuery Text: UPDATE t
                    // SET x = @x", "\n\r", then "Parameter: @x, Direction: Input, Value: 3".
                    text = text + "\n\r" + string.Format("Parameter: {0}, Direction: {1}, Value: {2}", parameter.ParameterName, parameter.Direction.ToString(), parameter.Value);
                }
                log.Debug(text);

                results = cmd.ExecuteNonQuery();
            }
            catch (SqlException ex)
            {
                log.Error("ExecuteNonQuery", ex);
                throw;
            }
            return results;
        }

        /// <summary>
        /// Reached only if Dispose was not called; false means the connection and transaction
        /// objects are left alone here.
        /// </summary>
        ~SqlConnectionDAO()   // destructor
        {
            log.Info("ConnectionDAO: Destructor");
            Dispose(false);
        }

        /// <summary>
        /// Makes Dispose(bool) act only on its first call.
        /// </summary>
        bool disposed = false;

        /// <summary>
        /// Suppressing finalization after the managed cleanup means the finalizer never runs for
        /// this object.
        /// </summary>
        public void Dispose()
        {
            log.Info("ConnectionDAO: Dispose");
            Dispose(true);
            //I've got everything taken care of do not call my finalizer.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Overridable so subclasses can free their own resources; with false only the disposed
        /// flag changes.
        /// </summary>
        protected virtual void Dispose(bool disposeManagedResources)
        {
            // process only if mananged and unmanaged resources have
            // not been disposed of.
            if (!this.disposed)
            {
                System.Diagnostics.Trace.WriteLine("ConnectionDAO: Resources not disposed");
                if (disposeManagedResources)
                {
                    System.Diagnostics.Trace.WriteLine("ClassBeingTested: Disposing managed resources");

                    // An uncommitted transaction is only noted in the log; nothing is committed.
                    if (transactionEnabled)
                    {
                        log.Debug("Transaction Not Committed at dispose");
                    }
                    // The transaction goes before its connection, and each reference is nulled
                    // after release.
                    if (this.trans != null)
                    {
                        this.trans.Dispose();
                        this.trans = null;
                    }
                    if (this.con != null)
                    {
                        this.con.Dispose();
                        this.con = null;
                    }
                }
                //dispose unmanaged resources
                System.Diagnostics.Trace.WriteLine("ConnectionDAO: Disposing unmanaged resouces");
                // Set on both paths, so every later call takes the else branch.
                this.disposed = true;
            }
            else
            {
                System.Diagnostics.Trace.WriteLine("ConnectionDAO: Resources already disposed");
            }
        }
    }
}
