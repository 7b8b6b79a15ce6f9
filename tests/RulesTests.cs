/*
 * Unit tests for the recall feature. They cover the binary warp packet, the usability and
 * placement rules, placement failure messages, the cooldown timer and 16-bit audio decoding. Each
 * test builds its own inputs and shares no state with the others.
 */
using System;
using System.Linq;
using CruiserRecall;
using Xunit;

public class RulesTests
{
    /// <summary>
    /// Builds a packet for car 7 at revision 3 with the given cargo poses. The tests reuse it as a
    /// baseline that decodes.
    /// </summary>
    static WarpPacket Packet(params CargoPose[] cargo) => new WarpPacket { Car = 7, Revision = 3, X = 1, Y = 2, Z = 3, Yaw = 90, Cargo = cargo };
    /// <summary>
    /// Qy .6 and Qw .8 give a rotation of exactly unit length, since .36 + .64 = 1.
    /// </summary>
    static CargoPose Pose(ulong id) => new CargoPose { Id = id, X = .5f, Qy = .6f, Qw = .8f };
    /// <summary>
    /// Encodes the packet, lets the caller change the bytes, then reports only whether decoding
    /// succeeds.
    /// </summary>
    static bool Decodes(WarpPacket p, Action<byte[]> change = null)
    {
        byte[] bytes = p.Encode(); change?.Invoke(bytes);
        return WarpPacket.TryDecode(bytes, out _);
    }

    [Fact]
    public void WarpPacketRoundTripsWithExactLength()
    {
        byte[] bytes = Packet(Pose(8), Pose(9)).Encode();
        // The encoded size is a 36-byte header plus 36 bytes per pose, so two poses give 108
        // bytes. Decoding must reject one byte more, one byte less, or a bare header that is one
        // byte short.
        Assert.Equal(36 + 2 * 36, bytes.Length);
        Assert.True(WarpPacket.TryDecode(bytes, out var back));
        Assert.Equal((7ul, 3u, 1f, 2f, 3f, 90f), (back.Car, back.Revision, back.X, back.Y, back.Z, back.Yaw));
        Assert.Equal(new[] { 8ul, 9ul }, back.Cargo.Select(c => c.Id));
        Assert.Equal((.5f, .6f, .8f), (back.Cargo[0].X, back.Cargo[0].Qy, back.Cargo[0].Qw));
        Assert.False(WarpPacket.TryDecode(bytes.Concat(new byte[1]).ToArray(), out _));
        Assert.False(WarpPacket.TryDecode(bytes.Take(bytes.Length - 1).ToArray(), out _));
        Assert.False(WarpPacket.TryDecode(new byte[35], out _));
    }

    [Fact]
    public void WarpPacketRejectsBadHeaderAndCargo()
    {
        // Setting byte 0 to 2 makes decoding fail.
        Assert.False(Decodes(Packet(), b => b[0] = 2));
        Assert.False(Decodes(new WarpPacket { Car = 7, Revision = 0 }));
        // These two cases overwrite the four bytes at offset 32 with a count of 2, or with -1. One
        // pose follows, so both must fail.
        Assert.False(Decodes(Packet(Pose(8)), b => BitConverter.GetBytes(2).CopyTo(b, 32)));
        Assert.False(Decodes(Packet(Pose(8)), b => BitConverter.GetBytes(-1).CopyTo(b, 32)));
        // Two poses with the same id are rejected. A pose whose id equals the car's id of 7 is
        // also rejected.
        Assert.False(Decodes(Packet(Pose(8), Pose(8))));
        Assert.False(Decodes(Packet(Pose(7))));
        Assert.False(Decodes(new WarpPacket { Car = 7, Revision = 1, Yaw = float.NaN }));
        Assert.False(Decodes(Packet(new CargoPose { Id = 8, Y = float.PositiveInfinity })));
        // A lone Qw of .9 has a squared length of .81 and fails. A Qw of .96 gives .9216 and
        // passes, so some tolerance around unit length is accepted.
        Assert.False(Decodes(Packet(new CargoPose { Id = 8, Qw = .9f })));
        Assert.True(Decodes(Packet(new CargoPose { Id = 8, Qw = .96f })));
    }

