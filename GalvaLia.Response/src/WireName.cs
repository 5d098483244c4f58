using System.Reflection;
using System.Text.Json.Serialization;

namespace GalvaLia.Response;

/// <summary>The wire name of an enum member, under the policy every enum here serialises by.</summary>
public static class WireName
{
    /// <summary>
    /// The JSON name of a member: its <c>JsonStringEnumMemberName</c> where there is one, otherwise
    /// its lower-cased name.
    /// </summary>
    public static string For<T>(T value) where T : struct, Enum
    {
        // A value that matches no named member, such as a cast number or combined flags, finds no
        // field here and falls through to its lower-cased ToString.
        var member = typeof(T).GetField(value.ToString(), BindingFlags.Public | BindingFlags.Static);
        var attribute = member?.GetCustomAttribute<JsonStringEnumMemberNameAttribute>();
        // For example, AlreadyGone with no attribute would give "alreadygone", not "already_gone".
        // The pinned names are what put the underscore in.
        return attribute?.Name ?? value.ToString().ToLowerInvariant();
    }
}
