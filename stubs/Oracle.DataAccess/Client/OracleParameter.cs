// Stand-in for ODP.NET (Oracle.DataAccess.Client) over PostgreSQL through Npgsql:
// parameters, their collection and the Oracle type names.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Npgsql;

namespace Oracle.DataAccess.Client
{
    public enum OracleDbType
    {
        BFile, Blob, Byte, Char, Clob, Date, Decimal, Double, Long, LongRaw, Int16, Int32, Int64,
        IntervalDS, IntervalYM, NClob, NChar, NVarchar2, Raw, RefCursor, Single, TimeStamp,
        TimeStampLTZ, TimeStampTZ, Varchar2, XmlType, BinaryDouble, BinaryFloat
    }

    public sealed class OracleParameter : DbParameter, ICloneable
    {
        public OracleParameter() { }

        public OracleParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public OracleParameter(string parameterName, OracleDbType oraType, ParameterDirection direction)
            : this(parameterName, oraType, 0, null, direction) { }

        public OracleParameter(string parameterName, OracleDbType oraType, int size, object value, ParameterDirection direction)
        {
            ParameterName = parameterName;
            OracleDbType = oraType;
            Size = size;
            Value = value;
            Direction = direction;
        }

        /// <summary>
        /// OracleDbType and DbType are independent properties in this stub, so setting one leaves
        /// the other unchanged; in ODP.NET setting either one also sets the other.
        /// </summary>
        public OracleDbType OracleDbType { get; set; } = OracleDbType.Varchar2;

        public override DbType DbType { get; set; } = DbType.String;
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; } = string.Empty;
        public override int Size { get; set; }
        public override string SourceColumn { get; set; } = string.Empty;
        public override bool SourceColumnNullMapping { get; set; }
        public override object Value { get; set; }

        public override void ResetDbType() => DbType = DbType.String;

        public object Clone() => MemberwiseClone();

        public override string ToString() => ParameterName;

        /// <summary>The name as PostgreSQL sees it: without Oracle's ':' mark.</summary>
        internal string BareName => ParameterName.TrimStart(':');

        internal bool IsOut => Direction == ParameterDirection.Output || Direction == ParameterDirection.ReturnValue;

        internal NpgsqlParameter ToNpgsql() => new NpgsqlParameter(BareName, Value ?? DBNull.Value);
    }

    /// <summary>
    /// This collection is a plain List, unlike ODP.NET's OracleParameterCollection, which derives
    /// from DbParameterCollection.
    /// </summary>
    public sealed class OracleParameterCollection : List<OracleParameter>
    {
        public OracleParameter Add(string parameterName, OracleDbType oraType)
        {
            OracleParameter parameter = new OracleParameter { ParameterName = parameterName, OracleDbType = oraType };
            Add(parameter);
            return parameter;
        }
    }
}
