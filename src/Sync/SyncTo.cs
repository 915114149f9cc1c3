using System;
using System.Linq;
using Dapper;
using Newtonsoft.Json.Linq;
using CydeDex.BLL;
using CydeDex.Model;
using CydeDex.utility;

namespace CydeDex.Sync
{
    /// <summary>
    /// 进销存和微信支付调用本系统
    /// </summary>
    public static class SyncTo
    {
        private const string MemberSql = @"SELECT m.Id, m.CardNo, m.Name, m.Phone, m.Sex, m.Birthday, m.OpenId, m.Points, m.TotalAmount, m.LevelId,
            l.LevelName, COALESCE(l.Discount, 10) AS Discount FROM Member m LEFT JOIN MemberLevel l ON l.Id=m.LevelId WHERE m.CompanyCode=@cc AND ";

        private static string Cc(JObject jobjPara)
        {
            return jobjPara.GetValueExt("CompanyCode", "", true, true, "CompanyCode不能为空");
        }

        private static bool OrderExists(string cc, string orderCode)
        {
            return Db.Scalar<int>("SELECT COUNT(*) FROM MemberOrder WHERE CompanyCode=@cc AND OrderCode=@orderCode", new { cc, orderCode }) > 0;
        }

        private static dynamic FindMember(string cc, JObject jobjPara)
        {
            string cardNo = jobjPara.GetValueExt("CardNo"), phone = jobjPara.GetValueExt("Phone");
            if (cardNo != "") return Db.First(MemberSql + "m.CardNo=@cardNo", new { cc, cardNo });
            if (phone != "") return Db.First(MemberSql + "m.Phone=@phone", new { cc, phone });
            throw new MyException("CardNo或Phone不能为空");
        }

        /// <summary>
        /// 进销存绑定会员与公众号粉丝OpenId
        /// </summary>
        public static string BindMemberFans(JObject jobjPara)
        {
            string cc = Cc(jobjPara), openId = jobjPara.GetValueExt("OpenId", "", true, true, "OpenId不能为空");
            var member = FindMember(cc, jobjPara);
            if (member == null) return Result.Fail("会员不存在");
            int id = member.Id;
            if (Db.Scalar<int>("SELECT COUNT(*) FROM Member WHERE CompanyCode=@cc AND OpenId=@openId AND Id<>@id", new { cc, openId, id }) > 0)
                return Result.Fail("该OpenId已绑定其他会员");
            Db.Execute("UPDATE Member SET OpenId=@openId WHERE Id=@id", new { openId, id });
            return Result.Ok(id);
        }

        /// <summary>
        /// 进销存推送会员：按卡号新增或更新
        /// </summary>
        public static string MemberInfoFromPSI(JObject jobjPara, int type)
        {
            string cc = Cc(jobjPara);
            var members = jobjPara.GetValueExt<JArray>("Members", null, true, "Members不能为空");
            int added = 0, updated = 0;
            Db.Tran((conn, tran) =>
            {
                foreach (JObject m in members)
                {
                    var row = new
                    {
                        cc, CardNo = m.GetValueExt("CardNo", "", true, true, "CardNo不能为空"), Name = m.GetValueExt("Name"), Phone = m.GetValueExt("Phone"),
                        Sex = m.GetValueExt("Sex", 0, false), Birthday = m.GetValueExt<DateTime?>("Birthday", null, false)
                    };
                    if (conn.Execute("UPDATE Member SET Name=@Name, Phone=@Phone, Sex=@Sex, Birthday=@Birthday WHERE CompanyCode=@cc AND CardNo=@CardNo", row, tran) > 0)
                        updated++;
                    else
                    {
                        conn.Execute("INSERT INTO Member(CompanyCode, CardNo, Name, Phone, Sex, Birthday) VALUES(@cc, @CardNo, @Name, @Phone, @Sex, @Birthday)", row, tran);
                        added++;
                    }
                }
                return 0;
            });
            return Result.Ok(new { Added = added, Updated = updated });
        }

