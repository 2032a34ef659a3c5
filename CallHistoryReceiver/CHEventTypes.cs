/*
 * Enums classify call outcomes, call direction, party roles and forwarding causes. Two contracts
 * let a packet parser turn a raw byte buffer into call-history events, each holding named integer
 * and string parameters plus a timestamp and state.
 */
using GenericUtilsNet;
using System;
using System.Collections.Generic;

namespace CallHistoryReceiver
{
  internal enum EndStatus
  {
    Normal,
    Cancelled,
    Failed,
    Forwarded,
    Replaced
  }

  public enum CallType
  {
    Unknown,
    Missed,
    Incoming,
    Outgoing
  }


  public enum ePartyType
  {
    None,
    Participant,
    Target,
    Route,
    BargeIn
  }

  internal enum FwdCause
  {
    Unknown,
    OnNoAnswer,
    OnBusy,
    OnNotRegistered,
    Unconditional,
    ByCallerID,
    ByDestinationID,
    OnTransferToBusy,
    Deflected
  }

  public enum FailCode
  {
    /// <summary>
    /// NotSet is pinned to -1 and Ok to 0, so each later member takes the next integer:
    /// ServiceCallOk is 1, CallerNotFound 2, and so on; inserting a member mid-list shifts every
    /// value after it.
    /// </summary>
    NotSet = -1,
    Ok = 0,
    ServiceCallOk,
    CallerNotFound,
    CallerDisabled,
    CallerForbidden,
    CallerBlacklisted,
    LicenseLimit,
    SrcLineBusy,
    TargetNotFound,
    TerminatedByRule,
    FeatureDisabled,
    ForwardingLoop,
    TargetBusy,
    NoAnswerTimeout,
    UserTerminated,
    NotAvailable,
    NotRegistered,
    NoRouteExists,
    Cancelled,
    Redirected,
    ServerError,
    RouteBusy,
    RouteNotFound,
    RouteDisabled,
    NotSpecified,
    TargetDisabled,
    ExternalCallDisabled,
    PINProtected,
    ForwardEndsCall,
    PickupOfConnectedLeg,
    FwdFailedNoOutboundRule,
    ExternalCallForbiddenNow,
    ExternalCallDirectionForbidden,
    InvalidDialCode

  }

  public interface ICHEvent
  {
    string CallHistId { get; set; }
    Dictionary<string, ulong> IntParams { get; }
    Dictionary<string, string> Params { get; }
    DateTime Timestamp { get; set; }
    CHEventState.state StateEvent { get; set; }
    string GetFullString();
    bool GetIntParam(string name, out ulong val);
    string GetStringParam(string name);
    string ToString();
    void TraceEvent(string msg = "{0}");
  }

  public interface IPacketParser
  {
    /// <summary>
    /// A single buffer can yield several events, which is why the result is a list.
    /// </summary>
    List<ICHEvent> CreateFromPacket(byte[] buffer);
  }
}
