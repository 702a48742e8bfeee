using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;

namespace BracketEngine;

// Helpers that emulate Go slice and strconv semantics: a nil slice is
// represented by a null list.
internal static class Go
{
    // Copies src; a null or empty source yields null.
    public static List<T>? Copy<T>(IEnumerable<T>? src)
    {
        if (src == null) return null;
        var l = new List<T>(src);
        // An empty result is turned into null so copies of empty slices serialize the same way as
        // nil ones.
        return l.Count == 0 ? null : l;
    }

    // Go append(dst, vals...) — allocates when dst == nil.
    public static List<T>? Append<T>(List<T>? dst, IEnumerable<T>? vals)
    {
        if (vals == null) return dst;
        foreach (var v in vals)
        {
            // Allocation is deferred until the first element, so appending an empty or null
            // sequence to a null list keeps it null.
            dst ??= new List<T>();
            dst.Add(v);
        }
        return dst;
    }

    public static List<T>? Append<T>(List<T>? dst, T val)
    {
        dst ??= new List<T>();
        dst.Add(val);
        return dst;
    }

    // Go s[:0] — nil stays nil; non-nil becomes empty.
    public static List<T>? Truncate<T>(List<T>? src) =>
        src == null ? null : new List<T>();

    public static int Len<T>(ICollection<T>? c) => c?.Count ?? 0;

    // Go `for _, x := range s` over a nil slice — iterate nothing.
    public static IEnumerable<T> Iter<T>(IEnumerable<T>? c) => c ?? System.Array.Empty<T>();

    // sort.SliceStable — stable sort driven by a less comparator.
    public static void SortStable<T>(List<T> list, System.Func<T, T, bool> less)
    {
        // Null and single-element lists are already sorted; returning early also skips the scratch
        // allocation.
        if (list == null || list.Count < 2) return;
        var arr = list.ToArray();
        var tmp = new T[arr.Length];
        MergeSort(arr, tmp, 0, arr.Length, less);
        for (int i = 0; i < arr.Length; i++) list[i] = arr[i];
    }

    // Stable top-down merge sort using tmp as scratch space.
    private static void MergeSort<T>(T[] a, T[] tmp, int lo, int hi, System.Func<T, T, bool> less)
    {
        if (hi - lo < 2) return;
        int mid = (lo + hi) / 2;
        MergeSort(a, tmp, lo, mid, less);
        MergeSort(a, tmp, mid, hi, less);
        int i = lo, j = mid, k = lo;
        while (i < mid && j < hi) tmp[k++] = less(a[j], a[i]) ? a[j++] : a[i++];
        while (i < mid) tmp[k++] = a[i++];
        while (j < hi) tmp[k++] = a[j++];
        // Only the range lo..hi is copied back, so tmp can be shared across all recursive calls.
        for (int m = lo; m < hi; m++) a[m] = tmp[m];
    }

    public static string Quote(string? s)
    {
        s ??= "";
        var sb = new StringBuilder();
        sb.Append('"');
        foreach (var c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\a': sb.Append("\\a"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                case '\v': sb.Append("\\v"); break;
                default:
                    if (c < 0x20 || c == 0x7f)
                    {
                        sb.Append("\\x");
                        sb.Append(((int)c).ToString("x2", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        sb.Append(c);
                    }
                    break;
            }
        }
        sb.Append('"');
        return sb.ToString();
    }

    // Emulates Go's strconv.Atoi for base-10 input, bounded to the int32 range.
    // No underscores/"0b" prefixes.
    public static bool Atoi(string? s, out int n)
    {
        n = 0;
        if (string.IsNullOrEmpty(s)) return false;
        int i = 0;
        bool neg = false;
        if (s[0] == '+' || s[0] == '-')
        {
            neg = s[0] == '-';
            i = 1;
            if (s.Length == 1) return false;
        }
        long v = 0;
        for (; i < s.Length; i++)
        {
            char c = s[i];
            if (c < '0' || c > '9') { n = 0; return false; }
            v = v * 10 + (c - '0');
            // Stop once the magnitude leaves the int32 range.
            if (v > 2147483648L) { n = 0; return false; }
        }
        if (neg) v = -v;
        // After negation only +2147483648 can still be out of range, so "2147483648" fails while
        // "-2147483648" parses.
        if (v > 2147483647L || v < int.MinValue) { n = 0; return false; }
        n = (int)v;
        return true;
    }

    // Scans an optional signed integer after leading spaces. Returns 0 on
    // missing digits or overflow.
    public static int ScanInt(string? s)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        int i = 0;
        // Skip leading spaces.
        while (i < s.Length && s[i] == ' ') i++;
        bool neg = false;
        if (i < s.Length && (s[i] == '+' || s[i] == '-'))
        {
            neg = s[i] == '-';
            i++;
        }
        int digitStart = i;
        // Accumulate using int64 and bail with 0 on overflow so callers see a
        // clean 0 rather than wrapped garbage.
        long acc = 0;
        while (i < s.Length && s[i] >= '0' && s[i] <= '9')
        {
            acc = acc * 10 + (s[i] - '0');
            // The limit is int.MaxValue for both signs, so "-2147483648" returns 0 rather than
            // int.MinValue.
            if (acc > int.MaxValue) return 0;
            i++;
        }
        // A lone sign or no digits at all returns 0, which is the same as a literal "0".
        if (i == digitStart) return 0;
        // Any text after the digits is ignored, so " 12abc" gives 12.
        return (int)(neg ? -acc : acc);
    }

