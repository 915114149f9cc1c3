using System;
using Newtonsoft.Json.Linq;
using CydeDex.Model;
using CydeDex.utility;

namespace CydeDex.BLL
{
    public class H5
    {
        private readonly MemberInfo member;

        public H5(MemberInfo member)
        {
            this.member = member;
        }

        public string BindPhone(string key, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string GetAppId(JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string GetIMToken(JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string GetIMToken1(JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string GetWechatSign(JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string ImproveMainInfo(string key, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MemberMainInfo(JObject jobjPara, string key)
        {
            throw new NotImplementedException();
        }

        public string MemberRightsBagPay(string key, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MyPersonalKF(JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MyRightsBag(JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MyVouchers(JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string OrderList(JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string OrderPreview(JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string OrderProof(JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string PointsHistory(JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string ReceiveService(JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string RightsBagList(JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string RightsBagQRCode(JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string SendVerifyCode(JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string SendVerifyCodeOnly(JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string ShopList(JObject jobjPara)
        {
            throw new NotImplementedException();
        }
    }
}
