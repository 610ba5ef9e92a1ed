/*
 * Event data telling whether a user is connected, together with an associated name.
 */
using System;
using ElneNia.TM1.REST.Server.RESTUtils;

namespace ElneNia.TM1.REST.Server;

public class ServerConnectionStatusChangedEventArgs : EventArgs
{
    public bool UserConnected { get; set; }
    
    public string Name { get; set; }
    
}
