using System.Net;
using System.Net.Sockets;
using System.Text;
using BoucleEnScene.Core.Mapping;
using BoucleEnScene.Core.Control;
using BoucleEnScene.Core.Session;
using BoucleEnScene.Midi;
using Xunit;

namespace BoucleEnScene.Tests;

/// <summary>L'OSC des Préférences, par une vraie émission UDP sur 127.0.0.1.</summary>
public sealed class OscTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("osc-tests").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The three controller paths point into the temporary folder, so nothing is read from the
    /// user's own folders.
    /// </summary>
    private LiveSession Open(int port, params string[] allow)
    {
        var settings = new AppSettings
        {
            OscEnabled = true,
            Osc = new OscSettings { Port = port, Bind = "127.0.0.1", Allow = allow.ToList() },
        };
        var session = new LiveSession(settings, new NullMidiBackend(), 48000, TimeSpan.Zero);
        session.ReloadControllers(Path.Combine(_dir, "livres"), Path.Combine(_dir, "utilisateur"),
                                  Path.Combine(_dir, "associations.json"));
        return session;
    }

    /// <summary>
    /// Binding port 0 lets the system pick an unused port; the probe is closed on return so the
    /// session can bind it.
    /// </summary>
    private static int FreePort()
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    /// <summary>
    /// OSC strings end with a zero byte and are padded to a multiple of 4, so 4 - length % 4 zeros
    /// follow: the 8-byte address "/1/push1" becomes 12 bytes, and a 2-byte ",f" becomes 4.
    /// </summary>
    private static byte[] Text(string s)
    {
        var bytes = Encoding.ASCII.GetBytes(s);
        return [.. bytes, .. new byte[4 - bytes.Length % 4]];
    }

    /// <summary>
    /// OSC numbers are big-endian, the most significant byte first.
    /// </summary>
    private static byte[] BigEndian(int value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];

    /// <summary>
    /// One OSC message with one float argument: the address, the type tag ",f", then the float's 32
    /// bits in big-endian order.
    /// </summary>
    private static byte[] Message(string address, float value)
        => [.. Text(address), .. Text(",f"), .. BigEndian(BitConverter.SingleToInt32Bits(value))];

    private static void Send(int port, byte[] packet)
    {
        using var client = new UdpClient();
        client.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, port));
    }

    [Fact]
    public async Task LearnedOscAddressFromThisComputer_DrivesItsActionAndIsKeptInProjectAndDefaults()
    {
        int port = FreePort();
        // The starting setup: this computer only, and no allowed list.
        using var session = Open(port);
        LearnedAssociation? learned = null;
        session.AssociationLearned += a => learned = a;
        session.LearnMode = true;
        session.LearnTarget = new LearnTarget(BindingAction.TempoUp);

        Send(port, Message("/1/push1", 1));
        // The packet is handled off the test's thread, so the test polls for up to 3 seconds until
        // the learned event has fired.
        Assert.True(SpinWait.SpinUntil(() => learned is not null, 3000));
        Assert.Equal(LiveSession.OscDeviceName, learned!.Controller);
        session.LearnMode = false;
        var saved = ControllerTests.Sources(session.Project);
        Assert.Single(saved);

        var path = Path.Combine(_dir, "projet.bes");
        session.SaveProject(path);
        session.SaveDefaultAssociations();
        await session.OpenProjectAsync(path);
        // Reopening the saved project must bring back the same learned sources.
        Assert.Equal(saved, ControllerTests.Sources(session.Project));

        double before = session.Engine.Bpm;
        // The message arrives in a bundle, as TouchOSC and others send them.
        var message = Message("/1/push1", 1);
        // A bundle is "#bundle" padded to 8 bytes, an 8-byte time tag, then each element as its
        // 4-byte big-endian size followed by its bytes.
        Send(port, [.. Text("#bundle"), .. new byte[8], .. BigEndian(message.Length), .. message]);
        // The tempo change is queued for the engine, which applies it on its next block.
        Assert.True(SpinWait.SpinUntil(() => { session.Engine.Process(new float[512], 0); return session.Engine.Bpm == Math.Round(before) + 1; }, 3000));

        session.NewProject();
        // Defaults were saved above, so a new project starts with the same learned sources.
        Assert.Equal(saved, ControllerTests.Sources(session.Project));
    }

    [Fact]
    public void SenderOutsideTheAllowedList_IsReportedOnce()
    {
        int port = FreePort();
        using var session = Open(port);
        var messages = new List<string>();
        int refused = 0;
        session.Message += m => { lock (messages) messages.Add(m); };
        session.OscSenderRefused += () => Interlocked.Increment(ref refused);

        // Another device of the network, handed to the session as the listener does.
        var sender = IPAddress.Parse("192.168.1.20");
        // Two messages come from the same address outside the allow list; the refusal event fires
        // once, one message names the address, and it is listed once.
        session.HandleOsc(port, sender, "/1/fader1", 0.5);
        session.HandleOsc(port, sender, "/1/fader1", 0.6);

        Assert.Equal(1, refused);
        Assert.Single(messages, m => m.Contains("192.168.1.20"));
        Assert.Equal(["192.168.1.20"], session.RefusedOscSenders);
    }

    [Fact]
    public void ChangingThePortOrClosing_FreesIt()
    {
        int first = FreePort(), second;
        // The second port must differ from the first, so probing repeats until it does.
        do second = FreePort(); while (second == first);
        var session = Open(first, "127.0.0.1");
        // While the session listens, binding the same port fails, which shows the session holds
        // it.
        Assert.Throws<SocketException>(() => new UdpClient(new IPEndPoint(IPAddress.Loopback, first)));

        session.Settings.Osc.Port = second;
        // Reloading with no arguments takes up the new port: the first becomes free and the second
        // is taken.
        session.ReloadControllers();
        new UdpClient(new IPEndPoint(IPAddress.Loopback, first)).Dispose();
        Assert.Throws<SocketException>(() => new UdpClient(new IPEndPoint(IPAddress.Loopback, second)));

        // Disposing the session closes its listener, so the second port can be bound again.
        session.Dispose();
        new UdpClient(new IPEndPoint(IPAddress.Loopback, second)).Dispose();
    }
}
