/*
 * Presents payment plans and methods from an IAppPayments source and starts a URL-based payment
 * for the selected plan. The constructor builds view-model arrays from whatever catalog is already
 * loaded, then starts a fire-and-forget reload of any missing part and rebuilds the arrays when it
 * arrives. Across rebuilds the plan selection is matched by UID, while the method selection is
 * filled only when empty. The pay command takes the chosen method as its parameter and reports a
 * failed attempt through the replaceable ShowError action.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Ralmelix.API;
using Ralmelix.AppLogic;
using Ralmelix.Core;
using Ralmelix.Resources;
using Ralmelix.ViewModels.Utils;

namespace Ralmelix.ViewModels
{
    public class VmPurchase : PropertyChangedHandler
    {
        readonly IAppPayments appPayments;


        /// <summary>
        /// Defaults to the app's error dialog; it can be replaced with another handler.
        /// </summary>
        public Action<string> ShowError { get; set; } = VPNApp.ShowErrorDialog;


        public VmPaymentPlan[] PaymentPlans { get; private set; }

        VmPaymentPlan _SelectedPaymentPlan;
        public VmPaymentPlan SelectedPaymentPlan
        {
            get
            {
                return _SelectedPaymentPlan;
            }
            set
            {
                _SelectedPaymentPlan = value;
                HandlePropertyChanged(nameof(SelectedPaymentPlan));
            }
        }


        public VmPaymentMethod[] PaymentMethods { get; private set; }

        VmPaymentMethod _SelectedPaymentMethod;
        public VmPaymentMethod SelectedPaymentMethod
        {
            get
            {
                return _SelectedPaymentMethod;
            }
            set
            {
                _SelectedPaymentMethod = value;
                HandlePropertyChanged(nameof(SelectedPaymentMethod));
            }
        }


        public AsyncCommand<bool> UrlPayCommand { get; }


        public VmPurchase(IAppPayments appPayments)
        {
            this.appPayments = appPayments;

            UrlPayCommand = new AsyncCommand<bool>(
                UrlPaymentPerform,
                null,
                UrlPaymentAfter,
                () => { return true; });

            UpdatePaymentPlans();
            UpdatePaymentMethods();

            // The task is discarded, so the constructor does not wait for it; the method catches
            // its own exceptions.
            _ = ReloadMissingCatalog();
        }


        /// <summary>
        /// Refreshes only the parts that are still null. Both refreshes share one try, so an
        /// exception from the plan refresh also skips the method refresh, and it is swallowed.
        /// </summary>
        async Task ReloadMissingCatalog()
        {
            try
            {
                if (appPayments.PaymentPlans == null)
                {
                    await appPayments.RefreshPaymentPlans();
                    UpdatePaymentPlans();
                }

                if (appPayments.PaymentMethods == null)
                {
                    await appPayments.RefreshPaymentMethods();
                    UpdatePaymentMethods();
                }
            }
            catch (Exception) { }
        }


        public void UpdatePaymentPlans()
        {
            var oldSelectedPlan = SelectedPaymentPlan;

            // A null catalog becomes an empty array, so PaymentPlans is never null after this
            // runs.
            PaymentPlans =
                (appPayments.PaymentPlans ?? new PaymentPlan[0]).Select(
                    p => new VmPaymentPlan(p)).ToArray();

            HandlePropertyChanged(nameof(PaymentPlans));

            // On first load the first plan is selected. On later rebuilds the previous choice is
            // re-found by UID, and if that UID is gone the previous selection is left as it was.
            if (oldSelectedPlan == null)
            {
                if (PaymentPlans.Length > 0)
                {
                    SelectedPaymentPlan = PaymentPlans[0];
                    HandlePropertyChanged(nameof(SelectedPaymentPlan));
                }
            }
            else
            {
                var newSelectedPlan =
                    PaymentPlans.FirstOrDefault(plan => plan.Plan.UID == oldSelectedPlan.Plan.UID);

                if (newSelectedPlan != null)
                {
                    SelectedPaymentPlan = newSelectedPlan;
                    HandlePropertyChanged(nameof(SelectedPaymentPlan));
                }
            }
        }


        public void UpdatePaymentMethods()
        {
            // Methods whose IDName equals "wallet" in any casing, e.g. "Wallet" or "WALLET", are
            // left out of the list.
            PaymentMethods =
                (appPayments.PaymentMethods ?? new PaymentMethod[0]).Where(m => 
                    !String.Equals(m.IDName, "wallet", StringComparison.OrdinalIgnoreCase)).Select(
                    m => new VmPaymentMethod(m)).ToArray();

            HandlePropertyChanged(nameof(PaymentMethods));

            // Unlike plans, an existing method selection is never re-matched after a rebuild; only
            // an empty selection gets the first method.
            if (_SelectedPaymentMethod == null && PaymentMethods.Length > 0)
            {
                SelectedPaymentMethod = PaymentMethods[0];
                HandlePropertyChanged(nameof(SelectedPaymentMethod));
            }
        }


        /// <summary>
        /// Pays with the plan from SelectedPaymentPlan but the method from the command parameter,
        /// not SelectedPaymentMethod. A null parameter or no selected plan returns false without
        /// marking an attempt, so no error is shown.
        /// </summary>
        private async Task<bool> UrlPaymentPerform(object parameter)
        {
            var result = false;

            if (parameter != null && SelectedPaymentPlan != null)
            {
                var plan = SelectedPaymentPlan.Plan;
                var paymentMethod = (parameter as VmPaymentMethod).Method;

                hasUrlPaymentAttempted = true;
                result = await appPayments.PayWithUrl(plan, paymentMethod);
            }

            return result;
        }

        /// <summary>
        /// Set only when a payment request is actually sent, so UrlPaymentAfter can tell a failed
        /// payment from a skipped one; it is cleared after each run.
        /// </summary>
        bool hasUrlPaymentAttempted;

        private void UrlPaymentAfter(bool paymentResult)
        {
            if (hasUrlPaymentAttempted && !paymentResult)
            {
                ShowError.Invoke(Strings.ConnectionErrorNetworkRequestFailed);
            }

            hasUrlPaymentAttempted = false;
        }
    }
}
