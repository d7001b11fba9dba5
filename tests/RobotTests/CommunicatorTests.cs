/*
 * Runs the same checks against the communicator and ScanResult of both Circles and RobotTemplate,
 * each connected to its own FakeArena. A set value raises its event only when it changes. Numbers
 * are read and written with a point even while the default culture writes commas. A communicator
 * that never connected can still be disposed. Each robot's Main returns once the arena closes the
 * connection. ScanResult rejects a non-numeric field or a short message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Xunit;

namespace RobotTests
{
    /// <summary>
    /// Each robot has its own copy of the communicator and of ScanResult; both are checked.
    /// </summary>
    public class CommunicatorTests
    {
        /// <summary>
        /// 2.5 comes twice and then 3, so the SpeedChanged lists should hold 2.5 and 3 only; STP1
        /// comes last in the stream, so its Step event fires after all three speeds have been read.
        /// </summary>
        private const string Speeds = "SETSPEED|2.5;SETSPEED|2.5;SETSPEED|3;STP1;";

        [Fact]
        public void ASetValueRaisesItsEventOnlyWhenItChangesAndNumbersTakeAPointInAnyCulture()
        {
            List<float> circles = new List<float>();
            List<float> template = new List<float>();
            // One signal per communicator's Step, so the wait ends only when both have read the
            // batch.
            CountdownEvent steps = new CountdownEvent(2);
            Circles.NetworkCommunicator circlesComm = new Circles.NetworkCommunicator();
            circlesComm.SpeedChanged += (sender, e) => circles.Add(e.Value);
            circlesComm.Step += (sender, e) => steps.Signal();
            RobotTemplate.NetworkCommunicator templateComm = new RobotTemplate.NetworkCommunicator();
            templateComm.SpeedChanged += (sender, e) => template.Add(e.Value);
            templateComm.Step += (sender, e) => steps.Signal();

            // The FakeArenas, and the robot threads they start, are created inside the comma
            // culture, so both parsing "2.5" and writing 0.5 happen under it.
            InCommaCulture(() =>
            {
                using (FakeArena circlesArena = new FakeArena(args => circlesComm.Connect(args[0], int.Parse(args[1]))))
                using (FakeArena templateArena = new FakeArena(args => templateComm.Connect(args[0], int.Parse(args[1]))))
                {
                    try
                    {
                        circlesArena.Send(Speeds);
                        templateArena.Send(Speeds);
                        Assert.True(steps.Wait(5000));
                        circlesComm.Throttle = 0.5f;
                        templateComm.Throttle = 0.5f;
                        // The expected text has a point, not the comma a de-DE format would give.
                        circlesArena.Expect("SETTHROTTLE|0.5");
                        templateArena.Expect("SETTHROTTLE|0.5");
                    }
                    finally
                    {
                        // Done in finally so both communicators close even when an Expect fails.
                        circlesComm.Dispose();
                        templateComm.Dispose();
                    }
                }
            });
            Assert.Equal(new[] { 2.5f, 3f }, circles);
            Assert.Equal(new[] { 2.5f, 3f }, template);
        }

        [Fact]
        public void DisposesWithoutHavingConnected()
        {
            // Passes only if neither Dispose throws.
            new Circles.NetworkCommunicator().Dispose();
            new RobotTemplate.NetworkCommunicator().Dispose();
        }

        [Fact]
        public void EachRobotEndsWhenTheArenaHangsUp()
        {
            using (FakeArena circles = new FakeArena(Circles.RobotMain.Main))
            using (FakeArena template = new FakeArena(RobotTemplate.RobotMain.Main))
            {
                // True means the robot's Main returned within HangUp's 5000 ms join.
                Assert.True(circles.HangUp());
                Assert.True(template.HangUp());
            }
        }

        [Fact]
        public void ScanResultReadsDirectionBeforeSpeedAndRefusesAFieldThatIsNoNumberOrAShortMessage()
        {
            Circles.ScanResult circles = null;
            RobotTemplate.ScanResult template = null;
            InCommaCulture(() =>
            {
                // Fields are id, distance, bearing, direction, speed and one more, so 90.5 must
                // land in Direction and 3 in Speed.
                Assert.True(Circles.ScanResult.TryParse("1|50|10|90.5|3|1", out circles));
                Assert.True(RobotTemplate.ScanResult.TryParse("1|50|10|90.5|3|1", out template));
            });
            Assert.Equal(new[] { 90.5f, 3f }, new[] { circles.Direction, circles.Speed });
            Assert.Equal(new[] { 90.5f, 3f }, new[] { template.Direction, template.Speed });
            Assert.False(Circles.ScanResult.TryParse("1|50|x|90|3|1", out circles));
            Assert.False(RobotTemplate.ScanResult.TryParse("1|50|x|90|3|1", out template));
            Assert.False(Circles.ScanResult.TryParse("1|50|10", out circles));
            Assert.False(RobotTemplate.ScanResult.TryParse("1|50|10", out template));
        }

        /// <summary>
        /// Runs with a culture that writes decimals with a comma, on every thread that sets none.
        /// </summary>
        private static void InCommaCulture(Action run)
        {
            // This applies to threads that set no culture of their own; the finally resets it to
            // null so later tests run with the system default.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            try
            {
                run();
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = null;
            }
        }
    }
}
