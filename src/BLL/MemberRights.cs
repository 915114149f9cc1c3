/*
 * Manages a company's rights bags and the member side of them: defining bags and their items,
 * selling a bag at the counter, issuing vouchers, redeeming vouchers by code, adjusting points,
 * and listing, exporting and re-pushing points-exchange orders. Public instance methods take the
 * current user, whose CompanyCode scopes most lookups, and a JSON parameter object, and return the
 * string built by Result.Ok or Result.Fail. The SQL column and FROM constants are shared by the
 * paged lists, the exports and the single-record queries, so their filters stay the same.
 * BranchAndRange only works with the parameter object from ListParam, which supplies every
 * parameter it refers to. Multi-statement writes run inside Db.Tran.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using Dapper;
using Newtonsoft.Json.Linq;
using CydeDex.Model;
using CydeDex.utility;
using CydeDex.Sync;

namespace CydeDex.BLL
{
    /// <summary>
    /// Stateless apart from the constant SQL fragments; every method reads or writes the database
    /// directly.
    /// </summary>
    public class MemberRights
    {
        /// <summary>
        /// 发放已支付的会员权益包：状态改为已支付，设置有效期，每个权益项按数量生成权益券；
        /// 柜台购买和微信支付成功共用
        /// </summary>
        public static bool IssueRightsBag(int memberRightsBagId)
        {
            // The state change and all voucher inserts run in one transaction, so they are written
            // together.
            return Db.Tran((conn, tran) =>
            {
                // The State=0 condition is the guard against issuing twice: a second call finds
                // State already 1, affects no rows and returns false with no new vouchers. EndDate
                // is now plus the bag's ValidDays, e.g. 30 valid days issued at noon expire at
                // noon 30 days later.
                if (conn.Execute(@"UPDATE MemberRightsBag mb JOIN RightsBag b ON b.Id=mb.BagId SET mb.State=1, mb.BeginDate=NOW(),
                    mb.EndDate=DATE_ADD(NOW(), INTERVAL b.ValidDays DAY) WHERE mb.Id=@memberRightsBagId AND mb.State=0", new { memberRightsBagId }, tran) == 0)
                    return false;
                // Read back inside the transaction to get the EndDate just set, plus MemberId and
                // CompanyCode for the vouchers.
                var bag = conn.QueryFirst("SELECT * FROM MemberRightsBag WHERE Id=@memberRightsBagId", new { memberRightsBagId }, tran);
                // One voucher per unit of Quantity: an item with Quantity 3 gives three rows, and
                // Quantity 0 gives none. Each code is "V" plus 15 uppercase hex characters from a
                // new GUID, 16 characters in all, and every voucher shares the bag's EndDate.
                foreach (var item in conn.Query("SELECT Id, Quantity FROM RightsBagItem WHERE BagId=@BagId", new { BagId = (int)bag.BagId }, tran))
                    for (int i = 0; i < (int)item.Quantity; i++)
                        conn.Execute(@"INSERT INTO MemberVoucher(CompanyCode,MemberId,MemberRightsBagId,ItemId,VoucherCode,EndDate)
                            VALUES(@CompanyCode,@MemberId,@memberRightsBagId,@ItemId,@VoucherCode,@EndDate)", new
                        {
                            CompanyCode = (string)bag.CompanyCode, MemberId = (int)bag.MemberId, memberRightsBagId, ItemId = (int)item.Id,
                            VoucherCode = "V" + Guid.NewGuid().ToString("N").Substring(0, 15).ToUpper(), EndDate = (DateTime)bag.EndDate
                        }, tran);
                // Reached only when the guarded update changed the row.
                return true;
            });
        }

        /// <summary>
        /// Columns for a redemption record: the voucher, its item, member, staff, branch and
        /// company names.
        /// </summary>
        private const string ExchangeCols = @"r.Id, r.MemberId, r.VoucherId, r.UserId, r.BranchId, r.DateAdded, v.VoucherCode, i.ItemName, i.ItemType, i.Value,
            m.Name AS MemberName, m.Phone, m.CardNo, s.NickName AS StaffName, br.BranchName, c.CompanyName";
        /// <summary>
        /// The inner join to MemberVoucher drops records whose voucher row is gone. The fragment
        /// ends in a WHERE clause so callers append conditions with AND.
        /// </summary>
        private const string ExchangeFrom = @"FROM RightExchange r JOIN MemberVoucher v ON v.Id=r.VoucherId LEFT JOIN RightsBagItem i ON i.Id=v.ItemId
            LEFT JOIN Member m ON m.Id=r.MemberId LEFT JOIN SysUser s ON s.Id=r.UserId LEFT JOIN Branch br ON br.Id=r.BranchId
            LEFT JOIN Company c ON c.CompanyCode=r.CompanyCode WHERE r.CompanyCode=@CompanyCode";
        /// <summary>
        /// Columns for a points-exchange order with its present, member and staff names.
        /// </summary>
        private const string OrderCols = @"o.*, p.PresentName, p.ImgUrl, m.Name AS MemberName, m.Phone, m.CardNo, s.NickName AS StaffName";
        /// <summary>
        /// Also ends in WHERE so callers can append AND conditions.
        /// </summary>
        private const string OrderFrom = @"FROM PresentOrder o LEFT JOIN Present p ON p.Id=o.PresentId LEFT JOIN Member m ON m.Id=o.MemberId
            LEFT JOIN SysUser s ON s.Id=o.UserId WHERE o.CompanyCode=@CompanyCode";
        private const string UserBagCols = @"mb.*, b.BagName, m.Name AS MemberName, m.Phone, m.CardNo";
        /// <summary>
        /// Lists paid bags only (State=1). A BranchId of 0, an empty Keyword or a BagId of 0 each
        /// switch off that filter. Keyword is matched against name or phone through the Like
        /// parameter that ListParam builds.
        /// </summary>
        private const string UserBagFrom = @"FROM MemberRightsBag mb JOIN RightsBag b ON b.Id=mb.BagId JOIN Member m ON m.Id=mb.MemberId
            WHERE mb.CompanyCode=@CompanyCode AND mb.State=1 AND (@BranchId=0 OR m.BranchId=@BranchId)
            AND (@Keyword='' OR m.Name LIKE @Like OR m.Phone LIKE @Like) AND (@BagId=0 OR mb.BagId=@BagId)";

        /// <summary>
        /// 自助积分兑换二维码（企业、门店、员工）
        /// </summary>
        public string CreateQRCode(UserInfo u, JObject jobjPara)
        {
            // CompanyCode is URL-escaped; the numeric branch and user ids are appended as they
            // are.
            return QR("PointsExchange?CompanyCode=" + Uri.EscapeDataString(u.CompanyCode) + "&BranchId=" + u.BranchId + "&UserId=" + u.Id);
        }

        /// <summary>
        /// 微信支付券领取页二维码
        /// </summary>
        public string CreateWechatPayCouponQRCode(UserInfo u, JObject jobjPara)
        {
            // StockId is required and is escaped before it goes into the query string.
            string stockId = jobjPara.GetValueExt("StockId", "", true, true, "批次号不能为空");
            return QR("WechatPayCoupon?CompanyCode=" + Uri.EscapeDataString(u.CompanyCode) + "&StockId=" + Uri.EscapeDataString(stockId));
        }

        /// <summary>
        /// 积分兑换明细（分页，日期范围）
        /// </summary>
        public string ExchangeDetailList(UserInfo u, JObject jobjPara)
        {
            // Orders are filtered by the member's branch and by the order date.
            return Result.Ok(Db.Page(OrderCols, OrderFrom + BranchAndRange("m.BranchId", "o.DateAdded"), "o.Id DESC", ListParam(u, jobjPara), jobjPara));
        }

        /// <summary>
        /// 积分兑换明细导出xlsx
        /// </summary>
        public string ExchangeDetailListExport(UserInfo u, JObject jobjPara)
        {
            // Same filter as the paged list but unpaged, so every matching row is exported. Each
            // pair gives a row field and its column header.
            var rows = Db.Query("SELECT " + OrderCols + " " + OrderFrom + BranchAndRange("m.BranchId", "o.DateAdded") + " ORDER BY o.Id DESC", ListParam(u, jobjPara));
            return Result.Ok(FileHelper.Export("兑换明细", rows, new[] { "OrderCode", "单号" }, new[] { "MemberName", "会员" }, new[] { "Phone", "手机号" },
                new[] { "PresentName", "礼品" }, new[] { "Quantity", "数量" }, new[] { "Points", "积分" }, new[] { "ErpOrderCode", "ERP单号" }, new[] { "DateAdded", "兑换时间" }));
        }

        /// <summary>
        /// 在售权益包及其权益项（不分页，供选择）
        /// </summary>
        public string GetAllServices(UserInfo u, JObject jobjPara)
        {
            return Result.Ok(BagsOnSale(u.CompanyCode));
        }

        /// <summary>
        /// 企业在售的权益包及其权益项
        /// </summary>
        internal static JArray BagsOnSale(string companyCode)
        {
            // Two queries, one for bags and one for all of their items, are nested in memory
            // instead of querying once per bag. The item query repeats the bag filter, so only
            // items of on-sale bags come back.
            var bags = Db.Query("SELECT * FROM RightsBag WHERE CompanyCode=@companyCode AND State=1 ORDER BY Id DESC", new { companyCode });
            var items = Db.Query("SELECT i.* FROM RightsBagItem i JOIN RightsBag b ON b.Id=i.BagId WHERE b.CompanyCode=@companyCode AND b.State=1 ORDER BY i.Id", new { companyCode });
            return Nest(bags, "Items", items, "BagId");
        }

        /// <summary>
        /// 积分兑换单详情（礼品、数量、积分、会员、ERP状态）
        /// </summary>
        public string GetRetailOrderDetail(JObject jobjPara)
        {
            // Unlike the other methods, the user here is resolved from the token in the
            // parameters.
            var u = TokenManage.GetUser(jobjPara.GetValueExt("token"));
            var order = Db.First("SELECT " + OrderCols + " " + OrderFrom + " AND o.Id=@Id", new { u.CompanyCode, Id = jobjPara.GetValueExt("Id", 0, true) });
            return order == null ? Result.Fail("兑换单不存在") : Result.Ok(order);
        }

        /// <summary>
        /// 会员已购权益包及其权益券
        /// </summary>
        public string MyRightsBag(UserInfo u, JObject jobjPara)
        {
            int memberId = jobjPara.GetValueExt("MemberId", 0, true);
            // The member must be found for this user before their bags are listed.
            if (Member.FindMember(u, memberId) == null) return Result.Fail("会员不存在");
            return Result.Ok(PaidBags(u.CompanyCode, memberId));
        }

        /// <summary>
        /// 会员已支付的权益包及其权益券
        /// </summary>
        internal static JArray PaidBags(string companyCode, int memberId)
        {
            var prm = new { CompanyCode = companyCode, MemberId = memberId };
            // Only paid bags are listed. The voucher query takes all of the member's vouchers, and
            // Nest attaches them by MemberRightsBagId, so vouchers whose bag is not in the list
            // are not returned.
            var bags = Db.Query(@"SELECT mb.*, b.BagName FROM MemberRightsBag mb JOIN RightsBag b ON b.Id=mb.BagId
                WHERE mb.CompanyCode=@CompanyCode AND mb.MemberId=@MemberId AND mb.State=1 ORDER BY mb.Id DESC", prm);
            var vouchers = Db.Query(@"SELECT v.*, i.ItemName, i.ItemType, i.Value FROM MemberVoucher v LEFT JOIN RightsBagItem i ON i.Id=v.ItemId
                WHERE v.CompanyCode=@CompanyCode AND v.MemberId=@MemberId ORDER BY v.Id", prm);
            return Nest(bags, "Vouchers", vouchers, "MemberRightsBagId");
        }

        /// <summary>
        /// 调整会员积分（可正可负），余额不能小于0
        /// </summary>
        public string PointsAdjust(UserInfo u, JObject jobjPara)
        {
            // Points is required and may be negative; Remark falls back to a default text.
            var prm = new
            {
                u.CompanyCode, MemberId = jobjPara.GetValueExt("MemberId", 0, true), Points = jobjPara.GetValueExt("Points", 0, true, "调整积分不能为空"),
                Remark = jobjPara.GetValueExt("Remark", "积分调整", false, true, "")
            };
            if (Member.FindMember(u, prm.MemberId) == null) return Result.Fail("会员不存在");
            // FOR UPDATE locks the member row so concurrent adjustments wait for each other. With
            // a balance of 50, Points of -80 gives -30, so the result is null and the call fails;
            // -30 gives 20 and goes to AddPoints, whose return value is sent back.
            int? balance = Db.Tran((conn, tran) => conn.ExecuteScalar<int>("SELECT Points FROM Member WHERE Id=@MemberId FOR UPDATE", prm, tran) + prm.Points < 0 ? (int?)null
                : Member.AddPoints(conn, tran, prm.CompanyCode, prm.MemberId, prm.Points, 0, prm.Remark));
            return balance == null ? Result.Fail("积分不足，调整后余额不能小于0") : Result.Ok(balance);
        }

        /// <summary>
        /// 权益兑换小票内容（每行一条，供客户端打印）
        /// </summary>
        public string PrintRightExchangeRecord(UserInfo u, JObject jobjPara)
        {
            // The lookup is scoped to the company, so records of other companies read as missing.
            var r = Db.First("SELECT " + ExchangeCols + " " + ExchangeFrom + " AND r.Id=@Id", new { u.CompanyCode, Id = jobjPara.GetValueExt("Id", 0, true) });
            if (r == null) return Result.Fail("兑换记录不存在");
            // Returned as an array of lines in print order, header first and operator last.
            string[] lines =
            {
                r.CompanyName, "权益兑换小票", "会员：" + r.MemberName + " " + r.CardNo, "权益：" + r.ItemName, "券号：" + r.VoucherCode,
                "门店：" + r.BranchName, "时间：" + ((DateTime)r.DateAdded).ToString("yyyy-MM-dd HH:mm:ss"), "操作员：" + r.StaffName
            };
            return Result.Ok(lines);
        }

        /// <summary>
        /// 按券号兑换权益：标记已使用并记录兑换
        /// </summary>
        public string RightExchange(UserInfo u, JObject jobjPara)
        {
            // The voucher is looked up by code alone, so a code from another company gets its own
            // message on the next check.
            var v = Db.First("SELECT * FROM MemberVoucher WHERE VoucherCode=@code", new { code = jobjPara.GetValueExt("VoucherCode", "", true, true, "券号不能为空") });
            if (v == null) return Result.Fail("权益券不存在");
            if (v.CompanyCode != u.CompanyCode) return Result.Fail("不是本企业的权益券");
            // These checks only pick the error message; the guarded update below is what stops two
            // concurrent redemptions.
            if (v.State == 1) return Result.Fail("权益券已使用");
            if (v.EndDate < DateTime.Now) return Result.Fail("权益券已过期");
            var prm = new { u.CompanyCode, MemberId = (int)v.MemberId, VoucherId = (int)v.Id, UserId = u.Id, u.BranchId };
            // Only one caller can move State from 0 to 1. A caller that loses the race gets 0 and
            // the "already used" message. The winner inserts the record and gets its id from
            // LAST_INSERT_ID.
            int id = Db.Tran((conn, tran) => conn.Execute("UPDATE MemberVoucher SET State=1, UsedTime=NOW() WHERE Id=@VoucherId AND State=0", prm, tran) == 0 ? 0
                : conn.ExecuteScalar<int>(@"INSERT INTO RightExchange(CompanyCode,MemberId,VoucherId,UserId,BranchId)
                    VALUES(@CompanyCode,@MemberId,@VoucherId,@UserId,@BranchId);SELECT LAST_INSERT_ID();", prm, tran));
            return id == 0 ? Result.Fail("权益券已使用") : Result.Ok(id);
        }

        /// <summary>
        /// 重新推送ERP推送失败的积分兑换单
        /// </summary>
        public string RightExchangePushAgainErpOrder(UserInfo u, JObject jobjPara)
        {
            int id = jobjPara.GetValueExt("Id", 0, true);
            // The order is checked against the company before anything is pushed.
            var order = Db.First("SELECT ErpState FROM PresentOrder WHERE Id=@id AND CompanyCode=@CompanyCode", new { id, u.CompanyCode });
            if (order == null) return Result.Fail("兑换单不存在");
            // An ErpState of 1 marks an order already pushed; any other value allows a retry.
            if (order.ErpState == 1) return Result.Fail("该单已推送ERP");
            if (!SyncFrom.PushErpOrder(id)) return Result.Fail("推送ERP失败");
            // Re-read after a successful push to return the ERP order code.
            return Result.Ok(Db.Scalar<string>("SELECT ErpOrderCode FROM PresentOrder WHERE Id=@id", new { id }));
        }

        /// <summary>
        /// 权益兑换记录（分页，日期范围）
        /// </summary>
        public string RightExchangeRecord(UserInfo u, JObject jobjPara)
        {
            // Records are filtered by the branch where the voucher was redeemed, not by the
            // member's branch.
            return Result.Ok(Db.Page(ExchangeCols, ExchangeFrom + BranchAndRange("r.BranchId", "r.DateAdded"), "r.Id DESC", ListParam(u, jobjPara), jobjPara));
        }

        /// <summary>
        /// 新增权益包及其权益项
        /// </summary>
        public string RightsBagAdd(UserInfo u, JObject jobjPara)
        {
            // Items and, through BagParam with needDays true, ValidDays are required before
            // anything is written.
            var items = jobjPara.GetValueExt<JArray>("Items", null, true, "权益项不能为空");
            var prm = BagParam(u, jobjPara, 0, true);
            return Result.Ok(Db.Tran((conn, tran) =>
            {
                // The bag insert and its item inserts run in one transaction; the new bag id links
                // the items.
                int id = conn.ExecuteScalar<int>(@"INSERT INTO RightsBag(CompanyCode,BagName,Price,ValidDays,State)
                    VALUES(@CompanyCode,@BagName,@Price,@ValidDays,@State);SELECT LAST_INSERT_ID();", prm, tran);
                InsertItems(conn, tran, id, items);
                return id;
            }));
        }

        /// <summary>
        /// 柜台购买权益包：生成订单并直接发放
        /// </summary>
        public string RightsBagBuy(UserInfo u, JObject jobjPara)
        {
            // The order code is generated with an "RB" prefix.
            var prm = new { u.CompanyCode, MemberId = jobjPara.GetValueExt("MemberId", 0, true), BagId = jobjPara.GetValueExt("BagId", 0, true), OrderCode = FileHelper.NewCode("RB") };
            if (Member.FindMember(u, prm.MemberId) == null) return Result.Fail("会员不存在");
            // Only this company's bags that are on sale can be bought; the current price becomes
            // the order amount.
            var bag = Db.First("SELECT Price FROM RightsBag WHERE Id=@BagId AND CompanyCode=@CompanyCode AND State=1", prm);
            if (bag == null) return Result.Fail("权益包不存在或未上架");
            // Inserted as pending (State 0) so that IssueRightsBag's guarded update can mark it
            // paid. The insert and the issue run in separate transactions, and the issue result is
            // not checked.
            int id = Db.Insert(@"INSERT INTO MemberRightsBag(CompanyCode,MemberId,BagId,OrderCode,Amount,State)
                VALUES(@CompanyCode,@MemberId,@BagId,@OrderCode,@Price,0)", new { prm.CompanyCode, prm.MemberId, prm.BagId, prm.OrderCode, Price = (decimal)bag.Price });
            IssueRightsBag(id);
            return Result.Ok(new { Id = id, prm.OrderCode });
        }

        /// <summary>
        /// 删除权益包，已售出的不能删除
        /// </summary>
        public string RightsBagDelete(UserInfo u, JObject jobjPara)
        {
            int id = jobjPara.GetValueExt("Id", 0, true);
            // Sold counts only paid purchases, so a bag with only pending purchases can still be
            // deleted.
            if (Sold(id)) return Result.Fail("权益包已售出，不能删除");
            int rows = Db.Tran((conn, tran) =>
            {
                // Items are removed only when the bag row was deleted, so an id from another
                // company leaves its items untouched.
                int n = conn.Execute("DELETE FROM RightsBag WHERE Id=@id AND CompanyCode=@CompanyCode", new { id, u.CompanyCode }, tran);
                if (n > 0) conn.Execute("DELETE FROM RightsBagItem WHERE BagId=@id", new { id }, tran);
                return n;
            });
            return rows == 0 ? Result.Fail("权益包不存在") : Result.Ok();
        }

        /// <summary>
        /// 权益包列表（分页，含权益项数和已售数）
        /// </summary>
        public string RightsBagList(UserInfo u, JObject jobjPara)
        {
            // ItemCount counts the bag's items. SoldCount counts only paid purchases.
            return Result.Ok(Db.Page(@"b.*, (SELECT COUNT(*) FROM RightsBagItem i WHERE i.BagId=b.Id) AS ItemCount,
                (SELECT COUNT(*) FROM MemberRightsBag mb WHERE mb.BagId=b.Id AND mb.State=1) AS SoldCount",
                "FROM RightsBag b WHERE b.CompanyCode=@CompanyCode", "b.Id DESC", new { u.CompanyCode }, jobjPara));
        }

        /// <summary>
        /// 修改权益包，权益项整体替换；已售出的只能改名称、价格和状态
        /// </summary>
        public string RightsBagUpdate(UserInfo u, JObject jobjPara)
        {
            int id = jobjPara.GetValueExt("Id", 0, true);
            // Confirms the bag belongs to this company; the later update filters on Id alone.
            if (Db.Scalar<int>("SELECT COUNT(*) FROM RightsBag WHERE Id=@id AND CompanyCode=@CompanyCode", new { id, u.CompanyCode }) == 0) return Result.Fail("权益包不存在");
            bool sold = Sold(id);
            // For a sold bag any Items value is rejected; for an unsold bag Items is required.
            if (sold && jobjPara.GetValueExt<JArray>("Items", null, false) != null) return Result.Fail("权益包已售出，只能修改名称、价格和状态");
            var items = sold ? null : jobjPara.GetValueExt<JArray>("Items", null, true, "权益项不能为空");
            // ValidDays is required only while unsold. For a sold bag it is also left out of the
            // SET clause, so it stays as it was.
            var prm = BagParam(u, jobjPara, id, !sold);
            Db.Tran((conn, tran) =>
            {
                conn.Execute("UPDATE RightsBag SET BagName=@BagName,Price=@Price,State=@State" + (sold ? "" : ",ValidDays=@ValidDays") + " WHERE Id=@Id", prm, tran);
                if (!sold)
                {
                    // Items are replaced whole, delete then reinsert, so they get new ids.
                    conn.Execute("DELETE FROM RightsBagItem WHERE BagId=@id", new { id }, tran);
                    InsertItems(conn, tran, id, items);
                }
                return id;
            });
            return Result.Ok();
        }

        /// <summary>
        /// 权益包详情及权益项
        /// </summary>
        public string RightsBagView(UserInfo u, JObject jobjPara)
        {
            var bags = Db.Query("SELECT * FROM RightsBag WHERE Id=@Id AND CompanyCode=@CompanyCode", new { u.CompanyCode, Id = jobjPara.GetValueExt("Id", 0, true) });
            if (bags.Count == 0) return Result.Fail("权益包不存在");
            // Query returns a list so Nest can be reused; element 0 is the single bag.
            return Result.Ok(Nest(bags, "Items", Db.Query("SELECT * FROM RightsBagItem WHERE BagId=@Id ORDER BY Id", new { bags[0].Id }), "BagId")[0]);
        }

        /// <summary>
        /// 会员权益包列表（分页；会员姓名/手机、权益包筛选）
        /// </summary>
        public string UserRightsBagList(UserInfo u, JObject jobjPara)
        {
            // Paged with the member, keyword, bag and branch filters in UserBagFrom.
            return Result.Ok(Db.Page(UserBagCols, UserBagFrom, "mb.Id DESC", ListParam(u, jobjPara), jobjPara));
        }

        /// <summary>
        /// 会员权益包列表导出xlsx
        /// </summary>
        public string UserRightsBagListExcel(UserInfo u, JObject jobjPara)
        {
            // Same filter as the paged list, unpaged, with one export column per pair.
            var rows = Db.Query("SELECT " + UserBagCols + " " + UserBagFrom + " ORDER BY mb.Id DESC", ListParam(u, jobjPara));
            return Result.Ok(FileHelper.Export("会员权益", rows, new[] { "MemberName", "会员" }, new[] { "Phone", "手机号" }, new[] { "CardNo", "卡号" },
                new[] { "BagName", "权益包" }, new[] { "OrderCode", "单号" }, new[] { "Amount", "金额" }, new[] { "BeginDate", "开始时间" }, new[] { "EndDate", "到期时间" }));
        }

        /// <summary>
        /// 权益券的兑换记录（员工、门店）
        /// </summary>
        public string VoucherUseRecord(UserInfo u, JObject jobjPara)
        {
            // All redemption records of one voucher, newest first, without paging.
            return Result.Ok(Db.Query("SELECT " + ExchangeCols + " " + ExchangeFrom + " AND r.VoucherId=@VoucherId ORDER BY r.Id DESC",
                new { u.CompanyCode, VoucherId = jobjPara.GetValueExt("VoucherId", 0, true) }));
        }

        private static string QR(string pathAndQuery)
        {
            // Trailing slashes are trimmed from the configured base so the joined URL has exactly
            // one slash.
            string url = ConfigurationManager.AppSettings["H5Url"].TrimEnd('/') + "/" + pathAndQuery;
            return Result.Ok(new { Url = url, QRCode = FileHelper.QRCode(url) });
        }

        private static bool Sold(int bagId)
        {
            // Counts only paid purchases (State=1).
            return Db.Scalar<int>("SELECT COUNT(*) FROM MemberRightsBag WHERE BagId=@bagId AND State=1", new { bagId }) > 0;
        }

        private static object BagParam(UserInfo u, JObject p, int id, bool needDays)
        {
            // BagName and Price are required. ValidDays is required only when needDays is set.
            // State defaults to 1, the value BagsOnSale treats as on sale. Id is 0 for inserts.
            return new
            {
                Id = id, u.CompanyCode, BagName = p.GetValueExt("BagName", "", true, true, "权益包名称不能为空"), Price = p.GetValueExt("Price", 0m, true, "价格不能为空"),
                ValidDays = p.GetValueExt("ValidDays", 0, needDays, "有效天数不能为空"), State = p.GetValueExt("State", 1, false)
            };
        }

        private static void InsertItems(IDbConnection conn, IDbTransaction tran, int bagId, JArray items)
        {
            // Elements must be JSON objects for this cast. Defaults are ItemType 1, Value 0 and
            // Quantity 1, so an item without a quantity issues one voucher.
            foreach (JObject item in items)
                conn.Execute("INSERT INTO RightsBagItem(BagId,ItemName,ItemType,Value,Quantity) VALUES(@bagId,@ItemName,@ItemType,@Value,@Quantity)", new
                {
                    bagId, ItemName = item.GetValueExt("ItemName", "", true, true, "权益项名称不能为空"), ItemType = item.GetValueExt("ItemType", 1, false),
                    Value = item.GetValueExt("Value", 0m, false), Quantity = item.GetValueExt("Quantity", 1, false)
                }, tran);
        }

        private static JArray Nest(List<dynamic> parents, string name, List<dynamic> children, string key)
        {
            // Each parent row in the JSON array gets a child array named by the name argument. The
            // array holds the children whose key column equals the parent's Id; a parent with no
            // children gets an empty array. The children list is scanned once per parent.
            var array = (JArray)Db.ToJson(parents);
            foreach (JObject parent in array)
                parent[name] = Db.ToJson(children.Where(c => Convert.ToInt32(((IDictionary<string, object>)c)[key]) == (int)parent["Id"]));
            return array;
        }

        private static object ListParam(UserInfo u, JObject p)
        {
            // The keyword is used twice: as is, so that an empty value turns the filter off, and
            // wrapped as a LIKE pattern, e.g. "138" becomes "%138%".
            string keyword = p.GetValueExt("Keyword");
            // BranchId comes from BranchScope; 0 means all branches in these queries. BeginDate
            // and EndDate stay null when not given, which turns that side of the range off.
            return new
            {
                u.CompanyCode, Keyword = keyword, Like = "%" + keyword + "%", BagId = p.GetValueExt("BagId", 0, false),
                BeginDate = p.GetValueExt<DateTime?>("BeginDate", null, false), EndDate = p.GetValueExt<DateTime?>("EndDate", null, false),
                BranchId = BLLFactory<CompanyExtendedConfig>.Instance.BranchScope(u)
            };
        }

        private static string BranchAndRange(string branchCol, string dateCol)
        {
            // BeginDate is inclusive. The end test is below EndDate plus one day, so an EndDate at
            // midnight still includes the whole end day.
            return " AND (@BranchId=0 OR " + branchCol + "=@BranchId) AND (@BeginDate IS NULL OR " + dateCol + ">=@BeginDate)"
                + " AND (@EndDate IS NULL OR " + dateCol + "<DATE_ADD(@EndDate, INTERVAL 1 DAY))";
        }
    }
}
