using System.Collections;
using System.Globalization;
using System.Reflection;
using BrileRel.Sim.Definitions;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Serialization;

namespace BrileRel.Net.Protocol;

/// <summary>
/// A hash of the game content, sent in the hello so that only players with the same rooms,
/// objects and animations play together. It depends on nothing but the content, so every process
/// built from the same content computes the same value.
/// </summary>
public static class ContentFingerprint
{
    public static ulong Compute(GameContent content)
    {
        using var hash = new StateHash();
        var writer = new SimWriter(hash);
        // The rooms, objects, death and swing door animations are public; the rest is read back
        // through the lookups.
        Write(writer, content);
        foreach (var type in Enum.GetValues<HumanoidType>())
        {
            Write(writer, content.FindDoorAnimations(type));
            Write(writer, content.FindPatientAnimations(type));
        }
        for (var sprite = 0; sprite <= ushort.MaxValue; sprite++)
            if (content.IsExternalWall((ushort)sprite)) writer.WriteUInt16((ushort)sprite);
        return hash.Value;
    }

    /// <summary>Writes a value and everything it holds: lists item by item, records and tuples member by member.</summary>
    private static void Write(SimWriter writer, object? value)
    {
        switch (value)
        {
            case null:
                writer.WriteByte(0);
                break;
            // Numbers, enums (by name) and strings.
            case IConvertible scalar:
                writer.WriteByte(1);
                writer.WriteString(Convert.ToString(scalar, CultureInfo.InvariantCulture)!);
                break;
            case IEnumerable items:
                writer.WriteByte(2);
                foreach (var item in items) Write(writer, item);
                writer.WriteByte(3);
                break;
            default:
                writer.WriteByte(4);
                // Metadata order is fixed in the assembly, unlike the order reflection returns.
                var type = value.GetType();
                foreach (var member in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(property => property.GetIndexParameters().Length == 0)
                             .Cast<MemberInfo>().Concat(type.GetFields(BindingFlags.Public | BindingFlags.Instance)).OrderBy(member => member.MetadataToken))
                    Write(writer, member is PropertyInfo property ? property.GetValue(value) : ((FieldInfo)member).GetValue(value));
                break;
        }
    }
}
