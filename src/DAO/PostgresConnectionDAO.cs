/*
 * Wraps one open PostgreSQL connection through Npgsql and runs scalar, reader and non-query
 * commands on it, joining each command to the current transaction when one has been begun. Each
 * kind of call has four overloads that all lead to the one taking a command and a parameter list,
 * which binds the connection, appends the parameters, logs the command text with every parameter,
 * then executes. The connection, transaction and transaction flag are shared instance state, so
 * BeginTransaction must come before CommitTransaction or RollBackTransaction, and commands issued
 * between them enlist automatically. Dispose releases the transaction and then the connection; the
 * finalizer only marks the object disposed.
 */
namespace Solvatec.Data.DAO
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics;
    using System.Reflection;
    using Npgsql;
    using Solvatec.Logging;

    /// <summary>
    /// Abstract, so a subclass supplies the connection string through the protected constructor and
    /// builds its data access on the public execute methods.
    /// </summary>
    public abstract class PostgresConnectionDAO : IConnectionDAO, IDisposable
    {
        /// <summary>
        /// Initialized in the static constructor, so the declaring type is this class itself and
        /// entries carry its name even when a subclass is running.
        /// </summary>
        private static readonly SqlLogger log = new SqlLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Opened in the constructor and kept for the life of the object; every command, wherever
        /// it was built, is redirected onto it.
        /// </summary>
        private NpgsqlConnection con;

        /// <summary>
        /// Holds the most recent transaction; commit and rollback leave the reference in place, and
        /// only Dispose clears it.
        /// </summary>
        private NpgsqlTransaction trans;

        /// <summary>
        /// True only between BeginTransaction and CommitTransaction or RollBackTransaction; the
        /// execute methods test this flag, not trans, to decide whether to enlist.
        /// </summary>
        private bool transactionEnabled;

        /// <summary>
        /// Opens at once, so a bad connection string or an unreachable server fails construction
        /// rather than the first query.
        /// </summary>
        protected PostgresConnectionDAO(string connectionString)
        {
            this.con = new NpgsqlConnection(connectionString);
            con.Open();
        }

        public void BeginTransaction()
        {
            trans = con.BeginTransaction();
            transactionEnabled = true;
        }

        /// <summary>
        /// Needs a prior BeginTransaction; with none, trans is null and the call throws before the
        /// flag is cleared.
        /// </summary>
        public void CommitTransaction()
        {
            trans.Commit();
            transactionEnabled = false;
        }

        /// <summary>
        /// Same precondition as CommitTransaction; clearing the flag stops later commands from
        /// being attached to the finished transaction.
        /// </summary>
        public void RollBackTransaction()
        {
            trans.Rollback();
            transactionEnabled = false;
        }

        public object ExecuteScalar(string query)
        {
            // The command is built on the shared connection and disposed on return, after its
            // single value has been read into an object.
            using (IDbCommand cmd = new NpgsqlCommand(query, con))
            {
                return ExecuteScalar(cmd);
            }
        }

        /// <summary>
        /// An empty list lets the full overload run with nothing to append while keeping any
        /// parameters already on cmd.
        /// </summary>
        public object ExecuteScalar(IDbCommand cmd)
        {
            return ExecuteScalar(cmd, new List<IDataParameter>());
        }

        public object ExecuteScalar(string query, IList<IDataParameter> parameters)
        {
            using (IDbCommand cmd = new NpgsqlCommand(query, con))
            {
                return ExecuteScalar(cmd, parameters);
            }
        }

        /// <summary>
        /// Shared by all scalar overloads; returns the provider's scalar result and re-raises
        /// provider errors after logging them.
        /// </summary>
        public object ExecuteScalar(IDbCommand cmd, IList<IDataParameter> parameters)
        {
            object results;
            try
            {
                // Overwrites whatever connection the caller set, so a command built elsewhere
                // still runs here.
                cmd.Connection = con;
                if (transactionEnabled)
                {
                    cmd.Transaction = trans;
                }
                string text = string.Format("Scalar Text: {0}", cmd.CommandText);
                foreach (IDataParameter parameter in parameters)
                {
                    // Appends rather than replaces, so parameters already on cmd stay and calling
                    // again with the same list adds them a second time.
                    cmd.Parameters.Add(parameter);
                }
                // Walks cmd.Parameters after the append, so both kept and passed parameters are
                // logged. Example: "SELECT count(*) FROM t WHERE id = @id" with @id Input 5 logs
                // "Scalar Text: SELECT count(*) FROM t WHERE id = @id", then "\n\r", then
                // "Parameter: @id, Direction: Input, Value: 5".
                foreach (IDataParameter parameter in cmd.Parameters)
                {
                    text = text + "\n\r" + string.Format("Parameter: {0}, Direction: {1}, Value: {2}", parameter.ParameterName, parameter.Direction.ToString(), parameter.Value);
                }
                log.Debug(text);

                results = cmd.ExecuteScalar();
            }
            catch (NpgsqlException ex)
            {
                // Only NpgsqlException gets an error entry; other exceptions propagate unlogged,
                // and the bare throw keeps the original stack trace.
                log.Error("ExecuteScalar", ex);
                throw;
            }
            return results;
        }

        public IDataReader ExecuteReader(string query)
        {
            using (IDbCommand cmd = new NpgsqlCommand(query, con))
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
            using (IDbCommand cmd = new NpgsqlCommand(query, con))
            {
                return ExecuteReader(cmd, parameters);
            }
        }

        /// <summary>
        /// Same steps as the scalar path but hands back the open reader, which the caller owns and
        /// must close.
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
            }
            catch (NpgsqlException ex)
            {
                // As in ExecuteScalar, only provider exceptions are logged before being rethrown.
                log.Error("ExecuteReader", ex);
                throw;
            }
            return results;
        }

        public int ExecuteNonQuery(string query)
        {
            using (IDbCommand cmd = new NpgsqlCommand(query, con))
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
            using (IDbCommand cmd = new NpgsqlCommand(query, con))
            {
                return ExecuteNonQuery(cmd, parameters);
            }
        }

        /// <summary>
        /// Same steps again; the result is the row count the provider reports for the command.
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
                    text = text + "\n\r" + string.Format("Parameter: {0}, Direction: {1}, Value: {2}", parameter.ParameterName, parameter.Direction.ToString(), parameter.Value);
                }
                log.Debug(text);

                results = cmd.ExecuteNonQuery();
            }
            catch (NpgsqlException ex)
            {
                log.Error("ExecuteNonQuery", ex);
                throw;
            }
            return results;
        }

        /// <summary>
        /// Runs only when Dispose was never called; passing false keeps the finalizer from touching
        /// the connection and transaction objects.
        /// </summary>
        ~PostgresConnectionDAO()   // destructor
        {
            log.Info("ConnectionDAO: Destructor");
            Dispose(false);
        }

        /// <summary>
        /// Guards Dispose(bool) so only the first call does any work.
        /// </summary>
        bool disposed = false;

        /// <summary>
        /// After the managed cleanup, suppressing finalization means the finalizer's Dispose(false)
        /// never runs for this object.
        /// </summary>
        public void Dispose()
        {
            log.Info("ConnectionDAO: Dispose");
            Dispose(true);
            //I've got everything taken care of do not call my finalizer.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Virtual so a subclass can release its own resources; with false it only records the
        /// object as disposed.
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

                    // An open transaction here is only logged at debug level; no commit is issued.
                    if (transactionEnabled)
                    {
                        log.Debug("Transaction Not Committed at dispose");
                    }
                    // The transaction is released before the connection it belongs to, and both
                    // references are nulled.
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
                // Set on both paths, so any later call falls through to the else branch.
                this.disposed = true;
            }
            else
            {
                System.Diagnostics.Trace.WriteLine("ConnectionDAO: Resources already disposed");
            }
        }
    }
}
