/*
 * Runs a template robot whose handlers are empty except for printing on death. With '-i' as the
 * first argument it prints the robot's identity and a backend label, then exits. Otherwise it
 * attaches handlers to every NetworkCommunicator event and connects to the host and port given as
 * the first two arguments. It then waits until the robot dies or the connection ends, and disposes
 * the communicator.
 */
using System;

namespace RobotTemplate
{
    class RobotMain
    {
        public NetworkCommunicator Comm = new NetworkCommunicator();
        /// <summary>
        /// CleanUp clears this when Died fires, and Start's loop polls it.
        /// </summary>
        private bool running = true;
        

        /// <summary>
        /// Must run before Connect, because the communicator sends these values when the arena
        /// greets it.
        /// </summary>
        private static void Identify(NetworkCommunicator nc)
        {
            nc.Author = "Nobody";
            nc.Description = "A blank template robot.";
            nc.Name = "Robot Template";
            nc.Version = "0.0.0";
        }

        //Speed changed
        public void OnSpeedChanged(object sender, FloatEventArgs e)
        {
        }

        //Direction changed
        public void OnDirectionChanged(object sender, FloatEventArgs e)
        {
        }

        //Heading changed
        public void OnHeadingChanged(object sender, FloatEventArgs e)
        {
        }

        //Angular speed changed
        public void OnRotationalSpeedChanged(object sender, FloatEventArgs e)
        {
        }

        //Health changed
        public void OnHealthChanged(object sender, FloatEventArgs e)
        {
        }

        //Cooldown timer changed
        public void OnCooldownTimerChanged(object sender, FloatEventArgs e)
        {
        }

        //Called after the simulator is stepped, dt = unit time that the simulator clock advanced
        public void OnStep(object sender, FloatEventArgs e)
        {
        }

        //Called after a scan is completed
        public void OnRobotScanned(object sender, ScanResultEventArgs result)
        {
        }

        //called when robot dies
        public void OnDied(object sender, EventArgs e)
        {
            Console.WriteLine("DIED");
        }

        public static void Main(string[] args)
        {
            var app = new RobotMain();

            RobotMain.Identify(app.Comm);

            if (args[0] == "-i")
            {
                Console.WriteLine(app.Comm.Name);
                Console.WriteLine(app.Comm.Author);
                Console.WriteLine(app.Comm.Description);
                Console.WriteLine(app.Comm.Version);
                Console.WriteLine("BattleBots.NetworkedExecutableBackend");

                return;
            }

            //set event callbacks
            app.Comm.Died += app.OnDied;
            // Died handlers run in subscription order, so OnDied prints before CleanUp ends the
            // wait loop. All handlers are attached before Connect, because Connect starts the
            // listener that raises them.
            app.Comm.Died += app.CleanUp;
            app.Comm.CooldownTimerChanged += app.OnCooldownTimerChanged;
            app.Comm.DirectionChanged += app.OnDirectionChanged;
            app.Comm.HeadingChanged += app.OnHeadingChanged;
            app.Comm.HealthChanged += app.OnHealthChanged;
            app.Comm.RobotScanned += app.OnRobotScanned;
            app.Comm.RotationalSpeedChanged += app.OnRotationalSpeedChanged;
            app.Comm.SpeedChanged += app.OnSpeedChanged;
            app.Comm.Step += app.OnStep;

            // The second argument must parse as an int; for example, 'localhost 4000' connects to
            // port 4000.
            app.Comm.Connect(args[0], int.Parse(args[1]));

            app.Start();
        }
        /// <summary>
        /// Polls every 100 ms until Died clears running or Connected turns false, then disposes the
        /// communicator. The main thread does no other work.
        /// </summary>
        private void Start()
        {
            while (running && Comm.Connected)
            {
                System.Threading.Thread.Sleep(100);
            }

            //Clean up communication
            Comm.Dispose();
        }

        private void CleanUp(object sender, EventArgs e)
        {
            running = false;
        }
    }
}
