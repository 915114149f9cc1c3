using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Dapper;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CydeDex.WebAPI.Common;

namespace CydeDex.utility
{
    /// <summary>
    /// MariaDB访问（Dapper）
    /// </summary>
    public static class Db
    {
        public static MySqlConnection Open()
        {
            var conn = new MySqlConnection(ConfigurationManager.ConnectionStrings["CydeDex"].ConnectionString);
            conn.Open();
            return conn;
        }

        public static List<dynamic> Query(string sql, object param = null)
        {
            using (var conn = Open()) return conn.Query(sql, param).ToList();
        }

        public static T First<T>(string sql, object param = null)
        {
            using (var conn = Open()) return conn.QueryFirstOrDefault<T>(sql, param);
        }

        public static dynamic First(string sql, object param = null)
        {
            using (var conn = Open()) return conn.QueryFirstOrDefault(sql, param);
        }

        public static T Scalar<T>(string sql, object param = null)
        {
            using (var conn = Open()) return conn.ExecuteScalar<T>(sql, param);
        }

        public static int Execute(string sql, object param = null)
        {
            using (var conn = Open()) return conn.Execute(sql, param);
        }

        /// <summary>
        /// 插入并返回自增Id
        /// </summary>
        public static int Insert(string sql, object param = null)
        {
            using (var conn = Open()) return conn.ExecuteScalar<int>(sql + ";SELECT LAST_INSERT_ID();", param);
        }

        /// <summary>
        /// 在一个事务中执行
        /// </summary>
        public static T Tran<T>(Func<MySqlConnection, MySqlTransaction, T> work)
        {
            using (var conn = Open())
            using (var tran = conn.BeginTransaction())
            {
                T result = work(conn, tran);
                tran.Commit();
                return result;
            }
        }

        /// <summary>
        /// 分页查询，PageIndex从1开始，PageSize默认20，返回{Total, List}
        /// </summary>
        public static JObject Page(string select, string fromWhere, string orderBy, object param, JObject jobjPara)
        {
            int pageIndex = Math.Max(1, jobjPara.GetValueExt("PageIndex", 1, false));
            int pageSize = Math.Max(1, jobjPara.GetValueExt("PageSize", 20, false));
            using (var conn = Open())
            {
                int total = conn.ExecuteScalar<int>("SELECT COUNT(*) " + fromWhere, param);
                var list = conn.Query("SELECT " + select + " " + fromWhere + " ORDER BY " + orderBy
                    + " LIMIT " + (pageIndex - 1) * pageSize + "," + pageSize, param);
                return new JObject { ["Total"] = total, ["List"] = ToJson(list) };
            }
        }

        /// <summary>
        /// 查询结果转JToken
        /// </summary>
        public static JToken ToJson(object rows)
        {
            return JToken.Parse(JsonConvert.SerializeObject(rows, Result.Settings));
        }
    }

    /// <summary>
    /// BLL返回的ResultMessage JSON
    /// </summary>
    public static class Result
    {
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { DateFormatString = "yyyy-MM-dd HH:mm:ss" };

        /// <summary>
        /// 成功，ResponseID 1
        /// </summary>
        public static string Ok(object data = null)
        {
            return JsonConvert.SerializeObject(new ResultMessage { ResponseID = 1, Message = StatusEnum.Success.GetEnumText(), Data = data }, Settings);
        }

        /// <summary>
        /// 业务错误，ResponseID 0
        /// </summary>
        public static string Fail(string msg)
        {
            return JsonConvert.SerializeObject(new ResultMessage { ResponseID = 0, Message = msg }, Settings);
        }
    }
}
