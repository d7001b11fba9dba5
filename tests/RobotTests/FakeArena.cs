using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The tests swap Console.Out to read what the robots print, so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RobotTests
{
    /// <summary>
    /// Plays the arena's side of the protocol on 127.0.0.1: the robot is started on its own thread
    /// with the host and port as its arguments, and what it prints meanwhile is kept.
    /// </summary>
    public class FakeArena : IDisposable
    {
        private readonly TextWriter m_OldOutput = Console.Out;
        private readonly StringWriter m_Output = new StringWriter();
        private readonly Thread m_Robot;
        private readonly TcpClient m_Client;

        public FakeArena(Action<string[]> start)
        {
            Console.SetOut(TextWriter.Synchronized(m_Output));
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            m_Robot = new Thread(() => start(new[] { "127.0.0.1", port }));
            m_Robot.Start();
            m_Client = listener.AcceptTcpClient();
            m_Client.ReceiveTimeout = 5000;
            listener.Stop();
        }

        public string Output
        {
            get
            {
                return m_Output.ToString();
            }
        }

        /// <summary>
        /// Runs a start that returns at once, and gives the lines it printed.
        /// </summary>
        public static string[] PrintedBy(Action run)
        {
            TextWriter old = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                run();
            }
            finally
            {
                Console.SetOut(old);
            }
            return output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Sends messages as they are, each with its own ';'.
        /// </summary>
        public void Send(string messages)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(messages);
            m_Client.GetStream().Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Reads the robot's next command; one that does not come within the read timeout fails
        /// the test.
        /// </summary>
        public string Next()
        {
            StringBuilder command = new StringBuilder();
            int next;
            while ((next = m_Client.GetStream().ReadByte()) >= 0 && next != ';')
            {
                command.Append((char)next);
            }
            return command.ToString();
        }

        public void Expect(params string[] commands)
        {
            foreach (string expected in commands)
            {
                Assert.Equal(expected, Next());
            }
        }

        /// <summary>
        /// Tells the robot it died, and says whether its start has returned.
        /// </summary>
        public bool Kill()
        {
            Send("SETALIVE|false;");
            return m_Robot.Join(5000);
        }

        /// <summary>
        /// Closes the connection as an arena that goes away does, and says whether the robot's
        /// start has returned.
        /// </summary>
        public bool HangUp()
        {
            m_Client.Close();
            return m_Robot.Join(5000);
        }

        public void Dispose()
        {
            // A robot that a failed test left running would keep the test run from ending.
            if (m_Robot.IsAlive)
            {
                Kill();
            }
            m_Client.Close();
            Console.SetOut(m_OldOutput);
        }
    }
}
