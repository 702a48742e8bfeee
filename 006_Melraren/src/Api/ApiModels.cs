/*
 * Sets the JSON conventions for API output and defines the DTOs the API sends. DocAttribute
 * carries the descriptions, examples and allowed values that ApiDocs.SchemaFor turns into OpenAPI
 * schemas. The same classes are serialized through ApiJson.Settings and also reflected on for the
 * documentation, so property names must come out camel-cased the same way in both places. The DTOs
 * hold no logic beyond OkDto's default value; nested DTOs and lists of them become schema
 * references and arrays.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using RaceLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melraren.Api
{
    /// <summary>
    /// JSON settings for the API: camelCase keys matching the documented names,
    /// ISO-8601 dates with the local UTC offset, and enum values as names.
    /// </summary>
    public static class ApiJson
    {
        /// <summary>
        /// The key casing here must match the casing that SchemaFor documents. Dictionary keys
        /// (race ids, bracket letters) are sent as they are.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy(false, true) },
            NullValueHandling = NullValueHandling.Include,
            DateFormatString = "yyyy-MM-ddTHH:mm:ss.fffzzz",
            Converters = new List<JsonConverter> { new StringEnumConverter() },
        };

        /// <summary>
        /// A serializer built from Settings.
        /// </summary>
        public static readonly JsonSerializer Serializer = JsonSerializer.Create(Settings);

        /// <summary>
        /// Writes indented JSON with Settings. Null properties are still written as null and enums
        /// as their names. Times are written as HH:mm:ss.fff followed by the offset that zzz gives,
        /// for example 14:05:09.250+10:00 after the date.
        /// </summary>
        public static string Serialize(object o)
        {
            return JsonConvert.SerializeObject(o, Newtonsoft.Json.Formatting.Indented, Settings);
        }
    }

    /// <summary>
    /// Describes a DTO type or property in the OpenAPI document.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public class DocAttribute : Attribute
    {
        /// <summary>
        /// Set only by the constructor; SchemaFor reads it both for classes and for properties.
        /// </summary>
        public string Text { get; private set; }
        /// <summary>
        /// Written into the schema as a string example, even on numeric properties; it is only read
        /// when the attribute is on a property.
        /// </summary>
        public string Example { get; set; }
        /// <summary>
        /// Adds the property's camel-cased name to its class's required list. No property here sets
        /// it, so none of these schemas has a required list.
        /// </summary>
        public bool Required { get; set; }
        /// <summary>
        /// Copied as is into the property's enum list in the schema.
        /// </summary>
        public string[] Values { get; set; }

        public DocAttribute(string text)
        {
            Text = text;
        }
    }

    /// <summary>
    /// This is the schema of the default response on every documented operation; ApiDocs registers
    /// it even when no route returns it directly.
    /// </summary>
    [Doc("Every error response. HTTP status says what kind; `code` is stable for programs, `error` is for people.")]
    public class ApiErrorDto
    {
        [Doc("Always false.")]
        public bool Ok { get; set; }

        /// <summary>
        /// The Values list shows up as an enum in the schema, while the property itself stays a
        /// plain string.
        /// </summary>
        [Doc("Machine-readable code.", Values = new string[] { "bad_request", "unauthorized", "forbidden", "too_many_attempts", "not_found", "method_not_allowed", "conflict", "race_control_disabled", "busy", "internal", "not_available", "upstream", "obs_unavailable" })]
        public string Code { get; set; }

        [Doc("What went wrong, in words.")]
        public string Error { get; set; }
    }

    [Doc("Result of an action that returns nothing else.")]
    public class OkDto
    {
        [Doc("Extra detail, when there is any.")]
        public string Message { get; set; }
        /// <summary>
        /// The initializer makes Ok true on every new instance unless it is set otherwise.
        /// </summary>
        [Doc("True when the action was carried out.")]
        public bool Ok { get; set; } = true;
    }

    /// <summary>
    /// Role and SignedInVia are plain strings; their allowed names are documented only through
    /// Values.
    /// </summary>
    [Doc("What this server is and what it is running.")]
    public class ApiInfoDto
    {
        [Doc("Always \"FPVTrackside\".")]
        public string Product { get; set; }
        [Doc("FPVTrackside build version.")]
        public string Version { get; set; }
        [Doc("API version. Breaking changes get a new /api/vN prefix.")]
        public int ApiVersion { get; set; }
        /// <summary>
        /// Guid properties are documented as strings in uuid format.
        /// </summary>
        [Doc("ID of the event open in FPVTrackside.")]
        public Guid EventId { get; set; }
        [Doc("Name of the open event.")]
        public string EventName { get; set; }
        [Doc("Whether this caller may make any changes.")]
        public bool CanWrite { get; set; }
        [Doc("What this caller may change: none (read only), seeder, operator or admin. See /auth/me.", Values = new string[] { "none", "seeder", "operator", "admin" })]
        public string Role { get; set; }
        [Doc("Who this caller is: a user's name, \"This computer\" or FPV_API_TOKEN. Empty when not signed in.")]
        public string SignedInAs { get; set; }
        [Doc("How this caller was recognised.", Values = new string[] { "this-computer", "session", "key", "environment-token", "anonymous" })]
        public string SignedInVia { get; set; }
        [Doc("Whether race start/stop over HTTP is switched on in FPVTrackside's settings.")]
        public bool RaceControlEnabled { get; set; }
        [Doc("Human-readable documentation page.")]
        public string Docs { get; set; }
        [Doc("Machine-readable OpenAPI 3 document.")]
        public string OpenApi { get; set; }
    }

    /// <summary>
    /// ChannelDto appears nested in EventDto, PilotDto and RacePilotDto; its schema is registered
    /// once and referenced from each of them.
    /// </summary>
    [Doc("A video channel.")]
    public class ChannelDto
    {
        [Doc("Channel ID.")]
        public Guid Id { get; set; }
        [Doc("Short label as FPVTrackside shows it.", Example = "R1")]
        public string Label { get; set; }
        [Doc("Band.", Example = "Raceband")]
        public string Band { get; set; }
        /// <summary>
        /// The Example is the string "1", even though Number is an int.
        /// </summary>
        [Doc("Channel number within the band.", Example = "1")]
        public int Number { get; set; }
        [Doc("Frequency in MHz.", Example = "5658")]
        public int Frequency { get; set; }
    }

    [Doc("The event open in FPVTrackside.")]
    public class EventDto
    {
        [Doc("Event ID.")]
        public Guid Id { get; set; }
        [Doc("Event name.")]
        public string Name { get; set; }
        [Doc("Default race type for new rounds.", Example = "Race")]
        public string EventType { get; set; }
        [Doc("Laps per race.")]
        public int Laps { get; set; }
        [Doc("Consecutive laps used for personal bests.")]
        public int PbLaps { get; set; }
        /// <summary>
        /// double properties are documented as plain numbers with no format.
        /// </summary>
        [Doc("Race length in seconds (for timed formats).")]
        public double RaceLengthSeconds { get; set; }
        [Doc("Laps shorter than this are ignored, in seconds.")]
        public double MinLapTimeSeconds { get; set; }
        [Doc("Packs a pilot may fly before FPVTrackside warns (0 = no limit).")]
        public int PackLimit { get; set; }
        [Doc("Where the lap line is relative to the start.", Example = "EndOfLap")]
        public string PrimaryTimingSystemLocation { get; set; }
        [Doc("When true, laps / race length can't be changed.")]
        public bool RulesLocked { get; set; }
        /// <summary>
        /// DateTime is documented as a date-time string and written with the offset format from
        /// ApiJson.
        /// </summary>
        [Doc("Event start date.")]
        public DateTime Start { get; set; }
        /// <summary>
        /// A List of a DTO becomes an array whose items reference ChannelDto.
        /// </summary>
        [Doc("The event's channels, in order.")]
        public List<ChannelDto> Channels { get; set; }
        [Doc("Number of pilots in the event.")]
        public int PilotCount { get; set; }
    }

    [Doc("A pilot in the event.")]
    public class PilotDto
    {
        [Doc("Pilot ID.")]
        public Guid Id { get; set; }
        [Doc("Name (callsign) as shown in FPVTrackside.")]
        public string Name { get; set; }
        [Doc("First name.")]
        public string FirstName { get; set; }
        [Doc("Last name.")]
        public string LastName { get; set; }
        [Doc("Discord user ID.")]
        public string DiscordId { get; set; }
        [Doc("Aircraft.")]
        public string Aircraft { get; set; }
        [Doc("Catch phrase.")]
        public string CatchPhrase { get; set; }
        [Doc("Practice pilot (not scored).")]
        public bool PracticePilot { get; set; }
        [Doc("Velocidrone user ID.")]
        public string VelocidroneUid { get; set; }
        [Doc("The pilot's default channel for this event.")]
        public ChannelDto Channel { get; set; }
        /// <summary>
        /// bool? becomes a boolean schema marked nullable. With NullValueHandling.Include the key
        /// is still sent, as null, whenever it has no value.
        /// </summary>
        [Doc("Only in GET /pilots/database: whether the pilot is in the open event.")]
        public bool? InEvent { get; set; }
        [Doc("An external system's ID for the pilot (0 = none). Shared with FPVTrackside's MultiGP ID field and the bracket paste. Address the pilot as `ext:<id>`.")]
        public int ExternalId { get; set; }
    }

    [Doc("A round: a group of races of one type.")]
    public class RoundDto
    {
        [Doc("Round ID.")]
        public Guid Id { get; set; }
        [Doc("Round number. Numbered per race type, so Practice round 1 and Race round 1 can both exist.")]
        public int Number { get; set; }
        [Doc("Custom name, if set.")]
        public string Name { get; set; }
        [Doc("Race type.", Example = "TimeTrial")]
        public string EventType { get; set; }
        [Doc("Running order of the round in the event (the order FPVTrackside shows).")]
        public int Order { get; set; }
        [Doc("Stage name, if the round belongs to one.")]
        public string Stage { get; set; }
        [Doc("Number of races in the round.")]
        public int RaceCount { get; set; }
        [Doc("An external system's ID for the round (0 = none). Address the round as `ext:<id>`.")]
        public int ExternalId { get; set; }
    }

    [Doc("A pilot's seat in a race.")]
    public class RacePilotDto
    {
        [Doc("Pilot ID.")]
        public Guid PilotId { get; set; }
        [Doc("Pilot name.")]
        public string Name { get; set; }
        [Doc("Channel the pilot flies in this race.")]
        public ChannelDto Channel { get; set; }
    }

    [Doc("A race (heat), without its laps.")]
    public class RaceSummaryDto
    {
        [Doc("Race ID.")]
        public Guid Id { get; set; }
        [Doc("Round ID.")]
        public Guid RoundId { get; set; }
        [Doc("Round number.")]
        public int RoundNumber { get; set; }
        [Doc("Race number within the round.")]
        public int RaceNumber { get; set; }
        [Doc("Name as FPVTrackside shows it.", Example = "Race 1-2")]
        public string Name { get; set; }
        [Doc("Race type.", Example = "Race")]
        public string EventType { get; set; }
        /// <summary>
        /// State is a string, so the three names are documented only through Values.
        /// </summary>
        [Doc("pending = not run yet, running, finished.", Values = new string[] { "pending", "running", "finished" })]
        public string State { get; set; }
        [Doc("True when this is the race selected in FPVTrackside.")]
        public bool IsCurrent { get; set; }
        /// <summary>
        /// DateTime? is documented as a nullable date-time, and a missing time is written as an
        /// explicit null.
        /// </summary>
        [Doc("When the race started (null if it hasn't).")]
        public DateTime? Start { get; set; }
        [Doc("When the race ended (null if it hasn't).")]
        public DateTime? End { get; set; }
        [Doc("Laps to finish.")]
        public int TargetLaps { get; set; }
        [Doc("Bracket, for double-elimination formats.", Example = "None")]
        public string Bracket { get; set; }
        [Doc("An external system's ID for the race (0 = none), e.g. the AUFPV platform's bracket race. Address the race as `ext:<id>`.")]
        public int ExternalId { get; set; }
        /// <summary>
        /// Documented as an array of RacePilotDto references.
        /// </summary>
        [Doc("Pilots and channels.")]
        public List<RacePilotDto> Pilots { get; set; }
    }
}
