/*
 * Checks the template robot. With -i it prints its name, author, description, version and backend
 * line. Once connected, it answers WEL with those four SET commands, and it returns from Main
 * after SETALIVE|false, printing DIED.
 */
using RobotTemplate;
using Xunit;

namespace RobotTests
{
    public class RobotTemplateTests
    {
        [Fact]
        public void PrintsItsIdentity()
        {
            Assert.Equal(new[] { "Robot Template", "Nobody", "A blank template robot.", "0.0.0", "BattleBots.NetworkedExecutableBackend" },
                FakeArena.PrintedBy(() => RobotMain.Main(new[] { "-i" })));
        }

        [Fact]
        public void IntroducesItselfAndWaitsUntilItDies()
        {
            using (FakeArena arena = new FakeArena(RobotMain.Main))
            {
                arena.Send("WEL;");
                arena.Expect("SETNAME|Robot Template", "SETAUTHOR|Nobody", "SETDESCRIPTION|A blank template robot.", "SETVERSION|0.0.0");
                Assert.True(arena.Kill());
                Assert.Contains("DIED", arena.Output);
            }
        }
    }
}
