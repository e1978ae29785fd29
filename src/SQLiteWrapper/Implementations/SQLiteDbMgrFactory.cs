/*
 * Builds a database manager for a file named after dbName with a ".sqlite" extension inside
 * folder; for example, folder "data" and name "rules" give "rules.sqlite" within "data".
 */
using System.IO;
using Torritix.Remediation.SQLiteWrapper.Interfaces;

namespace Torritix.Remediation.SQLiteWrapper.Implementations
{
    /// <summary>
    /// Creates database managers over sqlite-net connections.
    /// </summary>
    public sealed class SQLiteDbMgrFactory : ISQLiteDbMgrFactory
    {
        /// <inheritdoc />
        public ISQLiteDbMgr CreateInstance(string folder, string dbName)
        {
            return new SQLiteDbMgr(Path.Combine(folder, dbName + ".sqlite"));
        }
    }
}
