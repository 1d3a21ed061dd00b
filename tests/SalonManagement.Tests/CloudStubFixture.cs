using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using SalonManagement.Configuration;
using SalonManagement.Services;
using SalonManagement.Services.Onboarding;

namespace SalonManagement.Tests;

/// <summary>
/// Runs the built stand-in cloud (stubs/SalonCloudStub) on a free 127.0.0.1 port for the life of a
/// test class, and builds the program's cloud client against it the way App.xaml.cs does.
/// </summary>
public sealed class CloudStubFixture : IDisposable
{
    private readonly Process _process;
    public string BaseUrl { get; }
    public HttpClient Http { get; }

    public CloudStubFixture()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";

        // The stub is built next to the tests: <root>/stubs/SalonCloudStub/bin/<Configuration>/net10.0/.
        var bin = new DirectoryInfo(AppContext.BaseDirectory);
        string configuration = bin.Parent!.Name;
        var root = bin;
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "SalonCloudStub")))
            root = root.Parent ?? throw new InvalidOperationException("stubs/SalonCloudStub not found above the test output.");
        string dll = Path.Combine(root.FullName, "stubs", "SalonCloudStub", "bin", configuration, "net10.0", "SalonCloudStub.dll");

        _process = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            ArgumentList = { dll, "--urls", BaseUrl },
            WorkingDirectory = Path.GetDirectoryName(dll)!,
            UseShellExecute = false,
        })!;
        Http = new HttpClient { BaseAddress = new Uri(BaseUrl + "/") };
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!Answers())
        {
            if (_process.HasExited || DateTime.UtcNow > until)
            {
                Dispose();
                throw new InvalidOperationException("The cloud stand-in did not start.");
            }
            Thread.Sleep(200);
        }
    }

    private bool Answers()
    {
        try
        {
            return Http.GetAsync("local/health").GetAwaiter().GetResult().IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    /// <summary>A desk of the given salon: its cloud client and the one SMS wallet client it uses.</summary>
    public (SalonCheckinApiClient Api, SmsStoreWalletClient Wallet) Desk(string salonId, CloudSessionStore session)
    {
        var options = new SalonCheckinApiOptions { BaseUrl = BaseUrl, SalonId = salonId, SmsWalletBaseUrl = BaseUrl };
        var wallet = new SmsStoreWalletClient(null, options.SmsWalletBaseUrl);
        return (new SalonCheckinApiClient(new HttpClient(), options, session, wallet), wallet);
    }

    public void Dispose()
    {
        Http.Dispose();
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }
}
