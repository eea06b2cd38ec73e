using Lanterex.Contracts.Provisioning;

namespace Lanterex.Contracts.Tests;

public class ProvisioningProtocolTests
{
    [Theory]
    [InlineData("1.5")]
    [InlineData("1.0")]
    [InlineData("99999999999")]
    [InlineData("2")]
    public void ParseReport_RejectsAnyTagButOne(string tag)
    {
        var report = ProvisioningProtocol.ParseReport("{\"lanterex\":" + tag + ",\"state\":\"ok\"}", 0);
        Assert.Equal(SettingCheckState.Unknown, report.State);
        Assert.Equal("скрипт не сообщил состояние", report.Problem);
    }
}
