// Stand-in for ODP.NET (Oracle.DataAccess.Client) over PostgreSQL through Npgsql: change notification.
// Registering puts a row trigger on the table (sys.cq_notify, which calls pg_notify) and a row into
// DBA_CQ_NOTIFICATION_QUERIES; a listening connection raises OnChange for every row changed.
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Npgsql;

namespace Oracle.DataAccess.Client
{
    public delegate void OnChangeEventHandler(object sender, OracleNotificationEventArgs eventArgs);

    public enum OracleNotificationInfo
    {
        Insert, Update, Delete, Truncate, Alter, Drop, Error
    }

    public sealed class OracleNotificationEventArgs : EventArgs
    {
        internal OracleNotificationEventArgs(OracleNotificationInfo info, DataTable details)
        {
            Info = info;
            Details = details;
        }

        public OracleNotificationInfo Info { get; private set; }

        /// <summary>One row a change: ResourceName (OWNER.TABLE), Info, Rowid, QueryId.</summary>
        public DataTable Details { get; private set; }
    }

    public sealed class OracleDependency
    {
        private readonly string connectionString;
        private string tableName;
        private NpgsqlConnection listener;
        private Thread listenThread;
        private volatile bool listening;

        public OracleDependency(OracleCommand cmd)
        {
            cmd.Dependency = this;
            connectionString = cmd.Connection.ConnectionString;
            DataSource = cmd.Connection.DataSource;
        }

        public event OnChangeEventHandler OnChange;

        public string DataSource { get; private set; }

        public ArrayList RegisteredQueryIDs { get; } = new ArrayList();

        /// <summary>Registers the table that the bound command reads, when the command first runs.</summary>
        internal void Register(OracleCommand cmd)
        {
            cmd.Dependency = null;
            // Only the first name after FROM is registered, so other tables a query joins raise
            // nothing here; ODP.NET registers every object the query reads.
            string table = Regex.Match(cmd.CommandText, @"\bFROM\s+([\w.]+)", RegexOptions.IgnoreCase).Groups[1].Value;
            tableName = table.Split('.').Last().ToUpper();
            new NpgsqlCommand("CREATE OR REPLACE TRIGGER oracle_cq_notify AFTER INSERT OR UPDATE OR DELETE ON " + table
                + " FOR EACH ROW EXECUTE FUNCTION sys.cq_notify()", cmd.Connection.Inner).ExecuteNonQuery();
            NpgsqlCommand insert = new NpgsqlCommand("INSERT INTO sys.dba_cq_notification_queries(querytext, table_name)"
                + " VALUES (@text, @table) RETURNING queryid", cmd.Connection.Inner);
            insert.Parameters.AddWithValue("text", cmd.CommandText);
            insert.Parameters.AddWithValue("table", tableName);
            RegisteredQueryIDs.Add(insert.ExecuteScalar());

            listener = new NpgsqlConnection(connectionString);
            listener.Open();
            listener.Notification += (sender, e) => Notified(e.Payload);
            new NpgsqlCommand("LISTEN oracle_cq", listener).ExecuteNonQuery();
            listening = true;
            listenThread = new Thread(Listen) { IsBackground = true };
            listenThread.Start();
        }

        private void Listen()
        {
            try
            {
                while (listening)
                {
                    listener.Wait(200);
                }
            }
            catch (NpgsqlException)
            {
                listening = false;
            }
        }

        /// <summary>Payload TABLE|OWNER.TABLE|operation|rowid, as sys.cq_notify sends it.</summary>
        private void Notified(string payload)
        {
            string[] parts = payload.Split('|');
            if (parts[0] != tableName)
            {
                return;
            }
            OracleNotificationInfo info = (OracleNotificationInfo)Enum.Parse(typeof(OracleNotificationInfo), parts[2], true);
            DataTable details = new DataTable();
            details.Columns.Add("ResourceName");
            details.Columns.Add("Info", typeof(OracleNotificationInfo));
            details.Columns.Add("Rowid");
            details.Columns.Add("QueryId", typeof(int));
            details.Rows.Add(parts[1], info, parts[3], RegisteredQueryIDs[0]);
            OnChange?.Invoke(this, new OracleNotificationEventArgs(info, details));
        }

        public void RemoveRegistration(OracleConnection connection)
        {
            NpgsqlCommand delete = new NpgsqlCommand("DELETE FROM sys.dba_cq_notification_queries WHERE queryid = ANY(@ids)", connection.Inner);
            delete.Parameters.AddWithValue("ids", RegisteredQueryIDs.Cast<int>().ToArray());
            OracleException.Wrap(delete.ExecuteNonQuery);
            RegisteredQueryIDs.Clear();
            listening = false;
            listenThread?.Join();
            listener?.Dispose();
        }
    }
}
