using Xunit;

public class AdBlockTests
{
    [Fact]
    public void On_sets_adguard_per_adapter_and_off_restores_the_saved_servers_or_resets()
    {
        // Adapter 7 has its flag set and gets the IPv6 pair after the IPv4 pair; adapter 9 gets
        // only the IPv4 pair.
        var on = AdBlock.Script([(7, true, null), (9, false, null)], true);
        Assert.Contains("-InterfaceIndex 7 -ServerAddresses '94.140.14.14','94.140.15.15','2a10:50c0::ad1:ff','2a10:50c0::ad2:ff'", on);
        Assert.Contains("-InterfaceIndex 9 -ServerAddresses '94.140.14.14','94.140.15.15'\n", on.ReplaceLineEndings("\n"));
        Assert.StartsWith("$ErrorActionPreference='Stop'", on);
        Assert.EndsWith("Clear-DnsClientCache", on.TrimEnd());

        // A saved entry that is not a plain address is dropped, and nothing of it reaches the
        // script.
        var off = AdBlock.Script([(7, true, ["192.168.1.1", "'; Remove-Item C:\\ -Recurse"]), (9, false, null)], false);
        Assert.Contains("-InterfaceIndex 7 -ServerAddresses '192.168.1.1'", off);
        Assert.DoesNotContain("Remove-Item", off);
        Assert.Contains("-InterfaceIndex 9 -ResetServerAddresses", off);
    }
}
