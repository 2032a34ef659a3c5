/*
 * Contracts for starting and stopping the receiver with a database connection string and phone
 * system, raising call-ended notifications, and parsing batches of events into flows that can
 * merge calls and optionally save to the database.
 */
using System;
using System.Collections.Generic;

using System.Net.Sockets;
using System.Threading.Tasks;

using GenericUtilsNet;


namespace CallHistoryReceiver
{
  public interface ICHReceiver
  {
    void Start(string db_conx_str, TCX.Configuration.IPhoneSystem phsys);
    void Stop();
  }

  public interface ICallEndedEventSource
  {
    event EventHandler<CallEndedArgs> OnCallEnded;
  }

  public interface ICallFlowParser
  {
    string _BillingCode { get; set; }
    TCX.Configuration.IPhoneSystem _PhSys { get; set; }
    IDBAccess DB { get; }
    void AddEvents(IList<ICHEvent> ev_list);
    void InitVarsFromOM();
    void MergeCalls(string receptor, string donor);
    Task ProcessFlows(bool saveToDb);
  }
}
