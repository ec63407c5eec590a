/*
 * Tests SupportClient: sending to a Python stub server, field validation and reading the endpoint
 * from support-config.json. The send test starts the server, posts one valid request and expects
 * it in the server's kept.jsonl file. It then sends a request with a blank name and expects an
 * IOException, and kills the server in a finally block. The other tests call Validate and Endpoint
 * without a network.
 */
using System.Diagnostics;
using System.Net.Sockets;
using PandaDownloader.Services;

namespace PandaDownloader.Tests;

public sealed class SupportClientTests : IDisposable {
  readonly string folder = Directory.CreateTempSubdirectory("panda-support").FullName;

  // Starts stubs/support_server.py on the port that the shipped support-config.json names.
  Process StartServer(Uri endpoint) {
    // The script gets the port and the file that records what it received.
    var server = Process.Start(new ProcessStartInfo("python3", [Path.Combine(MediaServer.Stubs, "support_server.py"), endpoint.Port.ToString(), Path.Combine(folder, "kept.jsonl")]) { RedirectStandardOutput = true })!;
    // Reading one line of output waits until the server reports it is ready, before any request is
    // sent.
    server.StandardOutput.ReadLine();
    return server;
  }

  [Fact]
  public async Task MessageReachesTheSupportServer() {
    var endpoint = SupportClient.Endpoint();
    // With no folder given, Endpoint reads the shipped configuration.
    Assert.Equal("https://localhost:47443/support", endpoint?.ToString());
    using var server = StartServer(endpoint!);
    try {
      await SupportClient.SendAsync(endpoint!, "Ada", "ada@example.com", "No sound", "The MP3 I saved is silent.", "req-42");
      Assert.Contains("\"requestId\": \"req-42\"", File.ReadAllText(Path.Combine(folder, "kept.jsonl")));
      // A blank name must make SendAsync throw IOException.
      await Assert.ThrowsAsync<IOException>(() => SupportClient.SendAsync(endpoint!, "", "ada@example.com", "No sound", "The MP3 I saved is silent.", "req-43"));
    } finally { server.Kill(); }
  }

  /// <summary>
  /// Validate returns the message for the first failing field, checked in the order name, email,
  /// subject and message, or an empty string when all pass. A bare-host address and a display-name
  /// form both fail the email check.
  /// </summary>
  [Theory]
  [InlineData("A", "ada@example.com", "No sound", "The MP3 I saved is silent.", "Please enter your name (2–100 characters).")]
  [InlineData("Ada", "ada@localhost", "No sound", "The MP3 I saved is silent.", "Please enter a valid email address.")]
  [InlineData("Ada", "Ada <ada@example.com>", "No sound", "The MP3 I saved is silent.", "Please enter a valid email address.")]
  [InlineData("Ada", "ada@example.com", "No", "The MP3 I saved is silent.", "Please enter a subject (3–160 characters).")]
  [InlineData("Ada", "ada@example.com", "No sound", "Too short.", "Please describe the issue (15–10,000 characters).")]
  [InlineData("Ada", "ada@example.com", "No sound", "The MP3 I saved is silent.", "")]
  public void ValidateNamesTheFirstProblem(string name, string email, string subject, string message, string expected) =>
    Assert.Equal(expected, SupportClient.Validate(name, email, subject, message));

  [Fact]
  public void EndpointRefusesMissingFileAndPlainHttp() {
    // Endpoint gives null when the folder has no configuration file, and also when the file names
    // plain http.
    Assert.Null(SupportClient.Endpoint(folder));
    File.WriteAllText(Path.Combine(folder, "support-config.json"), """{"endpoint": "http://localhost:47443/support"}""");
    Assert.Null(SupportClient.Endpoint(folder));
  }

  public void Dispose() => Directory.Delete(folder, true);
}
