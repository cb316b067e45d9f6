using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Ralmelix.Core;
using Ralmelix.Core.Utils;
using Xunit;

namespace Ralmelix.Tests;

public class CoreRulesTests
{
    [Theory]
    [InlineData("<script>g_rgProfileData = {\"url\":\"u\",\"summary\":\"QUJD\"};</script>", "QUJD")]
    [InlineData("g_rgProfileData = {\"summary\":\"\"};", null)]
    [InlineData("g_rgProfileData = {\"summary\":\"QUJD\"}", null)]
    [InlineData("<html>no profile</html>", null)]
    public void SteamSummary_IsTheProfileLiteralsNonEmptySummary(string html, string? expected) =>
        Assert.Equal(expected, APIDetection.extractSteamSummary(html));

    [Fact]
    public void DecodeBody_StrictUtf8_ElseLatin1()
    {
        Assert.Equal("é", APIDetection.DecodeBody(new byte[] { 0xC3, 0xA9 }));
        Assert.Equal("é", APIDetection.DecodeBody(new byte[] { 0xE9 }));
    }

    // The source is pointed at a one-shot server on loopback; under the placeholder key no payload decrypts.
    [Theory]
    [InlineData("plainTextUrl1", 1, "{0}")]
    [InlineData("biliBiliUrl1", 2, "{{\"data\":\"{0}\"}}")]
    public async Task CarrierPayload_ThatDoesNotDecrypt_ReadsAsNoDomains(string urlField, int source, string format)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            typeof(APIDetection).GetField(urlField, BindingFlags.NonPublic | BindingFlags.Static)!
                .SetValue(null, $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/list");
            var body = Encoding.UTF8.GetBytes(string.Format(format, Convert.ToBase64String(new byte[32])));
            var served = Task.Run(async () =>
            {
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var reader = new StreamReader(stream);
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                await stream.WriteAsync(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                await stream.WriteAsync(body);
            });
            Assert.Null(await (Task<IList<string>>)typeof(APIDetection).GetMethod("loadDomains" + source)!.Invoke(null, null)!);
            await served;
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public void StatusPollFailures_ReportFromTheThirdInARow_UntilReset()
    {
        var failures = new StatusPollFailures();
        Assert.Equal(new[] { false, false, true, true }, Enumerable.Range(0, 4).Select(_ => failures.RecordFailure()));
        failures.Reset();
        Assert.False(failures.RecordFailure());
    }

    static string Condense(IEnumerable<string> lines, int tailCap, int startupCap) =>
        LogCondenser.Condense(new StringReader(string.Join("\n", lines)), "===== session start", tailCap, startupCap);

    [Fact]
    public void LogCondenser_CapsTheTail_AndShowsTheLastStartupBlockBeforeIt()
    {
        var filler = Enumerable.Range(0, 30).Select(i => $"line {i:D2} ".PadRight(98, '.')).ToList();
        var lines = new[] { "===== session start A", "a1", "===== session start B", "b1", new string('x', 40), "b3",
            new string('y', 30) }.Concat(filler);

        var text = Condense(lines, 1024, 31).ReplaceLineEndings("\n");

        Assert.Equal("(most recent startup:)\n===== session start B\nb1\n"
            + "(... earlier lines omitted; showing last 1 KB ...)\n" + string.Join("\n", filler.Skip(20)) + "\n", text);
        Assert.DoesNotContain("(most recent startup:)", Condense(lines, 1 << 20, 31));
    }

    [Theory]
    [InlineData("TypeLoad", "Could not load type 'X' from 'presentationframework'", true)]
    [InlineData("MissingMethod", "Method not found: 'WindowsBase.Foo()'", true)]
    [InlineData("TypeLoad", "Could not load type 'X' from 'Newtonsoft.Json'", false)]
    [InlineData("InvalidOperation", "PresentationCore failed", false)]
    public void FrameworkTypeLoadFailure_NeedsALoadFailureNamingAWpfAssembly(string kind, string message, bool expected)
    {
        Exception inner = kind switch
        {
            "TypeLoad" => new TypeLoadException(message),
            "MissingMethod" => new MissingMethodException(message),
            _ => new InvalidOperationException(message),
        };
        Assert.Equal(expected, EnvironmentFaultClassifier.IsFrameworkTypeLoadFailure(new TargetInvocationException(inner)));
    }

    [Fact]
    public void Random_OfNothingIsDefault_ElseAnItemOfTheInput()
    {
        Assert.Null(((string[])null!).Random());
        Assert.Equal(0, Array.Empty<int>().Random());
        Assert.Contains(new[] { 4, 5, 6 }.Random(), new[] { 4, 5, 6 });
    }
}
