using Circles;
using Xunit;

namespace RobotTests
{
    public class CirclesTests
    {
        [Fact]
        public void PrintsItsIdentity()
        {
            Assert.Equal(new[] { "Circles", "Alex Example", "A simple robot with a simple mind", "1.0.0", "BattleBots.NetworkedExecutableBackend" },
                FakeArena.PrintedBy(() => RobotMain.Main(new[] { "-i" })));
        }

        [Fact]
        public void IntroducesItselfCirclesShootsAtWhatItSightsAndDies()
        {
            using (FakeArena arena = new FakeArena(RobotMain.Main))
            {
                arena.Send("WEL;");
                arena.Expect("SETNAME|Circles", "SETAUTHOR|Alex Example", "SETDESCRIPTION|A simple robot with a simple mind", "SETVERSION|1.0.0");
                arena.Send("STP0.1;");
                arena.Expect("SCN9", "SETTURN|5", "SETTHROTTLE|1");
                arena.Send("RES1|50|10|0|0|1;SETTIMER|1;SETTIMER|0;");
                arena.Expect("GUN12");
                Assert.True(arena.Kill());
                Assert.Contains("DIED", arena.Output);
            }
        }

        [Fact]
        public void WhileFollowingIgnoresAnotherRobotAndDropsOneCloserThan40()
        {
            using (FakeArena arena = StartFollowing())
            {
                arena.Send(GunReady);
                arena.Expect("GUN12");
                arena.Send(GunReady);
                arena.Expect("SCN9");
                arena.Send("RES2|60|-5|0|0|1;" + GunReady);
                arena.Expect("SCN9");
                arena.Send("RES2|30|-5|0|0|1;" + GunReady);
                arena.Expect("SCN9");
            }
        }

        [Fact]
        public void BacksOffWhenStuckAndNotAgainWhileReversing()
        {
            using (FakeArena arena = new FakeArena(RobotMain.Main))
            {
                arena.Send("STP0.1;");
                arena.Expect("SCN9", "SETTURN|5", "SETTHROTTLE|1");
                // Moving, however long the step: not stuck, so the next command is the scan.
                arena.Send("SETSPEED|1;STP5;" + GunReady);
                arena.Expect("SCN9");
                // The reverse is not taken back in the same step.
                arena.Send("SETSPEED|0;STP2.5;" + GunReady);
                arena.Expect("SETTHROTTLE|-1", "SCN9");
                // Direction opposite the heading is read as reversing, which at speed drains the
                // stuck time and ends the reverse, so a short stop after it does not count as stuck.
                arena.Send("SETSPEED|1;SETDIRECTION|180;STP7;SETSPEED|0;SETDIRECTION|0;STP1;" + GunReady);
                arena.Expect("SETTHROTTLE|1", "SCN9");
            }
        }

        [Fact]
        public void StopsFollowingAfterMoreThanFiveScansWithoutASighting()
        {
            using (FakeArena arena = StartFollowing())
            {
                arena.Send("STP0.1;");
                arena.Expect("SETTURN|0");
                arena.Send(GunReady);
                arena.Expect("GUN12");
                for (int scan = 0; scan <= 5; scan++)
                {
                    arena.Send(GunReady + "STP0.1;");
                    arena.Expect("SCN9");
                }
                arena.Send(GunReady + "STP0.1;");
                arena.Expect("SCN9", "SETTURN|5");
            }
        }

        /// <summary>
        /// The timer going up and back to 0 makes the gun ready once.
        /// </summary>
        private const string GunReady = "SETTIMER|1;SETTIMER|0;";

        /// <summary>
        /// Starts Circles, lets it scan on its first step and makes it follow robot 1 at bearing 10.
        /// </summary>
        private static FakeArena StartFollowing()
        {
            FakeArena arena = new FakeArena(RobotMain.Main);
            arena.Send("STP0.1;");
            arena.Expect("SCN9", "SETTURN|5", "SETTHROTTLE|1");
            arena.Send("RES1|50|10|0|0|1;");
            return arena;
        }
    }
}
