// Stand-in for the Discord desktop app's local RPC endpoint: it listens on the Unix socket
// discord-ipc-0 in the given folder, takes clients one after another, answers the handshake, pings and
// SET_ACTIVITY commands, keeps each activity it receives and prints it. Unlike the real app it accepts
// any client id, since the plug-in's id is a placeholder on purpose.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

public sealed class DiscordActivity
{
    public string Details;
    public string State;
    public string LargeImage;
    public string LargeText;
    public List<(string Label, string Url)> Buttons = new List<(string, string)>();
}

public sealed class DiscordApp : IDisposable
{
    private readonly object _lock = new object();
    private readonly List<DiscordActivity> _received = new List<DiscordActivity>();
    private readonly Socket _listener;
    private readonly string _path;
    private int _connections;
    private bool _connected;

    public DiscordApp(string folder)
    {
        _path = Path.Combine(folder, "discord-ipc-0");
        File.Delete(_path);
        _listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        _listener.Bind(new UnixDomainSocketEndPoint(_path));
        _listener.Listen(4);
        // One client is served at a time, so a second one waits in the listen backlog until the
        // first leaves, unlike the real app.
        new Thread(Serve) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Each activity received, in order; null where the presence was cleared.
    /// </summary>
    public List<DiscordActivity> Received
    {
        get
        {
            lock (_lock)
            {
                return _received.ToList();
            }
        }
    }

    public DiscordActivity Last => Received.LastOrDefault();

    public int Connections
    {
        get
        {
            lock (_lock)
            {
                return _connections;
            }
        }
    }

    public bool Connected
    {
        get
        {
            lock (_lock)
            {
                return _connected;
            }
        }
    }

    /// <summary>
    /// Waits at most <paramref name="milliseconds"/> for the condition to hold; says whether it did.
    /// </summary>
    public bool WaitUntil(Func<DiscordApp, bool> condition, int milliseconds = 5000)
    {
        DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);

        lock (_lock)
        {
            while (!condition(this))
            {
                TimeSpan left = end - DateTime.UtcNow;

                if (left <= TimeSpan.Zero || !Monitor.Wait(_lock, left))
                {
                    return condition(this);
                }
            }

            return true;
        }
    }

    public void Dispose()
    {
        _listener.Dispose();
        File.Delete(_path);
    }

    private void Serve()
    {
        while (true)
        {
            Socket client;

            try
            {
                client = _listener.Accept();
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
                return;
            }

            Change(() => { _connections++; _connected = true; });

            using (NetworkStream stream = new NetworkStream(client, true))
            {
                try
                {
                    while (Answer(stream))
                    {
                    }
                }
                catch (IOException)
                {
                }
            }

            Console.WriteLine("[Discord] the client left; its presence is gone");
            Change(() => _connected = false);
        }
    }

    /// <summary>
    /// Reads one frame (little-endian opcode and length, then UTF-8 JSON) and answers it; false once
    /// the client closes.
    /// </summary>
    private bool Answer(Stream stream)
    {
        byte[] header = new byte[8];
        stream.ReadExactly(header);
        int opcode = BinaryPrimitives.ReadInt32LittleEndian(header);
        byte[] body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
        stream.ReadExactly(body);

        switch (opcode)
        {
            case 0:
                // The READY reply is fixed, with user id 1 and no config, whereas the real app
                // describes the signed-in user.
                Send(stream, 1, "{\"cmd\":\"DISPATCH\",\"evt\":\"READY\",\"data\":{\"v\":1,\"user\":{\"id\":\"1\",\"username\":\"stand-in\"}}}");
                return true;
            case 1:
                using (JsonDocument command = JsonDocument.Parse(body))
                {
                    JsonElement root = command.RootElement;
                    string data = "null";

                    // Any other command gets a reply with null data and no error, while the real
                    // app answers unknown or unauthorised commands with an ERROR event.
                    if (root.GetProperty("cmd").GetString() == "SET_ACTIVITY")
                    {
                        JsonElement args = root.GetProperty("args");
                        bool hasActivity = args.TryGetProperty("activity", out JsonElement activity) && activity.ValueKind == JsonValueKind.Object;
                        Keep(hasActivity ? Read(activity) : null);
                        data = hasActivity ? activity.GetRawText() : "null";
                    }

                    Send(stream, 1, $"{{\"cmd\":{root.GetProperty("cmd").GetRawText()},\"nonce\":{root.GetProperty("nonce").GetRawText()},\"evt\":null,\"data\":{data}}}");
                }

                return true;
            case 3:
                Send(stream, 4, Encoding.UTF8.GetString(body));
                return true;
            default:
                return false;
        }
    }

    private static DiscordActivity Read(JsonElement activity)
    {
        DiscordActivity kept = new DiscordActivity
        {
            Details = Text(activity, "details"),
            State = Text(activity, "state")
        };

        if (activity.TryGetProperty("assets", out JsonElement assets))
        {
            kept.LargeImage = Text(assets, "large_image");
            kept.LargeText = Text(assets, "large_text");
        }

        if (activity.TryGetProperty("buttons", out JsonElement buttons) && buttons.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement button in buttons.EnumerateArray())
            {
                kept.Buttons.Add((Text(button, "label"), Text(button, "url")));
            }
        }

        return kept;
    }

    private static string Text(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    private void Keep(DiscordActivity activity)
    {
        Console.WriteLine(activity == null
            ? "[Discord] presence cleared"
            : $"[Discord] {activity.Details} | {activity.State} | image {activity.LargeImage} ({activity.LargeText})"
              + string.Concat(activity.Buttons.Select(button => $" | button \"{button.Label}\" {button.Url}")));
        Change(() => _received.Add(activity));
    }

    private void Change(Action change)
    {
        lock (_lock)
        {
            change();
            Monitor.PulseAll(_lock);
        }
    }

    private static void Send(Stream stream, int opcode, string json)
    {
        byte[] body = Encoding.UTF8.GetBytes(json);
        byte[] frame = new byte[8 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, opcode);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), body.Length);
        body.CopyTo(frame, 8);
        stream.Write(frame);
    }
}
