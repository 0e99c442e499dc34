// Stand-in for the game's server: not the real backend, only enough of it for this library's
// requests to run. It listens on 127.0.0.1, answers the POST forms that HttpRequest sends at
// /<UrlType name in lower case> with JSON computed from what it was sent, keeps its state in
// memory, handles one request at a time and prints one line per request.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text.Json.Nodes;

namespace GameServer
{
    public sealed class StandInServer : IDisposable
    {
        // The codes of the client's ServerError.
        private const int AuthError = 1;
        private const int UnknownUser = 3;
        private const int PaymentError = 7;
        private const int DuplicatedCommandId = 16;

        private class User
        {
            public string Id;
            public string AuthKey;
            public string MapId = "home";
            public readonly List<string> Actions = new List<string>();
        }

        private class Link
        {
            public string Code;
            public string Id;
            public string Key;
            public User User;
        }

        private class Session
        {
            public User User;
            public readonly HashSet<string> CommandIds = new HashSet<string>();
        }

        private readonly Dictionary<string, User> _users = new Dictionary<string, User>();
        private readonly Dictionary<string, User> _usersByKey = new Dictionary<string, User>();
        private readonly List<Link> _links = new List<Link>();
        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
        private readonly FormListener _listener;

        public StandInServer(int port)
        {
            _listener = new FormListener(port, Reply);
        }

        public string Url
        {
            get { return _listener.Url; }
        }

        public void Dispose()
        {
            _listener.Dispose();
        }

        private Tuple<int, string> Reply(string action, NameValueCollection form)
        {
            Tuple<int, string> reply;
            try
            {
                var answer = Answer(action, form);
                reply = answer == null ? Tuple.Create(404, "unknown action") : Tuple.Create(200, answer.ToJsonString());
            }
            catch (Exception e)
            {
                reply = Tuple.Create(400, e.Message);
            }

            Console.WriteLine("{0} -> {1} {2}", action, reply.Item1, reply.Item2);
            return reply;
        }

        /// <summary>
        /// The reply to one action, or null for an action this server does not know.
        /// </summary>
        private JsonObject Answer(string action, NameValueCollection form)
        {
            User user = null;
            if (form["userId"] != null && form["authKey"] != null)
            {
                if (!_users.TryGetValue(form["userId"], out user))
                {
                    return Error(UnknownUser);
                }
                if (user.AuthKey != form["authKey"])
                {
                    return Error(AuthError);
                }
            }

            Session session = null;
            if (form["sessionId"] != null && action != "payment" && !_sessions.TryGetValue(form["sessionId"], out session))
            {
                return Error(AuthError);
            }

            switch (action)
            {
                case "register":
                    return Register(form["key"]);
                case "version":
                    return _users.ContainsKey(form["id"] ?? "") ? new JsonObject() : Error(UnknownUser);
                case "checklink":
                    var link = _links.Find(l => l.Code == form["linkCode"] && l.Id == form["linkId"] && l.Key == form["linkKey"]);
                    return link == null ? Error(UnknownUser) : Auth(link.User);
                case "linkusers":
                    return LinkUsers(JsonNode.Parse(form["links"]).AsObject());
                case "readplayerinfo":
                    return PlayerInfos(JsonNode.Parse(form["users"]).AsArray());
                case "status":
                    return Status(form["userId"]);
                case "payment":
                    // A purchase check: this stand-in never finds a purchase paid.
                    return Error(PaymentError);
                case "zendesk_field_options":
                    return new JsonObject { ["fieldId"] = long.Parse(form["fieldId"]), ["options"] = new JsonArray() };
                case "createlink":
                case "getlinks":
                case "readprivateinfo":
                case "init":
                    return user == null ? Error(UnknownUser) : AnswerUser(action, user, form);
                case "batch":
                case "switch":
                case "servercommand":
                    return session == null ? Error(AuthError) : AnswerSession(action, session, form);
                default:
                    return null;
            }
        }

