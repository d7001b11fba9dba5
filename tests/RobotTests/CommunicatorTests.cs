using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace RobotTests
{
    /// <summary>
    /// Each robot has its own copy of the communicator and of ScanResult; both are checked.
    /// </summary>
    public class CommunicatorTests
    {
        private const string Speeds = "SETSPEED|2;SETSPEED|2;SETSPEED|3;STP1;";

        [Fact]
        public void ASetValueRaisesItsEventOnlyWhenItChanges()
        {
            List<float> circles = new List<float>();
            List<float> template = new List<float>();
            CountdownEvent steps = new CountdownEvent(2);
            Circles.NetworkCommunicator circlesComm = new Circles.NetworkCommunicator();
            circlesComm.SpeedChanged += (sender, e) => circles.Add(e.Value);
            // Dispose closes the socket and then aborts the listener, and a listener that polls the
            // closed socket in between brings the test run down; so each is held in its step
            // handler until the abort ends it.
            circlesComm.Step += (sender, e) => { steps.Signal(); Thread.Sleep(Timeout.Infinite); };
            RobotTemplate.NetworkCommunicator templateComm = new RobotTemplate.NetworkCommunicator();
            templateComm.SpeedChanged += (sender, e) => template.Add(e.Value);
            templateComm.Step += (sender, e) => { steps.Signal(); Thread.Sleep(Timeout.Infinite); };

            using (FakeArena circlesArena = new FakeArena(args => circlesComm.Connect(args[0], int.Parse(args[1]))))
            using (FakeArena templateArena = new FakeArena(args => templateComm.Connect(args[0], int.Parse(args[1]))))
            {
                try
                {
                    circlesArena.Send(Speeds);
                    templateArena.Send(Speeds);
                    Assert.True(steps.Wait(5000));
                }
                finally
                {
                    circlesComm.Dispose();
                    templateComm.Dispose();
                }
            }
            Assert.Equal(new[] { 2f, 3f }, circles);
            Assert.Equal(new[] { 2f, 3f }, template);
        }

        [Fact]
        public void ScanResultReadsDirectionBeforeSpeedAndRefusesAFieldThatIsNoNumber()
        {
            Circles.ScanResult circles;
            RobotTemplate.ScanResult template;
            Assert.True(Circles.ScanResult.TryParse("1|50|10|90|3|1", out circles));
            Assert.True(RobotTemplate.ScanResult.TryParse("1|50|10|90|3|1", out template));
            Assert.Equal(new[] { 90f, 3f }, new[] { circles.Direction, circles.Speed });
            Assert.Equal(new[] { 90f, 3f }, new[] { template.Direction, template.Speed });
            Assert.False(Circles.ScanResult.TryParse("1|50|x|90|3|1", out circles));
            Assert.False(RobotTemplate.ScanResult.TryParse("1|50|x|90|3|1", out template));
        }
    }
}