        /// <summary>
        /// 进销存推送门店订单：记订单、按积分规则送积分、累计消费、升级
        /// </summary>
        public static string MemberOrderFromPSI(JObject jobjPara)
        {
            string cc = Cc(jobjPara), cardNo = jobjPara.GetValueExt("CardNo", "", true, true, "CardNo不能为空"),
                orderCode = jobjPara.GetValueExt("OrderCode", "", true, true, "OrderCode不能为空");
            decimal amount = jobjPara.GetValueExt<decimal>("Amount", 0, true, "Amount不能为空");
            if (OrderExists(cc, orderCode)) return Result.Fail("订单已存在");
            int? memberId = Db.Scalar<int?>("SELECT Id FROM Member WHERE CompanyCode=@cc AND CardNo=@cardNo", new { cc, cardNo });
            if (memberId == null) return Result.Fail("会员卡号不存在");
            int points = Db.Query("SELECT Amount, Points FROM PointRule WHERE CompanyCode=@cc AND Amount>0", new { cc })
                .Select(r => (int)Math.Floor(amount / (decimal)r.Amount) * (int)r.Points).DefaultIfEmpty(0).Max();
            int balance = Db.Tran((conn, tran) =>
            {
                conn.Execute(@"INSERT INTO MemberOrder(CompanyCode, MemberId, OrderCode, Amount, Points, BranchId, Goods)
                    VALUES(@cc, @memberId, @orderCode, @amount, @points, @branchId, @goods)",
                    new { cc, memberId, orderCode, amount, points, branchId = jobjPara.GetValueExt("BranchId", 0, false), goods = jobjPara["Goods"]?.ToString() }, tran);
                return BLL.Member.AddPoints(conn, tran, cc, memberId.Value, points, amount, "消费送积分 " + orderCode);
            });
            return Result.Ok(new { Points = points, Balance = balance });
        }

        /// <summary>
        /// 进销存退单：记负数订单，按退货金额扣回积分
        /// </summary>
        public static string MemberOrderReturnFromPSI(JObject jobjPara)
        {
            string cc = Cc(jobjPara), orderCode = jobjPara.GetValueExt("OrderCode", "", true, true, "OrderCode不能为空"),
                returnCode = jobjPara.GetValueExt("ReturnCode", "", true, true, "ReturnCode不能为空");
            decimal amount = jobjPara.GetValueExt<decimal>("Amount", 0, true, "Amount不能为空");
            if (OrderExists(cc, returnCode)) return Result.Fail("退单已存在");
            var order = Db.First("SELECT * FROM MemberOrder WHERE CompanyCode=@cc AND OrderCode=@orderCode AND ReturnOf IS NULL", new { cc, orderCode });
            if (order == null) return Result.Fail("原订单不存在");
            var back = Db.First("SELECT COALESCE(-SUM(Amount), 0) AS Amount, COALESCE(-SUM(Points), 0) AS Points FROM MemberOrder WHERE CompanyCode=@cc AND ReturnOf=@orderCode",
                new { cc, orderCode });
            decimal bought = order.Amount, returned = Convert.ToDecimal(back.Amount) + amount;
            if (returned > bought) return Result.Fail("退货金额超过原订单金额");
            int orderPoints = order.Points, memberId = order.MemberId, branchId = order.BranchId;
            int points = orderPoints - Convert.ToInt32(back.Points) - (int)Math.Floor(orderPoints * (bought - returned) / bought);
            int balance = Db.Tran((conn, tran) =>
            {
                conn.Execute(@"INSERT INTO MemberOrder(CompanyCode, MemberId, OrderCode, Amount, Points, BranchId, ReturnOf, Goods)
                    VALUES(@cc, @memberId, @returnCode, @amount, @points, @branchId, @orderCode, @goods)",
                    new { cc, memberId, returnCode, amount = -amount, points = -points, branchId, orderCode, goods = jobjPara["Goods"]?.ToString() }, tran);
                return BLL.Member.AddPoints(conn, tran, cc, memberId, -points, -amount, "退货扣回积分 " + returnCode);
            });
            return Result.Ok(new { Points = -points, Balance = balance });
        }

