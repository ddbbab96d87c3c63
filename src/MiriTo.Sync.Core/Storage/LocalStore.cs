/*
 * Keeps the app's local state in one SQLite file. Each kind of record is stored as a JSON document
 * in its own table, keyed by id, and written with INSERT OR REPLACE so that saving an existing key
 * overwrites it. The constructor creates the folder, tables and index on first use. Each public
 * call opens its own connection through Open and disposes it before returning. Reads go through
 * Strings and are deserialized with the shared Json options, while Monthly and Files aggregate in
 * memory over AllRuns.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using MiriTo.Sync.Core.Model;
using MiriTo.Sync.Core.Store;
using Microsoft.Data.Sqlite;

namespace MiriTo.Sync.Core.Storage;

/// <summary>Local SQLite state: store connections, profiles, run history, settings.</summary>
public sealed class LocalStore
{
    /// <summary>
    /// The same options serialize and deserialize every stored document: web defaults with
    /// camelCase names, nulls omitted and enums as their names. Changing them changes how rows
    /// already on disk are read back.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _connectionString;

    public LocalStore(string dbPath)
    {
        // dbPath must contain a directory part, because a bare file name yields an empty directory
        // string and CreateDirectory throws on it.
        Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);
        // ReadWriteCreate creates the database file when it is missing.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = dbPath, Mode = SqliteOpenMode.ReadWriteCreate, Cache = SqliteCacheMode.Shared }.ToString();
        using (var c = Open())
        {
            // WAL mode is stored in the database file itself. Every statement uses IF NOT EXISTS,
            // so running this on each start leaves existing tables and data untouched.
            Exec(c, """
PRAGMA journal_mode=WAL;
CREATE TABLE IF NOT EXISTS stores (site_id TEXT PRIMARY KEY, json TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS profiles (id TEXT PRIMARY KEY, json TEXT NOT NULL, updated_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS runs (run_id TEXT PRIMARY KEY, profile_id TEXT NOT NULL, created_at TEXT NOT NULL, json TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS runs_profile ON runs(profile_id, created_at);
CREATE TABLE IF NOT EXISTS app_settings (key TEXT PRIMARY KEY, value TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS file_state (profile_id TEXT PRIMARY KEY, sha256 TEXT NOT NULL, checked_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS uploaded_images (site_id TEXT NOT NULL, source_sha256 TEXT NOT NULL, settings TEXT NOT NULL, image_sha256 TEXT NOT NULL, PRIMARY KEY(site_id, source_sha256, settings));
""");
        }
    }

    private SqliteConnection Open()
    {
        var c = new SqliteConnection(_connectionString);
        c.Open();
        return c;
    }

    /// <summary>
    /// Runs one statement on the caller's connection. A null value is sent as DBNull so the column
    /// receives SQL NULL.
    /// </summary>
    private static void Exec(SqliteConnection c, string sql, params (string, object?)[] p)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (k, v) in p)
            cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Opens its own connection and returns column 0 of every row as text. It is only used on NOT
    /// NULL text columns, where GetString cannot meet a NULL.
    /// </summary>
    private List<string> Strings(string sql, params (string, object?)[] p)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (k, v) in p)
            cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
        using var r = cmd.ExecuteReader();
        var list = new List<string>();
        while (r.Read())
            list.Add(r.GetString(0));
        return list;
    }

    // ---- stores ----
    public void SaveStore(StoreConnection s)
    {
        using var c = Open();
        // The row is keyed by SiteId, so saving a connection with the same SiteId replaces the
        // earlier one.
        Exec(c, "INSERT OR REPLACE INTO stores(site_id, json) VALUES($k,$j)", ("$k", s.SiteId), ("$j", JsonSerializer.Serialize(s, Json)));
    }

    public List<StoreConnection> Stores() =>
        Strings("SELECT json FROM stores").Select(j => JsonSerializer.Deserialize<StoreConnection>(j, Json)!).ToList();

    public StoreConnection? Store(string siteId) =>
        Strings("SELECT json FROM stores WHERE site_id=$k", ("$k", siteId)).Select(j => JsonSerializer.Deserialize<StoreConnection>(j, Json)!).FirstOrDefault();

    public void DeleteStore(string siteId)
    {
        using var c = Open();
        Exec(c, "DELETE FROM stores WHERE site_id=$k", ("$k", siteId));
    }

    // ---- profiles ----
    public void SaveProfile(Profile p)
    {
        // Mutates the caller's profile before serializing it, so the stored JSON holds the new
        // UpdatedAt. CreatedAt is filled only while it still has its default value.
        p.UpdatedAt = DateTimeOffset.UtcNow;
        if (p.CreatedAt == default) p.CreatedAt = p.UpdatedAt;
        using var c = Open();
        // updated_at is written from UtcNow in round-trip format, so every value has the same
        // layout and offset, and the text ordering in Profiles follows time order.
        Exec(c, "INSERT OR REPLACE INTO profiles(id, json, updated_at) VALUES($k,$j,$u)",
            ("$k", p.Id), ("$j", JsonSerializer.Serialize(p, Json)), ("$u", p.UpdatedAt.ToString("o")));
    }

    public List<Profile> Profiles() =>
        Strings("SELECT json FROM profiles ORDER BY updated_at DESC").Select(j => JsonSerializer.Deserialize<Profile>(j, Json)!).ToList();

    public Profile? Profile(string id) =>
        Strings("SELECT json FROM profiles WHERE id=$k", ("$k", id)).Select(j => JsonSerializer.Deserialize<Profile>(j, Json)!).FirstOrDefault();

    public void DeleteProfile(string id)
    {
        using var c = Open();
        Exec(c, "DELETE FROM profiles WHERE id=$k", ("$k", id));
    }

    // ---- runs ----
    public void SaveRun(LocalRun r)
    {
        using var c = Open();
        Exec(c, "INSERT OR REPLACE INTO runs(run_id, profile_id, created_at, json) VALUES($k,$p,$t,$j)",
            ("$k", r.RunId), ("$p", r.ProfileId), ("$t", r.CreatedAt.ToString("o")), ("$j", JsonSerializer.Serialize(r, Json)));
    }

    /// <summary>
    /// The limit is bound as a parameter, giving the newest runs of the profile first (200 of them
    /// by default).
    /// </summary>
    public List<LocalRun> Runs(string profileId, int limit = 200) =>
        Strings("SELECT json FROM runs WHERE profile_id=$p ORDER BY created_at DESC LIMIT $n", ("$p", profileId), ("$n", limit))
            .Select(j => JsonSerializer.Deserialize<LocalRun>(j, Json)!).ToList();

    /// <summary>Every recorded run, newest first.</summary>
    public List<LocalRun> AllRuns() =>
        Strings("SELECT json FROM runs ORDER BY created_at DESC").Select(j => JsonSerializer.Deserialize<LocalRun>(j, Json)!).ToList();

    /// <summary>The runs of one year by month, of one store or of all.</summary>
    public List<MonthSummary> Monthly(int year, string? siteId = null) =>
        AllRuns().Where(r => r.CreatedAt.Year == year && (siteId is null || r.SiteId == siteId))
            .GroupBy(r => r.CreatedAt.Month).OrderBy(g => g.Key)
            .Select(g => new MonthSummary(g.Key, g.Count(), g.Sum(r => r.Applied), g.Sum(r => r.Moved), g.Sum(r => r.Unchanged),
                g.Count(r => r.Status == "prepared"), g.Count(r => r.Pending), g.Sum(r => r.Failed), g.Sum(r => r.Skipped),
                g.Count(r => r.Unsent), g.Sum(r => r.Value), g.Sum(r => r.Checked ?? 0), g.Sum(r => r.NotChecked), g.Count(r => r.Cached)))
            .ToList();

    /// <summary>The source file of each profile, with the rows its last run read.</summary>
    public List<RememberedFile> Files()
    {
        // AllRuns is newest first, so FirstOrDefault finds the latest run of the profile that read
        // at least one row. A profile with no such run reports 0 rows.
        var runs = AllRuns();
        return Profiles().Select(p => new RememberedFile(p.SourceId,
            runs.FirstOrDefault(r => r.ProfileId == p.Id && r.Rows > 0)?.Rows ?? 0, p.Source.Path)).ToList();
    }

    public LocalRun? Run(string runId) =>
        Strings("SELECT json FROM runs WHERE run_id=$k", ("$k", runId)).Select(j => JsonSerializer.Deserialize<LocalRun>(j, Json)!).FirstOrDefault();

    // ---- file state / image cache ----
    public string? LastFileHash(string profileId) =>
        Strings("SELECT sha256 FROM file_state WHERE profile_id=$p", ("$p", profileId)).FirstOrDefault();

    /// <summary>
    /// Keeps one hash per profile, replacing the previous hash together with its check time.
    /// </summary>
    public void SetLastFileHash(string profileId, string sha)
    {
        using var c = Open();
        Exec(c, "INSERT OR REPLACE INTO file_state(profile_id, sha256, checked_at) VALUES($p,$s,$t)", ("$p", profileId), ("$s", sha), ("$t", DateTimeOffset.UtcNow.ToString("o")));
    }

    /// <summary>
    /// A hit needs the same site, source hash and settings string. Any change in one of them
    /// returns null.
    /// </summary>
    public string? UploadedImage(string siteId, string sourceSha, string settings) =>
        Strings("SELECT image_sha256 FROM uploaded_images WHERE site_id=$s AND source_sha256=$o AND settings=$k", ("$s", siteId), ("$o", sourceSha), ("$k", settings)).FirstOrDefault();

    public void SaveUploadedImage(string siteId, string sourceSha, string settings, string imageSha)
    {
        using var c = Open();
        Exec(c, "INSERT OR REPLACE INTO uploaded_images(site_id, source_sha256, settings, image_sha256) VALUES($s,$o,$k,$i)", ("$s", siteId), ("$o", sourceSha), ("$k", settings), ("$i", imageSha));
    }

    // ---- app settings ----
    public string? Get(string key) =>
        Strings("SELECT value FROM app_settings WHERE key=$k", ("$k", key)).FirstOrDefault();

    /// <summary>
    /// Writing an existing key overwrites its value.
    /// </summary>
    public void Set(string key, string value)
    {
        using var c = Open();
        Exec(c, "INSERT OR REPLACE INTO app_settings(key, value) VALUES($k,$v)", ("$k", key), ("$v", value));
    }
}
