namespace Torritix.Remediation.SQLiteWrapper.Interfaces
{
    /// <summary>
    /// Creates database managers.
    /// </summary>
    public interface ISQLiteDbMgrFactory
    {
        /// <summary>
        /// Opens, or creates, the database file &lt;folder&gt;/&lt;dbName&gt;.sqlite.
        /// </summary>
        /// <param name="folder">folder of the database file</param>
        /// <param name="dbName">name of the database, without extension</param>
        ISQLiteDbMgr CreateInstance(string folder, string dbName);
    }
}
