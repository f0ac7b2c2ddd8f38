// Stand-in for the RoboticsConnection Serializer library and the Serializer motor board it drives (a device, not rebuilt).
// It opens no port: each call prints one line that names it and the values it acts on, so that a run shows each move.
using System;

namespace RoboticsConnection { }

namespace Serializer
{
    public class Serializer
    {
        public string PortName { get; set; }
        public int BaudRate { get; set; }

        public void StartCommunication()
        {
            Console.WriteLine("Serializer: StartCommunication on {0} at {1} baud", PortName, BaudRate);
        }

        public void StopCommunication()
        {
            Console.WriteLine("Serializer: StopCommunication on {0}", PortName);
        }
    }
}

namespace Serializer.Controllers
{
    public class PIDMotorController
    {
        public PIDMotorController(Serializer serializer) { }

        public int Speed { get; set; }
        public int RotationAngle { get; set; }

        public void TravelAtSpeed()
        {
            Console.WriteLine("PIDMotorController: TravelAtSpeed at speed {0}", Speed);
        }

        public void Rotate()
        {
            Console.WriteLine("PIDMotorController: Rotate at speed {0} by {1} degrees", Speed, RotationAngle);
        }

        public void Stop()
        {
            Console.WriteLine("PIDMotorController: Stop");
        }
    }
}
