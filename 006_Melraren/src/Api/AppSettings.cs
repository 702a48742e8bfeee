/*
 * Builds the API view of a settings group by reflection, so one code path lists, reads and writes
 * any group's options. Describe turns each editable property into a field entry, and Get loads the
 * group and emits its current values as camel-cased JSON, masking secrets. Set loads the group,
 * converts every submitted value before assigning any, and saves only when a value really changed.
 * It then returns fresh values through Get, the names that changed, and whether any of those
 * changes needs a restart.
 */
using System.ComponentModel;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Tools;

namespace Melraren.Api;

/// <summary>
/// Describes, reads and writes a settings group by reflection over its browsable, non-[JsonIgnore]d
/// properties, so newly-added options appear with no extra work. Labels come from [DisplayName],
/// categories from [Category]; secrets are returned masked.
/// </summary>
public static class AppSettings
{
  public const string MaskedSecret = "********";

  /// <summary>Browsable, non-[JsonIgnore]d public instance properties that can be edited.</summary>
  private static IEnumerable<PropertyInfo> Editable(Type t) => t
    .GetProperties(BindingFlags.Instance | BindingFlags.Public)
    .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
    .Where(p => p.GetCustomAttribute<BrowsableAttribute>()?.Browsable ?? true)
    .Where(p => p.GetCustomAttribute<JsonIgnoreAttribute>() == null);

  /// <summary>
  /// Only string properties qualify, matched on the lower-cased name, so "ApiToken" ("apitoken"
  /// ends with "token") is secret while an int "TokenCount" is not.
  /// </summary>
  private static bool IsSecret(PropertyInfo p)
  {
    var name = p.Name.ToLowerInvariant();
    return p.PropertyType == typeof(string)
      && (name.Contains("password") || name.Contains("secret") || name.EndsWith("token") || name.EndsWith("apikey"));
  }

  /// <summary>
  /// Only the first letter is lowered, so "ApiKey" becomes "apiKey".
  /// </summary>
  private static string Camel(string s) => char.ToLowerInvariant(s[0]) + s[1..];

  private static bool NeedsRestart(AppSettingsGroup g, PropertyInfo p)
  {
    // A group with no NeedsRestart delegate reports false for every property.
    return g.NeedsRestart?.Invoke(p) == true;
  }

  public static AppSettingsInfo Describe(AppSettingsGroup g) =>
    new() {
      Name = g.Name, Summary = g.Summary,
      Fields = Editable(g.Type).Select(p => {
        // Nullable types are unwrapped before naming, so int? reports "int32" and bool? reports
        // "boolean", the same as their plain forms.
        var underlying = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
        return new AppSettingField {
          Name = Camel(p.Name),
          Label = p.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? p.Name.CamelCaseToHuman(),
          Category = p.GetCustomAttribute<CategoryAttribute>()?.Category,
          Type = underlying.IsEnum ? "enum" : underlying.IsArray ? "array" : underlying.Name.ToLowerInvariant(),
          Values = underlying.IsEnum ? [.. Enum.GetNames(underlying)] : null,
          NeedsRestart = NeedsRestart(g, p),
        };
      }).ToList(),
    };

  public static JObject Get(AppSettingsGroup g)
  {
    var obj = g.Load();
    var o = new JObject();
    foreach(var p in Editable(g.Type)) {
      var v = p.GetValue(obj);
      // A set secret shows as the mask and an unset one as "", so callers learn whether it is set
      // but never see its value.
      if(IsSecret(p)) o[Camel(p.Name)] = string.IsNullOrEmpty(v as string) ? "" : MaskedSecret;
      else o[Camel(p.Name)] = v == null ? JValue.CreateNull() : JToken.FromObject(v, ApiJson.Serializer);
    }
    return o;
  }

  public static AppSettingsResult Set(AppSettingsGroup g, JObject values)
  {
    var obj = g.Load();
    // Case-insensitive lookup, so the camel-cased names that Get emits ("apiKey") find their
    // properties ("ApiKey").
    var props = Editable(g.Type).ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
    var valueChanges = new List<(PropertyInfo Prop, object New)>();
    foreach(var kv in values?.Properties() ?? []) {
      if(!props.TryGetValue(kv.Name, out var p))
        throw ApiException.BadRequest($"'{kv.Name}' is not a field of {g.Name} (see GET /settings)");
      if(IsSecret(p) && kv.Value.Type == JTokenType.String && (string)kv.Value == MaskedSecret)
        continue; // echoing the mask back means "leave it as it is"

      // Every value is converted in this first loop before any is assigned, so one bad field
      // rejects the whole request with nothing changed or saved.
      object newValue;
      try { newValue = kv.Value.ToObject(p.PropertyType, ApiJson.Serializer); }
      catch(Exception e) { throw ApiException.BadRequest($"'{kv.Name}': {e.Message}"); }
      valueChanges.Add((p, newValue));
    }

    var changed = new List<string>();
    var needsRestart = false;
    foreach(var (p, newValue) in valueChanges) {
      // Values are compared by their serialised form before and after, so writing back the same
      // value, or an array with equal contents, is not reported as a change.
      var oldStr = Newtonsoft.Json.JsonConvert.SerializeObject(p.GetValue(obj));
      p.SetValue(obj, newValue);
      var newStr = Newtonsoft.Json.JsonConvert.SerializeObject(p.GetValue(obj));
      if(oldStr != newStr) {
        changed.Add(Camel(p.Name));
        needsRestart |= NeedsRestart(g, p);
      }
    }
    // Nothing is written when no value differs, for example when only masked secrets were echoed
    // back.
    if(changed.Count > 0) g.Save(obj);
    return new AppSettingsResult { Settings = Get(g), Changed = changed, NeedsRestart = needsRestart };
  }
}
