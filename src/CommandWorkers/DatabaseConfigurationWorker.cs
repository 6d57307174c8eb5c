/*
 * Handles commands whose text starts with "iTool Database", plus "iTool Excuted Sql", through one
 * configuration grain keyed 0 that maps connection titles to connection strings. DoWorking reads a
 * DatabaseConfigurationParameter from the message and picks one branch by comparing the normalised
 * command text. It wraps that branch's result with GetWorkResponse, while an unmatched command or
 * an inactive cluster returns an error response instead. Register, modify and remove only touch
 * the grain. Executing SQL and listing schemas look up connection strings and then open SQL Server
 * connections directly from this process.
 */
using DotNetty.Framework;
using DotNetty.Main.CommandOfParameter;
using Grain.Interfaces;
using Grain.State.StateEntitys;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace DotNetty.Main.CommandWorkers
{
    #region 数据库链接配置
    public class DatabaseConfigurationWorker : BaseChannelWorker, IChannelWorker
    {
        public int SecondOfTimeOut { get; set; } = 5;
        public async Task<DoWorkResponse> DoWorking<TMessage>(HandleDoWorkingContext<TMessage> context) where TMessage : AbstractMessage
        {
            object resultData = null;
            if (GetClusterClient(out var cluster))
            {
                IDatabaseConfiguration configurationGrain = cluster.GetGrain<IDatabaseConfiguration>(0);
                // The parameter is parsed once before dispatch, so every subcommand goes through
                // GetParameterModel, including GetList, which ignores it.
                DatabaseConfigurationParameter parameter = context.Message.GetParameterModel<DatabaseConfigurationParameter>();
                if (isReg(context.Message))
                {
                    // Success branches report the string "1" rather than a value returned from the
                    // grain.
                    await configurationGrain.Register(parameter.Title, parameter.Connaction);
                    resultData = "1";
                }
                else if (isModify(context.Message))
                {
                    await configurationGrain.Modify(parameter.Title, parameter.Connaction);
                    resultData = "1";
                }
                else if (isRemove(context.Message))
                {
                    await configurationGrain.Remove(parameter.Title);
                    resultData = "1";
                }
                else if (isGet(context.Message))
                {
                    // The stored connection string for the title is returned as the response data.
                    resultData = await configurationGrain.GetConnactionByTitle(parameter.Title);
                }
                else if (isExcutedSql(context.Message))
                {
                    // The SQL runs against the connection registered under parameter.Title, not
                    // against parameter.Connaction.
                    string connection = await configurationGrain.GetConnactionByTitle(parameter.Title);
                    resultData = ExcutedBySql(connection, parameter.Sql);
                }
                else if (isGetList(context.Message))
                {

                    // Each entry's value is used as a connection string, and its key is reported
                    // as db.
                    var connactions = await configurationGrain.GetConnactionList();
                    var result = new List<object>();
                    foreach (KeyValuePair<string, string> item in connactions)
                    {
                        // GetTable returns an empty table when connecting or querying fails, so
                        // that database still appears, with an empty tables map.
                        DataTable columnTable = GetTable(item.Value);
                        Dictionary<string, List<object>> columns
                            = new Dictionary<string, List<object>>();
                        // Rows are grouped by table name; for rows (Users, Id, 1), (Users, Name,
                        // 0) and (Orders, Id, 1) the map becomes Users: [Id true, Name false] and
                        // Orders: [Id true].
                        foreach (DataRow row in columnTable.Rows)
                        {
                            string tableName = string.Format("{0}", row["tableName"]);
                            string field = row["field"].ToString();
                            // isKey is true only when the query's isKey column is 1, which the
                            // query sets for identity columns.
                            bool isKey = row["isKey"].ToString().Equals("1");
                            if (columns.ContainsKey(tableName))
                            {
                                columns[tableName].Add(new { columnName = field, isKey = isKey });
                            }
                            else
                            {
                                columns.Add(tableName, new List<object>() {
                                    new  { columnName = field, isKey = isKey }
                                });
                            }
                        }
                        result.Add(new { db = item.Key, tables = columns });
                    }
                    resultData = result;
                }
                else if (isOpen(context.Message))
                {
                    // Opens parameter.Connaction directly as a connectivity test; any exception,
                    // such as a malformed string or an unreachable server, yields "0" instead of
                    // failing the request.
                    try
                    {
                        using SqlConnection connection = new SqlConnection(parameter.Connaction);
                        connection.Open();
                        resultData = "1";
                    }
                    catch
                    {
                        resultData = "0";
                    }
                }
                else
                {
                    // A known prefix with an unknown subcommand, e.g. "iTool Database Foo", ends
                    // here.
                    return GetErrorResponseOfNullWorking(context);
                }
            }
            else
            {
                return GetErrorResponseOfOrleansNotActive(context);
            }
            return GetWorkResponse(context, resultData);
        }
        /// <summary>
        /// Opens the connection and fills a DataSet with every result set the SQL returns. The
        /// connection is closed in finally whether or not Fill throws, and exceptions propagate to
        /// the caller.
        /// </summary>
        private DataSet ExcutedBySql(string connection, string sql)
        {
            SqlConnection conn = new SqlConnection(connection);
            conn.Open();
            try
            {
                SqlDataAdapter adapter = new SqlDataAdapter(sql, conn);
                DataSet dataSet = new DataSet();
                adapter.Fill(dataSet);
                return dataSet;
            }
            catch (System.Exception exp)
            {
                throw exp;
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Reads one row per column of every user table (xtype 'U', excluding dtproperties), with
        /// the columns tableName, field and isKey, ordered by table and column position.
        /// </summary>
        private DataTable GetTable(string connection)
        {
            SqlConnection conn = null;
            try
            {
                conn = new SqlConnection(connection);
                conn.Open();
                string tablesql = @"SELECT
	                        i.name ,
                         (case when a.colorder=1 then d.name else d.name end) tableName,  
                         a.name field,
                         (case when COLUMNPROPERTY( a.id,a.name,'IsIdentity')=1 then 1 else 0 end) isKey

                         FROM  syscolumns a 

                         left join systypes b on a.xtype=b.xusertype  
                         inner join sysobjects d on a.id=d.id and d.xtype='U' and d.name<>'dtproperties' 
                         left join syscomments e on a.cdefault=e.id  
                         left join sys.objects h on a.id= h.object_id
                         left join sys.schemas i on h.schema_id=i.schema_id

                        where b.name is not null
                         order by a.id,a.colorder";
                DataTable columnTable = new DataTable();
                SqlCommand command = new SqlCommand(tablesql, conn);
                SqlDataReader dataReader = command.ExecuteReader();
                columnTable.Load(dataReader);
                return columnTable;
            }
            catch
            {
                // Any failure yields an empty DataTable, so the caller iterates zero rows.
                return new DataTable();
            }
            finally
            {
                // conn is still null if the constructor threw, which is why the close is
                // null-conditional.
                conn?.Close();
            }
        }
        public bool IsUseWorking<TMessage>(TMessage message) where TMessage : AbstractMessage
        {
            // The execute-SQL text does not share the "iTool Database" prefix, so it is matched
            // separately here.
            return TrimAndToLower(message.CommandText).StartsWith(TrimAndToLower("iTool Database")) || isExcutedSql(message);
        }
        private bool isGet<TMessage>(TMessage message) where TMessage : AbstractMessage
        {
            // Each subcommand check compares the whole normalised text, unlike the prefix test in
            // IsUseWorking.
            return TrimAndToLower(message.CommandText) == TrimAndToLower("iTool Database Get");
        }
        private bool isGetList<TMessage>(TMessage message) where TMessage : AbstractMessage
        {
            return TrimAndToLower(message.CommandText) == TrimAndToLower("iTool Database GetList");
        }
        private bool isReg<TMessage>(TMessage message) where TMessage : AbstractMessage
        {
            return TrimAndToLower(message.CommandText) == TrimAndToLower("iTool Database Register");
        }
        private bool isRemove<TMessage>(TMessage message) where TMessage : AbstractMessage
        {
            return TrimAndToLower(message.CommandText) == TrimAndToLower("iTool Database Remove");
        }
        private bool isModify<TMessage>(TMessage message) where TMessage : AbstractMessage
        {
            return TrimAndToLower(message.CommandText) == TrimAndToLower("iTool Database Modify");
        }
        private bool isOpen<TMessage>(TMessage message) where TMessage : AbstractMessage
        {
            return TrimAndToLower(message.CommandText) == TrimAndToLower("iTool Database IsOpen");
        }
        private bool isExcutedSql<TMessage>(TMessage message) where TMessage : AbstractMessage
        {
            return TrimAndToLower(message.CommandText) == TrimAndToLower("iTool Excuted Sql");
        }
    }
    #endregion
}
