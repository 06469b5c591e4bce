using Xunit;

public class BatteryTests
{
    [Fact]
    public void Device_kinds_from_class_of_device_and_le_appearance()
    {
        Assert.Equal("keyboard", Battery.KindOf(0x2540));
        Assert.Equal("mouse", Battery.KindOf(0x2580));
        Assert.Equal("gamepad", Battery.KindOf(0x2508));
        Assert.Equal("headset", Battery.KindOf(0x240404));
        // A class that matches no known kind gives an empty string.
        Assert.Equal("", Battery.KindOf(0x5A020C));
        Assert.Equal("mouse", Battery.KindOfLe(0x03C2));
        // The LE category sits above the low six bits, so 0x25 << 6 is that category with
        // sub-value zero.
        Assert.Equal("headset", Battery.KindOfLe(0x25 << 6));
        Assert.Equal("", Battery.KindOfLe(0x03C0));
    }

    [Fact]
    public void Address_is_the_last_run_of_exactly_twelve_hex_digits()
    {
        // The GUID also holds a twelve-digit run, but the later one wins; the nine-digit tail
        // after it is too short to count.
        Assert.Equal(0xA0B1C2D3E4F5UL, Battery.AddressOf(@"BTHENUM\{0000111E-0000-1000-8000-00805F9B34FB}_LOCALMFG&0002\7&1234ABCD&0&A0B1C2D3E4F5_C00000000"));
        Assert.Equal(0UL, Battery.AddressOf("BTH\\no address here"));
        // Null gives 0 rather than throwing.
        Assert.Equal(0UL, Battery.AddressOf(null!));
    }

    [Fact]
    public void Hyperx_reply_counts_only_when_it_repeats_the_request()
    {
        byte[] ask = [0x66, 0x89];
        // The level is read at index 4 only when the first 2 bytes repeat the request.
        Assert.Equal(77, Battery.HyperXLevel(ask, 4, 2, [0x66, 0x89, 0, 0, 77]));
        Assert.Equal(-1, Battery.HyperXLevel(ask, 4, 2, [0x66, 0x88, 0, 0, 77]));
        // A level over 100 is refused like a mismatch.
        Assert.Equal(-1, Battery.HyperXLevel(ask, 4, 2, [0x66, 0x89, 0, 0, 101]));
        Assert.Equal(-1, Battery.HyperXLevel(ask, 4, 2, [0x66, 0x89]));
    }

    [Fact]
    public void Logitech_requests_replies_and_levels()
    {
        var q = Battery.LogiAsk(2, 0x06, 1, 0x10, 0x04);
        // Requests are padded to 20 bytes whatever their payload.
        Assert.Equal(new byte[] { 0x11, 2, 0x06, 0x1D, 0x10, 0x04 }, q[..6]);
        Assert.Equal(20, q.Length);
        Assert.True(Battery.LogiMine(q, [0x11, 2, 0x06, 0x1D, 50, 0, 0]));
        // A reply with 0xFF after the device index, and the feature and function one place later,
        // still belongs to this request.
        Assert.True(Battery.LogiMine(q, [0x11, 2, 0xFF, 0x06, 0x1D, 0, 0]));
        Assert.False(Battery.LogiMine(q, [0x11, 3, 0x06, 0x1D, 50, 0, 0]));
        Assert.False(Battery.LogiMine(q, [0x10, 2, 0x06, 0x1D, 50, 0, 0]));
        // A nonzero percent wins; with 0 the level maps instead, 8 to 100 and 2 to 20.
        Assert.Equal(55, Battery.UnifiedPercent(55, 0));
        Assert.Equal(100, Battery.UnifiedPercent(0, 8));
        Assert.Equal(20, Battery.UnifiedPercent(0, 2));
        Assert.Equal(-1, Battery.UnifiedPercent(101, 0));
        // 4200 mV is full, 4100 gives 95, and 3400 and below give 0.
        Assert.Equal(100, Battery.VoltPercent(4200));
        Assert.Equal(95, Battery.VoltPercent(4100));
        Assert.Equal(0, Battery.VoltPercent(3400));
        Assert.Equal("headset", Battery.LogiKind(8));
        Assert.Equal("", Battery.LogiKind(9));
    }

    [Fact]
    public void Razer_request_checksum_and_reply()
    {
        var q = Battery.RazerAsk(0x1F);
        Assert.Equal(91, q.Length);
        Assert.Equal(0x1F, q[2]);
        // The checksum at byte 89 is the XOR of 0x02, 0x07 and 0x80.
        Assert.Equal((byte)(0x02 ^ 0x07 ^ 0x80), q[89]);
        byte[] Reply(byte status, byte raw) { var r = new byte[91]; r[1] = status; r[7] = 0x07; r[8] = 0x80; r[10] = raw; return r; }
        // Status 0x02 reads byte 10 as raw of 255: 128 * 100 / 255 gives 50. Status 0x01 gives -2,
        // apart from the -1 for other failures.
        Assert.Equal(50, Battery.RazerLevel(Reply(0x02, 128)));
        Assert.Equal(-2, Battery.RazerLevel(Reply(0x01, 128)));
        Assert.Equal(-1, Battery.RazerLevel(Reply(0x03, 128)));
        Assert.Equal(-1, Battery.RazerLevel(new byte[5]));
    }
}