    // strconv.Itoa(n) + fmt.Sprintf("%d", n) parity.
    public static string Itoa(int n) => n.ToString(CultureInfo.InvariantCulture);

    public static bool SameSlice(List<string>? a, List<string>? b)
    {
        // Len treats null as length 0, so a null list and an empty list compare equal.
        int la = Len(a), lb = Len(b);
        if (la != lb) return false;
        for (int i = 0; i < la; i++)
            if (a![i] != b![i]) return false;
        return true;
    }

    public static int MinInt(int a, int b) => a < b ? a : b;
    public static int MaxInt(int a, int b) => a > b ? a : b;
    /// <summary>
    /// Rounds up for non-negative operands, for example CeilDiv(10, 4) = 3; a zero divisor gives 0
    /// rather than throwing.
    /// </summary>
    public static int CeilDiv(int a, int b) => b == 0 ? 0 : (a + b - 1) / b;

    // Go strings.TrimSpace: trims ASCII whitespace (' ', '\t', '\n', '\v', '\f', '\r'),
    // U+0085, U+00A0 and any other non-ASCII Unicode whitespace.
    public static string TrimSpace(string? s)
    {
        if (s == null) return "";
        int a = 0, b = s.Length;
        while (a < b && IsGoSpace(s[a])) a++;
        while (b > a && IsGoSpace(s[b - 1])) b--;
        return s.Substring(a, b - a);
    }

    private static bool IsGoSpace(char c) =>
        c == '\t' || c == '\n' || c == '\v' || c == '\f' || c == '\r' || c == ' ' ||
        c == 0x85 || c == 0xa0 || (c >= 0x80 && char.IsWhiteSpace(c));
}

// SortedDictionary<TKey,TValue> with an ordinal comparer gives deterministic,
// byte-wise key ordering.
public class GoMap<TValue> : SortedDictionary<string, TValue>
{
    /// <summary>
    /// The ordinal comparer orders keys by UTF-16 code unit, so "Z" sorts before "a" regardless of
    /// culture.
    /// </summary>
    public GoMap() : base(System.StringComparer.Ordinal) { }
    public GoMap(IDictionary<string, TValue>? src) : base(System.StringComparer.Ordinal)
    {
        if (src != null) foreach (var kv in src) this[kv.Key] = kv.Value;
    }
    /// <summary>
    /// A null key returns default instead of letting SortedDictionary throw.
    /// </summary>
    public TValue? Get(string key) => key != null && TryGetValue(key, out var v) ? v : default;
}

public static class BracketJson
{
    public static readonly JsonSerializerSettings Settings = new()
    {
        NullValueHandling = NullValueHandling.Include,
        Formatting = Formatting.None,
        // Ignore unknown fields so we can accept any upstream schema variation.
        MissingMemberHandling = MissingMemberHandling.Ignore,
    };

    public static string Serialize(object o) => JsonConvert.SerializeObject(o, Settings);

    public static T? Deserialize<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);
}
