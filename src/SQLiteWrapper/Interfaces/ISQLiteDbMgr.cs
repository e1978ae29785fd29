using System.Collections.Generic;
using SQLite;

namespace Torritix.Remediation.SQLiteWrapper.Interfaces
{
    /// <summary>
    /// Manages one SQLite database file over a single connection.
    /// </summary>
    public interface ISQLiteDbMgr
    {
        /// <summary>
        /// Creates the table of the given type, or adds its missing columns when it exists.
        /// </summary>
        void CreateTable<T>();

        /// <summary>
        /// Returns the columns of the named table.
        /// </summary>
        /// <param name="tableName">name of the table</param>
        List<SQLiteConnection.ColumnInfo> GetTableInfo(string tableName);

        /// <summary>
        /// Checks the integrity of the database file.
        /// </summary>
        /// <returns>true when the database is sound, otherwise false.</returns>
        bool IntegrityCheck();

        /// <summary>
        /// Closes the database connection.
        /// </summary>
        void CloseDb();

        /// <summary>
        /// Deletes every row of the table of the given type.
        /// </summary>
        /// <returns>the number of rows deleted.</returns>
        int DeleteAll<T>();

        /// <summary>
        /// Returns a query over the table of the given type.
        /// </summary>
        TableQuery<T> Table<T>() where T : new();

        /// <summary>
        /// Updates the row of the given object by its primary key.
        /// </summary>
        /// <returns>true when a row changed, otherwise false.</returns>
        bool Update(object obj);

        /// <summary>
        /// Inserts the given object as a new row.
        /// </summary>
        /// <returns>true when a row was inserted, otherwise false.</returns>
        bool Insert(object obj);
    }
}
