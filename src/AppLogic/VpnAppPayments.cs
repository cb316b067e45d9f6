/*
 * Holds the payment plans and methods fetched from the API server, and starts a purchase by
 * opening the returned payment page in the browser.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ralmelix.API;
using Ralmelix.Core;

namespace Ralmelix.AppLogic
{
    public class VpnAppPayments : IAppPayments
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
            // Reads the access token from the current auth data, so this needs a logged-in
            // session.
            PaymentMethods = await APIServer.GetPaymentMethods(VPNApp.AccountManager.AuthData.AccessToken);
        }

        /// <summary>
        /// Returns false when the purchase gives no data or throws; otherwise returns whether
        /// opening the payment URL succeeded.
        /// </summary>
        public async Task<bool> PayWithUrl(PaymentPlan plan, PaymentMethod method)
        {
            // A Purchase API error must not crash the payment flow; report it
            // as a failed purchase so the existing error alert is shown.
            try
            {
                var paymentData = await VPNApp.AccountManager.Purchase(plan, method);
                if (paymentData == null)
                {
                    return false;
                }
                return VPNApp.OpenWebPageUrl(paymentData.PaymentUrl);
            }
            catch (Exception ex)
            {
                Logger.Warn($"Purchase failed: {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }
    }
}
