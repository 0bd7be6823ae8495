using DataExchange.Interfaces;

namespace DataExchange.Types
{
    /// <summary>
    /// Static, so all schedulers in the process share one service.
    /// </summary>
    public class DataExchangeServiceProvider
    {
        // the running service, set once by the program
        public static IDataExchangeService DataExchangeService { get; set; }
    }
}
