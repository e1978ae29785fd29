using System;
using System.Collections.Generic;
using SQLite;
using Torritix.Remediation.SQLiteWrapper.Interfaces;

namespace Torritix.Remediation.SQLiteWrapper.Implementations
{
    /// <summary>
    /// Manages one SQLite database file over a single sqlite-net connection.
    /// </summary>
    public sealed class SQLiteDbMgr : ISQLiteDbMgr
    {
        private readonly SQLiteConnection Connection;

        /// <summary>
        /// Opens, or creates, the database file at the given path.
        /// </summary>
        /// <param name="databasePath">path of the database file</param>
        public SQLiteDbMgr(string databasePath)
        {
            Connection = new SQLiteConnection(databasePath);
        }

        /// <inheritdoc />
        public void CreateTable<T>()
        {
            Connection.CreateTable<T>();
        }

        /// <inheritdoc />
        public List<SQLiteConnection.ColumnInfo> GetTableInfo(string tableName)
        {
            return Connection.GetTableInfo(tableName);
        }

        /// <inheritdoc />
        public bool IntegrityCheck()
        {
            try
            {
                return Connection.ExecuteScalar<string>("PRAGMA integrity_check") == "ok";
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <inheritdoc />
        public void CloseDb()
        {
            Connection.Close();
        }

        /// <inheritdoc />
        public int DeleteAll<T>()
        {
            return Connection.DeleteAll<T>();
        }

        /// <inheritdoc />
        public TableQuery<T> Table<T>() where T : new()
        {
            return Connection.Table<T>();
        }

        /// <inheritdoc />
        public bool Update(object obj)
        {
            return Connection.Update(obj) > 0;
        }

        /// <inheritdoc />
        public bool Insert(object obj)
        {
            return Connection.Insert(obj) > 0;
        }
    }
}
