/*
 * Wraps one SQLite connection, opened in the constructor and held until Dispose, plus one
 * transaction reference. The ExecuteScalar, ExecuteReader and ExecuteNonQuery families each funnel
 * their overloads into a command-plus-parameters version. String forms build a command on the
 * connection and dispose it after the call. The core version attaches the connection and any
 * active transaction, appends the parameters, logs the text and parameters at debug level, and
 * runs the command, logging and rethrowing SQLite errors. BeginTransaction must come before
 * CommitTransaction or RollBackTransaction, and Dispose releases the transaction before the
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Reflection;
using Solvatec.Logging;

namespace Solvatec.Data.DAO
{
    /// <summary>
    /// Connection abstraction class.  Provides access to a single connection and transaction.
    /// </summary>
    public abstract class AbstractLiteConnectionDAO : IDisposable
    {
        /// <summary>
        /// Static, so all instances share one logger.
        /// </summary>
        private static readonly SqlLogger log = new SqlLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private SQLiteConnection con;
        private SQLiteTransaction trans;
        /// <summary>
        /// Decides whether execute calls attach trans; commit and rollback clear it, while trans
        /// itself stays set until Dispose.
        /// </summary>
        private bool transactionEnabled;
        /// <summary>
        /// Makes repeated Dispose calls do nothing but trace.
        /// </summary>
        private bool disposed;

        ///<summary>
        ///Constructor.
        ///</summary>
        protected AbstractLiteConnectionDAO(string connectionString)
        {
            // The connection opens here, so an open failure throws from the constructor.
            con = new SQLiteConnection(connectionString);
            con.Open();
        }

        /// <summary>
        /// Start a transaction for all future commands.
        /// </summary>
        public void BeginTransaction()
        {
            // Every later execute call joins this transaction until it is committed or rolled
            // back.
            trans = con.BeginTransaction();
            transactionEnabled = true;
        }

        /// <summary>
        /// Commit the current transaction.
        /// </summary>
        public void CommitTransaction()
        {
            // Needs a prior BeginTransaction; while trans is still null this throws
            // NullReferenceException. After a commit, later commands run outside any transaction.
            trans.Commit();
            transactionEnabled = false;
        }

        /// <summary>
        /// Roll back the current transaction.
        /// </summary>
        public void RollBackTransaction()
        {
            // Same precondition as CommitTransaction.
            trans.Rollback();
            transactionEnabled = false;
        }

        /// <summary>
        /// Run Query
        /// </summary>
        /// <param name="query">administrative query</param>
        public object ExecuteScalar(string query)
        {
            // The command is disposed when this returns, after the scalar result has been read.
            using (SQLiteCommand cmd = new SQLiteCommand(query, con))
            {
                return ExecuteScalar(cmd);
            }
        }

        /// <summary>
        /// Run Query
        /// </summary>
        /// <param name="cmd">administrative query</param>
        public object ExecuteScalar(SQLiteCommand cmd)
        {
            return ExecuteScalar(cmd, new List<SQLiteParameter>());
        }

        /// <summary>
        /// Run Query
        /// </summary>
        /// <param name="query">parameterized query</param>
        /// <param name="parameters">collection of parameters</param>
        public object ExecuteScalar(string query, IList<SQLiteParameter> parameters)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(query, con))
            {
                return ExecuteScalar(cmd, parameters);
            }
        }

        /// <summary>
        /// Run Query
        /// </summary>
        /// <param name="cmd">parameterized query</param>
        /// <param name="parameters">collection of parameters</param>
        public object ExecuteScalar(SQLiteCommand cmd, IList<SQLiteParameter> parameters)
        {
            try
            {
                // Setting the connection here makes a command built elsewhere run on this object's
                // connection.
                cmd.Connection = con;
                if (transactionEnabled)
                {
                    cmd.Transaction = trans;
                }

                string output = String.Format("Scalar Text: {0}", cmd.CommandText);
                // Parameters are appended to any the command already holds, and the log lists them
                // all.
                foreach (SQLiteParameter par in parameters)
                {
                    cmd.Parameters.Add(par);
                }

                foreach (SQLiteParameter par in cmd.Parameters)
                {
                    // Example log: "Scalar Text: SELECT name FROM t WHERE id = @id" followed by
                    // "Parameter: @id, Direction: Input, Value: 5" on its own line.
                    output += "\n\r" + String.Format("Parameter: {0}, Direction: {1}, Value: {2}",
                                                     par.ParameterName, par.Direction.ToString(),par.Value);
                }
                log.Debug(output);
                return cmd.ExecuteScalar();
            }
            catch (SQLiteException exc)
            {
                // Only SQLiteException is logged here; other exceptions pass up unlogged. A bare
                // throw keeps the original stack trace.
                log.Error("ExecuteScalar", exc);
                throw;
            }
        }

        public SQLiteDataReader ExecuteReader(string query)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(query, con))
            {
                return ExecuteReader(cmd);
            }
        }

        public SQLiteDataReader ExecuteReader(SQLiteCommand cmd)
        {
            return ExecuteReader(cmd, new List<SQLiteParameter>());
        }

        public SQLiteDataReader ExecuteReader(string query, IList<SQLiteParameter> parameters)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(query, con))
            {
                return ExecuteReader(cmd, parameters);
            }
        }

        /// <summary>
        /// The returned reader is the caller's to close.
        /// </summary>
        public SQLiteDataReader ExecuteReader(SQLiteCommand cmd, IList<SQLiteParameter> parameters)
        {
            try
            {
                cmd.Connection = con;
                if (transactionEnabled)
                {
                    cmd.Transaction = trans;
                }

                string output = String.Format("Reader Text: {0}", cmd.CommandText);
                foreach (SQLiteParameter par in parameters)
                {
                    cmd.Parameters.Add(par);
                }

                foreach (SQLiteParameter par in cmd.Parameters)
                {
                    output += "\n\r" + String.Format("Parameter: {0}, Direction: {1}, Value: {2}",
                                                     par.ParameterName, par.Direction.ToString(), par.Value);
                }
                log.Debug(output);

                return cmd.ExecuteReader();
            }
            catch (SQLiteException exc)
            {
                log.Error("ExecuteReader", exc);
                throw;
            }
        }

        public int ExecuteNonQuery(string query)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(query, con))
            {
                return ExecuteNonQuery(cmd);
            }
        }

        public int ExecuteNonQuery(SQLiteCommand cmd)
        {
            return ExecuteNonQuery(cmd, new List<SQLiteParameter>());
        }

        public int ExecuteNonQuery(string query, IList<SQLiteParameter> parameters)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(query, con))
            {
                return ExecuteNonQuery(cmd, parameters);
            }
        }

        /// <summary>
        /// Returns the row count that the command's ExecuteNonQuery reports.
        /// </summary>
        public int ExecuteNonQuery(SQLiteCommand cmd, IList<SQLiteParameter> parameters)
        {
            try
            {
                cmd.Connection = con;
                if (transactionEnabled)
                {
                    cmd.Transaction = trans;
                }

                string output = String.Format("NonQuery Text: {0}", cmd.CommandText);
                foreach (SQLiteParameter par in parameters)
                {
                    cmd.Parameters.Add(par);
                }

                foreach (SQLiteParameter par in cmd.Parameters)
                {
                    output += "\n\r" + String.Format("Parameter: {0}, Direction: {1}, Value: {2}",
                                                     par.ParameterName, par.Direction.ToString(), par.Value);
                }
                log.Debug(output);
                return cmd.ExecuteNonQuery();
            }
            catch (SQLiteException exc)
            {
                log.Error("ExecuteNonQuery", exc);
                throw;
            }
        }


        /// <summary>
        /// Runs only when Dispose was not called, and releases nothing itself.
        /// </summary>
        ~AbstractLiteConnectionDAO()
        {
            log.Info("ConnectionDAO: Destructor");
            Dispose(false);
        }

        /// <summary>
        /// Dispose of resources.
        /// </summary>
        public void Dispose()
        {
            log.Info("ConnectionDAO: Dispose");
            Dispose(true);
            // Take this object off the finalization queue to prevent finalization code for this object from executing a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Determines what resources should be disposed of.
        /// </summary>
        /// <param name="disposeManagedResources">Whether managed resources should be disposed of or not.</param>
        protected virtual void Dispose(bool disposeManagedResources)
        {
            // process only if mananged and unmanaged resources have
            // not been disposed of.
            if (!disposed)
            {
                // Dispose(true) releases trans and con; Dispose(false), from the finalizer, only
                // sets the flag.
                Trace.WriteLine("ConnectionDAO: Resources not disposed");
                if (disposeManagedResources)
                {
                    // release managed resources here
                    Trace.WriteLine("ClassBeingTested: Disposing managed resources");
                    // An open transaction at this point is only logged, then disposed below
                    // without a commit.
                    if (transactionEnabled)
                    {
                        log.Debug("Transaction Not Committed at dispose");
                    }
                    if (trans != null)
                    {
                        // The transaction goes first because it belongs to the connection disposed
                        // next.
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

                // Set whether or not managed resources were released.
                disposed = true;
            }
            else
            {
                Trace.WriteLine("ConnectionDAO: Resources already disposed");
            }
        }
    }
}