        /// <summary>
        /// 验收宝首页：今日新增会员、订单数和金额、会员总数
        /// </summary>
        public static string PSIGetAppIndexData(UserInfo u)
        {
            int branchId = BLLFactory<CompanyExtendedConfig>.Instance.BranchScope(u);
            string scope = " WHERE CompanyCode=@cc AND (@branchId=0 OR BranchId=@branchId)";
            return Result.Ok(Db.First(@"SELECT (SELECT COUNT(*) FROM Member" + scope + @" AND DateAdded>=CURDATE()) AS NewMembers,
                (SELECT COUNT(*) FROM MemberOrder" + scope + @" AND DateAdded>=CURDATE() AND ReturnOf IS NULL) AS Orders,
                (SELECT COALESCE(SUM(Amount), 0) FROM MemberOrder" + scope + @" AND DateAdded>=CURDATE()) AS Amount,
                (SELECT COUNT(*) FROM Member" + scope + ") AS TotalMembers", new { cc = u.CompanyCode, branchId }));
        }

        /// <summary>
        /// 会员折扣：等级折扣与有效权益包折扣项中最低者
        /// </summary>
        public static string PSIGetMemberDiscountByCardNo(JObject jobjPara)
        {
            string cc = Cc(jobjPara), cardNo = jobjPara.GetValueExt("CardNo", "", true, true, "CardNo不能为空");
            var member = Db.First(MemberSql + "m.CardNo=@cardNo", new { cc, cardNo });
            if (member == null) return Result.Fail("会员不存在");
            decimal? bagDiscount = Db.Scalar<decimal?>(@"SELECT MIN(i.Value) FROM MemberRightsBag b JOIN RightsBagItem i ON i.BagId=b.BagId
                WHERE b.MemberId=@id AND b.State=1 AND b.EndDate>NOW() AND i.ItemType=2", new { id = (int)member.Id });
            decimal levelDiscount = Convert.ToDecimal(member.Discount);
            return Result.Ok(new { CardNo = cardNo, LevelName = (string)member.LevelName, LevelDiscount = levelDiscount, Discount = Math.Min(levelDiscount, bagDiscount ?? 10m) });
        }

        /// <summary>
        /// 按卡号或手机号查会员：等级、折扣、积分
        /// </summary>
        public static string PSIGetMemberInfo(JObject jobjPara)
        {
            var member = FindMember(Cc(jobjPara), jobjPara);
            return member == null ? Result.Fail("会员不存在") : Result.Ok(member);
        }

        /// <summary>
        /// 会员未使用且未过期的权益券
        /// </summary>
        public static string PSIGetMemberVouchersByCardNo(JObject jobjPara)
        {
            string cc = Cc(jobjPara), cardNo = jobjPara.GetValueExt("CardNo", "", true, true, "CardNo不能为空");
            return Result.Ok(Db.Query(@"SELECT v.Id, v.VoucherCode, v.EndDate, i.ItemName, i.ItemType, i.Value FROM MemberVoucher v
                JOIN Member m ON m.Id=v.MemberId JOIN RightsBagItem i ON i.Id=v.ItemId
                WHERE v.CompanyCode=@cc AND m.CardNo=@cardNo AND v.State=0 AND (v.EndDate IS NULL OR v.EndDate>NOW()) ORDER BY v.EndDate, v.Id", new { cc, cardNo }));
        }

        /// <summary>
        /// 支付成功后发放该订单的会员权益包（订单未支付时不发放）
        /// </summary>
        public static void PaySuccess4RightsBag(string orderCode)
        {
            string cc = Db.Scalar<string>("SELECT CompanyCode FROM PayOrder WHERE OrderCode=@orderCode AND State=1", new { orderCode });
            if (cc == null) return;
            int? id = Db.Scalar<int?>("SELECT Id FROM MemberRightsBag WHERE CompanyCode=@cc AND OrderCode=@orderCode AND State=0", new { cc, orderCode });
            if (id != null) MemberRights.IssueRightsBag(id.Value);
        }

        /// <summary>
        /// 微信支付结果通知：验签、核对金额，订单只标记一次已支付，然后发放权益包
        /// </summary>
        public static string WechatPayNotify(JObject jobjPara)
        {
            string orderCode = jobjPara.GetValueExt("out_trade_no", "", true, true, "out_trade_no不能为空");
            var order = Db.First("SELECT o.Amount, c.PayKey FROM PayOrder o JOIN Company c ON c.CompanyCode=o.CompanyCode WHERE o.OrderCode=@orderCode", new { orderCode });
            if (order == null) return Result.Fail("支付订单不存在");
            var fields = jobjPara.Properties().ToDictionary(f => f.Name, f => f.Value.ToString());
            if (jobjPara.GetValueExt("sign") != SyncFrom.PaySign(fields, (string)order.PayKey)) return Result.Fail("签名错误");
            if (jobjPara.GetValueExt("result_code") != "SUCCESS") return Result.Fail("支付未成功");
            if (jobjPara.GetValueExt("total_fee", 0, false) != (int)order.Amount) return Result.Fail("支付金额与订单金额不符");
            if (Db.Execute("UPDATE PayOrder SET State=1, TransactionId=@transactionId, PaidTime=NOW() WHERE OrderCode=@orderCode AND State=0",
                new { transactionId = jobjPara.GetValueExt("transaction_id"), orderCode }) > 0)
                PaySuccess4RightsBag(orderCode);
            return Result.Ok(orderCode);
        }
    }
}
