using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NPOI.XSSF.UserModel;
using QRCoder;

namespace CydeDex.utility
{
    /// <summary>
    /// 二维码、导出Excel、单号
    /// </summary>
    public static class FileHelper
    {
        /// <summary>
        /// 生成二维码PNG，返回data:image/png;base64,...
        /// </summary>
        public static string QRCode(string text)
        {
            using (var generator = new QRCodeGenerator())
            using (var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q))
                return "data:image/png;base64," + Convert.ToBase64String(new PngByteQRCode(data).GetGraphic(10));
        }

        /// <summary>
        /// 导出xlsx到站点excel目录，columns为{列名, 表头}，返回"/excel/xxx.xlsx"
        /// </summary>
        public static string Export(string name, IEnumerable<dynamic> rows, params string[][] columns)
        {
            var workbook = new XSSFWorkbook();
            var sheet = workbook.CreateSheet(name);
            var header = sheet.CreateRow(0);
            for (int i = 0; i < columns.Length; i++) header.CreateCell(i).SetCellValue(columns[i][1]);
            int r = 1;
            foreach (IDictionary<string, object> row in rows)
            {
                var line = sheet.CreateRow(r++);
                for (int i = 0; i < columns.Length; i++)
                {
                    object value = row[columns[i][0]];
                    line.CreateCell(i).SetCellValue(value is DateTime time ? time.ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(value));
                }
            }
            string fileName = name + DateTime.Now.ToString("yyyyMMddHHmmss") + new Random().Next(100, 999) + ".xlsx";
            using (var fs = File.Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "excel", fileName)))
                workbook.Write(fs);
            return "/excel/" + fileName;
        }

        /// <summary>
        /// 生成单号：前缀+时间+随机数
        /// </summary>
        public static string NewCode(string prefix)
        {
            return prefix + DateTime.Now.ToString("yyyyMMddHHmmss") + new Random(Guid.NewGuid().GetHashCode()).Next(100000, 999999);
        }
    }
}
