// Stand-in for ODP.NET (Oracle.DataAccess.Types) over PostgreSQL through Npgsql:
// the values that OUT parameters of stored procedures hand back.
using System;
using System.Data;
using System.Globalization;
using Oracle.DataAccess.Client;

namespace Oracle.DataAccess.Types
{
    /// <summary>
    /// ODP.NET's OracleDecimal, OracleString, OracleDate and OracleBinary are structs, but here
    /// they are classes built on this base, so a variable of one of them can itself be null.
    /// </summary>
    public abstract class OracleValue<T>
    {
        private readonly T value;

        protected OracleValue(T value)
        {
            this.value = value;
            IsNull = value == null;
        }

        public bool IsNull { get; private set; }

        public T Value
        {
            get
            {
                if (IsNull) throw new InvalidOperationException("value is null");
                return value;
            }
        }

        public override string ToString() => IsNull ? "null" : Convert.ToString(value, CultureInfo.CurrentCulture);
    }

    public sealed class OracleDecimal : OracleValue<decimal?>
    {
        public OracleDecimal(decimal? value) : base(value) { }
    }

    public sealed class OracleString : OracleValue<string>
    {
        public OracleString(string value) : base(value) { }
    }

    public sealed class OracleDate : OracleValue<DateTime?>
    {
        public OracleDate(DateTime? value) : base(value) { }
    }

    public sealed class OracleBinary : OracleValue<byte[]>
    {
        public OracleBinary(byte[] value) : base(value) { }
    }

    public sealed class OracleXmlType : OracleValue<string>
    {
        public OracleXmlType(string value) : base(value) { }
    }

    /// <summary>A ref cursor whose rows were fetched inside the call's transaction.</summary>
    public sealed class OracleRefCursor
    {
        private readonly DataTable rows;

        internal OracleRefCursor(DataTable rows)
        {
            this.rows = rows;
        }

        public bool IsNull => rows == null;

        public OracleDataReader GetDataReader() => new OracleDataReader(rows.CreateDataReader());
    }
}
