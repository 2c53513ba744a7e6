// Stand-in for ADOX (Microsoft ADO Ext. for DDL and Security), the COM library that MDB.Create
// makes an Access database with; there is no COM here. Create makes the file that the connection
// string names, empty, and opens no connection; a file it cannot make raises a COMException, as
// ADOX does.
using System.Data.Common;
using System.IO;
using System.Runtime.InteropServices;

namespace ADOX
{
    public class CatalogClass
    {
        /// <summary>
        /// The connection string of the database made, where ADOX holds its open connection.
        /// </summary>
        public object ActiveConnection { get; private set; }

        public object Create(string connectString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = connectString };
            try
            {
                using (File.Create((string)builder["Data Source"]))
                {
                }
            }
            catch (IOException e)
            {
                // ADOX reports a file it cannot make as a COMException.
                throw new COMException(e.Message, e.HResult);
            }
            ActiveConnection = connectString;
            return ActiveConnection;
        }
    }
}