        private JsonObject AnswerUser(string action, User user, NameValueCollection form)
        {
            switch (action)
            {
                case "createlink":
                    _links.Add(new Link { Code = form["linkCode"], Id = form["linkId"], Key = form["linkKey"], User = user });
                    return new JsonObject();
                case "getlinks":
                    var links = new JsonObject();
                    foreach (var link in _links.Where(l => l.User == user))
                    {
                        links[link.Code] = link.Id;
                    }
                    return links;
                case "readprivateinfo":
                    return new JsonObject
                    {
                        ["userId"] = user.Id,
                        ["mapId"] = user.MapId,
                        ["actions"] = new JsonArray(user.Actions.Select(a => (JsonNode)a).ToArray()),
                    };
                default:
                    var sessionId = Guid.NewGuid().ToString("N");
                    _sessions[sessionId] = new Session { User = user };
                    return new JsonObject { ["sessionId"] = sessionId, ["state"] = State(user) };
            }
        }

        private JsonObject AnswerSession(string action, Session session, NameValueCollection form)
        {
            var user = session.User;
            switch (action)
            {
                case "batch":
                    foreach (var item in JsonNode.Parse(form["batch"] ?? "[]").AsArray())
                    {
                        user.Actions.Add((string)item["name"]);
                    }
                    return new JsonObject { ["state"] = State(user) };
                case "switch":
                    user.MapId = form["mapId"] ?? form["npcId"];
                    return new JsonObject { ["state"] = State(user) };
                default:
                    var command = JsonNode.Parse(form["command"]);
                    if (!session.CommandIds.Add(command["id"].ToJsonString()))
                    {
                        return Error(DuplicatedCommandId);
                    }
                    user.Actions.Add((string)command["name"]);
                    return new JsonObject
                    {
                        ["id"] = command["id"].DeepClone(),
                        ["name"] = command["name"].DeepClone(),
                        ["params"] = command["params"]?.DeepClone(),
                    };
            }
        }

        /// <summary>
        /// A new key makes a user; the same key again gives the same user.
        /// </summary>
        private JsonObject Register(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return Error(AuthError);
            }

            User user;
            if (!_usersByKey.TryGetValue(key, out user))
            {
                user = new User { Id = (_users.Count + 1).ToString(), AuthKey = Guid.NewGuid().ToString("N") };
                _users[user.Id] = user;
                _usersByKey[key] = user;
            }
            return Auth(user);
        }

        /// <summary>
        /// {code: {id: userId}} for the ids that are linked.
        /// </summary>
        private JsonObject LinkUsers(JsonObject links)
        {
            var found = new JsonObject();
            foreach (var code in links)
            {
                var users = new JsonObject();
                foreach (var id in code.Value.AsArray())
                {
                    var link = _links.Find(l => l.Code == code.Key && l.Id == (string)id);
                    if (link != null)
                    {
                        users[link.Id] = link.User.Id;
                    }
                }
                found[code.Key] = users;
            }
            return found;
        }

        private JsonObject PlayerInfos(JsonArray ids)
        {
            var infos = new JsonObject();
            foreach (var id in ids)
            {
                User user;
                if (_users.TryGetValue((string)id, out user))
                {
                    infos[user.Id] = new JsonObject { ["userId"] = user.Id, ["mapId"] = user.MapId, ["actions"] = user.Actions.Count };
                }
            }
            return infos;
        }

        private JsonObject Status(string userId)
        {
            var status = new JsonObject { ["users"] = _users.Count };
            if (userId != null)
            {
                status["session"] = _sessions.Values.Any(s => s.User.Id == userId);
            }
            return status;
        }

        private static JsonObject State(User user)
        {
            return new JsonObject { ["mapId"] = user.MapId, ["actions"] = user.Actions.Count };
        }

        private static JsonObject Auth(User user)
        {
            return new JsonObject { ["userId"] = user.Id, ["authKey"] = user.AuthKey };
        }

        private static JsonObject Error(int code)
        {
            return new JsonObject { ["error"] = code };
        }
    }
}
