/*
 * Writes one API call log row, mapping each SysLogInfo property to the SysLog column of the same
 * name.
 */
using CydeDex.Model;
using CydeDex.utility;

namespace CydeDex.BLL
{
    /// <summary>
    /// 接口调用日志
    /// </summary>
    public class SysLog
    {
        /// <summary>
        /// 写入一条日志
        /// </summary>
        public void Insert(SysLogInfo log)
        {
            Db.Execute("INSERT INTO SysLog(DateAdded,IP,Para,ApiUrl,Result,Type,Token) VALUES(@DateAdded,@IP,@Para,@ApiUrl,@Result,@Type,@Token)", log);
        }
    }
}
