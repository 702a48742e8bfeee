using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Tools;

namespace Melraren.Api;

/// <summary>
/// Who can call the API and how. The list lives in a JSON file, by default in the working directory.
///
/// Authentication:
///  - A user's password opens a session. Signing in returns an 'fts_'-prefixed session token, which
///    later calls present.
///  - An API key - 'ftk_' plus a random value, returned once when generated - authenticates directly
///    as its owning user.
///
/// Only hashes of passwords, session tokens and keys are kept. While no enabled Admin user exists,
/// this machine counts as trusted whatever the "trust this machine" setting says.
/// </summary>
public static class ApiUsers
{
  public const string FileName = "WebUsers.json";
  public const int MinPasswordLength = 8;
  public const int MaxNameLength = 40;
  /// <summary>
  /// The prefix is how Resolve tells a session token from an API key, so the two prefixes must stay
  /// distinct.
  /// </summary>
  private const string SessionPrefix = "fts_";
  private const string KeyPrefix = "ftk_";
  public static readonly TimeSpan SessionLength = TimeSpan.FromHours(24);

  /// <summary>
  /// Stored in each hash string, so changing this only affects new hashes; older hashes verify with
  /// their own stored count.
  /// </summary>
  private const int Pbkdf2Iterations = 100000;

  // Sign-ins are rate-limited per source address: 5 wrong passwords inside 10 minutes locks that
  // address out for a minute. Cheap protection against guessing.
  public const int MaxFailures = 5;
  /// <summary>
  /// The window starts at the first failure and is not extended by later ones, so failures spread
  /// across more than ten minutes never add up to a lockout.
  /// </summary>
  public static readonly TimeSpan FailureWindow = TimeSpan.FromMinutes(10);
  public static readonly TimeSpan Lockout = TimeSpan.FromMinutes(1);

  private static readonly object sync = new();
  /// <summary>
  /// Cached copy of the file. It is reloaded when the path changes or after Reload, and must only
  /// be read or changed under sync.
  /// </summary>
  private static ApiUsersFile data;
  private static string loadedFrom;

  // Sessions live in memory only - lost on restart, which just means signing in again.
  private class Session
  {
    public Guid UserId;
    public DateTime Expires;
    public DateTime LastSeen;
  }

  /// <summary>
  /// Per-address counter. Count goes back to zero once the lockout starts, so the next five
  /// failures are needed to lock the address again.
  /// </summary>
  private class Failures
  {
    public int Count;
    public DateTime First;
    public DateTime LockedUntil;
  }

  private static readonly Dictionary<string, Session> sessions = [];
  private static readonly Dictionary<string, Failures> failures = [];

  /// <summary>Where the file is read/written. Falls back to looking in the working directory.</summary>
  public static string FilePath { get; set; }

  private static string Path()
  {
    if(!string.IsNullOrEmpty(FilePath)) return FilePath;
    return IOTools.ResolveFromWorkingDirectory(FileName);
  }

  private static ApiUsersFile Data
  {
    get {
      var path = Path();
      // Comparing with loadedFrom means changing FilePath takes effect on the next access without
      // calling Reload.
      if(data == null || loadedFrom != path) {
        data = Load(path);
        loadedFrom = path;
      }
      return data;
    }
  }

  private static ApiUsersFile Load(string path)
  {
    try {
      if(File.Exists(path)) {
        // A file that can't be read or doesn't parse is logged and the error raised, so nothing is
        // cached or saved over it and the next access reads it again.
        var d = JsonConvert.DeserializeObject<ApiUsersFile>(File.ReadAllText(path));
        if(d != null) {
          // Older or hand-edited files may lack these lists. Filling them here lets the rest of
          // the class skip null checks.
          d.Users ??= [];
          foreach(var u in d.Users) u.Keys ??= [];
          return d;
        }
      }
    } catch(Exception e) {
      Logger.HTTP.LogException(typeof(ApiUsers), e);
      throw;
    }
    return new ApiUsersFile();
  }

