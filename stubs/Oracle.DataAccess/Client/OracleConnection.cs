// Stand-in for ODP.NET (Oracle.DataAccess.Client) over PostgreSQL through Npgsql:
// the connection, its transaction and the exception that carries PostgreSQL's errors.
using System;
using System.Data;
using System.Data.Common;
using Npgsql;

namespace Oracle.DataAccess.Client
{
    public sealed class OracleConnection : DbConnection, ICloneable
    {
        private string connectionString;

        internal NpgsqlConnection Inner { get; private set; }

        /// <summary>The transaction begun on this connection and not yet ended; commands run inside it.</summary>
        internal OracleTransaction ActiveTransaction { get; set; }

        public OracleConnection() : this(string.Empty) { }

        public OracleConnection(string connectionString)
        {
            this.connectionString = connectionString;
            Inner = new NpgsqlConnection(connectionString);
        }

        public override string ConnectionString
        {
            get { return connectionString; }
            set { connectionString = value; Inner.ConnectionString = value; }
        }

        public override string Database => Inner.Database;

        public override string DataSource => Inner.Host + ":" + Inner.Port + "/" + Inner.Database;

        public override string ServerVersion => Inner.ServerVersion;

        public override ConnectionState State => Inner.State;

        public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);

        public override void Open() => OracleException.Wrap(() => { Inner.Open(); return 0; });

        public override void Close()
        {
            ActiveTransaction = null;
            Inner.Close();
        }

        public new OracleTransaction BeginTransaction()
        {
            ActiveTransaction = new OracleTransaction(this, OracleException.Wrap(() => Inner.BeginTransaction()));
            return ActiveTransaction;
        }

        /// <summary>
        /// The isolation level is ignored here and PostgreSQL's default applies, whereas ODP.NET
        /// applies the requested level.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => BeginTransaction();

        /// <summary>
        /// CreateCommand throws NotSupportedException in this stub, while ODP.NET returns a new
        /// OracleCommand bound to the connection.
        /// </summary>
        protected override DbCommand CreateDbCommand() => throw new NotSupportedException("use new OracleCommand(text, connection)");

        public object Clone() => new OracleConnection(connectionString);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
                Inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    public sealed class OracleTransaction : DbTransaction
    {
        private readonly OracleConnection connection;
        private readonly NpgsqlTransaction inner;

        internal NpgsqlTransaction Inner => inner;

        internal OracleTransaction(OracleConnection connection, NpgsqlTransaction inner)
        {
            this.connection = connection;
            this.inner = inner;
        }

        public new OracleConnection Connection => connection;

        protected override DbConnection DbConnection => connection;

        public override IsolationLevel IsolationLevel => inner.IsolationLevel;

        public override void Commit() => End(inner.Commit);

        public override void Rollback() => End(inner.Rollback);

        public override void Rollback(string savepointName) => OracleException.Wrap(() => { inner.Rollback(savepointName); return 0; });

        public override void Save(string savepointName) => OracleException.Wrap(() => { inner.Save(savepointName); return 0; });

        private void End(Action action)
        {
            connection.ActiveTransaction = null;
            OracleException.Wrap(() => { action(); return 0; });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (connection.ActiveTransaction == this)
                {
                    connection.ActiveTransaction = null;
                }
                inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Unlike ODP.NET's OracleException, this one carries no Number or Errors, only the PostgreSQL
    /// message and the inner exception.
    /// </summary>
    public sealed class OracleException : DbException
    {
        private OracleException(string message, Exception inner) : base(message, inner) { }

        /// <summary>Runs a call on PostgreSQL and hands its errors on as OracleException.</summary>
        internal static T Wrap<T>(Func<T> call)
        {
            try
            {
                return call();
            }
            catch (NpgsqlException ex)
            {
                throw new OracleException(ex.Message, ex);
            }
        }
    }
}
