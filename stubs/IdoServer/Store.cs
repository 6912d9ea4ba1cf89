// The replacement back office's database (README, "Stand-ins"): the rows of every IDO in one
// SQLite table, each row's property values kept as a JSON object of strings in the IDO wire
// format ("yyyyMMdd HH:mm:ss.fff" dates, "0"/"1" flags, invariant decimals), as the loads answer
// them and the uploads send them. Each write stamps the row with the next change number, which
// the sync compares with the device's timestamp; a deleted row stays as a marker so that the sync
// can tell devices to remove it. Also the users and the tokens given out to them.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SQLite;

namespace IdoServer
{
    public class Row
    {
        string data = "{}";
        JsonObject? values;

        [PrimaryKey, AutoIncrement]
        public long Id { get; set; }
        [Indexed]
        public string Ido { get; set; } = "";
        [Indexed]
        public string RowPointer { get; set; } = "";
        public long Version { get; set; }
        public long Changed { get; set; }
        public bool Deleted { get; set; }
        public string Data { get { return data; } set { data = value; values = null; } }

        [Ignore]
        public JsonObject Values => values ??= JsonNode.Parse(data)!.AsObject();

        public string? Get(string name)
        {
            return name == "RowPointer" ? RowPointer : (string?)Values[name];
        }
    }

    public class User
    {
        [PrimaryKey, Collation("NOCASE")]
        public string UserName { get; set; } = "";
        public string Password { get; set; } = "";
    }

    /// <summary>
    /// A token given out: a security token ("mongoose"), or an OAuth access or refresh token.
    /// </summary>
    public class Session
    {
        [PrimaryKey]
        public string Token { get; set; } = "";
        public string UserName { get; set; } = "";
        public string Kind { get; set; } = "";
        public DateTime? Expires { get; set; }
    }

    public class Meta
    {
        [PrimaryKey]
        public string Name { get; set; } = "";
        public string Value { get; set; } = "";
    }

    public class Store
    {
        /// <summary>
        /// The key that an insert numbers when the device sends "TBD" (text keys), "0" or nothing,
        /// after the keys that it is numbered within.
        /// </summary>
        static readonly Dictionary<string, string[]> Keys = new Dictionary<string, string[]>
        {
            ["FSSROs"] = new[] { "SroNum" },
            ["FSIncidents"] = new[] { "IncNum" },
            ["FSSROLines"] = new[] { "SroNum", "SroLine" },
            ["FSSROOpers"] = new[] { "SroNum", "SroLine", "SroOper" },
            ["FSSROReasons"] = new[] { "SroNum", "SroLine", "SroOper", "Seq" },
            ["FSIncReasons"] = new[] { "IncNum", "Seq" },
            ["FSSROMatls"] = new[] { "TransNum" },
            ["FSSROLabors"] = new[] { "TransNum" },
            ["FSSROMiscs"] = new[] { "TransNum" },
        };
        /// <summary>
        /// The price and quantity of a transaction, whose product the IDO derives as ExtPrice.
        /// </summary>
        static readonly Dictionary<string, (string Price, string Quantity)> Extended = new Dictionary<string, (string, string)>
        {
            ["FSSROMatls"] = ("PriceConv", "MatlQtyConv"),
            ["FSSROLabors"] = ("Rate", "HrsToBill"),
            ["FSSROMiscs"] = ("Price", "Qty"),
        };
        static readonly Regex ItemIdPattern = new Regex(@"\.ID=\[(?<rp>[^\]]*)\] \S+\.RV=\[(?<v>\d+)\]");
        static readonly Regex RelativeDate = new Regex(@"^today([+-]\d+)? (\d\d:\d\d)$");

        readonly SQLiteConnection db;
        long lastChange;

        /// <summary>
        /// Every use of the database holds this lock; a caller that needs several steps to stand
        /// together (number, then insert) holds it around them.
        /// </summary>
        public object Gate { get; } = new object();

        /// <summary>
        /// Names this database; a device timestamp of another database asks for a full sync.
        /// </summary>
        public string DbId { get; }

        public long LastChange => lastChange;

        /// <summary>
        /// Opens the database at path, creating it from the seed when it does not exist yet.
        /// </summary>
        public Store(string path, JsonObject seed)
        {
            bool fresh = !File.Exists(path);
            db = new SQLiteConnection(path);
            db.CreateTable<Row>();
            db.CreateTable<User>();
            db.CreateTable<Session>();
            db.CreateTable<Meta>();
            if (fresh)
            {
                db.RunInTransaction(() => LoadSeed(seed));
            }
            DbId = db.Find<Meta>("DbId").Value;
            lastChange = db.ExecuteScalar<long>("SELECT IFNULL(MAX(Changed), 0) FROM Row");
        }

