/*
 * Serves a fixed composition JSON from a local HttpListener and checks which zone ids the app's
 * Resolume web API polling reports as connected. A zone counts when a clip carries the Touch Zone
 * plugin as its source or as one of its effects. The clip's connected index also decides whether
 * it counts.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TouchBridge.Tests;

[Collection("settings")]
public class ResolumeApiTests
{
    /// <summary>
    /// A clip whose video source is the Touch Zone plugin, with the zone id in its source
    /// parameters.
    /// </summary>
    private static string Source(int zone, int index) =>
        $"{{\"connected\":{{\"index\":{index}}},\"video\":{{\"description\":\"Touch Zone\",\"sourceparams\":{{\"Zone ID\":{{\"value\":{zone}}}}}}}}}";

    /// <summary>
    /// A clip with a Solid Color source whose effect list holds Touch Zone after another effect.
    /// </summary>
    private static string Effect(int zone, int index) =>
        $"{{\"connected\":{{\"index\":{index}}},\"video\":{{\"description\":\"Solid Color\",\"effects\":[{{\"name\":\"Blur\"}},{{\"name\":\"Touch Zone\",\"params\":{{\"Zone ID\":{{\"value\":{zone}}}}}}}]}}}}";

    [Fact]
    public void ClipStateComesFromTheWebApi()
    {
        var composition = "{\"layers\":[{\"clips\":[" + string.Join(",",
            Source(1, 3), Effect(2, 4), Source(3, 2), Source(4, 3), Effect(4, 1),
            // A clip without the plugin: its zone id parameter does not count.
            "{\"connected\":{\"index\":3},\"video\":{\"description\":\"Solid Color\",\"sourceparams\":{\"Zone ID\":{\"value\":5}}}}") +
            "]},{\"clips\":[]}]}";

        // Binding a TcpListener to port 0 reserves a free port, which is then released for the
        // HttpListener to use.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        _ = Task.Run(() =>
        {
            while (server.IsListening)
            {
                try
                {
                    var context = server.GetContext();
                    // Only the composition path returns the JSON; any other path gets an empty
                    // body.
                    var body = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath == "/api/v1/composition" ? composition : "");
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                catch { return; }
            }
        });

        // A 100 ms poll interval lets WaitFor see the API as available quickly.
        using var app = Fresh.App(c => { c.UseResolumeApi = true; c.ApiHost = "127.0.0.1"; c.ApiPort = port; c.ApiPollMs = 100; });
        Assert.True(Fresh.WaitFor(() => app.Resolume.IsAvailable));

        Assert.Equal("Resolume API", app.ArmingSource);
        Assert.True(app.IsClipConnected(1));
        Assert.True(app.IsClipConnected(2));
        // Zone 3's only clip has index 2, which does not count, while index 3 or 4 does.
        Assert.False(app.IsClipConnected(3));
        // Zone 4 has two clips, and one counting clip is enough.
        Assert.True(app.IsClipConnected(4));
        // Zone 5's id sits on a clip without the plugin, so it is ignored.
        Assert.False(app.IsClipConnected(5));
    }
}
