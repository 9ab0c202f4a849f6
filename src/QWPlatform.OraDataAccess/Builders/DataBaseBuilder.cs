/*
 * Lists the connected user's tables, views, procedures, packages and columns, and keeps an
 * application-side copy of the database clock. A static background loop advances that clock by one
 * second per second and resynchronises it from sysdate once a minute through the most recently
 * constructed instance. RegisterDependencyTable wires up Oracle change notification: query ids are
 * stored per connection string and table, notifications reach subscribers of one shared static
 * event, and a minute timer re-registers tables whose registration has vanished. The clock and the
 * listener check share one lock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using Oracle.DataAccess.Client;
using QWPlatform.DataIntface;
using QWPlatform.OraDataAccess.Provider;
using QWPlatform.DataIntface.Database;
using QWPlatform.DataIntface.Builders;
using QWPlatform.SystemLibrary;
using QWPlatform.SystemLibrary.LogManager;

using QWPlatform.DataIntface.Entity;

namespace QWPlatform.OraDataAccess.Builders
{    
    /// <summary>
    /// 数据库构造器,一些数据库的基础操作
    /// </summary>
    [Serializable]
    public class DataBaseBuilder : BuilderBase, IDataBaseBuilder, IDisposable
    {
        /// <summary>
        /// Only the first instance ever built reads sysdate here, so GetDateTime stops returning
        /// DateTime.MinValue. Each instance then becomes utilsBuilder, the one used for later
        /// resyncs.
        /// </summary>
        public DataBaseBuilder() 
        {
            if (utilsBuilder == null)
            {
                SetDBTimeToApp();
            }
            utilsBuilder = this;
        }

        /// <summary>
        /// Runs once per process and queues a loop that never ends. Each second adds one second to
        /// _dbtime under the lock. When that lands on second 0, for example 10:15:59 becoming
        /// 10:16:00, the clock is re-read from the database, so drift is corrected about once a
        /// minute.
        /// </summary>
        static DataBaseBuilder()
        {
            //开启线程定时同步数据库时间到当地应用
            ThreadPool.QueueUserWorkItem((state) => {
                while (true)
                {
                    Thread.Sleep(new TimeSpan(0, 0, 1));
                    lock (locker)
                    {
                        _dbtime = _dbtime.AddSeconds(1);
                    }
                    
                    if (_dbtime.Second == 0 && utilsBuilder != null)
                    {
                        utilsBuilder.SetDBTimeToApp();
                    }                    
                }
            });          
        }

        /// <summary>
        /// The provider is set before the time sync because SetDBTimeToApp queries through it.
        /// </summary>
        public DataBaseBuilder(string conStr)
        {
            oracleProvider = new OracleProvider();
            oracleProvider.DBConnectionString = conStr;

            if (utilsBuilder == null)
            {
                SetDBTimeToApp();
            }

            utilsBuilder = this;
        }
        
        ///<summary>
        ///表数据更新时执行的事件
        ///DependencyEventArgs, Rowid,Infotype=([Insert][Update][Delete][Truncate]),SourceType.ToString(),
        ///</summary>
        private static event OnTableChangeEventHandler DoTableChange;

        /// <summary>
        /// Handlers added through any instance join the one static event, so they hear changes to
        /// every registered table.
        /// </summary>
        event OnTableChangeEventHandler IDataBaseBuilder.OnTableChangeEvent
        {
            add { DoTableChange += value;}
            remove { DoTableChange -= value; }
        }

        public bool OpenDataBase()
        {
            return OracleHelper.OpenDatabase(this.oracleProvider.DBConnectionString);
        }

        /// <summary>
        /// {0} takes an object type such as TABLE or VIEW. The owner subquery limits rows to the
        /// connected user's schema, and results are sorted by name.
        /// </summary>
        private string sqlText = "Select OBJECT_Name as 表名, CREATED as 创建日期, LAST_DDL_TIME as 上次修改日期 From All_Objects o " +
            " Where o.Owner In (Select User From Dual) And o.Object_Type In ('{0}') Order By o.Object_Name";


        /// <summary>
        /// Guards _dbtime and the listener check, so the clock tick never runs during a check.
        /// </summary>
        private static readonly object locker = new object();

        public DateTime GetDateTime
        {
            get
            {
                return _dbtime;
            }
        }

        /// <summary>
        /// A null or DBNull result leaves the clock unchanged. Any failure, including the
        /// DataAccessException from ExecuteScalar, is only logged, so constructors and the clock
        /// loop never throw from here.
        /// </summary>
        private void SetDBTimeToApp()
        {
            try
            {
                object obj = ExecuteScalar("select sysdate from dual", null);
                if (obj != null && !(obj is DBNull))
                {
                    lock (locker)
                    {
                        _dbtime = (DateTime)obj;
                    }
                }

            }
            catch (Exception exp)
            {
                LogManager.Logger.Instance.Warn("同步DB时间出错", exp);
            }
        }
        
        private object ExecuteScalar(string sql, OracleParameter[] parameters)
        {
            try
            {
                return OracleHelper.ExecuteScalar(oracleProvider.DBConnectionString, CommandType.Text, sql, parameters);
            }
            catch (Exception exp)
            {
                throw new DataAccessException("执行查询数据异常", sql, exp);
            }
            finally
            {
                this.Dispose();
            }
        }

        #region 通知监听功能
        private static Dictionary<string, int> queryids = new Dictionary<string, int>();
        //自动检查数据库注册状态
        private static System.Threading.Timer _autoCheckListener;
        //数据库时间
        private static DateTime _dbtime = DateTime.MinValue;
        //是否注册了事件
        private static bool IsRegEvent = false;
        /// <summary>
        /// The clock loop calls SetDBTimeToApp on this, the newest instance.
        /// </summary>
        private static DataBaseBuilder utilsBuilder = null;

        public bool RegisterDependencyTable(string regTabName)
        {
            try
            {
                // The handler and timer are set up once per process, however many tables register.
                if (!IsRegEvent)
                {
                    IsRegEvent = true;
                    OracleHelper.OnTableChange += new EventHandler(OracleHelper_OnTableChange);
                    // The single-argument Timer starts disabled, so the callback cannot touch
                    // _autoCheckListener before it is assigned. The Change call below starts it.
                    _autoCheckListener = new System.Threading.Timer((obj) =>
                    {
                        // Parks the timer while checking so a slow check cannot overlap the next
                        // tick. The finally block restores the 60-second period even if the check
                        // throws.
                        _autoCheckListener.Change(int.MaxValue, int.MaxValue);
                        try
                        {
                            TimeCallBack_CheckListener();
                        }
                        catch (Exception exp)
                        {
                            LogManager.Logger.Instance.Error("定时检查监听表错误", exp);
                        }
                        finally
                        {
                            _autoCheckListener.Change(60000, 60000);
                        }
                    });
                    _autoCheckListener.Change(60000, 60000);
                }

                string key = oracleProvider.DBConnectionString + "|" + regTabName;

                // Registration happens before the map check, so registering the same table again
                // still calls OracleHelper but returns false and keeps the first stored id. An id
                // of 0 or less also returns false. Only OracleException becomes false; other
                // errors propagate.
                int queryid = OracleHelper.RegisterDependencyTable(oracleProvider.DBConnectionString, regTabName, false);
                if (!queryids.ContainsKey(key) && queryid > 0)
                {
                    queryids.Add(key, queryid);
                    return true;
                }
                return false;
            }
            catch (OracleException exp)
            {
                LogManager.Logger.Instance.Error("注册监听表错误", exp);
                return false;
            }


        }

        /// <summary>
        /// Arguments that are not OracleNotificationEventArgs are ignored, and the sender must be
        /// an OracleDependency or the cast throws. The table, rowid and change type come from the
        /// notification, and the change is logged even when nobody subscribes.
        /// </summary>
        private void OracleHelper_OnTableChange(object sender, EventArgs e)
        {
            OracleNotificationEventArgs oneArg = e as OracleNotificationEventArgs;
            if (oneArg != null)
            {
                DataTable dt = oneArg.Details;
                string resName = dt.GetValueByName<string>("ResourceName");
                string rowid = dt.GetValueByName<string>("Rowid");
                DependencyEventArgs arg = new DependencyEventArgs(resName, rowid, oneArg.Info, ((OracleDependency)sender).DataSource);
                if (DoTableChange != null) DoTableChange(sender, arg);
                Logger.Instance.Info(string.Format("表数据变更:{0},事件注册:{1},类型：{2}", resName, DoTableChange != null, arg.DoType.ToString()));
            }
        }

        /// <summary>
        /// The local entry is removed first so the minute check stops re-registering the table.
        /// OracleHelper is asked to unregister even if no entry existed.
        /// </summary>
        public bool UnRegisterDependencyTable(string regTabName)
        {
            string key = oracleProvider.DBConnectionString + "|" + regTabName;
            if (queryids.ContainsKey(key))
            {
                queryids.Remove(key);
            }

            return OracleHelper.UnRegisterDependencyTable(oracleProvider.DBConnectionString, regTabName);
        }

        private void TimeCallBack_CheckListener()
        {
            lock (locker)
            {
                if (queryids.Count > 0)
                {
                    // Keys are copied because CheckDBListenerByQueryId may assign queryids[key],
                    // and changing a Dictionary while enumerating its Keys throws.
                    List<string> keys = new List<string>();
                    foreach (var key in queryids.Keys)
                    {
                        keys.Add(key);
                    }

                    foreach (var key in keys)
                    {
                        int queryid = queryids[key];
                        string[] strs = key.Split('|');
                        // A connection string or table name containing '|' splits into more than
                        // two parts, so that entry is skipped.
                        if (strs.Length == 2)
                        {
                            string conStr = strs[0];
                            string regTabName = strs[1];
                            CheckDBListenerByQueryId(conStr, regTabName, queryid);
                        }

                    }
                }
            }
        }

        private void CheckDBListenerByQueryId(string conStr, string regTabName, int queryid)
        {
            string sql = string.Format("select regid from DBA_CQ_NOTIFICATION_QUERIES where QueryID={0}", queryid);
            object status_id = OracleHelper.ExecuteScalar(conStr, CommandType.Text, sql);

            // A null regid means the registration is gone, so the table is re-registered with the
            // flag set to true. A positive new id replaces the stored one; otherwise the old id is
            // kept and a warning is logged.
            if (status_id == null)//注册失灵
            {
                string key = conStr + "|" + regTabName;
                int queryid_n = OracleHelper.RegisterDependencyTable(conStr, regTabName, true);
                if (queryid_n > 0)
                {
                    queryids[key] = queryid_n;
                    LogManager.Logger.Instance.Warn("重新注册表:[" + regTabName + "]监听成功，QueryID:" + queryid_n);
                }
                else
                {
                    LogManager.Logger.Instance.Warn("数据表:[" + regTabName + "]已被其它应用监听，无法再次注册，当前查询ID：" + queryid);
                }
            }
        }
        #endregion


        #region IDataBaseBuilder成员 基础查询功能

        public DataTable GetALLTables()
        {
            DataSet ds = OracleHelper.ExecuteDataset(oracleProvider.DBConnectionString, CommandType.Text, string.Format(sqlText, "TABLE"));
            // Returns null when the dataset has no table. The views, procedures and packages
            // listings follow the same pattern.
            return ds.Tables.Count > 0 ? ds.Tables[0] : null;
        }

        public DataTable GetAllViews()
        {
            DataSet ds = OracleHelper.ExecuteDataset(oracleProvider.DBConnectionString, CommandType.Text, string.Format(sqlText, "VIEW"));
            return ds.Tables.Count > 0 ? ds.Tables[0] : null;
        }


        public DataTable GetAllProcs()
        {
            DataSet ds = OracleHelper.ExecuteDataset(oracleProvider.DBConnectionString, CommandType.Text, string.Format(sqlText, "PROCEDURE"));

            return ds.Tables.Count > 0 ? ds.Tables[0] : null;
        }

        //获取Package中的所有存储过程
        public List<string> GetAllProcsIncodePackage()
        {
            var list=new List<string>();
            // Yields PACKAGE.PROCEDURE names for the user's packaged procedures. The result is an
            // empty list, not null, when none exist.
            string sql = @"select Object_Name||'.'||procedure_name as 名称 from User_Procedures where procedure_name is not null and object_type = 'PACKAGE' ";
            DataSet ds = OracleHelper.ExecuteDataset(oracleProvider.DBConnectionString, CommandType.Text, sql);

            if (ds != null && ds.Tables.Count > 0)
            {
                DataTable dt= ds.Tables[0];
                if (dt != null)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        string v = dr.GetValueByName<string>("名称");
                        list.Add(v);
                    }
                }
            }
            return list;
        }

        public DataTable GetPackages()
        {
            DataSet ds = OracleHelper.ExecuteDataset(oracleProvider.DBConnectionString, CommandType.Text, string.Format(sqlText, "PACKAGE"));
            return ds.Tables.Count > 0 ? ds.Tables[0] : null;
        }

        public DataTable GetColumnByTabName(string tabName)
        {
            // The name is compared with = against the data dictionary, so it must match the stored
            // case, usually upper case. The (+) outer join keeps columns without comments, and
            // rows follow column order.
            string sql = "SELECT t.Column_Name as 字段名 " +
                   "FROM   User_Tab_Columns t,  User_Col_Comments c " +
                " WHERE t.Table_Name = c.Table_Name(+)" +
                " AND t.Column_Name = c.Column_Name(+)" +
                " AND t.Table_Name = :tabName " +
                " ORDER BY t.Column_Id";

            OracleParameter[] paras = new OracleParameter[] { new OracleParameter(":tabName", tabName) };

            try
            {
                DataSet ds = OracleHelper.ExecuteDataset(oracleProvider.DBConnectionString, CommandType.Text, sql, paras);
                return ds.Tables.Count > 0 ? ds.Tables[0] : null;
            }
            catch (Exception exp)
            {
                throw new DataAccessException("执行查询数据异常", sql, exp);
            }
            finally
            {
                this.Dispose();
            }
        }

        public IDataParameter CreateParameter()
        {
            return new OracleParameter();
        }

        public IDataParameter CreateParameter(string name, object value)
        {
            return new OracleParameter(name, value);
        }

        //获取存储过程参数
        public IDataParameter[] GetProcedureParameter(string spName)
        {            
            return OracleProviderParameterCache.GetSpParameterSet(oracleProvider.DBConnectionString, spName);
        }
        #endregion
    }
}