        void LoadSeed(JsonObject seed)
        {
            db.Insert(new Meta { Name = "DbId", Value = Guid.NewGuid().ToString("N").Substring(0, 8) });
            foreach (JsonNode? user in seed["Users"]!.AsArray())
            {
                db.Insert(new User { UserName = (string)user!["UserName"]!, Password = (string)user["Password"]! });
            }
            foreach (KeyValuePair<string, JsonNode?> table in seed["Data"]!.AsObject())
            {
                foreach (JsonNode? node in table.Value!.AsArray())
                {
                    var values = new JsonObject();
                    foreach (KeyValuePair<string, JsonNode?> property in node!.AsObject())
                    {
                        values[property.Key] = SeedValue(property.Value);
                    }
                    string? rowPointer = (string?)values["RowPointer"];
                    values.Remove("RowPointer");
                    db.Insert(new Row { Ido = table.Key, RowPointer = rowPointer ?? Guid.NewGuid().ToString(), Version = 1, Changed = ++lastChange, Data = values.ToJsonString() });
                }
            }
        }

        /// <summary>
        /// A seed value as the IDO sends it: flags "0"/"1", numbers as written, and "today+N
        /// HH:mm" as that date and time.
        /// </summary>
        static string? SeedValue(JsonNode? node)
        {
            if (node == null)
                return null;
            if (node.GetValueKind() == JsonValueKind.True || node.GetValueKind() == JsonValueKind.False)
                return node.GetValue<bool>() ? "1" : "0";
            if (node.GetValueKind() == JsonValueKind.Number)
                return node.ToJsonString();
            string text = node.GetValue<string>();
            Match relative = RelativeDate.Match(text);
            if (!relative.Success)
                return text;
            DateTime date = DateTime.Today.AddDays(relative.Groups[1].Success ? int.Parse(relative.Groups[1].Value) : 0) + TimeSpan.Parse(relative.Groups[2].Value);
            return date.ToString("yyyyMMdd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A page of a collection load: the rows after the bookmark row that match the filter.
        /// </summary>
        public List<Row> Load(string ido, Filter filter, int rowCap, long after)
        {
            var args = new List<object> { ido, after };
            args.AddRange(filter.Args);
            args.Add(rowCap);
            lock (Gate)
            {
                return db.Query<Row>("SELECT * FROM Row WHERE Ido = ? AND Deleted = 0 AND Id > ?" + (filter.Sql.Length > 0 ? " AND " + filter.Sql : "") + " ORDER BY Id LIMIT ?", args.ToArray());
            }
        }

        /// <summary>
        /// The rows of an IDO, with the deletion markers when withDeleted is set.
        /// </summary>
        public List<Row> Rows(string ido, bool withDeleted = false)
        {
            lock (Gate)
            {
                return db.Query<Row>("SELECT * FROM Row WHERE Ido = ? AND (Deleted = 0 OR ?) ORDER BY Id", ido, withDeleted);
            }
        }

        public Row? Find(string ido, string rowPointer)
        {
            lock (Gate)
            {
                return db.Query<Row>("SELECT * FROM Row WHERE Ido = ? AND RowPointer = ? COLLATE NOCASE AND Deleted = 0", ido, rowPointer).FirstOrDefault();
            }
        }

        /// <summary>
        /// The row of any IDO with the RowPointer (RowPointers are unique GUIDs).
        /// </summary>
        public Row? FindAny(string rowPointer)
        {
            lock (Gate)
            {
                return db.Query<Row>("SELECT * FROM Row WHERE RowPointer = ? COLLATE NOCASE AND Deleted = 0", rowPointer).FirstOrDefault();
            }
        }

        /// <summary>
        /// The first row of an IDO whose properties have the values given (text compared without
        /// case, as the IDO does); null when a value is missing.
        /// </summary>
        public Row? FindBy(string ido, params (string Name, string? Value)[] keys)
        {
            if (keys.Any(key => string.IsNullOrEmpty(key.Value)))
                return null;
            return Load(ido, Filter.Equal(keys), 1, 0).FirstOrDefault();
        }

        /// <summary>
        /// The row that an item id names, or null when that row is gone or has changed since.
        /// </summary>
        public Row? ByItemId(string ido, string? itemId)
        {
            Match match = ItemIdPattern.Match(itemId ?? "");
            Row? row = match.Success ? Find(ido, match.Groups["rp"].Value) : null;
            return row != null && row.Version.ToString() == match.Groups["v"].Value ? row : null;
        }

        /// <summary>
        /// The row's _ItemId: its IDO, RowPointer and version, so that it goes stale with each
        /// change.
        /// </summary>
        public static string ItemId(Row row)
        {
            return $"PBT=[{row.Ido}] {row.Ido}.ID=[{row.RowPointer}] {row.Ido}.RV=[{row.Version}]";
        }

        /// <summary>
        /// Inserts a row, numbering its key when the device left that to the service.
        /// </summary>
        public Row Insert(string ido, string? rowPointer, JsonObject values)
        {
            lock (Gate)
            {
                if (Keys.TryGetValue(ido, out string[]? keys))
                {
                    string key = keys[keys.Length - 1];
                    string? value = (string?)values[key];
                    if (string.IsNullOrEmpty(value) || value == "TBD" || value == "0")
                    {
                        values[key] = Next(Rows(ido, true)
                            .Where(row => keys.Take(keys.Length - 1).All(scope => string.Equals(row.Get(scope), (string?)values[scope], StringComparison.OrdinalIgnoreCase)))
                            .Select(row => row.Get(key)));
                    }
                }
                Derive(ido, values);
                var inserted = new Row { Ido = ido, RowPointer = string.IsNullOrEmpty(rowPointer) ? Guid.NewGuid().ToString() : rowPointer, Version = 1, Changed = ++lastChange, Data = values.ToJsonString() };
                db.Insert(inserted);
                return inserted;
            }
        }

        /// <summary>
        /// Sets the values given and makes the row's item id stale.
        /// </summary>
        public void Update(Row row, JsonObject changes)
        {
            lock (Gate)
            {
                JsonObject values = row.Values;
                foreach (KeyValuePair<string, JsonNode?> change in changes)
                {
                    values[change.Key] = change.Value?.DeepClone();
                }
                Derive(row.Ido, values);
                row.Data = values.ToJsonString();
                row.Version++;
                row.Changed = ++lastChange;
                db.Update(row);
            }
        }

        /// <summary>
        /// Sets the derived ExtPrice of a transaction that has its price and quantity.
        /// </summary>
        static void Derive(string ido, JsonObject values)
        {
            if (Extended.TryGetValue(ido, out var names)
                && decimal.TryParse((string?)values[names.Price], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal price)
                && decimal.TryParse((string?)values[names.Quantity], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal quantity))
                values["ExtPrice"] = (price * quantity).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Deletes a row, leaving its marker for the sync.
        /// </summary>
        public void Delete(Row row)
        {
            lock (Gate)
            {
                row.Deleted = true;
                row.Version++;
                row.Changed = ++lastChange;
                db.Update(row);
            }
        }

        /// <summary>
        /// Removes the rows of an IDO whose property has the value, without a marker (work rows
        /// that no sync sends).
        /// </summary>
        public void Purge(string ido, string name, string value)
        {
            lock (Gate)
            {
                db.Execute("DELETE FROM Row WHERE Ido = ? AND json_extract(Data, ?) = ?", ido, Filter.Path(name), value);
            }
        }

        /// <summary>
        /// The number after the highest of the values, keeping a text prefix and the width:
        /// "S0000041" gives "S0000042", "7" gives "8", none gives "1".
        /// </summary>
        public static string Next(IEnumerable<string?> values)
        {
            var numbered = values.Select(value => Regex.Match(value ?? "", @"^(\D*)(\d+)$")).Where(match => match.Success)
                .OrderByDescending(match => long.Parse(match.Groups[2].Value)).FirstOrDefault();
            if (numbered == null)
                return "1";
            string digits = numbered.Groups[2].Value;
            return numbered.Groups[1].Value + (long.Parse(digits) + 1).ToString().PadLeft(digits.Length, '0');
        }

        /// <summary>
        /// The user's name as stored when the password is right, else null.
        /// </summary>
        public string? CheckUser(string? userName, string? password)
        {
            lock (Gate)
            {
                User? user = db.Find<User>(userName ?? "");
                return user != null && user.Password == password ? user.UserName : null;
            }
        }

        public Session Issue(string userName, string kind, TimeSpan? life)
        {
            var session = new Session { Token = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_'), UserName = userName, Kind = kind, Expires = DateTime.UtcNow + life };
            lock (Gate)
            {
                db.Insert(session);
            }
            return session;
        }

        /// <summary>
        /// The unexpired session of the token, if it is of that kind.
        /// </summary>
        public Session? FindSession(string? token, string kind)
        {
            lock (Gate)
            {
                Session? session = db.Find<Session>(token ?? "");
                return session != null && session.Kind == kind && (session.Expires == null || session.Expires > DateTime.UtcNow) ? session : null;
            }
        }
    }
}
