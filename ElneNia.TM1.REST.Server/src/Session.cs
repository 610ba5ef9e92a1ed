/*
 * Represents a server session as an id, a context string and a user. All three are fixed by the
 * internal constructor, which also keeps the cached REST connection it is given.
 */
using Newtonsoft.Json;
using ElneNia.TM1.REST.Server.RESTUtils;

namespace ElneNia.TM1.REST.Server
{
    public class Session : ISession
    {
        private readonly RESTConnection _connection;

        /// <summary>
        /// This private constructor is only chained by the internal one, so code outside the
        /// assembly cannot create a session.
        /// </summary>
        private Session()
        {}

        internal Session(RESTConnection cachedConnection, long id, string context, IUser user) : this()
        {
            _connection = cachedConnection;
            Id = id;
            Context = context;
            User = user;
        }

        public long Id { get; }

        public string Context { get; }

        public IUser User { get; }

        public void Refresh()
        {
        }
    }
}
