using pclibCS.Protocol.Transactions;

namespace AppLib
{
    public partial class LnMain
    {
        /// <summary>
        /// A transaction the host started has completed. A Logout means another login of the same
        /// user ended this session; the host then drops the connection and DisconnectedByHost follows.
        /// </summary>
        void _Processor_ServerTranCompleted(Transaction tr)
        {
            if (tr is Logout)
            {
                logger.Warn("Logged out by the host: the same user logged in elsewhere.");
                ForcedLogout = true;
            }
        }
    }
}
