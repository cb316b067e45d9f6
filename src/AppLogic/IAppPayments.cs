using Ralmelix.API;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ralmelix.AppLogic
{
    /// <summary>
    /// The app payments interface
    /// </summary>
    public interface IAppPayments
    {
        /// <summary>
        /// Gets the current payment plans
        /// </summary>
        IList<PaymentPlan> PaymentPlans { get; }


        /// <summary>
        /// Gets the current payment methods
        /// </summary>
        IList<PaymentMethod> PaymentMethods { get; }
        

        /// <summary>
        /// Refreshes the list of payment plans
        /// </summary>
        Task RefreshPaymentPlans();
        

        /// <summary>
        /// Refreshes the list of payment methods
        /// </summary>
        Task RefreshPaymentMethods();


        /// <summary>
        /// Perform payment via url
        /// </summary>
        Task<bool> PayWithUrl(PaymentPlan plan, PaymentMethod method);
    }
}
