/*
 * Immutable record of one server thread as reported over REST: identity, session, type, user,
 * state, the function and object it is working on, its lock counts, elapsed and wait times, and
 * extra info. Only the internal constructor fills it, and each argument maps straight to one
 * get-only property.
 */
using System;
using ElneNia.TM1.REST.Server.RESTUtils.JSONToken;

namespace ElneNia.TM1.REST.Server;

public class ServerThread
{
    private ServerThread()
    {
    }

    /// <summary>
    /// rLocks, ixLocks and wLocks become ReadLocks, IntentToWriteLocks and WriteLocks, and threadId
    /// becomes Id; no value is checked or converted.
    /// </summary>
    internal ServerThread(
        ulong threadId,
        ulong sessionId,
        ThreadType type,
        string userName,
        string context,
        ThreadState state,
        string stateMessage,
        string function,
        string objectType,
        string objectName,
        uint rLocks,
        uint ixLocks,
        uint wLocks,
        TimeSpan elapsed,
        TimeSpan wait,
        string info) : this()
    {
        Id = threadId;
        SessionId = sessionId;
        Type = type;
        UserName = userName;
        Context = context;
        State = state;
        StateMessage = stateMessage;
        Function = function;
        ObjectType = objectType;
        ObjectName = objectName;
        ReadLocks = rLocks;
        IntentToWriteLocks = ixLocks;
        WriteLocks = wLocks;
        ElapsedTime = elapsed;
        WaitTime = wait;
        Info = info;
    }

    public ulong Id { get; }

    public ulong SessionId { get; }

    public ThreadType Type { get; }

    public string UserName { get; }

    public string Context { get; }

    public ThreadState State { get; }

    public string StateMessage { get; }

    public string Function { get; }

    public string ObjectType { get; }

    public string ObjectName { get; }

    public uint ReadLocks { get; }

    public uint IntentToWriteLocks { get; }

    public uint WriteLocks { get; }

    public TimeSpan ElapsedTime { get; }

    public TimeSpan WaitTime { get; }

    public string Info { get; }
}