  /// <summary>Write to a temp file and move it into place, so a crash can't leave a half-written file.</summary>
  private static void Save()
  {
    var path = Path();
    var dir = System.IO.Path.GetDirectoryName(path);
    if(!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
    var tmp = path + ".tmp";
    File.WriteAllText(tmp, JsonConvert.SerializeObject(Data, Formatting.Indented));
    // Restricts the file to its owner on Unix-like systems before it is moved into place. Failure
    // is ignored, so saving still works where modes aren't supported.
    if(!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)) {
      try { File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite); } catch { }
    }
    File.Move(tmp, path, overwrite: true);
  }

  /// <summary>Re-read the file on the next access.</summary>
  public static void Reload()
  {
    lock(sync) data = null;
  }

  public static bool TrustThisMachine
  {
    // With no enabled Admin, this is true even when the setting is off, so the machine is never
    // left without a way in.
    get { lock(sync) return Data.TrustThisMachine || !HasAdminLocked(); }
  }

  /// <summary>The checkbox itself, without the "there is no Admin so trust anyway" wrinkle.</summary>
  public static bool TrustThisMachineSetting
  {
    get { lock(sync) return Data.TrustThisMachine; }
  }

  public static bool HasAdmin
  {
    get { lock(sync) return HasAdminLocked(); }
  }

  private static bool HasAdminLocked() =>
    Data.Users.Any(u => !u.Disabled && u.Role == ApiRole.Admin);

  // --- read ---------------------------------------------------------------

  public static List<ApiUser> List()
  {
    // Callers get copies, so changes they make can't touch the cached data without going through
    // Save.
    lock(sync) return Data.Users.OrderBy(u => u.Name, StringComparer.OrdinalIgnoreCase).Select(Copy).ToList();
  }

  private static ApiUser Copy(ApiUser u) => new() {
    Id = u.Id, Name = u.Name, Role = u.Role, PasswordHash = u.PasswordHash,
    Disabled = u.Disabled, Created = u.Created,
    Keys = [.. u.Keys.Select(k => new ApiUserKey { Id = k.Id, Label = k.Label, Hash = k.Hash, Prefix = k.Prefix, Created = k.Created })],
  };

  private static ApiUser Find(string idOrName)
  {
    // Names that parse as GUIDs are looked up as ids, which is why CleanName rejects GUID-shaped
    // names.
    if(Guid.TryParse(idOrName, out var id)) return Data.Users.FirstOrDefault(u => u.Id == id);
    return Data.Users.FirstOrDefault(u => string.Equals(u.Name, idOrName, StringComparison.OrdinalIgnoreCase));
  }

  public static ApiUser Get(string idOrName)
  {
    lock(sync) return Find(idOrName) is {} u ? Copy(u) : null;
  }

  // --- manage -------------------------------------------------------------

  public static string CleanName(string name)
  {
    name = (name ?? "").Trim();
    if(name.Length == 0)
      throw ApiException.BadRequest("a user needs a name");
    if(name.Length > MaxNameLength)
      throw ApiException.BadRequest($"names are at most {MaxNameLength} characters");
    if(name.Any(char.IsControl))
      throw ApiException.BadRequest("names can't contain control characters");
    if(Guid.TryParse(name, out _))
      throw ApiException.BadRequest("a name can't be a GUID");
    return name;
  }

  public static void CheckPassword(string password)
  {
    if(password == null || password.Length < MinPasswordLength)
      throw ApiException.BadRequest($"passwords are at least {MinPasswordLength} characters");
  }

  /// <param name="password">Optional - a user with no password can only authenticate with an API key
  /// (or from a trusted machine).</param>
  public static ApiUser Create(string name, ApiRole role, string password)
  {
    name = CleanName(name);
    if(role == ApiRole.None) throw ApiException.BadRequest("choose a role: seeder, operator or admin");
    if(!string.IsNullOrEmpty(password)) CheckPassword(password);
    // Hashing happens before taking the lock because PBKDF2 is slow and would block every other
    // caller.
    var hash = string.IsNullOrEmpty(password) ? null : HashPassword(password);
    lock(sync) {
      // Find matches names ignoring case, so "Bob" and "bob" count as the same user.
      if(Find(name) != null) throw ApiException.Conflict($"there is already a user called {name}");
      var u = new ApiUser {
        Id = Guid.NewGuid(), Name = name, Role = role, PasswordHash = hash, Created = DateTime.UtcNow,
      };
      Data.Users.Add(u);
      Save();
      return Copy(u);
    }
  }

  /// <summary>Everything optional. <paramref name="password"/> =&gt; set a new password for this
  /// user (and end their sessions).</summary>
  public static ApiUser Update(string idOrName, string name, ApiRole? role, string password, bool? disabled)
  {
    if(name != null) name = CleanName(name);
    if(password != null) CheckPassword(password);
    var hash = password == null ? null : HashPassword(password);
    lock(sync) {
      var u = Find(idOrName) ?? throw ApiException.NotFound("user");
      if(name != null && !string.Equals(name, u.Name, StringComparison.OrdinalIgnoreCase)
                      && Find(name) != null)
        throw ApiException.Conflict($"there is already a user called {name}");
      if(role == ApiRole.None) throw ApiException.BadRequest("choose a role: seeder, operator or admin");
      var before = Copy(u);
      if(name != null)     u.Name = name;
      if(role != null)     u.Role = role.Value;
      if(hash != null)     u.PasswordHash = hash;
      if(disabled != null) u.Disabled = disabled.Value;
      // The change is made first and checked afterwards, so every kind of change that removes the
      // last Admin is caught in one place. "before" is used to undo it.
      if(!Data.TrustThisMachine && !HasAdminLocked()) {
        // This edit (demoting/disabling the last Admin) would lock everyone out - so undo it.
        // 'Trust this machine' is the way past this, deliberately a separate switch.
        u.Name = before.Name; u.Role = before.Role; u.PasswordHash = before.PasswordHash; u.Disabled = before.Disabled;
        throw ApiException.Conflict("that would leave no Admin user while this machine isn't trusted; nobody could manage users");
      }
      // Sessions end only when access is lost or cut down: a new password, a disabled user, or a
      // lower role. A rename or promotion keeps them. This relies on ApiRole values rising with
      // privilege.
      if(hash != null || u.Disabled || (role != null && role.Value < before.Role)) EndSessionsLocked(u.Id);
      Save();
      return Copy(u);
    }
  }

  public static void Delete(string idOrName)
  {
    lock(sync) {
      var u = Find(idOrName) ?? throw ApiException.NotFound("user");
      Data.Users.Remove(u);
      if(!Data.TrustThisMachine && !HasAdminLocked()) {
        // Putting the user back restores the list, though the user moves to the end of the list.
        Data.Users.Add(u);
        throw ApiException.Conflict("that would leave no Admin user while this machine isn't trusted; nobody could manage users");
      }
      EndSessionsLocked(u.Id);
      Save();
    }
  }

  /// <summary>Turning this OFF requires an Admin to be left over - otherwise nobody could ever manage
  /// users again. That is checked here instead of being discovered on the next request.</summary>
  public static void SetTrustThisMachine(bool trust)
  {
    lock(sync) {
      if(!trust && !HasAdminLocked())
        throw ApiException.Conflict("add an Admin user with a password first, or nobody could manage users from another machine");
      Data.TrustThisMachine = trust;
      Save();
    }
  }

  public static string AddKey(string idOrName, string label, out ApiUserKey created)
  {
    var token = KeyPrefix + RandomToken();
    lock(sync) {
      var u = Find(idOrName) ?? throw ApiException.NotFound("user");
      created = new ApiUserKey {
        Id = Guid.NewGuid(),
        Label = string.IsNullOrWhiteSpace(label) ? $"Key {u.Keys.Count + 1}" : label.Trim(),
        Hash = Sha256(token),
        Prefix = token[..(KeyPrefix.Length + 6)],
        Created = DateTime.UtcNow,
      };
      u.Keys.Add(created);
      Save();
      return token;
    }
  }

  public static void DeleteKey(string idOrName, Guid keyId)
  {
    lock(sync) {
      var u = Find(idOrName) ?? throw ApiException.NotFound("user");
      if(u.Keys.RemoveAll(k => k.Id == keyId) == 0) throw ApiException.NotFound("key");
      Save();
    }
  }

  // --- sessions -----------------------------------------------------------

  /// <summary>Check a password and open a session. The token is returned once; only its hash is kept.</summary>
  public static string SignIn(string name, string password, string address, out ApiUser user, out DateTime expires)
  {
    user = null; expires = DateTime.MinValue;
    var now = DateTime.UtcNow;

    lock(sync) {
      // An empty address is used when the address is null, so all callers with no address share
      // one counter and one lockout.
      if(failures.TryGetValue(address ?? "", out var f) && f.LockedUntil > now)
        throw new ApiException(429, "too_many_attempts",
          $"too many failed sign-ins; try again in {Math.Ceiling((f.LockedUntil - now).TotalSeconds)} seconds");
    }

    ApiUser u; bool ok;
    lock(sync) {
      var found = Find(name ?? "");
      u = found == null ? null : Copy(found);
    }
    // Hashing is slow on purpose - don't hold the lock across it.
    ok = VerifyPassword(password ?? "", u?.PasswordHash) && u != null && !u.Disabled;

    lock(sync) {
      if(!ok) {
        if(!failures.TryGetValue(address ?? "", out var f) || now - f.First > FailureWindow) {
          f = new Failures { First = now };
          failures[address ?? ""] = f;
        }
        f.Count++;
        // Five failures in the window set a one-minute lockout from now. The window then restarts,
        // so the counting begins again after it.
        if(f.Count >= MaxFailures) { f.LockedUntil = now + Lockout; f.Count = 0; f.First = now; }
        throw new ApiException(401, "unauthorized", "wrong name or password");
      }
      failures.Remove(address ?? "");
      // Expired sessions are only cleared here and when Resolve meets them, so the table shrinks
      // only when someone signs in.
      PruneSessionsLocked(now);
      var token = SessionPrefix + RandomToken();
      expires = now + SessionLength;
      // Keyed by the token's hash, so the raw token is never kept in memory after it is returned.
      sessions[Sha256(token)] = new Session { UserId = u.Id, Expires = expires, LastSeen = now };
      user = u;
      return token;
    }
  }

  public static void SignOut(string token)
  {
    if(string.IsNullOrEmpty(token)) return;
    lock(sync) sessions.Remove(Sha256(token));
  }

  private static void EndSessionsLocked(Guid userId)
  {
    foreach(var k in sessions.Where(s => s.Value.UserId == userId).Select(s => s.Key).ToList())
      sessions.Remove(k);
  }

  /// <summary>Users with a live session that was used within the given span.</summary>
  public static int ActiveUsers(TimeSpan within)
  {
    var since = DateTime.UtcNow - within;
    // The same user with several live sessions is counted only once.
    lock(sync) return sessions.Values.Where(s => s.LastSeen >= since && s.Expires > DateTime.UtcNow)
                                     .Select(s => s.UserId).Distinct().Count();
  }

  private static void PruneSessionsLocked(DateTime now)
  {
    foreach(var k in sessions.Where(s => s.Value.Expires <= now).Select(s => s.Key).ToList())
      sessions.Remove(k);
  }

  // --- who is calling -----------------------------------------------------

  /// <summary>Resolve a presented <c>fts_</c> session token or <c>ftk_</c> API key. Null if it's
  /// neither, unknown, expired, or the user is disabled.</summary>
  public static ApiCaller Resolve(string presented)
  {
    if(string.IsNullOrEmpty(presented)) return null;
    var hash = Sha256(presented);
    lock(sync) {
      // A token with neither prefix returns null without being looked up.
      if(presented.StartsWith(SessionPrefix, StringComparison.Ordinal)) {
        if(!sessions.TryGetValue(hash, out var s)) return null;
        if(s.Expires <= DateTime.UtcNow) { sessions.Remove(hash); return null; }
        var u = Data.Users.FirstOrDefault(x => x.Id == s.UserId);
        if(u == null || u.Disabled) return null;
        s.LastSeen = DateTime.UtcNow;
        return new ApiCaller { Role = u.Role, Via = "session", User = Copy(u) };
      }
      if(presented.StartsWith(KeyPrefix, StringComparison.Ordinal)) {
        // Stored hashes are hex strings from Sha256, so comparing their ASCII bytes compares the
        // hashes themselves.
        var hb = Encoding.ASCII.GetBytes(hash);
        foreach(var u in Data.Users) {
          if(u.Disabled) continue;
          foreach(var k in u.Keys) {
            if(k.Hash != null && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(k.Hash), hb))
              return new ApiCaller { Role = u.Role, Via = "key", User = Copy(u) };
          }
        }
      }
    }
    return null;
  }

  // --- crypto -------------------------------------------------------------

  private static string RandomToken()
  {
    var b = RandomNumberGenerator.GetBytes(32);
    // URL-safe Base64 without padding: 32 bytes give 43 characters.
    return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
  }

  private static string Sha256(string s) =>
    Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)));

  /// <summary>PBKDF2-SHA256 with a random salt: <c>pbkdf2-sha256$100000$&lt;b64 salt&gt;$&lt;b64 hash&gt;</c>.</summary>
  public static string HashPassword(string password)
  {
    var salt = RandomNumberGenerator.GetBytes(16);
    var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Pbkdf2Iterations, HashAlgorithmName.SHA256, 32);
    return $"pbkdf2-sha256${Pbkdf2Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
  }

  /// <summary>Verify against a stored hash. If the stored value is missing or doesn't parse, the
  /// derivation still runs over a dummy salt/iteration count, so the work done doesn't depend on it
  /// (no timing side channel on "unknown user").</summary>
  public static bool VerifyPassword(string password, string stored)
  {
    var salt = new byte[16]; var hash = new byte[32]; var iters = Pbkdf2Iterations; var parsed = false;
    if(!string.IsNullOrEmpty(stored)) {
      var p = stored.Split('$');
      // A malformed entry leaves parsed false, so the check fails even though the derivation still
      // runs.
      if(p.Length == 4 && p[0] == "pbkdf2-sha256" && int.TryParse(p[1], out iters) && iters > 0) {
        try { salt = Convert.FromBase64String(p[2]); hash = Convert.FromBase64String(p[3]); parsed = true; }
        catch(FormatException) { }
      }
    }
    // Any unparsed entry derives over the default count; a zero or negative one would be refused.
    if(!parsed) iters = Pbkdf2Iterations;
    // The output length follows the stored hash, so hashes of any stored length can be compared.
    var test = Rfc2898DeriveBytes.Pbkdf2(password, salt, iters, HashAlgorithmName.SHA256, hash.Length);
    return CryptographicOperations.FixedTimeEquals(test, hash) && parsed;
  }
}
