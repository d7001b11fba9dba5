/*
 * Keeps a robot's TCP link to a game server: commands go out as ASCII text ending in ';'. A
 * background thread reads incoming ';'-separated messages and turns them into events. Connect
 * starts that thread, which runs Listener, cuts the byte stream into messages and passes each to
 * HandleString, which picks a handler by its three-letter prefix. State reported by the server is
 * stored in fields and raised as change events on the listener thread. Commanded values (wheels,
 * turret, throttle) are sent only when a setter changes them, and identity strings are held until
 * the server's welcome.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Circles
{
	public class NetworkCommunicator : IDisposable
	{
		/// <summary>
		/// The identity fields are assigned before Connect because the listener can receive the
		/// welcome and send them as soon as it starts.
		/// </summary>
		public NetworkCommunicator(string name, string author, string description, string version, string host, int port)
		{
			m_Name = name;
			m_Version = version;
			m_Author = author;
			m_Description = description;
			syncRoot = new object();
			client = new TcpClient();
			this.Connect(host, port);
		}

		/// <summary>
		/// Creates an unconnected communicator. Identity properties can be set first because they
		/// send nothing, but any command throws until Connect has run.
		/// </summary>
		public NetworkCommunicator()
		{
			syncRoot = new object();
			client = new TcpClient();
		}

		/// <summary>
		/// All of these events are raised on the listener thread, so their handlers run there.
		/// </summary>
		public event EventHandler<FloatEventArgs> SpeedChanged;
		public event EventHandler<FloatEventArgs> DirectionChanged;
		public event EventHandler<FloatEventArgs> HeadingChanged;
		public event EventHandler<FloatEventArgs> RotationalSpeedChanged;
		public event EventHandler<FloatEventArgs> HealthChanged;
		public event EventHandler<FloatEventArgs> CooldownTimerChanged;
		public event EventHandler<FloatEventArgs> Step;
		public event EventHandler<ScanResultEventArgs> RobotScanned;
		public event EventHandler Died;

		#region Properties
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
			// Sends SETTURN only when the value differs, so assigning the same value every step
			// costs no traffic. The field is stored after the send, so if SendText throws the old
			// value stays and the next assignment tries again.
			set
			{
				lock (syncRoot)
				{
					if (m_Wheels != value)
						this.Set("TURN", value);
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
			set
			{
				lock (syncRoot)
				{
					if (m_Turret != value)
						this.Set("TURRET", value);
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
			set
			{
				lock (syncRoot)
				{
					if (m_Throttle != value)
						this.Set("THROTTLE", value);
					m_Throttle = value;
				}
			}
		}

		/// <summary>
		/// Server-reported values like this one are written by the listener thread without
		/// syncRoot.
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
		/// True only while the socket is connected and the listener thread is alive; the listener
		/// returns when the server closes the link.
		/// </summary>
		public bool Connected { get { return client != null && client.Connected && listener != null && listener.IsAlive; } }
		#endregion

		public void Scan(float scanAngle)
		{
			this.SendText("SCN" + scanAngle.ToString(CultureInfo.InvariantCulture));
		}

		public void Shoot(float gunOffset)
		{
			this.SendText("GUN" + gunOffset.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Uses invariant formatting, so the decimal point is '.'; Set("TURN", 5) sends SETTURN|5;.
		/// </summary>
		private void Set(string name, float value)
		{
			string text = "SET" + name + "|" + value.ToString(CultureInfo.InvariantCulture);
			this.SendText(text);
		}


		#region Network
		byte[] buffer = new byte[512];
        List<byte> Buffer = new List<byte>();

		/// <summary>
		/// Throws when not connected; exceptions from the write itself are caught and not reported
		/// to the caller.
		/// </summary>
		private void SendText(string text)
		{
			byte[] bytes = Encoding.ASCII.GetBytes(text + ";");
			if (client != null && client.Connected)
			{
				try
				{
					client.GetStream().Write(bytes, 0, bytes.Length);
				}
				catch { }
			}
			else
			{
				throw new Exception("Not Connected!");
			}
		}

		/// <summary>
		/// Waits until the socket reports connected, then starts the thread that handles every
		/// incoming message.
		/// </summary>
		public void Connect(string host, int port)
		{
			client.Connect(host, port);
            do { }
            while (!client.Connected);
			listener = new Thread(Listener);
			listener.Start();
		}

		/// <summary>
		/// The listener is stopped before the socket closes, and both references are cleared so
		/// Connected reports false.
		/// </summary>
		public void Dispose()
		{
			if (listener != null && listener.IsAlive)
			{
				listener.Abort();
				listener.Join();
			}

			if (client.Connected)
				client.Close();

            listener = null;
            client = null;
		}

		/// <summary>
		/// Answers WEL with four SET messages in one write, joined by ';', with SendText adding the
		/// last terminator.
		/// </summary>
		private void WelcomeHandler()
		{
			this.SendText("SETNAME|" + this.Name + ";SETAUTHOR|" + this.Author + ";SETDESCRIPTION|" + this.Description + ";SETVERSION|" + this.Version);
		}

		/// <summary>
		/// Keys match case-insensitively. An unparsable value, an unknown key, or a value equal to
		/// the stored one raises no event; two SETHEALTH|80 messages raise HealthChanged once.
		/// </summary>
		private void SetHandler(string name, string value)
		{
			float result;
			bool alive;
			string key = name.ToUpper();
			if ((key == "SPEED") && float.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result) && (result != m_Speed))
			{
				m_Speed = result;
				if (SpeedChanged != null)
					this.SpeedChanged(this, new FloatEventArgs(result));
			}
			else if ((key == "DIRECTION") && float.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result) && (result != m_Direction))
			{
				m_Direction = result;
				if (DirectionChanged != null)
					this.DirectionChanged(this, new FloatEventArgs(result));
			}
			else if ((key == "RSPEED") && float.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result) && (result != m_RSpeed))
			{
				m_RSpeed = result;
				if (RotationalSpeedChanged != null)
					this.RotationalSpeedChanged(this, new FloatEventArgs(result));
			}
			else if ((key == "HEADING") && float.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result) && (result != m_Heading))
			{
				m_Heading = result;
				if (HeadingChanged != null)
					this.HeadingChanged(this, new FloatEventArgs(result));
			}
			else if ((key == "HEALTH") && float.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result) && (result != m_Health))
			{
				m_Health = result;
				if (HealthChanged != null)
					this.HealthChanged(this, new FloatEventArgs(result));
			}
			else if ((key == "TIMER") && float.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result) && (result != m_Timer))
			{
				m_Timer = result;
				if (CooldownTimerChanged != null)
					this.CooldownTimerChanged(this, new FloatEventArgs(result));
			}
			else if ((key == "ALIVE") && (Died != null) && bool.TryParse(value, out alive) && !alive)
			{
				this.Died(this, new EventArgs());
			}
		}

		private void StepHandler(string dt)
		{
			float result;
			if (float.TryParse(dt, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result) && (this.Step != null))
				this.Step(this, new FloatEventArgs(result));
		}

		/// <summary>
		/// The first three characters pick the handler and the rest is split on '|'. For
		/// SETSPEED|2.5 the command is SET and the arguments are SPEED and 2.5. Shorter messages
		/// and unknown commands are ignored.
		/// </summary>
		private void HandleString(string line)
		{
			if (line.Length >= 3)
			{
				line = line.TrimEnd(';');
				string command = line.Substring(0, 3).ToUpper();
				string[] arguments = line.Substring(3).Split("|".ToCharArray());
				if (command == "SET")
				{
					this.SetHandler(arguments[0], arguments[1]);
				}
				else if (command == "WEL")
				{
					this.WelcomeHandler();
				}
				else if (command == "STP")
				{
					this.StepHandler(arguments[0]);
				}
				else if (command == "RES")
				{
					ScanResult result;
					// The whole text after RES goes to ScanResult.TryParse; a malformed result
					// raises nothing.
					if ((this.RobotScanned != null) && ScanResult.TryParse(line.Substring(3), out result))
						this.RobotScanned(this, new ScanResultEventArgs(result));
				}
			}
		}

		int offset = 0;

		private String m_Name;
		private String m_Author;
		private String m_Description;
		private String m_Version;
		private float m_Wheels;
		private float m_Turret;
		private float m_Throttle;
		private float m_Speed;
		private float m_RSpeed;
		private float m_Direction;
		private float m_Heading;
		private float m_Timer;
		private float m_Health;
		/// <summary>
		/// Guards the identity strings and the commanded values, which both the caller's thread and
		/// the listener thread touch.
		/// </summary>
		private object syncRoot;
		private TcpClient client;
		private Thread listener;

		/// <summary>
		/// Loops until the socket disconnects or the server closes it. Bytes accumulate in Buffer
		/// because a read can end mid-message: after receiving SETSPEED|1;STP0. only SETSPEED|1 is
		/// handled and STP0. waits for more bytes.
		/// </summary>
		private void Listener()
		{
            while (client != null && client.Connected)
            {
                while (client != null && client.Connected && client.Available == 0)
				{
					Thread.Sleep(33);
					// Readable with nothing to read: the server closed the connection.
					if (client.Client.Poll(0, SelectMode.SelectRead) && client.Available == 0)
						return;
				}

				byte[] newData = new byte[client.Available];

				this.client.GetStream().Read(newData, 0, newData.Length);

				this.Buffer.AddRange(newData);

                int semi = -1;

                // Each complete message is removed, including its terminator, before it is handled,
                // so the buffer is in order if the handler runs again.
                while ((semi = this.Buffer.IndexOf((byte)';')) >= 0)
                {
					string command = Encoding.ASCII.GetString(this.Buffer.GetRange(0, semi).ToArray());
                    this.Buffer.RemoveRange(0, semi + 1);
					this.HandleString(command);
                }
            }
		}

		private void DataReceivedCallback(IAsyncResult ar)
		{
			if (ar.IsCompleted)
			{
				int read = client.GetStream().EndRead(ar);
				int semi = -1;
				for (int n = 0; n < buffer.Length; n++)
				{
					if (buffer[n] == (byte)';')
					{
						semi = n;
						break;
					}
				}

				if (semi >= 0)
				{
					offset = semi;
					string command = Encoding.ASCII.GetString(buffer, 0, semi);
					byte[] old = buffer;
					buffer = new byte[buffer.Length];
					for (int n = semi; n < old.Length; n++)
						buffer[n - semi] = old[n];
					this.HandleString(command);
				}
				else
				{
					offset += read;
					if (offset >= buffer.Length - 1)
					{
						byte[] old = buffer;
						buffer = new byte[offset + 100];
						old.CopyTo(buffer, 0);
					}
				}
			}

			client.GetStream().BeginRead(buffer, offset, buffer.Length - offset, DataReceivedCallback, null);
		}
		#endregion
	}
}
