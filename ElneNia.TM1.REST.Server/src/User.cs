/*
 * Represents a server user whose name, display name, type and both flags are fixed by the internal
 * constructor. The user's groups are fetched through the cached connection only when they are
 * first requested.
 */
using System;
using Newtonsoft.Json;
using ElneNia.TM1.REST.Server.RESTUtils;

namespace ElneNia.TM1.REST.Server
{
    public class User : IUser
    {
        private readonly RESTConnection _connection;
        private Groups _groups;

        private User()
        { }

        internal User(RESTConnection cachedConnection, string name, string displayName, UserTypes type, bool enabled, bool isActive) 
            : this()
        {
            _connection = cachedConnection;
            Name = name;
            DisplayName = displayName;
            Type = type;
            Enabled = enabled;
            IsActive = isActive;
        }

        public string Name { get; }

        public string DisplayName { get; }

        public UserTypes Type { get; }

        public bool Enabled { get; }

        public bool IsActive { get; }

        /// <summary>
        /// The first read creates Groups from the connection and this user's Name. Later reads
        /// return that same instance instead of building a new one.
        /// </summary>
        public Groups Groups => _groups ?? (_groups = new Groups(_connection, Name));

        public void Refresh()
        {
        }
    }
}
