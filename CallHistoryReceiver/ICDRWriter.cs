/*
 * Contract for a named call-detail-record writer, configured from the phone system, opened per
 * timestamp and id, then written line by line.
 */
using System;
using TCX.Configuration;


namespace CallHistoryReceiver
{
  interface ICDRWriter
  {
    void ReadConfig(IPhoneSystem phs, int style);
    void UpdateConfigParam(string name, string val);
    bool Open(DateTime dateTime, int cid);
    void Write(string line);
    void FlushAndClose();
    void Shutdown();
    string Name { get; }
  }
}
