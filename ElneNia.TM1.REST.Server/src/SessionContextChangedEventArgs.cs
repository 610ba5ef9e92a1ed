/*
 * Event data carrying the session context value that was just assigned.
 */
using System;

namespace ElneNia.TM1.REST.Server;

public class SessionContextChangedEventArgs : EventArgs
{
    public string NewContext { get; set; }
}
