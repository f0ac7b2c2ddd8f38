/*
 * Drives the built program end to end through its console output and a TCP connection on port
 * 13000. Run starts the program and kills it afterwards. Connect waits for the prompt, connects,
 * and waits for the streamer launch line. Send writes one command byte and checks the move printed
 * right after it. Every check reads standard output in order, so each line it reads is used up and
 * later checks only see what follows.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

// Each test starts the built program as a user does, on 127.0.0.1 with the stand-in streamer,
// talks to it on port 13000 and reads what it prints. They share the port, so they run one after another.
public class ProgramTests
{
    static void Run(Action<Process> test)
    {
        // Standard output is redirected so the tests can read each line the program prints.
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Program.dll"));
        info.ArgumentList.Add("127.0.0.1");
        // Resolves the streamer directory from the test output folder, four levels up, so the
        // program gets a full path.
        info.ArgumentList.Add(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/FaceDetectStreamer")));
        var program = Process.Start(info);
        try
        {
            test(program);
        }
        finally
        {
            // Killing the program in finally frees port 13000 for the next test even when an
            // assertion fails.
            program.Kill();
            program.WaitForExit();
        }
    }

    static void Expect(Process program, string text)
    {
        // Reading runs on a task so a missing line fails the test after 20 seconds instead of
        // blocking; end of output returns false.
        var found = Task.Run(() =>
        {
            string line;
            while ((line = program.StandardOutput.ReadLine()) != null)
                if (line.Contains(text))
                    return true;
            return false;
        });
        Assert.True(found.Wait(20000) && found.Result, "no line with: " + text);
    }

    static NetworkStream Connect(Process program)
    {
        Expect(program, "Waiting for a connection...");
        // The prompt is awaited first so the program is listening before the client connects.
        var stream = new TcpClient("127.0.0.1", 13000).GetStream();
        Expect(program, "Connected!");
        Expect(program, "FaceDetectStreamer: streaming to 127.0.0.1");
        return stream;
    }

    static void Send(Process program, NetworkStream stream, char command, string move)
    {
        stream.WriteByte((byte)command);
        Expect(program, "Received: " + command);
        // ReadLine is used instead of Expect because the move must be the very next line after the
        // echo.
        Assert.Equal("PIDMotorController: " + move, program.StandardOutput.ReadLine());
    }

    [Fact]
    public void EachCommandMakesItsMove()
    {
        Run(program =>
        {
            var stream = Connect(program);
            Send(program, stream, 'A', "TravelAtSpeed at speed 40");
            Send(program, stream, 'B', "TravelAtSpeed at speed 70");
            Send(program, stream, 'C', "TravelAtSpeed at speed 100");
            Send(program, stream, 'D', "TravelAtSpeed at speed -40");
            Send(program, stream, 'E', "TravelAtSpeed at speed -70");
            Send(program, stream, 'F', "TravelAtSpeed at speed -100");
            Send(program, stream, 'G', "Rotate at speed 50 by 5 degrees");
            Send(program, stream, 'H', "Rotate at speed 50 by 20 degrees");
            Send(program, stream, 'I', "Rotate at speed 50 by -5 degrees");
            Send(program, stream, 'J', "Rotate at speed 50 by -20 degrees");
            Send(program, stream, 'X', "Stop");
        });
    }

    [Fact]
    public void PEndsTheSessionAndTheNextOperatorDrives()
    {
        Run(program =>
        {
            var first = Connect(program);
            Send(program, first, 'P', "Stop");
            // A result of -1 means the program closed the connection after P.
            Assert.Equal(-1, first.ReadByte());
            var second = Connect(program);
            Send(program, second, 'B', "TravelAtSpeed at speed 70");
        });
    }

    [Fact]
    public void AnOperatorWhoLeavesOrDropsWithoutPStopsTheRobotAndTheNextOneDrives()
    {
        Run(program =>
        {
            var left = Connect(program);
            Send(program, left, 'A', "TravelAtSpeed at speed 40");
            // This is a graceful close, and the stop must be the next line printed.
            left.Close();
            Assert.Equal("PIDMotorController: Stop", program.StandardOutput.ReadLine());
            var dropped = Connect(program);
            Send(program, dropped, 'B', "TravelAtSpeed at speed 70");
            // A zero timeout closes without lingering and resets the connection; Expect skips any
            // lines printed before the stop.
            dropped.Socket.Close(0);
            Expect(program, "PIDMotorController: Stop");
            var next = Connect(program);
            Send(program, next, 'C', "TravelAtSpeed at speed 100");
        });
    }

    [Fact]
    public void ASocketErrorIsPrintedAndTheBoardStopped()
    {
        // Holding port 13000 makes the program's listener fail to start.
        var taken = new TcpListener(IPAddress.Loopback, 13000);
        taken.Start();
        try
        {
            Run(program =>
            {
                Expect(program, "SocketException");
                Expect(program, "Serializer: StopCommunication on COM1");
                // The program must exit by itself once the board is stopped.
                Assert.True(program.WaitForExit(20000));
            });
        }
        finally
        {
            taken.Stop();
        }
    }
}
