using System.IO.Pipes;
using System.Security.Cryptography;
using Sysatia.Installation;

namespace Sysatia.Tests.Installation;

/// <summary>
/// Sysatia.Setup.Broker.exe's loop, with the installer's client code on the other end of the pipe.
/// </summary>
public sealed class SysatiaSetupBrokerTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("sysatia-broker-").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    [Fact]
    public async Task BrokerRefusesAHelperThatIsNotTheCataloguedOne()
    {
        byte[] catalogued = [1, 2, 3];
        File.WriteAllBytes(Path.Combine(directory, "helper-0.exe"), [1, 2, 4]);
        using BrokerHelpers helpers = new(directory, new([new("1.4.0.0", 3, Convert.ToHexString(SHA256.HashData(catalogued)))]));
        string name = "sysatia-broker-" + Guid.NewGuid().ToString("N");
        NamedPipeServerStream installer = new(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using NamedPipeClientStream broker = new(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await Task.WhenAll(installer.WaitForConnectionAsync(), broker.ConnectAsync());
        Task<int> serving = SetupBroker.Serve(broker, helpers.Run);

        IOException error = await Assert.ThrowsAsync<IOException>(() => MachineClient.Exchange(installer, 0, MachineOperation.Probe, false, null,
            MachineClientTests.Owner, MachineClientTests.LocalAppData, CancellationToken.None));

        Assert.Contains("ne correspond pas à cette fabrication", error.Message);
        await installer.DisposeAsync();
        Assert.Equal(0, await serving);
    }
}
