/*
 * Helpers that build SQL fragments from column names, read typed values from DataRows and
 * DataTables, and hash strings or object contents with MD5. The fragment helpers join names with a
 * separator and a parameter prefix; ObjectToMD5 first turns parameters, dictionaries and sequences
 * into text recursively, so objects whose contents describe alike hash alike.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace QWPlatform.SystemLibrary
{
    /// <summary>
    /// 集合与数据表的扩展方法
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// 以分隔符连接各项,每项可加前缀(如参数符号":")
        /// </summary>
        public static string ToSplitString(this IEnumerable<string> list, string split, string prefix = "")
        {
            // E.g. ["ID", "NAME"] with "," and ":" gives ":ID,:NAME"; an empty list gives an empty
            // string.
            return string.Join(split, list.Select(item => prefix + item));
        }

        /// <summary>
        /// 生成条件串:列=:列
        /// </summary>
        public static string ToWhereString(this IEnumerable<string> keys, string split, string prefix)
        {
            return keys.ToWhereString(null, split, prefix);
        }

        /// <summary>
        /// 生成条件串:列=:列,同时出现在更新列中的条件列绑定为:列_1
        /// </summary>
        public static string ToWhereString(this IEnumerable<string> keys, List<string> setColumns, string split, string prefix)
        {
            // E.g. keys ["ID"], setColumns ["ID", "PRICE"], " AND ", ":" gives "ID=:ID_1", so the
            // condition's parameter stays apart from the :ID a SET clause would bind.
            return string.Join(split, keys.Select(key =>
                key + "=" + prefix + key + (setColumns != null && setColumns.Contains(key) ? "_1" : string.Empty)));
        }

        /// <summary>
        /// 生成更新串:列=:列
        /// </summary>
        public static string ToUpdateSetString(this IEnumerable<string> keys, string split, string prefix)
        {
            // Same form as a condition: ["NAME", "PRICE"] with "," and ":" gives
            // "NAME=:NAME,PRICE=:PRICE".
            return keys.ToWhereString(null, split, prefix);
        }

        /// <summary>
        /// 按列名取值,空值返回类型默认值
        /// </summary>
        public static T GetValueByName<T>(this DataRow row, string name)
        {
            // An unknown column name makes the DataRow indexer throw ArgumentException rather than
            // return the default.
            object value = row[name];
            if (value == null || value == DBNull.Value)
            {
                return default(T);
            }
            if (value is T)
            {
                return (T)value;
            }
            // E.g. a decimal 99 read as int becomes 99; a value Convert cannot change to T throws
            // InvalidCastException or FormatException.
            return (T)Convert.ChangeType(value, typeof(T));
        }

        /// <summary>
        /// 按列名取第一行的值,无行时返回类型默认值
        /// </summary>
        public static T GetValueByName<T>(this DataTable table, string name)
        {
            if (table == null || table.Rows.Count == 0)
            {
                return default(T);
            }
            return table.Rows[0].GetValueByName<T>(name);
        }
    }
}

namespace QWPlatform.SystemLibrary.Utils
{
    /// <summary>
    /// 字符串工具
    /// </summary>
    public static class Strings
    {
        /// <summary>
        /// 字符串的MD5(32位小写十六进制)
        /// </summary>
        public static string MD5(string text)
        {
            // Null is hashed as an empty string, so MD5(null) and MD5("") match.
            byte[] hash = System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty));
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>
        /// 对象内容的MD5:集合按各项,参数按名称与值
        /// </summary>
        public static string ObjectToMD5(object obj)
        {
            return MD5(Describe(obj));
        }

        private static string Describe(object obj)
        {
            // Order matters: parameters and dictionaries are caught before the general IEnumerable
            // branch, and strings are kept out of it because a string is itself a sequence of
            // chars. E.g. new object[] { 1, "x", null } gives "[1,x,]", since Convert.ToString
            // turns null into an empty string.
            if (obj is IDataParameter parameter)
            {
                return parameter.ParameterName + "=" + Describe(parameter.Value);
            }
            if (obj is DictionaryEntry entry)
            {
                return Describe(entry.Key) + ":" + Describe(entry.Value);
            }
            if (obj is IDictionary dictionary)
            {
                return Describe(dictionary.Cast<DictionaryEntry>());
            }
            if (obj is IEnumerable items && !(obj is string))
            {
                return "[" + string.Join(",", items.Cast<object>().Select(Describe)) + "]";
            }
            return Convert.ToString(obj);
        }
    }
}
