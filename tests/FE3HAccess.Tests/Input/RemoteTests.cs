/*
 * Checks RemoteControl, which parses text lines into an on/off flag, held keys and a pad state. It
 * also checks RemotePipe, which serves those lines over a named pipe to one client at a time,
 * first sending a hello line.
 */
using System.IO.Pipes;
using FE3HAccess.Input;
using Xunit;

namespace FE3HAccess.Tests.Input;

public class RemoteTests
{
    [Fact]
    public void LinesSetKeysThePadAndOff()
    {
        var c = new RemoteControl();
        Assert.True(c.Handle("on"));
        Assert.True(c.Handle("vk 41 1"));
        // The key code is read as hex (41 is checked as 0x41). The seven pad fields map in order
        // onto PadState's buttons, two triggers and four stick axes.
        Assert.True(c.Handle("pad 1001 0 255 -32768 100 0 7"));
        Assert.True(c.On);
        Assert.True(c.IsDown(0x41));
        Assert.Equal(new PadState(PadButtons.A | PadButtons.Up, 0, 255, -32768, 100, 0, 7), c.Pad);
        // Each of these is refused: an empty line, a state of 2, key 100, only three pad fields, a
        // non-numeric field, and an unknown word.
        foreach (var bad in new[] { "", "vk 41 2", "vk 100 1", "pad 1 2 3", "pad 1 2 3 4 5 6 x", "jump" })
            Assert.False(c.Handle(bad));
        Assert.True(c.Handle("off"));
        Assert.False(c.On);
        Assert.False(c.IsDown(0x41));
        Assert.Null(c.Pad);
    }

    [Fact]
    public void AClientGetsTheHelloDrivesAKeyAndLetsGoOnLeaving()
    {
        var control = new RemoteControl();
        string name = "fe3h-test-" + Guid.NewGuid().ToString("N");
        // The second argument is the hello text, and the random name keeps runs from colliding on
        // one pipe.
        using var pipe = new RemotePipe(control, "fe3h-access log=/x.log", name);
        pipe.Start();
        for (int round = 0; round < 2; round++)
        {
            // The second client comes after the first left: one client at a time, the pipe serves on.
            using (var client = new NamedPipeClientStream(".", name, PipeDirection.InOut))
            {
                // Connect waits up to five seconds for the server.
                client.Connect(5000);
                var reader = new StreamReader(client);
                var writer = new StreamWriter(client) { AutoFlush = true, NewLine = "\n" };
                Assert.Equal("fe3h-access log=/x.log", reader.ReadLine());
                writer.WriteLine("on");
                writer.WriteLine("vk 70 1");
                // Lines are handled on the pipe's own thread, so the test polls until the key
                // shows as down.
                Assert.True(SpinWait.SpinUntil(() => control.IsDown(0x70), 5000));
                Assert.True(control.On);
                Assert.True(pipe.Listening);
            }
            // The client's keys are let go when it leaves.
            Assert.True(SpinWait.SpinUntil(() => !control.IsDown(0x70) && !control.On, 5000));
        }
        // Disposing stops the server; Stopped and not Listening confirm it ended.
        pipe.Dispose();
        Assert.True(SpinWait.SpinUntil(() => pipe.Stopped && !pipe.Listening, 5000));
    }
}
