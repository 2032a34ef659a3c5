/*
 * Contracts for a call-history record with numeric and string ids, filled from a dictionary or
 * data reader, then processed asynchronously.
 */
using System.Collections.Generic;

using TCX.Configuration;

namespace CallHistoryReceiver
{
  interface IJoinedProperty
  {
    List<JoinedCall> _joined { get; set; }
  }

  public interface ICallHistory
  {
    long _idcallhistory3 { get; set; }
    string Id { get; }
    bool Succeeded { get; set; }
    bool Fill(Dictionary<string, string> rec);
    bool Fill(MyDataReader rdr);
    System.Threading.Tasks.Task Proceed(List<CallDetails> cds = null);
  }
}
