/*
 * Bridges a TCP connection to a robot's motors. The serial link to the motor board is opened once,
 * then a listener on port 13000 serves one client at a time and launches a streamer process aimed
 * back at that client's address. Each received byte is one ASCII command letter, mapped to a fixed
 * drive speed, a fixed-speed rotation, or a stop. When a session ends by 'P', by disconnect or by
 * a read error, the motors are halted and the outer loop restarts the listener. A SocketException
 * ends the program, and the finally block shuts the listener and the serial link.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using RoboticsConnection;

namespace ConsoleApplication1
{
    class Program
    {
        static void Main(string[] args)
        {
            // Create the Serializer, passing in the COM port
            Serializer.Serializer serializer = new Serializer.Serializer();
            // The port and baud rate are set before StartCommunication, and the motor controller
            // is bound to this same serializer.
            serializer.PortName = "COM1";
            serializer.BaudRate = 19200;
            var motorController = new Serializer.Controllers.PIDMotorController(serializer);

            serializer.StartCommunication();

            TcpListener listener = null;

            try
            {
                const int PORT_NO = 13000;

                string ipAddress = string.Empty;

                IPAddress[] addrList = Dns.GetHostAddresses(Dns.GetHostName());

                // Keeps the first IPv4 address of this host and stops at the first match; if none
                // is IPv4, ipAddress stays empty.
                for (int i = 0; i < addrList.Length; i++)
                {
                    IPAddress addr = addrList[i];
                    if (addr.AddressFamily == AddressFamily.InterNetwork)
                    {
                        ipAddress = addr.ToString();
                        break;
                    }
                }

                // The first command-line argument, if given, replaces the default listening
                // address.
                IPAddress ipAdd = IPAddress.Parse(args.Length > 0 ? args[0] : "169.254.171.9");

                // listen on a fixed address on a specific port
                Console.WriteLine(ipAdd);
                listener = new TcpListener(ipAdd, PORT_NO);

                // A one-byte buffer makes each Read return exactly one byte, so every command is a
                // single ASCII character and command[0] is that character.
                byte[] buffer = new byte[1];
                string command = null;
                while (true)
                {
                    // Start runs on every pass because the 'P' command stops the listener;
                    // restarting it here lets the next client connect.
                    listener.Start();
                    Console.WriteLine("Waiting for a connection...");
                    // Blocks until a client connects; only one client is served at a time, since
                    // the read loop below finishes before the next accept.
                    TcpClient client = listener.AcceptTcpClient();
                    Console.WriteLine("Connected!");

                    // Open Streaming Application
                    System.Diagnostics.Process process = new System.Diagnostics.Process();
                    process.StartInfo.FileName = args.Length > 1 ? args[1] : @"C:\Users\operator\Desktop\Teleoperated Robot Code\Robot_Project_Robot_Side\RobotControllerHost\RobotControllerHost\bin\Debug\FaceDetectStreamer.exe";
                    process.StartInfo.Arguments = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
                    process.Start();

                    command = null;

                    NetworkStream stream = client.GetStream();
                    bool end = false;
                    int bytesRead;
                    try
                    {
                        // Read returns 0 when the client closes its side, which ends the session
                        // without a 'P'.
                        while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            command = System.Text.Encoding.ASCII.GetString(buffer, 0, bytesRead);
                            Console.WriteLine("Received: {0}", command);

                            switch (command[0])
                            {
                                // Forward Speeds

                                case 'A':
                                    // Forward speeds are 40, 70 and 100 for A, B and C, and D, E
                                    // and F use the same magnitudes negated. Speed is set first
                                    // because TravelAtSpeed takes no arguments.
                                    motorController.Speed = 40;
                                    motorController.TravelAtSpeed();
                                    break;
                                case 'B':
                                    motorController.Speed = 70;
                                    motorController.TravelAtSpeed();
                                    break;
                                case 'C':
                                    motorController.Speed = 100;
                                    motorController.TravelAtSpeed();
                                    break;
                                // Reverse Speeds
                                case 'D':
                                    motorController.Speed = -40;
                                    motorController.TravelAtSpeed();
                                    break;
                                case 'E':
                                    motorController.Speed = -70;
                                    motorController.TravelAtSpeed();
                                    break;
                                case 'F':
                                    motorController.Speed = -100;
                                    motorController.TravelAtSpeed();
                                    break;
                                // Rotations
                                case 'G':
                                    motorController.Speed = 50;
                                    motorController.RotationAngle = 5;
                                    motorController.Rotate();
                                    break;
                                case 'H':
                                    motorController.Speed = 50;
                                    motorController.RotationAngle = 20;
                                    motorController.Rotate();
                                    break;
                                case 'I':
                                    motorController.Speed = 50;
                                    motorController.RotationAngle = -5;
                                    motorController.Rotate();
                                    break;
                                case 'J':
                                    motorController.Speed = 50;
                                    motorController.RotationAngle = -20;
                                    motorController.Rotate();
                                    break;
                                //Stop
                                case 'P':
                                    // Setting end makes the loop exit after this switch; the
                                    // listener stopped here is started again at the top of the
                                    // outer loop.
                                    end = true;
                                    motorController.Stop();
                                    client.GetStream().Close();
                                    client.Close();
                                    listener.Stop();
                                    process.CloseMainWindow();
                                    break;
                                // Stop
                                default:
                                    // Any other character, including lowercase letters or line
                                    // endings, halts the motors.
                                    motorController.Stop();
                                    break;
                            }

                            // Exit Loop
                            if (end)
                            {
                                break;
                            }
                        }
                    }
                    catch (System.IO.IOException e)
                    {
                        // A read error ends the session like a disconnect, and because end is
                        // still false the code after the catch stops the motors.
                        Console.WriteLine("IOException: {0}", e);
                    }

                    // An operator gone without P leaves the robot moving: stop it; then release the connection and the streamer
                    if (!end)
                    {
                        motorController.Stop();
                    }
                    client.Close();
                    // Process.Close releases this object's handle without terminating the
                    // streamer.
                    process.Close();
                }
            }
            catch (SocketException e)
            {
                Console.WriteLine("SocketException: {0}", e);
            }
            finally
            {
                // listener is still null if the failure came before it was constructed; serial
                // communication is stopped on every exit from the try.
                listener?.Stop();
                serializer.StopCommunication();
            }
        }
    }
}
