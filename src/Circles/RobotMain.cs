/*
 * Drives a bot around in a turn while scanning, then locks onto a scanned body, straightens and
 * fires between scans. Main sets the identity, attaches the handlers and connects. After that,
 * every handler runs on the communicator's listener thread, and the main thread only polls until
 * disconnect or death. The handlers share the following flag, target, target ID, scan and shot
 * counters and a stuck timer.
 */
using System;

namespace Circles 
{
	class RobotMain 
    {



        /// <summary>
        /// Clears the target, so a shot needs a result newer than this scan. Each accepted result
        /// sets scans to -1, so the seventh scan without one pushes it past 5 and drops following.
        /// </summary>
        private void DoScan()
        {
            scans++;
            target = null;
            Comm.Scan(9);
            if (scans > 5)
            {
                following = false;
                target = null;
                t_ID = -1;
                scans = 0;
            }
        }


        #region Events
        public void OnSpeedChanged(object sender, FloatEventArgs e)
        {
            

        }

        public void OnDirectionChanged(object sender, FloatEventArgs e)
        {


        }

        public void OnHeadingChanged(object sender, FloatEventArgs e)
        {


        }

        public void OnRotationalSpeedChanged(object sender, FloatEventArgs e)
        {




        }

        public void OnHealthChanged(object sender, FloatEventArgs e)
        {


        }

        /// <summary>
        /// Acts only when the timer changes to 0. With a target it fires once at 1.2 times the
        /// target angle; the next zero resets shots and scans, so shots and scans alternate.
        /// </summary>
        public void OnCooldownTimerChanged(object sender, FloatEventArgs e)
        {
            if (e.Value == 0)
            {

                if (following && target != null && shots < 1)
                {

                        Comm.Shoot(target.Angle * 1.2f);
                        shots++;
                  
            
                }
                else
                {
                    shots = 0;
                    DoScan();
                }
            }
        }

        /// <summary>
        /// stop_time adds dt while speed is under 0.5. When Direction and Heading differ by over
        /// 150 it is drained instead and floored at 0. Otherwise, past 2 it reverses with throttle
        /// -1 and jumps to 7, so forward throttle returns only after about 5 dt of draining, e.g.
        /// 50 steps of 0.1.
        /// </summary>
        public void OnStep(object sender, FloatEventArgs e)
        {
            if (Math.Abs(Comm.Speed) < .5f)
                stop_time += e.Value;

            if (Math.Abs(Comm.Direction - Comm.Heading) > 150)
            {
                stop_time -= e.Value;
                if (stop_time < 0)
                    stop_time = 0;

            }
            else if (stop_time > 2)
            {
                following = false;
                Comm.Throttle = -1;
                stop_time = 7;
            }


            if (!following)
            {
                // Only the first step without a target triggers a scan here; later scans come from
                // the cooldown handler.
                if (!firstScanDone)
                {
                    DoScan();
                    firstScanDone = true;
                    following = false;
                }

                Comm.Wheels = 5;
                if (stop_time < 2)
                    Comm.Throttle = 1;
            }
            else
            {
                Straighten(); 

            }
            
        }

        private void Straighten()
        {
            Comm.Wheels = 0;
               
        }
        
	

		/// <summary>
		/// Opponents closer than 40 are dropped, and the bot stops following.
		/// </summary>
		public void OnRobotScanned(object sender, ScanResultEventArgs result)
		{
            if (result.Value.Distance < 40)
            {
                following = false;
                target = null;
            }
			else if (following)
			{
                // While following, a different ID replaces the target only once more than 3 scans
                // have passed since the last accepted result.
                if (result.Value.ID == t_ID || scans > 3)
                {
                    target = result.Value;
                    t_ID = target.ID;
                    scans = -1;
                }
			}
            else
            {
                target = result.Value;
                t_ID = target.ID;
                scans = -1;
                following = true;
            }
		}

        public void OnDied(object sender, EventArgs e)
        {
            Console.WriteLine("DIED");
        }

        #endregion

        #region Start
        static void Identify(NetworkCommunicator nc)
        {
            nc.Author = "Alex Example";
            nc.Description = "A simple robot with a simple mind";
            nc.Name = "Circles";
            nc.Version = "1.0.0";
        }

        public NetworkCommunicator Comm = new NetworkCommunicator();


		private int scans
		{
			get { return m_Scans; }
			set { m_Scans = value; }
		}

		private int t_ID = -1;
		private bool m_Following = false;
		private bool following
		{
			get { return m_Following; }
			set { m_Following = value; }
		}

        private int shots = 0;

		private ScanResult target;

		private int m_Scans;

        private float stop_time = 0;
       
        private bool firstScanDone = false;

        private bool running = true;

        public static void Main(string[] args)
		{
			RobotMain robot = new RobotMain();

			Identify(robot.Comm);

			// With -i the identity is printed and the program exits without connecting, so
			// Identify must run first.
			if (args[0] == "-i")
			{
                Console.WriteLine(robot.Comm.Name);
                Console.WriteLine(robot.Comm.Author);
                Console.WriteLine(robot.Comm.Description);
                Console.WriteLine(robot.Comm.Version);
                Console.WriteLine("BattleBots.NetworkedExecutableBackend");

                return;
			}
            
			// Handlers are attached before Connect because events can be raised as soon as the
			// listener thread starts.
			robot.Comm.Died += robot.OnDied;
			robot.Comm.Died += robot.CleanUp;
			robot.Comm.CooldownTimerChanged += robot.OnCooldownTimerChanged;
			robot.Comm.DirectionChanged += robot.OnDirectionChanged;
			robot.Comm.HeadingChanged += robot.OnHeadingChanged;
			robot.Comm.HealthChanged += robot.OnHealthChanged;
			robot.Comm.RobotScanned += robot.OnRobotScanned;
			robot.Comm.RotationalSpeedChanged += robot.OnRotationalSpeedChanged;
			robot.Comm.SpeedChanged += robot.OnSpeedChanged;
			robot.Comm.Step += robot.OnStep;

			robot.Comm.Connect(args[0], int.Parse(args[1]));

			robot.Start();
		}

        /// <summary>
        /// Returns once Died clears running or the link drops, then disposes the communicator.
        /// </summary>
        private void Start()
        {
            while (running && this.Comm.Connected)
            {
                System.Threading.Thread.Sleep(100);
            }
            Comm.Dispose();
        }

        private void CleanUp(object sender, EventArgs e)
        {
            this.running = false;
        }
        #endregion
    }
     
 }
