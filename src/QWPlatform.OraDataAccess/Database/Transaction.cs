/*
 * Runs one Oracle transaction on a connection that belongs to this object and is built from the
 * string given to the constructor. BeginTrans opens the connection, starts the transaction,
 * records the caller's stack trace and starts a one-second watchdog timer. Commit, Rollback,
 * Rollback(pointName) and any SavePoint failure all end in Dispose. Rollback(pointName, false) can
 * leave the transaction open. Dispose releases the transaction, closes the connection, stops the
 * timer and clears the ID. The rollbacks and Dispose share one lock object, which they hold while
 * the timer callback may call Dispose from another thread.
 */
using QWPlatform.DataIntface;
using Oracle.DataAccess.Client;
using System;
using QWPlatform.SystemLibrary;
using QWPlatform.DataIntface.Database;

namespace QWPlatform.OraDataAccess.Database
{
    [Serializable]
    public class Transaction : ITransaction,IDisposable
    {
        /// <summary>
        /// Null until BeginTrans runs; Commit, every rollback and SavePoint check for null, so
        /// calling them first does nothing except run Dispose.
        /// </summary>
        private OracleTransaction trans = null;
        /// <summary>
        /// Opened in BeginTrans and closed only in Dispose, and then only if it is still in the
        /// Open state.
        /// </summary>
        private OracleConnection transConnection;
        string transID = string.Empty;
        string pointName = string.Empty;
        string _conStr = null;
        /// <summary>
        /// Held by the rollbacks and by Dispose, so a watchdog tick that disposes cannot interleave
        /// with a rollback in progress.
        /// </summary>
        object locker = new object();
        System.Threading.Timer _timer;
        string trace = string.Empty;
        /// <summary>
        /// Seconds left before the watchdog disposes an open transaction; decremented once per
        /// timer tick.
        /// </summary>
        int remainTime = 300;

        #region construct methods
        /// <summary>
        /// Needs the string constructor, because the parameterless one leaves the connection string
        /// null; returns this so calls can be chained.
        /// </summary>
        public ITransaction BeginTrans()
        {
            transID = Guid.NewGuid().ToString();
            transConnection = new OracleConnection(_conStr);
            DBConnectionProvider.Open(transConnection);
            trans = transConnection.BeginTransaction();
            trace = Environment.StackTrace;
            // The due time is 0 and the period is 1000 ms, so the first tick fires at once (300 to
            // 299) and the tick at about 299 s brings it to 0, which disposes the transaction and
            // logs the recorded stack.
            _timer = new System.Threading.Timer((p) =>
              {
                  remainTime--;
                  if (remainTime <= 0)
                  {
                      Dispose();
                      LogManager.Logger.Instance.Warn("事务已达到最大时间300s,未被提交，系统将自动释放该事务资源, 调用堆栈:\r\n" + trace);
                  }
              }
            , null, 0, 1000);
            return this;
        }

        public void CommitTrans()
        {

            try
            {
                trans?.Commit();
            }
            catch (Exception e)
            {
                LogManager.Logger.Instance.Error("提交事务错误", e);
                throw e;
            }
            finally
            {
                // Runs whether or not the commit succeeds, so a failed commit also releases the
                // connection and timer before the exception reaches the caller.
                Dispose();
            }
        }

         /// 回滚 
         /// <summary>
         /// 回滚
         /// </summary>
        public void Rollback()
        {
            try
            {
                lock (locker)
                {
                    if (trans != null)
                        trans.Rollback();
                }
            }
            catch (Exception e)
            {
                LogManager.Logger.Instance.Error("回滚事务错误", e);
                throw e;
            }
            finally
            {
                Dispose();
            }
        }
        /// <summary>
        /// An empty or null point name rolls back the whole transaction. Either way Dispose
        /// follows, so rolling back to a savepoint still ends this transaction.
        /// </summary>
        public void Rollback(string pointName)
        {
            try
            {
                lock (locker)
                {
                    if (trans != null)
                        if (!String.IsNullOrEmpty(pointName))
                            trans.Rollback(pointName);
                        else
                            trans.Rollback();
                }
            }
            catch (Exception e)
            {
                LogManager.Logger.Instance.Error("回滚事务错误", e);
                throw e;
            }
            finally
            {
                Dispose();
            }
        }

         /// rollback特性	
         /// <summary>
         /// rollback特性	
         /// </summary>
        public void Rollback(string pointName, bool isDispose)
        {
            try
            {
                lock (locker)
                {
                    if (trans != null)
                        if (!String.IsNullOrEmpty(pointName))
                            trans.Rollback(pointName);
                        else
                            trans.Rollback();
                }
            }
            catch (Exception e)
            {
                LogManager.Logger.Instance.Error("回滚事务错误", e);
                throw e;
            }
            finally
            {
                // With isDispose false, the transaction and connection stay open, so work can
                // continue after rolling back to a savepoint.
                if (isDispose)
                {
                    Dispose();
                }
            }
        }

         /// 设置puporint指向
         ///	<summary>	
         /// 设置puporint指向
         ///	</summary>					

        public void SavePoint(string pointName)
        {
            try
            {
                // Stored before Save runs, so PointName reflects the requested name even if saving
                // fails.
                this.pointName = pointName;
                trans?.Save(pointName);
            }
            catch (Exception e)
            {
                // A failed savepoint ends the whole transaction before the exception is rethrown.
                Dispose();
                LogManager.Logger.Instance.Error("保存事务错误", e);
                throw e;
            }

        }



        #endregion

        #region property methods

         /// Trans属性
         ///	<summary>	
         /// 表示事务
         ///	</summary>
        public System.Data.IDbTransaction TransObject
        {
            // Null before BeginTrans; after Dispose it still returns the disposed transaction
            // object.
            get { return trans; }
        }




         /// SQL事务构造函数
         ///	<summary>	
         /// SQL事务构造函数
         ///	</summary>
        public Transaction()
        {

        }

         /// SQL事务构造函数
         ///	<summary>	
         /// 表示传递一个SQL连接字符串
         ///	</summary>
        public Transaction(string ConStr)
        {
            _conStr = ConStr;
        }

         /// 获取事务ID
         ///	<summary>	
         /// 获取事务ID
         ///	</summary>
        public string TransID
        {
            get
            {
                // Empty before BeginTrans and again after Dispose, so an empty ID marks a
                // transaction that is not running.
                return transID;
            }
        }

         /// 保存点
         ///	<summary>	
         /// 保存点名称
         ///	</summary>
        public string PointName
        {
            get
            {
                return pointName;
            }
        }

         /// 事务结构函数
         ///	<summary>	
         /// 事务结构函数
         ///	</summary>
        public void Dispose()
        {
            try
            {
                lock (locker)
                {
                    if (trans != null)
                        trans.Dispose();
                    // The state check means a connection that is not Open is neither closed nor
                    // disposed here.
                    if (transConnection != null && transConnection.State == System.Data.ConnectionState.Open)
                    {
                        transConnection.Close();
                        transConnection.Dispose();
                    }
                    _timer?.Dispose();
                }
                transID = string.Empty;
            }
            catch (Exception ex)
            {
                // Errors during release are logged and swallowed, so Commit and Rollback rethrow
                // only their own errors.
                LogManager.Logger.Instance.Error("在释放事务过程中错误", ex);
            }
        }
        #endregion
    }
}
