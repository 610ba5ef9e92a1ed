/*
 * Describes one security group by name and display name, and works out the built-in flag from the
 * name alone without a server request.
 */
using System;
using Newtonsoft.Json.Linq;
using ElneNia.TM1.REST.Server.Classes;
using ElneNia.TM1.REST.Server.RESTUtils;

namespace ElneNia.TM1.REST.Server
{
    public class Group : IGroup
    {
        private readonly RESTConnection _connection;
        private bool? _isBuiltIn;

        private Group()
        {
        }

        internal Group(RESTConnection cachedConnection, string name, string displayName)
            : this()
        {
            _connection = cachedConnection;
            Name = name;
            DisplayName = displayName;
        }

        public string Name { get; }
        public string DisplayName { get; }

        public bool IsBuiltIn
        {
            get
            {
                // The name is parsed as a UserTypes value ignoring case. It counts as built in
                // when it parses to any value except NotAnAdmin, and a name that matches no
                // UserTypes value gives false. This runs on every read.
                _isBuiltIn = 
                    Enum.TryParse(Name, true, out UserTypes groupType ) 
                    ? groupType != UserTypes.NotAnAdmin
                    : false;
                return _isBuiltIn ?? false;
            }
        }

        public void Refresh()
        {
            _isBuiltIn = null;
        }
    }
}