    [Fact]
    public void CanUseNeedsEveryCondition()
    {
        // Only the first, second, third and fifth flags true with the fourth false allows use.
        // Flipping any one of them denies it.
        Assert.True(RecallRules.CanUse(true, true, true, false, true));
        Assert.False(RecallRules.CanUse(false, true, true, false, true));
        Assert.False(RecallRules.CanUse(true, false, true, false, true));
        Assert.False(RecallRules.CanUse(true, true, false, false, true));
        Assert.False(RecallRules.CanUse(true, true, true, true, true));
        Assert.False(RecallRules.CanUse(true, true, true, false, false));
    }

    [Theory]
    [InlineData("hazard: Landmine near a player", "Hazard in the landing area.")]
    [InlineData("a player is in the landing area", "Someone is in the landing area.")]
    [InlineData("landing space intersects cargo crate", "Cargo won't fit there.")]
    [InlineData("cargo extends past the ground", "Cargo won't fit there.")]
    [InlineData("missing ground at sample 0,1", "No suitable ground ahead.")]
    [InlineData("terrain height varies too much", "No suitable ground ahead.")]
    [InlineData("landing space intersects Wall", "Not enough room ahead.")]
    public void PlacementMessageTakesTheFirstMatch(string reason, string message) => Assert.Equal(message, RecallRules.PlacementMessage(reason));

    [Fact]
    public void DetectionOnlyNameIgnoresCaseAndSeparators()
    {
        Assert.True(RecallRules.DetectionOnlyName("Line_Of Sight-Collider"));
        Assert.True(RecallRules.DetectionOnlyName("LINEOFSIGHT"));
        // Underscores, spaces and hyphens are ignored, but dots are not.
        Assert.False(RecallRules.DetectionOnlyName("Line.Of.Sight"));
        Assert.False(RecallRules.DetectionOnlyName(null));
    }

    [Fact]
    public void PlacementLimits()
    {
        // A penetration of .02 is allowed and .021 is not. NaN counts as blocking.
        Assert.False(RecallRules.PenetrationBlocks(true, .02f));
        Assert.True(RecallRules.PenetrationBlocks(true, .021f));
        Assert.True(RecallRules.PenetrationBlocks(true, float.NaN));
        Assert.False(RecallRules.PenetrationBlocks(false, 1));
        Assert.Equal(4.5f, RecallRules.CentreDistance(3, 0));
        Assert.Equal(7.5f, RecallRules.CentreDistance(3, 2));
        // The slope limit is inclusive at .85, and NaN fails.
        Assert.True(RecallRules.SlopeAllowed(.85f));
        Assert.False(RecallRules.SlopeAllowed(.84f));
        Assert.False(RecallRules.SlopeAllowed(float.NaN));
        Assert.True(RecallRules.Supported(1, 3.5f, .5f));
        Assert.False(RecallRules.Supported(1, 3.6f, 3));
        Assert.False(RecallRules.Supported(3, 1, 2));
        Assert.False(RecallRules.Supported(1, 2, 5.1f));
        Assert.False(RecallRules.Supported(float.NegativeInfinity, 2, 2));
    }

    [Fact]
    public void CooldownRoundsUpAndResets()
    {
        var cooldown = new RecallCooldown();
        Assert.Equal(0, cooldown.Remaining(0));
        cooldown.Start(0);
        // The cooldown lasts 60 seconds and rounds up, so 47.7 seconds left reports 48, 0.2
        // reports 1, and exactly 60 reports 0.
        Assert.Equal(48, cooldown.Remaining(12.3));
        Assert.Equal(1, cooldown.Remaining(59.8));
        Assert.Equal(0, cooldown.Remaining(60));
        cooldown.Reset();
        Assert.Equal(0, cooldown.Remaining(1));
    }

    [Fact]
    public void AudioSamplesDecodeSigned16BitLittleEndian()
    {
        // 0x8000 is -32768 and maps to -1, while 0x4000 is 16384 and maps to 0.5. This shows that
        // samples are divided by 32768. An odd byte count throws.
        Assert.Equal(new[] { -1f, 0.5f, 0f }, AudioSamples.Decode(new byte[] { 0x00, 0x80, 0x00, 0x40, 0, 0 }));
        Assert.Throws<ArgumentException>(() => AudioSamples.Decode(new byte[3]));
    }
}
