using System.Threading.Tasks;

namespace Ralmelix.AppLogic
{
    /// <summary>
    /// The application root interface
    /// </summary>
    public interface IAppStub
    {
        /// <summary>
        /// Gets the interface to work with VPN connection
        /// </summary>
        IAppConnection Connection { get; }


        /// <summary>
        /// Gets the interface to work with current account
        /// </summary>
        IAppAccount Account { get; }


        /// <summary>
        /// Gets the interface to work with payment system
        /// </summary>
        IAppPayments Payments { get; }

        
        /// <summary>
        /// Shuts the app down
        /// </summary>
        Task Shutdown();
    }
}
