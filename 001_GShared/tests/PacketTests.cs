/*
 * Checks PacketRegistry on every PacketId. Each packet is created, filled by reflection,
 * serialized and deserialized, and the result must serialize back to identical bytes. Further
 * tests cover masked packets sending only their masked fields, branch fields chosen by a kind, and
 * refusal of unknown ids and forged payloads. Fill and Sample give every public field a
 * non-default value. Sample recurses into lists, constructor parameters and nested objects, and
 * Fill calls Sample for each field.
 */
using System.Collections;
using System.Reflection;
using GShared.Networking;
using GShared.Networking.Packets;
using GShared.Players;
using Xunit;

public class PacketTests
{
    [Fact]
    public void EveryIdRoundTripsThroughTheRegistryWithItsFields()
    {
        foreach (PacketId id in Enum.GetValues<PacketId>())
        {
            var packet = PacketRegistry.Create(id);
            Assert.True(packet != null, $"{id} is not registered");
            Fill(packet);
            byte[] wire = PacketRegistry.Serialize(packet);

            var back = PacketRegistry.Deserialize(wire);

            Assert.Equal(id, back!.Id);
            // Comparing bytes catches a field that is skipped or read in a different order, with
            // no per-type equality needed.
            Assert.Equal(wire, PacketRegistry.Serialize(back));
        }
    }

    [Fact]
    public void MaskedPacketsCarryOnlyTheirMaskedFields()
    {
        var player = new PlayerPropsChangedPacket { PlayerId = 7, Props = { Mask = PlayerPropMask.Nick | PlayerPropMask.Colors, Ani = "walk", Nick = "Kim", Colors = new PlayerColors(1, 2, 3, 4, 5) } };
        var npc = new NpcPropsChangedPacket { NpcId = 3, Mask = NpcPropMask.Chat, Chat = "hi", Image = "npc.png" };

        var playerBack = (PlayerPropsChangedPacket)PacketRegistry.Deserialize(PacketRegistry.Serialize(player))!;
        var npcBack = (NpcPropsChangedPacket)PacketRegistry.Deserialize(PacketRegistry.Serialize(npc))!;

        Assert.Equal((7u, "Kim", new PlayerColors(1, 2, 3, 4, 5), ""), (playerBack.PlayerId, playerBack.Props.Nick, playerBack.Props.Colors, playerBack.Props.Ani));
        // 4 bytes for PlayerId, 1 mask, 4 for "Kim" (length byte plus 3) and 5 colours leave 2
        // bytes that PacketRegistry.Serialize adds ahead of the payload.
        Assert.Equal(2 + 4 + 1 + 4 + 5, PacketRegistry.Serialize(player).Length);
        // Image is outside the mask, so it comes back empty.
        Assert.Equal(("hi", ""), (npcBack.Chat, npcBack.Image));
    }

    [Fact]
    public void TargetAndKindBranchesPickTheirFields()
    {
        var weapon = Trip(new ClassJoinPacket { TargetKind = ClassTargetKind.Weapon, WeaponName = "bow", NpcId = 9, ClassName = "archery" });
        var npc = Trip(new ClassJoinPacket { TargetKind = ClassTargetKind.Npc, WeaponName = "bow", NpcId = 9, ClassName = "archery" });
        var leave = Trip(new RcPlayerUpdatePacket { Kind = RcPlayerUpdateKind.Leave, Player = { PlayerId = 4, Account = "kim" } });

        // For a weapon target NpcId is not sent, so it reads back as 0.
        Assert.Equal(("bow", 0u, "archery"), (weapon.WeaponName, weapon.NpcId, weapon.ClassName));
        Assert.Equal(("", 9u, "archery"), (npc.WeaponName, npc.NpcId, npc.ClassName));
        // For a Leave update the account is not sent.
        Assert.Equal((4u, ""), (leave.Player.PlayerId, leave.Player.Account));
    }

    [Fact]
    public void UnknownIdsAndForgedOrShortPayloadsAreRefused()
    {
        // An id byte the registry does not know, here 45, gives null rather than an exception.
        Assert.Null(PacketRegistry.Deserialize([45, 0]));
        // A collection count of 100 with one byte left is refused.
        Assert.Throws<InvalidDataException>(() => PacketRegistry.Deserialize([(byte)PacketId.RcCollectionsData, 0, 100, 1]));
        Assert.Throws<InvalidDataException>(() => PacketRegistry.Deserialize([(byte)PacketId.Ping, 0, 1, 2]));
    }

    static T Trip<T>(T packet) where T : IPacket => (T)PacketRegistry.Deserialize(PacketRegistry.Serialize(packet))!;

    // Sets every public field to a value other than its default: flag masks get every bit, lists
    // one element, nested types their own fields.
    static int _counter;

    static void Fill(object target)
    {
        foreach (var field in target.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            field.SetValue(target, Sample(field.FieldType));
    }

    static object Sample(Type type)
    {
        // n cycles 2, 3, 1, …, never 0, so numeric fields differ from their defaults.
        int n = ++_counter % 3 + 1;
        if (type == typeof(string)) return "s" + n;
        if (type == typeof(byte[])) return new byte[] { 1, 2, (byte)n };
        if (type == typeof(bool)) return true;
        if (type.IsEnum)
        {
            var values = Enum.GetValues(type).Cast<object>().Select(Convert.ToUInt64);
            // Flag enums get every bit ORed together; other enums get their largest value.
            return Enum.ToObject(type, type.IsDefined(typeof(FlagsAttribute)) ? values.Aggregate((a, b) => a | b) : values.Max());
        }
        // ChangeType converts the int to the field's own primitive type, such as float or ushort.
        if (type.IsPrimitive) return Convert.ChangeType(n, type);
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            var list = (IList)Activator.CreateInstance(type)!;
            list.Add(Sample(type.GetGenericArguments()[0]));
            return list;
        }
        // Types with parameterized constructors, such as records, are built through the widest one
        // with a sample for each parameter.
        var ctor = type.GetConstructors().MaxBy(c => c.GetParameters().Length);
        if (ctor != null && ctor.GetParameters().Length > 0)
            return ctor.Invoke(ctor.GetParameters().Select(p => Sample(p.ParameterType)).ToArray());
        // Other types are created with their parameterless constructor and then filled field by
        // field.
        object value = Activator.CreateInstance(type)!;
        Fill(value);
        return value;
    }
}
