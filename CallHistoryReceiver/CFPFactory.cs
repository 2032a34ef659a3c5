/*
 * Declares a delegate that creates a call-flow parser from a database connection string.
 */
namespace CallHistoryReceiver
{
	public delegate ICallFlowParser CFPFactory(string db_conx_str);
}
