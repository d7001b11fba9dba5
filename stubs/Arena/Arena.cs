// A stand-in for the arena server, which is a game's server and is not rebuilt here. It plays the
// arena's part against one robot program and one still opponent, and no more.
// Units: distances in field units (the field is a square of FieldSize), angles in degrees (heading
// 0 points along +x and grows counterclockwise), time in the arena's time units (each step lasts
// Dt of them), speeds in field units per time unit, turning in degrees per time unit.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Arena
{
    /// <summary>
    /// Usage: Arena.exe &lt;robot exe&gt; [steps]. Starts the robot as the arena does, first with -i
    /// and then with a host and port, and runs the battle step by step.
    /// </summary>
    class ArenaMain
    {
        private const float FieldSize = 200;
        private const float Dt = 0.1f;
        // Real time between steps, so the robot's answers (it polls every 33 ms) arrive in between.
        private const int PaceMs = 50;
        private const int DefaultSteps = 400;
        // Speed at full throttle, and turning for each unit of SETTURN.
        private const float MaxSpeed = 10;
        private const float TurnRate = 6;
        private const float Cooldown = 0.5f;
        // How far off, in degrees, a shot may point and still hit.
        private const float HitTolerance = 5;
        private const float Damage = 10;
        // Both robots start with this health; nothing shoots at the robot, so its own stays.
        private const float Health = 100;
        private const int OpponentId = 2;

        private float m_X = 60;
        private float m_Y = 60;
        private float m_Heading;
        private float m_Timer;
        private float m_OpponentX = 140;
        private float m_OpponentY = 140;
        private float m_OpponentHealth = Health;

        /// <summary>
        /// The robot's controls as it last set them.
        /// </summary>
        private Dictionary<string, float> m_Controls = new Dictionary<string, float> { { "THROTTLE", 0 }, { "TURN", 0 }, { "TURRET", 0 } };

        /// <summary>
        /// The values the robot was last told; it starts with all of them at 0.
        /// </summary>
        private Dictionary<string, float> m_Sent = new Dictionary<string, float>();

        private int m_IdentityCount;
        private int m_Scans;
        private int m_Shots;
        private int m_Hits;

        private TcpClient m_Client;
        private StringBuilder m_Received = new StringBuilder();

        public static int Main(string[] args)
        {
            string robotExe = System.IO.Path.GetFullPath(args[0]);
            int steps = args.Length > 1 ? int.Parse(args[1]) : DefaultSteps;

            Process identity = StartRobot(robotExe, "-i");
            for (int n = 0; n < 5; n++)
            {
                Console.WriteLine(identity.StandardOutput.ReadLine());
            }
            identity.WaitForExit();

            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            int port = ((IPEndPoint)server.LocalEndpoint).Port;
            Process robot = StartRobot(robotExe, "127.0.0.1 " + port);

            ArenaMain arena = new ArenaMain();
            arena.m_Client = server.AcceptTcpClient();
            server.Stop();

            arena.Send("WEL");
            while (arena.m_IdentityCount < 4 && !robot.HasExited)
            {
                Thread.Sleep(PaceMs);
                arena.Receive(0);
            }

            for (int step = 1; step <= steps && arena.m_OpponentHealth > 0 && !robot.HasExited; step++)
            {
                Thread.Sleep(PaceMs);
                arena.Receive(step);
                arena.Step();
            }

            arena.Send("SETALIVE|false");
            string output = robot.StandardOutput.ReadToEnd();
            robot.WaitForExit();
            Console.Write("Robot output: " + output);
            Console.WriteLine("Robot exit code: " + robot.ExitCode);
            Console.WriteLine("Scans answered: " + arena.m_Scans + ", shots: " + arena.m_Shots + ", hits: " + arena.m_Hits);
            return robot.ExitCode;
        }

        private static Process StartRobot(string robotExe, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(robotExe, arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            return Process.Start(info);
        }

        private void Send(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text + ";");
            m_Client.GetStream().Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Handles every complete command that has arrived; a partial one waits for its ';'.
        /// </summary>
        private void Receive(int step)
        {
            while (m_Client.Available > 0)
            {
                byte[] bytes = new byte[m_Client.Available];
                int read = m_Client.GetStream().Read(bytes, 0, bytes.Length);
                m_Received.Append(Encoding.ASCII.GetString(bytes, 0, read));
            }

            string received = m_Received.ToString();
            int end;
            while ((end = received.IndexOf(';')) >= 0)
            {
                Handle(step, received.Substring(0, end));
                received = received.Substring(end + 1);
            }
            m_Received = new StringBuilder(received);
        }

        private void Handle(int step, string command)
        {
            Console.WriteLine("[" + step + "] " + command);
            if (command.Length < 3)
            {
                return;
            }
            string argument = command.Substring(3);
            float value;
            switch (command.Substring(0, 3))
            {
                case "SET":
                    string[] pair = argument.Split('|');
                    if (m_Controls.ContainsKey(pair[0]) && float.TryParse(pair[1], out value))
                    {
                        m_Controls[pair[0]] = value;
                    }
                    else if (pair[0] == "NAME" || pair[0] == "AUTHOR" || pair[0] == "DESCRIPTION" || pair[0] == "VERSION")
                    {
                        m_IdentityCount++;
                    }
                    break;
                case "SCN":
                    float bearing = Normalize(AngleToOpponent() - m_Heading);
                    if (float.TryParse(argument, out value) && Math.Abs(bearing) <= value)
                    {
                        Send("RES" + OpponentId + "|" + Round(Distance()) + "|" + Round(bearing) + "|0|0|1");
                        m_Scans++;
                    }
                    m_Timer = Cooldown;
                    break;
                case "GUN":
                    if (m_Timer == 0 && float.TryParse(argument, out value))
                    {
                        m_Shots++;
                        if (Math.Abs(Normalize(m_Heading + value - AngleToOpponent())) <= HitTolerance)
                        {
                            m_Hits++;
                            m_OpponentHealth -= Damage;
                        }
                        m_Timer = Cooldown;
                    }
                    break;
            }
        }

        /// <summary>
        /// Moves the robot by one Dt, tells it what changed, then sends the step itself.
        /// </summary>
        private void Step()
        {
            float rspeed = m_Controls["TURN"] * TurnRate;
            m_Heading = Normalize(m_Heading + rspeed * Dt);
            float velocity = m_Controls["THROTTLE"] * MaxSpeed;
            float radians = m_Heading * (float)Math.PI / 180;
            float x = m_X + velocity * Dt * (float)Math.Cos(radians);
            float y = m_Y + velocity * Dt * (float)Math.Sin(radians);
            float speed = Math.Abs(velocity);
            // A robot that would leave the field stops at its edge.
            if (x < 0 || y < 0 || x > FieldSize || y > FieldSize)
            {
                x = Math.Min(Math.Max(x, 0), FieldSize);
                y = Math.Min(Math.Max(y, 0), FieldSize);
                speed = 0;
            }
            m_X = x;
            m_Y = y;
            m_Timer = Math.Max(0, (float)Math.Round(m_Timer - Dt, 3));

            SendChanged("SPEED", speed);
            SendChanged("DIRECTION", velocity < 0 ? Normalize(m_Heading + 180) : m_Heading);
            SendChanged("HEADING", m_Heading);
            SendChanged("RSPEED", rspeed);
            SendChanged("HEALTH", Health);
            SendChanged("TIMER", m_Timer);
            Send("STP" + Dt);
        }

        private void SendChanged(string name, float value)
        {
            value = Round(value);
            float sent;
            m_Sent.TryGetValue(name, out sent);
            if (sent != value)
            {
                Send("SET" + name + "|" + value);
                m_Sent[name] = value;
            }
        }

        private float Distance()
        {
            float dx = m_OpponentX - m_X;
            float dy = m_OpponentY - m_Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        private float AngleToOpponent()
        {
            return (float)(Math.Atan2(m_OpponentY - m_Y, m_OpponentX - m_X) * 180 / Math.PI);
        }

        /// <summary>
        /// Brings an angle into -180 to 180, so a bearing or an aiming error is the shorter way
        /// round.
        /// </summary>
        private static float Normalize(float angle)
        {
            angle %= 360;
            if (angle >= 180)
            {
                angle -= 360;
            }
            else if (angle < -180)
            {
                angle += 360;
            }
            return angle;
        }

        private static float Round(float value)
        {
            return (float)Math.Round(value, 2);
        }
    }
}
