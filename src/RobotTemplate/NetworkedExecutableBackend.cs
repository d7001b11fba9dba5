/*
 * Connects a robot program to an arena over TCP and translates between .NET properties and events
 * and a text protocol of ASCII commands, each ending in ';' and starting with a three-letter code.
 * Outgoing commands are written to the socket from the caller's thread. Changing Wheels, Turret or
 * Throttle sends SET commands, and Scan and Shoot send SCN and GUN. Connect starts a background
 * thread that reads the socket, cuts the byte stream at each ';' and passes each command to
 * HandleString. HandleString dispatches SET state updates, the WEL greeting, STP steps and RES
 * scan results, so state changes and events arrive on that thread. The identity strings must be
 * set before the greeting arrives, because the WEL reply reads them at that moment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Net.Sockets;
using System.Threading;

namespace RobotTemplate
{
    /// <summary>
    /// Only the identity strings and the three control values go through syncRoot. Call Connect
    /// once, either through the six-argument constructor or directly after the parameterless one,
    /// then call Dispose once when finished.
    /// </summary>
    public class NetworkCommunicator : IDisposable
    {
        private string m_Name;
        private string m_Author;
        private string m_Description;
        private string m_Version;

        /// <summary>
        /// These are the last control values sent to the arena. They start at 0, so assigning 0
        /// before any other value sends nothing.
        /// </summary>
        private float m_Wheels;
        private float m_Turret;
        private float m_Throttle;

        /// <summary>
        /// These are the last state values reported by the arena in SET commands. Only SetHandler
        /// writes them, and it runs on the listener thread.
        /// </summary>
        private float m_Speed;
        private float m_RSpeed;
        private float m_Direction;
        private float m_Heading;
        private float m_Timer;
        private float m_Health;

        private object syncRoot;

        /// <summary>
        /// Connects before returning, so the listener may already be handling commands. An update
        /// that arrives before a handler is attached only changes the stored value and raises
        /// nothing.
        /// </summary>
        public NetworkCommunicator(string name, string author, string description, string version, string host, int port)
        {
            m_Name = name;
            m_Version = version;
            m_Author = author;

            m_Description = description;
            syncRoot = new object();
            client = new TcpClient();
            Connect(host, port);
        }

        /// <summary>
        /// Leaves the identity strings null and creates an unconnected client. Set the identity and
        /// attach handlers first, then call Connect.
        /// </summary>
        public NetworkCommunicator()
        {
            syncRoot = new object();
            client = new TcpClient();
        }

        /// <summary>
        /// Every event is raised on the listener thread. Handlers run one at a time in arrival
        /// order, and no further bytes are read until a handler returns.
        /// </summary>
        public event EventHandler<FloatEventArgs> SpeedChanged;
        public event EventHandler<FloatEventArgs> DirectionChanged;
        public event EventHandler<FloatEventArgs> HeadingChanged;
        public event EventHandler<FloatEventArgs> RotationalSpeedChanged;
        public event EventHandler<FloatEventArgs> HealthChanged;
        public event EventHandler<FloatEventArgs> CooldownTimerChanged;
        /// <summary>
        /// Step carries the time increment parsed from an STP command.
        /// </summary>
        public event EventHandler<FloatEventArgs> Step;
        public event EventHandler<ScanResultEventArgs> RobotScanned;
        public event EventHandler Died;

        public string Name
        {
            get
            {
                lock (syncRoot)
                {
                    return m_Name;
                }
            }
            set
            {
                lock (syncRoot)
                {
                    m_Name = value;
                }
            }
        }

        public string Author
        {
            get
            {
                lock (syncRoot)
                {
                    return m_Author;
                }
            }
            set
            {
                lock (syncRoot)
                {
                    m_Author = value;
                }
            }
        }

        public string Description
        {
            get
            {
                lock (syncRoot)
                {
                    return m_Description;
                }
            }
            set
            {
                lock (syncRoot)
                {
                    m_Description = value;
                }
            }
        }

        public string Version
        {
            get
            {
                lock (syncRoot)
                {
                    return m_Version;
                }
            }
            set
            {
                lock (syncRoot)
                {
                    m_Version = value;
                }
            }
        }

        public float Wheels
        {
            get
            {
                lock (syncRoot)
                {
                    return m_Wheels;
                }
            }
            // Sends SETTURN only when the value differs from the stored one, so repeating the same
            // value sends nothing. If the value differs and the client is not connected, SendText
            // throws before m_Wheels is assigned, so the stored value still matches what the arena
            // last received. Example: going from 0 to 0.5 sends 'SETTURN|0.5;'.
            set
            {
                lock (syncRoot)
                {
                    if (m_Wheels != value)
                    {
                        Set("TURN", value);
                    }
                    m_Wheels = value;
                }
            }
        }

        public float Turret
        {
            get
            {
                lock (syncRoot)
                {
                    return m_Turret;
                }
            }
            // Follows the same pattern as Wheels but sends SETTURRET. The socket write happens
            // while syncRoot is held, so other locked properties wait for it to finish.
            set
            {
                lock (syncRoot)
                {
                    if (m_Turret != value)
                    {
                        Set("TURRET", value);
                    }
                    m_Turret = value;
                }
            }
        }

        public float Throttle
        {
            get
            {
                lock (syncRoot)
                {
                    return m_Throttle;
                }
            }
            // Sends SETTHROTTLE, with the same change check and throw-before-store rule as Wheels.
            set
            {
                lock (syncRoot)
                {
                    if (m_Throttle != value)
                    {
                        Set("THROTTLE", value);
                    }
                    m_Throttle = value;
                }
            }
        }

        /// <summary>
        /// Speed through Health return the last values the arena reported. Each stays 0 until its
        /// first matching SET command arrives.
        /// </summary>
        public float Speed
        {
            get
            {
                return m_Speed;
            }
        }

        public float RotationalSpeed
        {
            get
            {
                return m_RSpeed;
            }
        }

        public float Direction
        {
            get
            {
                return m_Direction;
            }
        }

        public float Heading
        {
            get
            {
                return m_Heading;
            }
        }

        public float CooldownTimer
        {
            get
            {
                return m_Timer;
            }
        }

        public float Health
        {
            get
            {
                return m_Health;
            }
        }

        /// <summary>
        /// True only while the socket reports connected and the listener thread is alive. The
        /// listener returns when it sees the arena close the connection, so a closed connection
        /// makes this false once that happens.
        /// </summary>
        public bool Connected
        {
            get
            {
                return client != null && client.Connected && listener != null && listener.IsAlive;
            }
        }

        /// <summary>
        /// Sends 'SCN&lt;angle&gt;;', so Scan(45) sends 'SCN45;'. Any result is handled later, when
        /// a RES command arrives.
        /// </summary>
        public void Scan(float scanAngle)
        {
            // Written in the invariant culture, so the arena always sees a '.' decimal separator.
            SendText("SCN" + scanAngle.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Sends 'GUN&lt;offset&gt;;', so Shoot(-2.5f) sends 'GUN-2.5;'.
        /// </summary>
        public void Shoot(float gunOffset)
        {
            SendText("GUN" + gunOffset.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Builds 'SET&lt;name&gt;|&lt;value&gt;'. For example, name TURN and value 0.25 give
        /// 'SETTURN|0.25'.
        /// </summary>
        private void Set(String name, float value)
        {
            String command = "SET" + name + "|" + value.ToString(CultureInfo.InvariantCulture);
            SendText(command);
        }

        /// <summary>
        /// Appends the ';' terminator and encodes the text as ASCII, so any non-ASCII character is
        /// sent as '?'. It throws when the client is not connected, but an exception during the
        /// write itself is swallowed and never reaches the caller.
        /// </summary>
        private void SendText(String text)
        {
            byte[] toSend = System.Text.Encoding.ASCII.GetBytes(text + ";");

            if (client != null && client.Connected)
            {
                try
                {
                    client.GetStream().Write(toSend, 0, toSend.Length);
                }
                catch
                {

                }
            }
            else
            {
                throw new Exception("Not Connected!");
            }
        }

        /// <summary>
        /// Connects synchronously, then starts the listener thread. The listener must start after
        /// the socket connects, because its loop ends as soon as the client reports not connected,
        /// and Connected needs that thread to be alive.
        /// </summary>
        public void Connect(string host, int port)
        {
            client.Connect(host, port);
            while (!client.Connected) ;

            listener = new System.Threading.Thread(Listener);
            listener.Start();
        }

        public void Dispose()
        {
            // Calling this twice throws, because client and listener are null after the first
            // call.
            // The listener ends before the client closes, so it never reads a closed client.
            if (listener != null && listener.IsAlive)
            {
                listener.Abort();
                listener.Join();
            }
            if (client.Connected)
            {
                client.Close();
            }

            listener = null;
            client = null;
        }

        /// <summary>
        /// Replies to the arena's WEL greeting by sending four SET commands in a single write. The
        /// identity values are read through the locked properties at this moment, so later changes
        /// to them are never sent.
        /// </summary>
        private void WelcomeHandler()
        {
            SendText(String.Format("SETNAME|{0};SETAUTHOR|{1};SETDESCRIPTION|{2};SETVERSION|{3}", Name, Author, Description, Version));
        }

        /// <summary>
        /// Handles 'SET&lt;name&gt;|&lt;value&gt;' from the arena, matching the name without regard
        /// to case. Unknown names, and values that fail invariant-culture parsing, are ignored.
        /// Each float state raises its event only when the value changes, so two 'SETHEALTH|80'
        /// commands in a row raise HealthChanged once. AllowThousands lets '1,000.5' parse as
        /// 1000.5.
        /// </summary>
        private void SetHandler(String name, String value)
        {
            switch (name.ToUpper())
            {
                #region SET
                case "SPEED":
                    float speed;
                    if (float.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out speed))
                    {
                        if (speed != m_Speed)
                        {
                            m_Speed = speed;
                            if (SpeedChanged != null)
                            {
                                SpeedChanged(this, new FloatEventArgs(speed));
                            }
                        }
                    }
                    break;
                case "DIRECTION":
                    float direction;
                    if (float.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out direction))
                    {
                        if (direction != m_Direction)
                        {
                            m_Direction = direction;
                            if (DirectionChanged != null)
                            {
                                DirectionChanged(this, new FloatEventArgs(direction));
                            }
                        }
                    }
                    break;
                case "RSPEED":
                    float rspeed;
                    if (float.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out rspeed))
                    {
                        if (rspeed != m_RSpeed)
                        {
                            m_RSpeed = rspeed;
                            if (RotationalSpeedChanged != null)
                            {
                                RotationalSpeedChanged(this, new FloatEventArgs(rspeed));
                            }
                        }
                    }
                    break;
                case "HEADING":
                    float heading;
                    if (float.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out heading))
                    {
                        if (heading != m_Heading)
                        {
                            m_Heading = heading;
                            if (HeadingChanged != null)
                            {
                                HeadingChanged(this, new FloatEventArgs(heading));
                            }
                        }
                    }
                    break;
                case "HEALTH":
                    float health;
                    if (float.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out health))
                    {
                        if (health != m_Health)
                        {
                            m_Health = health;
                            if (HealthChanged != null)
                            {
                                HealthChanged(this, new FloatEventArgs(health));
                            }
                        }
                    }
                    break;
                case "TIMER":
                    float timer;
                    if (float.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out timer))
                    {
                        if (timer != m_Timer)
                        {
                            m_Timer = timer;
                            if (CooldownTimerChanged != null)
                            {
                                CooldownTimerChanged(this, new FloatEventArgs(timer));
                            }
                        }
                    }
                    break;
                // ALIVE carries a bool. bool.TryParse accepts 'false' in any letter case and
                // raises Died, while 'true' or an unparsable value does nothing. Died is raised on
                // every false report, not just the first.
                case "ALIVE":
                    bool alive;
                    if (Died != null && bool.TryParse(value, out alive) && !alive)
                    {
                        Died(this, new EventArgs());
                    }
                    break;
                #endregion
            }
        }
        
        /// <summary>
        /// Raises Step with the parsed increment. An unparsable value raises nothing.
        /// </summary>
        private void StepHandler(String dt)
        {
            float val;
            if (float.TryParse(dt, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out val))
            {
                if (Step != null)
                {
                    Step(this, new FloatEventArgs(val));
                }
            }
        }

        /// <summary>
        /// Receives one command without its ';' terminator. The first three characters choose the
        /// handler, ignoring case, and the rest is split on '|'. For example, 'SETSPEED|2.5' gives
        /// command SET with arguments SPEED and 2.5. Lines shorter than three characters and
        /// unknown codes are dropped.
        /// </summary>
        private void HandleString(String line)
        {
            if (line.Length < 3)
            {
                return;
            }
            line = line.TrimEnd(';');
            String command = line.Substring(0, 3);
            String[] arguments = line.Substring(3).Split("|".ToCharArray());
            ScanResult result;
            switch (command.ToUpper())
            {
                case "SET":
                    SetHandler(arguments[0], arguments[1]);
                    break;
                case "WEL":
                    WelcomeHandler();
                    break;
                case "STP":
                    StepHandler(arguments[0]);
                    break;
                case "RES":
                    // RES passes all the text after the code to ScanResult.TryParse, as in
                    // 'RES7|12.5|30|90|1.5|1'. A result that fails to parse is dropped without
                    // notice.
                    if (RobotScanned != null && ScanResult.TryParse(line.Substring(3), out result))
                    {
                        RobotScanned(this, new ScanResultEventArgs(result));
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs on its own thread from Connect until the client disconnects or the arena closes the
        /// connection. While no bytes are waiting it sleeps in 33 ms steps. It then reads every
        /// available byte into Buffer and handles each complete command in order. A trailing
        /// partial command stays in Buffer for the next read: bytes 'STP0.1;SETHE' handle 'STP0.1'
        /// and keep 'SETHE' until 'ALTH|80;' arrives.
        /// </summary>
        private void Listener()
        {
            while (client != null && client.Connected)
            {
                while ((client != null) && client.Connected && client.Available == 0)
                {
                    System.Threading.Thread.Sleep(33);
                    // Readable with nothing to read: the arena closed the connection.
                    if (client.Client.Poll(0, SelectMode.SelectRead) && client.Available == 0)
                    {
                        return;
                    }
                }

                // Available is read again here; a connection that the arena closed has already
                // ended the wait above.
                byte[] newData = new byte[client.Available];
                client.GetStream().Read(newData, 0, newData.Length);

                Buffer.AddRange(newData);
                int commandEnd = -1;
                // IndexOf finds the first ';'. The command is the bytes before it, and RemoveRange
                // drops those bytes plus the ';' itself. An empty command from ';;' is then
                // dropped by HandleString's length check.
                while ((commandEnd = Buffer.IndexOf((byte)';')) >= 0)
                {
                    string command = System.Text.Encoding.ASCII.GetString(Buffer.GetRange(0, commandEnd).ToArray());
                    Buffer.RemoveRange(0, commandEnd + 1);
                    HandleString(command);
                }
            }
        }

        /// <summary>
        /// client is created in the constructors and set to null by Dispose.
        /// </summary>
        private TcpClient client;
        private byte[] buffer = new byte[512];
        private int offset = 0;
        /// <summary>
        /// Holds bytes the listener has received but not yet handled.
        /// </summary>
        private List<byte> Buffer = new List<byte>();
        void DataReceivedCallback(IAsyncResult ar)
        {
            if(ar.IsCompleted)
            {
                int bytesRead = client.GetStream().EndRead(ar);

                int commandEnd = -1;
                for(int t = 0; t < buffer.Length; t++)
                {
                    if(buffer[t] == (byte)';')
                    {
                        commandEnd = t;
                        break;
                    }
                }

                if(commandEnd >= 0)
                {
                    offset = commandEnd;

                    String text = System.Text.Encoding.ASCII.GetString(buffer, 0, commandEnd);

                    var buff = buffer;
                    buffer = new byte[buffer.Length];
                    for(int i = commandEnd; i < buff.Length; i++)
                    {
                        buffer[i - commandEnd] = buff[i];
                    }

                    HandleString(text);
                }
                else
                {
                    offset += bytesRead;
                    if (offset >= buffer.Length - 1)
                    {
                        var buff = buffer;
                        buffer = new byte[offset + 100];
                        buff.CopyTo(buffer, 0);
                    }
                }
            }

            client.GetStream().BeginRead(buffer, offset, buffer.Length - offset, DataReceivedCallback, null);
        }
        /// <summary>
        /// This is the thread started by Connect. Connected and Dispose both check it.
        /// </summary>
        private Thread listener;        
    }

    /// <summary>
    /// Carries a single float with the state, step and cooldown events. The value cannot change
    /// after construction.
    /// </summary>
    public class FloatEventArgs : EventArgs
    {
        private float m_Value;

        public FloatEventArgs(float value)
        {
            m_Value = value;
        }

        public float Value
        {
            get
            {
                return m_Value;
            }
        }
    }

    /// <summary>
    /// Carries the ScanResult raised with RobotScanned.
    /// </summary>
    public class ScanResultEventArgs : EventArgs
    {
        private ScanResult m_Value;

        public ScanResultEventArgs(ScanResult value)
        {
            m_Value = value;
        }

        public ScanResult Value
        {
            get
            {
                return m_Value;
            }
        }
    }

    /// <summary>
    /// Holds one parsed scan report: id, body type, distance, angle, and the target's speed and
    /// direction. None of these can change after construction.
    /// </summary>
    public class ScanResult
    {
        private readonly float m_Angle;
        private readonly float m_Distance;

        private readonly float m_Direction;
        private readonly float m_Speed;

        private readonly int m_Id;
        private readonly BodyType m_Type;

        /// <summary>
        /// The parameters take speed before direction, while the text format puts direction before
        /// speed.
        /// </summary>
        public ScanResult(int id, BodyType type, float distance, float angle, float targetSpeed, float targetDirection)
        {
            m_Id = id;
            m_Speed = targetSpeed;
            m_Direction = targetDirection;

            m_Type = type;

            m_Distance = distance;
            m_Angle = angle;
        }

        public float Angle
        {
            get
            {
                return m_Angle;
            }
        }

        public float Distance
        {
            get
            {
                return m_Distance;
            }
        }

        public float Direction
        {
            get
            {
                return m_Direction;
            }
        }

        public float Speed
        {
            get
            {
                return m_Speed;
            }
        }

        public int ID
        {
            get
            {
                return m_Id;
            }
        }

        public BodyType Type
        {
            get
            {
                return m_Type;
            }
        }

        /// <summary>
        /// Expects id|distance|angle|direction|speed|type.
        /// </summary>
        public static bool TryParse(string value, out ScanResult result)
        {
            // Splits on '|' and requires at least six fields, ignoring any extra ones. A field
            // that fails to parse leaves result null and returns false. Floats are parsed in the
            // invariant culture, while id and type use the default integer parsing. Example:
            // '7|12.5|30|90|1.5|1' gives id 7, distance 12.5, angle 30, direction 90, speed 1.5
            // and type Robot.
            result = null;
            String[] items = value.Split("|".ToCharArray());
            if (items.Length < 6)
            {
                return false;
            }
            int id;
            if (!int.TryParse(items[0], out id))
            {
                return false;
            }
            byte type;
            float distance;
            if (!float.TryParse(items[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out distance))
            {
                return false;
            }
            float angle;
            if (!float.TryParse(items[2], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out angle))
            {
                return false;
            }
            float speed, direction;
            if (!float.TryParse(items[3], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out direction))
            {
                return false;
            }
            if (!float.TryParse(items[4], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out speed))
            {
                return false;
            }
            // The type must fit in a byte. 0, 1 and 2 map to Wall, Robot and Bullet, and any other
            // byte value is cast through unchanged.
            if (!byte.TryParse(items[5], out type))
            {
                return false;
            }

            result = new ScanResult(id, (BodyType)type, distance, angle, speed, direction);

            return true;
        }

        /// <summary>
        /// Joins id, distance, angle, direction and speed with '|', leaving out the type.
        /// </summary>
        public override String ToString()
        {
            return m_Id + "|" + m_Distance + "|" + m_Angle + "|" + m_Direction + "|" + m_Speed;
        }
    }

    /// <summary>
    /// Stored as a byte to match the byte parsed from a RES command's last field. Members take the
    /// values 0, 1 and 2 in declared order.
    /// </summary>
    public enum BodyType : byte
    {
        Wall,
        Robot,
        Bullet
    }
}
