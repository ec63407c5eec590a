/*
 * Serves generated MP4 files over HTTP on a free loopback port, for tests that need a real URL.
 * The constructor first builds the media with the stub ffmpeg. It then picks a port, starts the
 * listener and runs a background loop that answers each request from Folder. Dispose closes the
 * listener and deletes the media.
 */
using System.Net;
using System.Net.Sockets;
using PandaDownloader.Services;

namespace PandaDownloader.Tests;

// Stands in for a media site: short media made with ffmpeg at run time, served from 127.0.0.1.
public sealed class MediaServer : IDisposable {
  /// <summary>
  /// Walks up from the test binaries to the first folder with a stubs/bin subfolder.
  /// </summary>
  public static readonly string Stubs = FindStubs();
  public string Folder { get; } = Directory.CreateTempSubdirectory("panda-media").FullName;
  public string BaseUrl { get; }
  readonly HttpListener listener = new();

  public MediaServer() {
    Make("tone.mp4", "-f", "lavfi", "-i", "sine=frequency=440:duration=5", "-c:a", "aac");
    Make("silent.mp4");
    // Binding to port 0 lets the system choose a free port. The probe is stopped so that
    // HttpListener can take that port.
    var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
    BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/"; probe.Stop();
    listener.Prefixes.Add(BaseUrl); listener.Start();
    _ = Task.Run(ServeAsync);
  }

  void Make(string name, params string[] sound) {
    // Every file gets a 5-second 320x240 test picture. The sound arguments add an audio input, and
    // -shortest ends output with the shorter stream.
    string[] args = ["-v", "error", "-y", "-f", "lavfi", "-i", "testsrc=size=320x240:rate=25:duration=5", .. sound, "-c:v", "libx264", "-pix_fmt", "yuv420p", "-shortest", "-movflags", "+faststart", Path.Combine(Folder, name)];
    // Blocks on the result because a constructor cannot await.
    if (ProcessRunner.RunAsync(Path.Combine(Stubs, "bin", "ffmpeg.exe"), args, null, default).Result.ExitCode != 0) throw new InvalidOperationException("ffmpeg could not make " + name);
  }

  async Task ServeAsync() {
    while (listener.IsListening) {
      var context = await listener.GetContextAsync();
      // Only the last path segment is used, so any request path maps to a file directly inside
      // Folder.
      var file = Path.Combine(Folder, Path.GetFileName(context.Request.Url!.AbsolutePath));
      if (File.Exists(file)) {
        context.Response.ContentType = "video/mp4";
        var bytes = await File.ReadAllBytesAsync(file);
        context.Response.ContentLength64 = bytes.Length;
        // A HEAD request gets the headers and length but no body.
        if (context.Request.HttpMethod != "HEAD") await context.Response.OutputStream.WriteAsync(bytes);
      } else context.Response.StatusCode = 404;
      context.Response.Close();
    }
  }

  static string FindStubs() {
    for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
      if (Directory.Exists(Path.Combine(dir.FullName, "stubs", "bin"))) return Path.Combine(dir.FullName, "stubs");
    throw new DirectoryNotFoundException("stubs/ not found above " + AppContext.BaseDirectory);
  }

  public void Dispose() { listener.Close(); Directory.Delete(Folder, true); }
}
