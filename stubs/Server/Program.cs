// Stand-in for the game's backend server (not the real service): it answers the requests that
// UserService sends, from users kept in memory, on 127.0.0.1 at the port given on the command
// line. Errors come back as {"error": {"code": <HTTP status>, "detail": "..."}}.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace BackendStandIn
{
    public class Server
    {
        const int PerPage = 25;

        public class Account
        {
            public string Id, Token, AppId, Name, Description;
            public byte[] ProfileImage;
            public bool Official;
            public long LaunchCount, LaunchTime;
            public readonly List<string[]> SnsAccounts = new List<string[]>();
        }

        class Failure : Exception
        {
            public readonly int Status;
            public Failure(int status, string detail) : base(detail) { Status = status; }
        }

        public readonly List<Account> Users = new List<Account>();
        readonly Dictionary<string, KeyValuePair<Account, DateTime>> accessTokens = new Dictionary<string, KeyValuePair<Account, DateTime>>();
        readonly HttpListener listener = new HttpListener();
        int lastId;

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            new Server().Start(port);
            Console.WriteLine("Backend stand-in listening on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public Server()
        {
            Users.Add(new Account { Id = NewId(), Token = NewToken(), Name = "Official", Description = "The official user", Official = true });
        }

        public void Start(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() => { while (true) Handle(listener.GetContext()); }) { IsBackground = true }.Start();
        }

        void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            int status = 200;
            object answer;
            try
            {
                string text = new StreamReader(request.InputStream).ReadToEnd();
                answer = Answer(request, request.Url.AbsolutePath.Trim('/').Split('/'), text.Length == 0 ? null : JsonNode.Parse(text).AsObject());
            }
            catch (Exception e)
            {
                status = e is Failure ? ((Failure)e).Status : 400;
                answer = new JsonObject { ["error"] = new JsonObject { ["code"] = status, ["detail"] = e.Message } };
            }
            byte[] data = answer as byte[] ?? Encoding.UTF8.GetBytes(answer == null ? "" : ((JsonNode)answer).ToJsonString());
            context.Response.StatusCode = answer == null ? 204 : status;
            context.Response.ContentType = answer is byte[] ? "image/png" : "application/json";
            context.Response.OutputStream.Write(data);
            context.Response.Close();
        }

        object Answer(HttpListenerRequest request, string[] path, JsonObject body)
        {
            string route = request.HttpMethod + " " + path[0];
            if (route == "POST users") return SignUp(request, body);
            if (route == "GET users") return path.Length > 1 ? ToJson(Find(path[1]), request) : UserList(request);
            if (route == "GET official_user") return ToJson(Users.First(user => user.Official), request);
            if (route == "POST access_token") return LogIn(request, body);
            if (route == "GET images") return Find(Path.GetFileNameWithoutExtension(path[1])).ProfileImage ?? throw new Failure(404, "no image");

            Account account = Authorize(request);
            route = request.HttpMethod + " " + string.Join("/", path.Take(2));
            if (route == "GET account") return ToJson(account, request);
            if (route == "PATCH account")
            {
                account.Name = (string)body["name"] ?? account.Name;
                account.Description = (string)body["description"] ?? account.Description;
                account.ProfileImage = body["profile_image"] == null ? account.ProfileImage : Convert.FromBase64String((string)body["profile_image"]);
                return ToJson(account, request);
            }
            if (route == "POST account/stats")
            {
                account.LaunchCount = (long)body["launch_count"];
                account.LaunchTime = (long)body["launch_time"];
                return ToJson(account, request);
            }
            if (route == "GET account/sns_accounts") return new JsonArray(account.SnsAccounts.Select(SnsToJson).ToArray());
            if (route == "POST account/sns_accounts")
            {
                string[] sns = { NewId(), (string)body["provider"], (string)body["uid"] };
                account.SnsAccounts.Add(sns);
                return SnsToJson(sns);
            }
            if (route == "DELETE account/sns_accounts" && path.Length == 3)
            {
                if (account.SnsAccounts.RemoveAll(sns => sns[0] == path[2]) == 0) throw new Failure(404, "no such SNS account");
                return null;
            }
            throw new Failure(404, "no such route");
        }

        JsonObject SignUp(HttpListenerRequest request, JsonObject body)
        {
            Account account = new Account
            {
                Id = NewId(),
                Token = NewToken(),
                AppId = (string)body["app_id"],
                Name = (string)body["name"] ?? "",
                Description = (string)body["description"] ?? "",
                ProfileImage = body["profile_image"] == null ? null : Convert.FromBase64String((string)body["profile_image"]),
            };
            Users.Add(account);
            JsonObject json = ToJson(account, request);
            json["token"] = account.Token;
            return json;
        }

        JsonObject LogIn(HttpListenerRequest request, JsonObject body)
        {
            Account account = Find((string)body["user_id"]);
            if (account.Token != (string)body["user_token"]) throw new Failure(401, "wrong user token");
            int lifeTime = (int)body["life_time"];
            string accessToken = NewToken();
            accessTokens[accessToken] = new KeyValuePair<Account, DateTime>(account, DateTime.Now.AddSeconds(lifeTime));
            return new JsonObject
            {
                ["access_token"] = accessToken,
                ["expires_in"] = lifeTime,
                ["user"] = ToJson(account, request),
                // No decision on the user agreement is kept here, so none is reported.
                ["user_agreement_status"] = new JsonObject { ["status"] = null, ["updated"] = false },
            };
        }

        Account Authorize(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"] ?? "";
            KeyValuePair<Account, DateTime> found;
            if (!header.StartsWith("Bearer ") || !accessTokens.TryGetValue(header.Substring(7), out found) || found.Value < DateTime.Now)
                throw new Failure(401, "no valid access token");
            return found.Key;
        }

        /// <summary>Users filtered by official, by SNS provider and uid (a comma-separated list), and by a name query, in pages.</summary>
        JsonObject UserList(HttpListenerRequest request)
        {
            NameValueCollection query = request.QueryString;
            IEnumerable<Account> users = Users.Where(user => query["official"] != "true" || user.Official);
            if (query["provider"] != null)
            {
                string[] uids = (query["uid"] ?? "").Split(',');
                users = users.Where(user => user.SnsAccounts.Any(sns => sns[1] == query["provider"] && uids.Contains(sns[2])));
            }
            users = users.Where(user => user.Name.Contains(query["query"] ?? ""));
            List<Account> found = users.ToList();
            int page = int.Parse(query["page"] ?? "1");
            int pages = (found.Count + PerPage - 1) / PerPage;
            return new JsonObject
            {
                ["users"] = new JsonArray(found.Skip((page - 1) * PerPage).Take(PerPage).Select(user => (JsonNode)ToJson(user, request)).ToArray()),
                ["meta"] = new JsonObject
                {
                    ["total_count"] = found.Count,
                    ["per_page"] = PerPage,
                    ["total_pages"] = pages,
                    ["current_page"] = page,
                    ["next_page"] = page < pages ? page + 1 : null,
                },
            };
        }

        Account Find(string id)
        {
            return Users.FirstOrDefault(user => user.Id == id) ?? throw new Failure(404, "no such user");
        }

        static JsonObject ToJson(Account account, HttpListenerRequest request)
        {
            return new JsonObject
            {
                ["id"] = account.Id,
                ["name"] = account.Name,
                ["description"] = account.Description,
                ["profile_image_url"] = account.ProfileImage == null ? null : "http://" + request.Url.Authority + "/images/" + account.Id + ".png",
            };
        }

        static JsonNode SnsToJson(string[] sns)
        {
            return new JsonObject { ["id"] = sns[0], ["provider"] = sns[1], ["uid"] = sns[2] };
        }

        string NewId() { return (++lastId).ToString(); }

        static string NewToken() { return Guid.NewGuid().ToString("N"); }
    }
}
