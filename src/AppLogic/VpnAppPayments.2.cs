/*
 * Holds the payment plans and methods fetched from the API server, and starts a purchase by
 * opening the returned payment page.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Ralmelix.API;
using Ralmelix.Core;
using System;

namespace Ralmelix.AppLogic
{
    public /* for ui testing purposes, should be internal */ class VpnAppPayments : IAppPayments
    {
        public IList<PaymentPlan> PaymentPlans { get; private set; }

        public IList<PaymentMethod> PaymentMethods { get; private set; }

        internal VpnAppPayments()
        {
        }
        public async Task RefreshPaymentPlans()
        {
            PaymentPlans = await APIServer.GetPaymentPlans();
        }
        public async Task RefreshPaymentMethods()
        {
            // Needs the account's access token, so it can only run after a login.
            PaymentMethods = await APIServer.GetPaymentMethods(VPNApp.AccountManager.AuthData.AccessToken);
        }

        /// <summary>
        /// Returns true only if a purchase was created and its page opened. Any exception is logged
        /// and yields false, whereas both refresh methods let their exceptions propagate.
        /// </summary>
        public async Task<bool> PayWithUrl(PaymentPlan plan, PaymentMethod method)
        {
            try
            {
                var paymentData = await VPNApp.AccountManager.Purchase(plan, method);
                return (paymentData != null && VPNApp.OpenWebPageUrl(paymentData.PaymentUrl));
            }
            catch (Exception e)
            {
                Logger.Warn($"Purchase failed: {e.GetType().Name}: {e.Message}");
                return false;
            }
        }
    }
}
