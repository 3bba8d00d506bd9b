using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Workbench.App;

internal static class Program
{
    /// <summary>Opens the files on the command line in the window; when this user already has a window open, hands them to it and ends.</summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // The batch export runs in a window of its own, whatever window is open.
        bool batch = args.Contains("--export-iso");
        using var channel = batch ? null : InstanceChannel.Claim();
        // Paths are made full here, since the running window has another working folder.
        if (channel is null && !batch && InstanceChannel.HandOver(args.Select(Path.GetFullPath).ToArray())) return 0;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var form = new MainForm(batch ? [] : args);
        if (batch) form.ReadBatchIso(args);
        channel?.Listen(form.OpenFromOtherInstance);
        Application.Run(form);
        return Environment.ExitCode;
    }
}

/// <summary>
/// One window per user: the first launch listens on a loopback port of this user's own, and a
/// later launch sends it its files there. Binding the port is what makes a launch the first.
/// </summary>
internal sealed class InstanceChannel : IDisposable
{
    private const string Hello = "Workbench/1";
    private readonly TcpListener _listener;

    private InstanceChannel(TcpListener listener) => _listener = listener;

    /// <summary>The same for every launch by this user, in the dynamic port range.</summary>
    private static int Port
    {
        get
        {
            uint h = 2166136261;
            foreach (char c in Environment.UserDomainName + "\\" + Environment.UserName) h = (h ^ c) * 16777619;
            return 49152 + (int)(h % 16000);
        }
    }

    /// <summary>Null when the port is taken: by this user's running window, or by something else.</summary>
    public static InstanceChannel? Claim()
    {
        var listener = new TcpListener(IPAddress.Loopback, Port) { ExclusiveAddressUse = true };
        try { listener.Start(); }
        catch (SocketException) { return null; }
        return new InstanceChannel(listener);
    }

    /// <summary>Hands the files over on their own threads, one launch at a time.</summary>
    public void Listen(Action<string[]> open) => Task.Run(async () =>
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception e) when (e is ObjectDisposedException or SocketException or InvalidOperationException) { return; }
            try
            {
                using (client)
                {
                    var stream = client.GetStream();
                    stream.ReadTimeout = 5000;
                    var reader = new StreamReader(stream, Encoding.UTF8);
                    // Anything that does not greet like a launch of this program is dropped.
                    if (reader.ReadLine() != Hello) continue;
                    var files = new List<string>();
                    for (string? line; !string.IsNullOrEmpty(line = reader.ReadLine());) files.Add(line!);
                    var writer = new StreamWriter(stream, new UTF8Encoding(false));
                    writer.WriteLine(Hello);
                    writer.Flush();
                    open(files.ToArray());
                    // The launch closes first, so the wait after closing stays on its side and
                    // this port is free again as soon as the window ends.
                    reader.ReadLine();
                }
            }
            catch (IOException) { }
        }
    });

    /// <summary>True once the running window has taken the files; false when nothing of this program answers.</summary>
    public static bool HandOver(string[] files)
    {
        try
        {
            using var client = new TcpClient();
            if (!client.ConnectAsync(IPAddress.Loopback, Port).Wait(2000)) return false;
            var stream = client.GetStream();
            stream.ReadTimeout = 5000;
            var writer = new StreamWriter(stream, new UTF8Encoding(false));
            writer.WriteLine(Hello);
            foreach (var f in files) writer.WriteLine(f);
            writer.WriteLine();
            writer.Flush();
            return new StreamReader(stream, Encoding.UTF8).ReadLine() == Hello;
        }
        catch (Exception e) when (e is SocketException or IOException or AggregateException) { return false; }
    }

    public void Dispose() => _listener.Stop();
}
