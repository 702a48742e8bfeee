using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Composition;
using Newtonsoft.Json;
using Tools;

namespace ExternalData;

/// <summary>
/// The logins to the services this machine syncs with, saved in the user's profile, and one
/// synchroniser per service. A service's synchroniser is the class named for it below, found when
/// its assembly is there; no class syncs with MultiGP here.
/// </summary>
public class LoginManager
{
    public const string FileName = "Logins.json";

    private static readonly Dictionary<SyncType, string> syncClasses = new Dictionary<SyncType, string>
    {
        [SyncType.FPVTrackside] = "FPVWebsite.FPVWebsiteSync, FPVWebsite",
    };

    private readonly string file;
    private readonly Dictionary<SyncType, string> logins;
    private readonly Dictionary<SyncType, ISync> syncs = new Dictionary<SyncType, ISync>();

    public static LoginManager Instance { get; private set; }

    public LoginManager(PlatformTools platformTools, Profile profile)
    {
        file = Path.Combine(profile.Directory.FullName, FileName);
        logins = File.Exists(file)
            ? JsonConvert.DeserializeObject<Dictionary<SyncType, string>>(File.ReadAllText(file))
            : new Dictionary<SyncType, string>();
        Instance = this;
    }

    /// <summary>The services there is a synchroniser for.</summary>
    public IEnumerable<SyncType> SyncWiths => Enum.GetValues<SyncType>().Where(t => GetSync(t) != null);

    /// <summary>The service's synchroniser; null when there is none.</summary>
    public ISync GetSync(SyncType syncType)
    {
        lock (syncs)
        {
            if (!syncs.TryGetValue(syncType, out var sync))
            {
                var type = syncClasses.TryGetValue(syncType, out var name) ? Type.GetType(name) : null;
                sync = type == null ? null : (ISync)Activator.CreateInstance(type);
                syncs[syncType] = sync;
            }
            return sync;
        }
    }

    public bool HasLogin(SyncType syncType) => logins.ContainsKey(syncType);

    public bool HasAnyLogin() => logins.Count > 0;

    /// <summary>Signs in to the service with the saved login.</summary>
    public bool CheckLogin(SyncType syncType) =>
        logins.TryGetValue(syncType, out var auth) && GetSync(syncType) is ISync sync && sync.Login(auth, out _);

    /// <summary>Signs in with new credentials and saves them when the service takes them.</summary>
    public bool Login(SyncType syncType, string auth, out string error)
    {
        error = "there is no synchroniser for " + syncType;
        var sync = GetSync(syncType);
        if (sync == null || !sync.Login(auth, out error)) return false;
        logins[syncType] = auth;
        Save();
        return true;
    }

    public void ClearSavedLogins()
    {
        logins.Clear();
        Save();
    }

    private void Save() => File.WriteAllText(file, JsonConvert.SerializeObject(logins, Formatting.Indented));
}
