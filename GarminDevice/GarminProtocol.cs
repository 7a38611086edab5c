/*
 * Implements the host side of a serial device protocol: reading and writing waypoints and tracks,
 * and polling position reports, over a link layer that subclasses supply through the abstract
 * OpenLink, CloseLink, WriteLink, WriteLinkCommand and ReadLink methods. PresenceCheck must run
 * first. It requests the product and protocol data, and SetProtocols then fills the packet-ID and
 * command-ID tables and picks the record layouts that every later transfer switches on. Public
 * calls guard each other with the isBusy flag, show a FormWait dialog during long transfers and
 * treat closing that dialog as a request to abort. Records move between byte arrays and layout
 * structures through marshalling helpers, with further helpers for fixed-width and NUL-separated
 * ASCII strings and for enum-backed colours.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;

namespace GarminDevice
{
	/// <summary>
	/// Subclasses supply the transport, while this class keeps the protocol state for the object's
	/// whole lifetime, so the tables chosen by one PresenceCheck apply to all later calls.
	/// </summary>
	internal abstract class GarminProtocol
	{
		#region Fields

		/// <summary>
		/// Set for the duration of an operation and cleared in a finally block. GetTracks,
		/// GetWaypoints, SetWaypoints, SetTracks and the PVT calls return at once with null, false
		/// or nothing done when it is already set. PresenceCheck then reports the cached product
		/// instead of querying, and TurnOff sets it without checking.
		/// </summary>
		private bool isBusy;
		/// <summary>
		/// Written by PresenceCheck through GetProductData. It stays null until a product packet
		/// has been read, and PresenceCheck takes the name from its first description.
		/// </summary>
		private Product_Data_Type ProductData;

		#region Link Protocol

		/// <summary>
		/// Packet IDs for the link protocol the device reports. SetLinkProtocol rebuilds this table
		/// from scratch, so any ID not in the chosen table is left at its default.
		/// </summary>
		protected stPacketID PacketID;
		/// <summary>
		/// Command IDs for the bi-directional command protocol. SetCommandProtocol rebuilds this
		/// table, and it is only reached when the device's protocol array lists an 'A' entry below
		/// 100.
		/// </summary>
		protected stCommandID CommandID;

		/// <summary>
		/// Protocol numbers taken from the device's protocol array by SetProtocols. Each stays 0
		/// until an entry in its range is seen, and for 0 the decode and encode switches match no
		/// case.
		/// </summary>
		private int TrackPointProtocol;
		private int TrackHeaderProtocol;
		private int RouteWaypointProtocol;
		private int RouteLinkProtocol;
		private int RouteHeaderProtocol;
		private int TrackProtocol;
		private int RouteProtocol;
		private int WaypointProtocol;
		private int WaypointDataProtocol;
		private int AlmanacProtocol;
		private int AlmanacDataProtocol;
		#endregion
		#endregion

		#region Constructors

		/// <summary>
		/// The name argument is not used here; all protocol state is set later by PresenceCheck.
		/// </summary>
		public GarminProtocol(string name)
		{
		}

		#endregion

		#region Private Functions

		#region Abstract Functions
		/// <summary>
		/// Sequences in this class open the link, exchange packets and close it again. ReadLink
		/// returns false when no packet could be read, and GetProductData and GetTracks use that to
		/// stop reading.
		/// </summary>
		protected abstract bool OpenLink();
		protected abstract void CloseLink();
		protected abstract bool WriteLink(byte packetId, byte[] data);
		protected abstract bool WriteLinkCommand(UInt16 command);
		protected abstract bool ReadLink(out byte packetId, out byte[] data);
		#endregion

		#region Conversion Functions
		/// <summary>
		/// Marshals a layout structure out of the bytes starting at offset. An offset below 0 or
		/// past the end of the array throws ArgumentOutOfRangeException.
		/// </summary>
		private T ByteArrayToStructure<T>(byte[] bytes, int offset) //Convert Bytes to Struct
		{
			int size = Marshal.SizeOf(typeof(T));
			if (offset < 0 || offset > bytes.Length)
				throw new ArgumentOutOfRangeException("offset");
			// Example: for a 10-byte structure and a 6-byte array at offset 2, the 4 remaining
			// bytes are copied to the start of a 10-byte zero buffer, offset becomes 0, and the
			// missing fields read as zero.
			if (bytes.Length - offset < size)
			{
				// shorter packets (variable-length records) are zero-padded to the full structure size
				byte[] padded = new byte[size];
				Array.Copy(bytes, offset, padded, 0, bytes.Length - offset);
				bytes = padded;
				offset = 0;
			}

			// Pinning stops the garbage collector from moving the array while its native address
			// is passed to PtrToStructure.
			GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
			var ret = (T)Marshal.PtrToStructure(Marshal.UnsafeAddrOfPinnedArrayElement(bytes, offset), typeof(T));
			handle.Free();
			return ret;
		}

		/// <summary>
		/// Marshals a structure into a new byte array of exactly Marshal.SizeOf(T) bytes. The
		/// variable-length encoders then trim that array from the end down to the real packet
		/// length.
		/// </summary>
		private byte[] StructureToByteArray<T>(T data) //Convert Struct to bytes
		{
			int rawsize = Marshal.SizeOf(typeof(T));
			byte[] rawdatas = new byte[rawsize];

			GCHandle handle = GCHandle.Alloc(rawdatas, GCHandleType.Pinned);
			Marshal.StructureToPtr(data, handle.AddrOfPinnedObject(), true);
			handle.Free();
			return rawdatas;
		}

		/// <summary>
		/// Single-string form: returns only the text before the first NUL.
		/// </summary>
		private void SplitStrings0(byte[] data, out string val1)
		{
			string[] val = SplitStrings0(data, 1);
			val1 = val[0];
		}

		/// <summary>
		/// Two-string form. The second value is null when the block contains no NUL at all.
		/// </summary>
		private void SplitStrings0(byte[] data, out string val1, out string val2)
		{
			string[] val = SplitStrings0(data, 2);
			val1 = val[0];
			val2 = val.Length > 1 ? val[1] : null;
		}


		/// <summary>
		/// Six-string form for the waypoint layouts whose string block holds ident, comment,
		/// facility, city, address and cross road in that order. Parts that are missing come back
		/// null.
		/// </summary>
		private void SplitStrings0(byte[] data, out string val1, out string val2, out string val3, out string val4, out string val5, out string val6)
		{
			string[] val = SplitStrings0(data, 6);
			val1 = val[0];
			val2 = val.Length > 1 ? val[1] : null;
			val3 = val.Length > 2 ? val[2] : null;
			val4 = val.Length > 3 ? val[3] : null;
			val5 = val.Length > 4 ? val[4] : null;
			val6 = val.Length > 5 ? val[5] : null;
		}

		/// <summary>
		/// Decodes the whole array as ASCII and splits it on NUL into at most count + 1 parts. The
		/// first count strings are separated, and the last part holds whatever padding or extra
		/// strings remain. Example: AB\0C\0\0\0 with count 2 gives AB, C and a rest of two NULs.
		/// </summary>
		private string[] SplitStrings0(byte[] data, int count)
		{
			string temp = Encoding.ASCII.GetString(data);
			return temp.Split(new char[] { '\0' }, count + 1);//Inline Split terminated Strings
		}

		/// <summary>
		/// Builds the NUL-separated string block used by the variable-length waypoint layouts. Each
		/// non-empty string is copied and followed by a 0 byte, and each null or empty string
		/// becomes a single 0 byte. Example: ("HOME", "X", null, null, null, null) gives HOME 0 X 0
		/// 0 0 0 0, which is 11 bytes. The block is built in a 1024-byte buffer and then cut to the
		/// length used.
		/// </summary>
		private byte[] MergeStrings(params string[] text) //Merge Strings into single block of terminated Strings
		{
			byte[] temp, merge = new byte[1024];
			int count = 0;

			for (int i = 0; i < text.Length; i++)
			{
				if (string.IsNullOrEmpty(text[i]))
					count++;
				else
				{
					temp = Encoding.ASCII.GetBytes(text[i]);
					Array.Copy(temp, 0, merge, count, temp.Length);
					count += temp.Length + 1;
				}
				// Writes the terminator after the string just added. For a null or empty entry,
				// count has already moved one place, so this writes that single 0.
				merge[count - 1] = 0;
			}

			Array.Resize(ref merge, count);
			return merge;
		}

		/// <summary>
		/// Produces an ASCII field of exactly size bytes. Longer text is truncated, and shorter,
		/// null or empty text is padded with zeros. Example: "WPT1" with size 6 gives W P T 1 0 0.
		/// </summary>
		private byte[] String2Bytes(string text, int size)
		{
			byte[] data;
			int count = 0;

			if (string.IsNullOrEmpty(text))
				data = new byte[size];
			else
			{
				data = Encoding.ASCII.GetBytes(text);
				count = data.Length;
				if (count > size)
					count = size;

				Array.Resize(ref data, size);
			}
			// Clears from the end of the copied text onward. When the text was truncated, count
			// equals size and nothing is cleared. For null text count is 0, so the whole array is
			// cleared.
			Array.Clear(data, count, size - count);
			return data;
		}

		/// <summary>
		/// Maps a colour byte to a System.Drawing colour. It takes the enum constant whose value
		/// equals the byte and looks up the named colour with that constant's name. A byte with no
		/// matching constant, or the constant named Default, gives Color.Empty.
		/// </summary>
		private Color Byte2Color(Type enumColor, byte value)
		{
			// get enum name (byte value must correspond with order of Enum constants)
			string name = Enum.GetName(enumColor, value);
			if (string.IsNullOrEmpty(name) || name == "Default")
				return Color.Empty;

			Color color = Color.FromName(name);
			return color;
		}

		/// <summary>
		/// Inverse of Byte2Color: the colour's known-colour name is looked up among the enum's
		/// constants, and that constant's value is returned as a byte. If the name is not a
		/// constant, the enum's Default value is returned when it has one, otherwise 255.
		/// </summary>
		private byte Color2Byte(Type enumColor, Color color)
		{
			string name = color.ToKnownColor().ToString();
			if (!Enum.IsDefined(enumColor, name))
			{
				if (Enum.IsDefined(enumColor, "Default"))
					return (byte)(int)Enum.Parse(enumColor, "Default");
				else
					return byte.MaxValue;
			}

			int value = (int)Enum.Parse(enumColor, name);
			return (byte)value;
		}

		#endregion

		#endregion

		#region Public Functions
		public bool IsBusy { get { return isBusy; } }

		#region Device Functions
		/// <summary>
		/// Converts a device timestamp in whole seconds to a UTC DateTime. The seconds are counted
		/// from DateTime's zero point and 726466 days are added. 0x7FFFFFFF and 0xFFFFFFFF mean no
		/// time and return DateTime.MinValue. Example: 0 gives exactly the 726466-day point, and 60
		/// gives one minute after it.
		/// </summary>
		public static DateTime ConvertTime(UInt32 value)
		{
			if (value == 0x7FFFFFFF || value == UInt32.MaxValue)
				return DateTime.MinValue;

			DateTime time = new DateTime(value * TimeSpan.TicksPerSecond, DateTimeKind.Utc);
			time = time.AddDays(726466.0);
			return time;
		}
		/// <summary>
		/// Inverse of the other overload. It converts the value to UTC, where ToUniversalTime
		/// treats a value of unspecified kind as local time. It then subtracts the same 726466 days
		/// and counts whole seconds, dropping sub-second ticks. Years before 1990 return
		/// 0x7FFFFFFF, which the other overload reads back as DateTime.MinValue.
		/// </summary>
		public static UInt32 ConvertTime(DateTime value)
		{
			if (value.Year < 1990)
				return 0x7FFFFFFF;

			value = value.ToUniversalTime().AddDays(-726466.0);
			UInt32 time = (UInt32)(value.Ticks / TimeSpan.TicksPerSecond);
			return time;
		}
		/// <summary>
		/// Queries the device's product and protocol data, which also configures the packet and
		/// command tables for later calls, and returns the first product description as name. When
		/// another operation is running, it skips the query and still returns true with the cached
		/// product; name stays null if no product was ever read. It returns false only when the
		/// query itself fails.
		/// </summary>
		public bool PresenceCheck(out string name)
		{
			name = null;
			if (!isBusy)
			{
				isBusy = true;
				try
				{
					Protocol_Data_Type[] protocolData;
					// GetProductData assigns the field directly and sets its out value to null
					// first, so a failed query replaces any previously cached product with null.
					if (!GetProductData(out this.ProductData, out protocolData))
						return false;
				}
				finally { isBusy = false; }
			}

			if (ProductData != null)
				name = ProductData.descriptions[0];
			return true;
		}

		public List<stTrack> GetTracks()
		{
			if (isBusy)
				return null;

			List<stTrack> tracks;
			isBusy = true;
			try
			{
				// The transfer loops poll the dialog's IsClosed state as their cancel signal, so
				// the dialog must exist before the transfer starts. The finally block closes it
				// and clears the busy flag on every exit.
				FormWait.Create();
				if (GetTracks(out tracks)) return tracks;
			}
			finally { isBusy = false; FormWait.Close(); }
			return null;
		}

		/// <summary>
		/// Same pattern as GetTracks, for waypoints. Returns null when busy or when the private
		/// reader reports failure; otherwise it returns the decoded array, which may be empty.
		/// </summary>
		public stWaypoint[] GetWaypoints()
		{
			if (isBusy)
				return null;

			stWaypoint[] waypoints;
			isBusy = true;
			try
			{
				FormWait.Create();
				if (GetWaypoints(out waypoints)) return waypoints;
			}
			finally { isBusy = false; FormWait.Close(); }
			return null;
		}

		/// <summary>
		/// Writes waypoints while the wait dialog is shown. Does nothing when busy, and the bool
		/// that WriteWaypoints returns is not passed back to the caller.
		/// </summary>
		public void SetWaypoints(stWaypoint[] waypoints)
		{
			if (isBusy)
				return;

			isBusy = true;
			try
			{
				FormWait.Create();
				WriteWaypoints(waypoints);
			}
			finally { isBusy = false; FormWait.Close(); }
		}

		/// <summary>
		/// Writes tracks under the same busy and dialog rules as SetWaypoints.
		/// </summary>
		public void SetTracks(List<stTrack> tracks)
		{
			if (isBusy)
				return;

			isBusy = true;
			try
			{
				FormWait.Create();
				WriteTracks(tracks);
			}
			finally { isBusy = false; FormWait.Close(); }
		}

		#endregion

		#region PVT Functions

		/// <summary>Starts Position/Velocity/Time reports which return current latitude and longitude.</summary>
		public bool StartPVT()
		{
			if (isBusy)
				return false;

			isBusy = true;
			try
			{
				// Opens the link, sends the start command, reads exactly one reply and closes
				// again. The result is true only when that reply carries the PVT packet ID.
				if (!OpenLink())
					return false;

				WriteLinkCommand(CommandID.Cmnd_Start_Pvt_Data);
				byte packetId; byte[] data;
				ReadLink(out packetId, out data);
				CloseLink();

				if (packetId != this.PacketID.Pid_Pvt_Data)
					return false;

				var pvt = ByteArrayToStructure<D800_Pvt_Data_Type>(data, 0);
				return true;
			}
			finally { isBusy = false; }
		}

		/// <summary>Reads Position/Velocity/Time reports which return current latitude and longitude.</summary>
		public bool ReadPVT(out double latitude, out double longitude)
		{
			// The outputs are zeroed first, so every false return leaves latitude and longitude at
			// 0.
			latitude = longitude = 0;
			if (isBusy)
				return false;

			isBusy = true;
			try
			{
				if (!OpenLink())
					return false;

				byte packetId; byte[] data;
				// No command is sent here. The method reads one packet, expecting the device to be
				// sending reports already after StartPVT.
				ReadLink(out packetId, out data);
				CloseLink();

				if (packetId != this.PacketID.Pid_Pvt_Data)
					return false;

				var pvt = ByteArrayToStructure<D800_Pvt_Data_Type>(data, 0);
				// The position arrives in radians; dividing by PI and multiplying by 180 gives
				// degrees. Example: lat = PI/4 gives 45.0.
				latitude = (pvt.posn.lat / System.Math.PI) * 180.0;
				longitude = (pvt.posn.lon / System.Math.PI) * 180.0;
				return true;
			}
			finally { isBusy = false; }
		}

		/// <summary>Stops Position/Velocity/Time reports.</summary>
		public void StopPVT()
		{
			if (isBusy)
				return;

			isBusy = true;
			try
			{
				if (!OpenLink())
					return;

				// Sends the stop command without waiting for a reply.
				WriteLinkCommand(CommandID.Cmnd_Stop_Pvt_Data);
				CloseLink();
			}
			finally { isBusy = false; }
		}
		#endregion
		#endregion

		#region Specific Functions
		/// <summary>High Speed Interface Protocol (or not) selection.</summary>
		protected virtual void HighSpeed(bool enable) { }

		#region Protocol Setting

		/// <summary>
		/// Rebuilds the packet-ID table for link protocol 1 or 2. Any other number leaves the
		/// protocol-specific IDs at their defaults, while the IDs set after the switch apply to
		/// every link protocol. GetProductData calls this with 1 before reading the device's
		/// protocol array, and SetProtocols replaces that table when the array names a link
		/// protocol.
		/// </summary>
		private void SetLinkProtocol(int protId)
		{
			PacketID = new stPacketID();

			switch (protId)
			{
				case 001:
					PacketID.Pid_Command_Data = 10;
					PacketID.Pid_Xfer_Cmplt = 12;
					PacketID.Pid_Date_Time_Data = 14;
					PacketID.Pid_Position_Data = 17;
					PacketID.Pid_Prx_Wpt_Data = 19;
					PacketID.Pid_Records = 27;
					PacketID.Pid_Rte_Hdr = 29;
					PacketID.Pid_Rte_Wpt_Data = 30;
					PacketID.Pid_Almanac_Data = 31;
					PacketID.Pid_Trk_Data = 34;
					PacketID.Pid_Wpt_Data = 35;
					PacketID.Pid_Pvt_Data = 51;
					PacketID.Pid_Rte_Link_Data = 98;
					PacketID.Pid_Trk_Hdr = 99;
					PacketID.Pid_FlightBook_Record = 134;
					PacketID.Pid_Lap = 149;
					PacketID.Pid_Wpt_Cat = 152;
					PacketID.Pid_Run = 990;
					PacketID.Pid_Workout = 991;
					PacketID.Pid_Workout_Occurrence = 992;
					PacketID.Pid_Fitness_User_Profile = 993;
					PacketID.Pid_Workout_Limits = 994;
					PacketID.Pid_Course = 1061;
					PacketID.Pid_Course_Lap = 1062;
					PacketID.Pid_Course_Point = 1063;
					PacketID.Pid_Course_Trk_Hdr = 1064;
					PacketID.Pid_Course_Trk_Data = 1065;
					PacketID.Pid_Course_Limits = 1066;
					break;
				case 002:
					PacketID.Pid_Almanac_Data = 4;
					PacketID.Pid_Command_Data = 11;
					PacketID.Pid_Xfer_Cmplt = 12;
					PacketID.Pid_Date_Time_Data = 20;
					PacketID.Pid_Position_Data = 24;
					PacketID.Pid_Prx_Wpt_Data = 27;
					PacketID.Pid_Records = 35;
					PacketID.Pid_Rte_Hdr = 37;
					PacketID.Pid_Rte_Wpt_Data = 39;
					PacketID.Pid_Wpt_Data = 43;
					break;
			}

			// these are shared among L001, L002, ...
			PacketID.Pid_Magic_Set = 28;
			PacketID.Pid_Serial_Number = 38;
			PacketID.Pid_Change_Baudrate = 48;
			PacketID.Pid_Baudrate_Changed = 49;
		}

		/// <summary>
		/// Rebuilds the command-ID table for command protocol 10 or 11. Any other number keeps only
		/// the three commands set after the switch. Commands missing from a table stay at their
		/// default value; for example, protocol 11 sets no Cmnd_Start_Pvt_Data, Cmnd_Transfer_Trk
		/// or Cmnd_Transfer_Posn.
		/// </summary>
		private void SetCommandProtocol(int protId)
		{
			CommandID = new stCommandID();
			switch (protId)
			{
				case 10:
					CommandID.Cmnd_Abort_Transfer = 0;
					CommandID.Cmnd_Transfer_Alm = 1;
					CommandID.Cmnd_Transfer_Posn = 2;
					CommandID.Cmnd_Transfer_Prx = 3;
					CommandID.Cmnd_Transfer_Rte = 4;
					CommandID.Cmnd_Transfer_Time = 5;
					CommandID.Cmnd_Transfer_Trk = 6;
					CommandID.Cmnd_Transfer_Wpt = 7;
					CommandID.Cmnd_Turn_Off_Pwr = 8;
					CommandID.Cmnd_Start_Pvt_Data = 49;
					CommandID.Cmnd_Stop_Pvt_Data = 50;
					CommandID.Cmnd_FlightBook_Transfer = 92;
					CommandID.Cmnd_Transfer_Laps = 117;
					CommandID.Cmnd_Transfer_Wpt_Cats = 121;
					CommandID.Cmnd_Transfer_Runs = 450;
					CommandID.Cmnd_Transfer_Workouts = 451;
					CommandID.Cmnd_Transfer_Workout_Occurrences = 452;
					CommandID.Cmnd_Transfer_Fitness_User_Profile = 453;
					CommandID.Cmnd_Transfer_Workout_Limits = 454;
					CommandID.Cmnd_Transfer_Courses = 561;
					CommandID.Cmnd_Transfer_Course_Laps = 562;
					CommandID.Cmnd_Transfer_Course_Points = 563;
					CommandID.Cmnd_Transfer_Course_Tracks = 564;
					CommandID.Cmnd_Transfer_Course_Limits = 565;
					break;
				case 11:
					CommandID.Cmnd_Abort_Transfer = 0;
					CommandID.Cmnd_Transfer_Alm = 4;
					CommandID.Cmnd_Transfer_Rte = 8;
					CommandID.Cmnd_Transfer_Prx = 17;
					CommandID.Cmnd_Transfer_Time = 20;
					CommandID.Cmnd_Transfer_Wpt = 21;
					CommandID.Cmnd_Turn_Off_Pwr = 26;
					break;
			}

			// these are shared among A010, A011, ...
			CommandID.Cmnd_Get_Serial_Number = 14;
			CommandID.Cmnd_Get_Available_Baudrates = 57;
			CommandID.Cmnd_Test_Transfer = 58;
		}

		/// <summary>
		/// Walks the device's protocol array in order. 'L' entries pick the link packet table, and
		/// 'A' entries below 100 pick the command table. Other 'A' entries are transfer protocols;
		/// their position is remembered so the 'D' entries after them are read as that transfer's
		/// data types. Example: L1, A10, A100, D108, A301, D310, D301 gives link 1, commands 10,
		/// waypoint data 108, track protocol 301, track header 310 and track point 301.
		/// </summary>
		private void SetProtocols(Protocol_Data_Type[] prot)
		{
			// Until a transfer 'A' entry has been seen this index stays 0, so any earlier 'D'
			// entries are tested against the first array entry's number.
			int applicationIndex = 0;
			for (int i = 0; i < prot.Length; i++)
			{
				if (prot[i].tag == 'L') // Physical link protocols
				{
					SetLinkProtocol(prot[i].data);
				}
				else if (prot[i].tag == 'A') // Application protocols
				{
					if (prot[i].data < 100) // Class Bi-directional
					{
						SetCommandProtocol(prot[i].data);
					}
					else // Transfer protocols
					{
						// Recorded even for transfer numbers that are not stored below, such as
						// the 400s or 101. The 'D' entries that follow then match none of the
						// ranges.
						applicationIndex = i;
						if (prot[i].data == 100) WaypointProtocol = prot[i].data;
						if (prot[i].data >= 200 && prot[i].data < 300) RouteProtocol = prot[i].data;
						if (prot[i].data >= 300 && prot[i].data < 400) TrackProtocol = prot[i].data;
						if (prot[i].data >= 500 && prot[i].data < 600) AlmanacProtocol = prot[i].data;
					}
				}
				else if (prot[i].tag == 'D') // Device-specific protocols
				{
					if (prot[applicationIndex].data == 100)
					{
						// Protocol 1: Waypoint data type
						WaypointDataProtocol = prot[i].data;
					}
					// Route data types are split by value: 200–209 is the header layout, 210–299
					// the link layout and 100–199 the waypoint layout.
					if (prot[applicationIndex].data >= 200 && prot[applicationIndex].data < 300)
					{
						// Protocol 2: Route with 106-108 protocol
						if (prot[i].data >= 200 && prot[i].data < 210) RouteHeaderProtocol = prot[i].data;
						if (prot[i].data >= 210 && prot[i].data < 300) RouteLinkProtocol = prot[i].data;
						if (prot[i].data >= 100 && prot[i].data < 200) RouteWaypointProtocol = prot[i].data;
					}
					// Track data types are split by value: 300–309 is the point layout and 310–399
					// the header layout.
					if (prot[applicationIndex].data >= 300 && prot[applicationIndex].data < 400)
					{
						// Protocol 3: Track log data type
						if (prot[i].data >= 300 && prot[i].data < 310) TrackPointProtocol = prot[i].data;
						if (prot[i].data >= 310 && prot[i].data < 400) TrackHeaderProtocol = prot[i].data;
					}
					if (prot[applicationIndex].data >= 500 && prot[applicationIndex].data < 600) // Protocol 5: Almanac data type
					{
						AlmanacDataProtocol = prot[i].data;
					}
				}
			}
		}
		#endregion
		#region Link Commands

		/// <summary>
		/// Runs the product query. It may abort a transfer first, then sends the product request
		/// and decodes the reply, then reads packets until the protocol array or extended product
		/// data arrives. The product reply holds a 16-bit product ID at byte 0, a signed 16-bit
		/// software version at byte 2 and NUL-separated descriptions from byte 4. It returns false
		/// only when the link fails to open or the first reply is not product data. A device that
		/// sends no protocol array still yields true, with protocolData null and the L001 packet
		/// IDs in place.
		/// </summary>
		private bool GetProductData(out Product_Data_Type productData, out Protocol_Data_Type[] protocolData)
		{
			productData = null;
			protocolData = null;

			if (!OpenLink())
				return false;

			// When the current table has a command packet ID, an abort is sent first so no
			// transfer is in progress when the request goes out. A zero ID skips this step.
			if (this.PacketID.Pid_Command_Data != 0)	// Ready to accept commands
				WriteLinkCommand(CommandID.Cmnd_Abort_Transfer);	// Must get ready first

			WriteLink((byte)L000.Pid_Product_Rqst, null);
			byte packetId; byte[] data;
			ReadLink(out packetId, out data);
			if (packetId != (byte)L000.Pid_Product_Data)
			{
				CloseLink();
				return false;
			}
			else
			{
				productData = new Product_Data_Type();
				productData.product_ID = BitConverter.ToUInt16(data, 0); 
				productData.software_version = BitConverter.ToInt16(data, 2);

				string temp = Encoding.ASCII.GetString(data, 4, data.Length - 4);
				// Splitting on every NUL means a trailing terminator produces an empty last
				// element. PresenceCheck only reads element 0.
				productData.descriptions = temp.Split(new char[] { '\0' });//Inline Split terminated Strings
			}

			// L001 packet IDs apply until the protocol array, read next, names a link protocol.
			SetLinkProtocol(01);                                     // Application layer packet ID for L001 link protocol    
			while (ReadLink(out packetId, out data))
			{
				if (packetId == (byte)L000.Pid_Ext_Product_Data)
					break;
				if (packetId == (byte)L000.Pid_Protocol_Array)
				{
					// Entries are read from consecutive 3-byte slices, so a 12-byte payload gives
					// 4 entries.
					int size = 3;
					int elements = data.Length;
					protocolData = new Protocol_Data_Type[elements / size];
					int index = 0;
					int count = 0;
					while (index < elements)
					{
						protocolData[count++] = ByteArrayToStructure<Protocol_Data_Type>(data, index);
						index += size;
					}

					SetProtocols(protocolData);
					break;
				}
			}

			CloseLink();
			return true;
		}

		/// <summary>
		/// Returns the serial number from the first four bytes of the reply. Returns 0 when the
		/// link fails or the reply has another packet ID.
		/// </summary>
		private UInt32 GetSerialNumber()
		{
			UInt32 serial = 0;
			if (!OpenLink())
				return 0;

			WriteLinkCommand(CommandID.Cmnd_Get_Serial_Number);
			byte[] data; byte packetId;
			ReadLink(out packetId, out data);
			CloseLink();

			if (packetId == this.PacketID.Pid_Serial_Number)
				serial = BitConverter.ToUInt32(data, 0);
			return serial;
		}

		/// <summary>
		/// Sends the power-off command without reading a reply. Unlike the other public calls, it
		/// sets the busy flag without checking it first.
		/// </summary>
		public void TurnOff()
		{
			isBusy = true;
			try
			{
				if (OpenLink())
				{
					WriteLinkCommand(CommandID.Cmnd_Turn_Off_Pwr);
					CloseLink();
				}
			}
			finally { isBusy = false; }
		}

		/// <summary>
		/// Requests the date and time and returns the raw reply bytes. Returns false when the link
		/// fails or the reply is not date/time data; in that case data still holds whatever
		/// ReadLink produced.
		/// </summary>
		private bool GetDateTime(out byte[] data)
		{
			data = null;
			if (!OpenLink())
				return false;

			WriteLinkCommand(CommandID.Cmnd_Transfer_Time);
			byte packetId; 
			ReadLink(out packetId, out data);
			CloseLink();

			if (packetId != this.PacketID.Pid_Date_Time_Data)
				return false;
			return true;
		}

		/// <summary>
		/// Same pattern as GetDateTime, using the position command and the position packet ID.
		/// </summary>
		private bool GetPosition(out byte[] data)
		{
			data = null;
			if (!OpenLink())
				return false;

			WriteLinkCommand(CommandID.Cmnd_Transfer_Posn);
			byte packetId; 
			ReadLink(out packetId, out data);
			CloseLink();

			if (packetId != this.PacketID.Pid_Position_Data)
				return false;
			return true;
		}

		#region Waypoints

		/// <summary>
		/// Converts one waypoint packet into an stWaypoint using the layout chosen by
		/// WaypointDataProtocol. Fixed-width text fields are decoded as ASCII and trimmed. Layouts
		/// 105, 106 and 108–110 carry their strings in a NUL-separated block that SplitStrings0
		/// splits. Symbols become enum names through Enum.GetName, which gives null for a value
		/// with no constant. An unknown layout number, including 0 when none was set, returns
		/// false, and the caller drops the packet.
		/// </summary>
		private bool DecodeWaypoint(out stWaypoint wpt, byte[] data)
		{
			wpt = new stWaypoint();
			switch (WaypointDataProtocol)
			{
				case  100:
					var wpt100 = this.ByteArrayToStructure<D100_Wpt_Type>(data, 0);
					wpt.ident = Encoding.ASCII.GetString(wpt100.ident).Trim();
					wpt.position = wpt100.posn;
					wpt.comment = Encoding.ASCII.GetString(wpt100.cmnt).Trim();
					break;
				case  101:
					var wpt101 = this.ByteArrayToStructure<D101_Wpt_Type>(data, 0);
					wpt.ident = Encoding.ASCII.GetString(wpt101.ident).Trim();
					wpt.position = wpt101.posn;
					wpt.comment = Encoding.ASCII.GetString(wpt101.cmnt).Trim();
					wpt.dist = wpt101.dst;
					wpt.symbol = Enum.GetName(typeof(Symbol), wpt101.smbl);
					break;
				case  102:
					var wpt102 = this.ByteArrayToStructure<D102_Wpt_Type>(data, 0);
					wpt.ident = Encoding.ASCII.GetString(wpt102.ident).Trim();
					wpt.position = wpt102.posn;
					wpt.comment = Encoding.ASCII.GetString(wpt102.cmnt).Trim();
					wpt.dist = wpt102.dst;
					wpt.symbol = Enum.GetName(typeof(Symbol), wpt102.smbl);
					break;
				case  103:
					var wpt103 = this.ByteArrayToStructure<D103_Wpt_Type>(data, 0);
					wpt.ident = Encoding.ASCII.GetString(wpt103.ident).Trim();
					wpt.position = wpt103.posn;
					wpt.comment = Encoding.ASCII.GetString(wpt103.cmnt).Trim();
					// Layouts 103 and 107 look symbols up in Symbol103; the other layouts use
					// Symbol.
					wpt.symbol = Enum.GetName(typeof(Symbol103), wpt103.smbl);
					wpt.dspl = wpt103.dspl;
					break;
				case  104:
					var wpt104 = this.ByteArrayToStructure<D104_Wpt_Type>(data, 0);
					wpt.ident = Encoding.ASCII.GetString(wpt104.ident).Trim();
					wpt.position = wpt104.posn;
					wpt.comment = Encoding.ASCII.GetString(wpt104.cmnt).Trim();
					wpt.dist = wpt104.dst;
					wpt.symbol = Enum.GetName(typeof(Symbol), wpt104.smbl);
					wpt.dspl = wpt104.dspl;
					break;
				case  105:
					var wpt105 = this.ByteArrayToStructure<D105_Wpt_Type>(data, 0);
					wpt.position = wpt105.posn;
					wpt.symbol = Enum.GetName(typeof(Symbol), wpt105.smbl);
					SplitStrings0(wpt105.ident, out wpt.ident);
					break;
				case  106:
					var wpt106 = this.ByteArrayToStructure<D106_Wpt_Type>(data, 0);
					wpt.wpt_class = wpt106.wpt_class;
					wpt.subclass = Encoding.ASCII.GetString(wpt106.subclass).Trim();
					wpt.position = wpt106.posn;
					wpt.symbol = Enum.GetName(typeof(Symbol), wpt106.smbl);
					SplitStrings0(wpt106.ident, out wpt.ident, out wpt.comment);
					break;
				case  107:
					var wpt107 = this.ByteArrayToStructure<D107_Wpt_Type>(data, 0);
					wpt.ident = Encoding.ASCII.GetString(wpt107.ident).Trim();
					wpt.position = wpt107.posn;
					wpt.comment = Encoding.ASCII.GetString(wpt107.cmnt).Trim();
					wpt.symbol = Enum.GetName(typeof(Symbol103), wpt107.smbl);
					wpt.dspl = wpt107.dspl;
					wpt.dist = wpt107.dst;
					wpt.color = Byte2Color(typeof(WptColor107), wpt107.color);
					break;
				case  108:
					var wpt108 = this.ByteArrayToStructure<D108_Wpt_Type>(data, 0);
					wpt.wpt_class = wpt108.wpt_class;
					wpt.color = Byte2Color(typeof(WptColor108), wpt108.color);
					wpt.dspl = wpt108.dspl;
					wpt.attr = wpt108.attr;
					wpt.symbol = Enum.GetName(typeof(Symbol), wpt108.smbl);
					wpt.subclass = Encoding.ASCII.GetString(wpt108.subclass).Trim();
					wpt.position = wpt108.posn;
					wpt.alt = wpt108.alt;
					wpt.dpth = wpt108.dpth;
					wpt.dist = wpt108.dist;
					wpt.state = Encoding.ASCII.GetString(wpt108.state).Trim();
					wpt.cc = Encoding.ASCII.GetString(wpt108.cc).Trim();
					SplitStrings0(wpt108.ident, out wpt.ident, out wpt.comment, out wpt.facility, out wpt.city, out wpt.addr, out wpt.cross_road);
					break;
				case  109:
					var wpt109 = this.ByteArrayToStructure<D109_Wpt_Type>(data, 0);
					wpt.wpt_class = wpt109.wpt_class;
					// The colour sits in the low five bits of dspl_color, so masking with 0x1F
					// drops the upper bits. Example: 0x6A gives 0x0A.
					wpt.color = Byte2Color(typeof(WptColor110), (byte)(wpt109.dspl_color & 0x1F));
					wpt.attr = wpt109.attr;
					wpt.symbol = Enum.GetName(typeof(Symbol), wpt109.smbl);
					wpt.subclass = Encoding.ASCII.GetString(wpt109.subclass).Trim();
					wpt.position = wpt109.posn;
					wpt.alt = wpt109.alt;
					wpt.dpth = wpt109.dpth;
					wpt.dist = wpt109.dist;
					wpt.state = Encoding.ASCII.GetString(wpt109.state).Trim();
					wpt.cc = Encoding.ASCII.GetString(wpt109.cc).Trim();
					SplitStrings0(wpt109.ident, out wpt.ident, out wpt.comment, out wpt.facility, out wpt.city, out wpt.addr, out wpt.cross_road);
					break;
				case 110:
					var wpt110 = this.ByteArrayToStructure<D110_Wpt_Type>(data, 0);
					wpt.wpt_class = wpt110.wpt_class;
					wpt.color = Byte2Color(typeof(WptColor110), (byte)(wpt110.dspl_color & 0x1F));
					wpt.attr = wpt110.attr;
					wpt.symbol = Enum.GetName(typeof(Symbol), wpt110.smbl);
					wpt.subclass = Encoding.ASCII.GetString(wpt110.subclass).Trim();
					wpt.position = wpt110.posn;
					wpt.alt = wpt110.alt;
					wpt.dpth = wpt110.dpth;
					wpt.dist = wpt110.dist;
					wpt.state = Encoding.ASCII.GetString(wpt110.state).Trim();
					wpt.cc = Encoding.ASCII.GetString(wpt110.cc).Trim();
					SplitStrings0(wpt110.ident, out wpt.ident, out wpt.comment, out wpt.facility, out wpt.city, out wpt.addr, out wpt.cross_road);
					break;
				case 120:
					var cat120 = this.ByteArrayToStructure<D120_Wpt_Cat_Type>(data, 0);
					wpt.ident = Encoding.ASCII.GetString(cat120.name).Trim();
					break;
				case 150:
					var wpt150 = this.ByteArrayToStructure<D150_Wpt_Type>(data, 0);
					wpt.ident = Encoding.ASCII.GetString(wpt150.ident).Trim();
					wpt.cc = Encoding.ASCII.GetString(wpt150.cc).Trim();
					wpt.wpt_class = wpt150.wpt_class;
					wpt.position = wpt150.posn;
					wpt.alt = wpt150.alt;
					wpt.city = Encoding.ASCII.GetString(wpt150.city).Trim();
					wpt.state = Encoding.ASCII.GetString(wpt150.state).Trim();
					wpt.facility = Encoding.ASCII.GetString(wpt150.name).Trim();
					wpt.comment = Encoding.ASCII.GetString(wpt150.cmnt).Trim();
					break;
				// Layouts 151 and 152 are both decoded with the D151 structure; EncodeWaypoint
				// writes them with separate structures.
				case 151: // 'A100'
				case 152: // 'A100'
					var wpt151 = this.ByteArrayToStructure<D151_Wpt_Type>(data, 0);
					wpt.ident = Encoding.ASCII.GetString(wpt151.ident).Trim();
					wpt.position = wpt151.posn;
					wpt.comment = Encoding.ASCII.GetString(wpt151.cmnt).Trim();
					wpt.dist = wpt151.dst;
					wpt.facility = Encoding.ASCII.GetString(wpt151.name).Trim();
					wpt.city = Encoding.ASCII.GetString(wpt151.city).Trim();
					wpt.state = Encoding.ASCII.GetString(wpt151.state).Trim();
					wpt.alt = wpt151.alt;
					wpt.cc = Encoding.ASCII.GetString(wpt151.cc).Trim();
					wpt.wpt_class = wpt151.wpt_class;
					break;
				case 154:
					var wpt154 = this.ByteArrayToStructure<D154_Wpt_Type>(data, 0);
					wpt.ident = Encoding.ASCII.GetString(wpt154.ident).Trim();
					wpt.position = wpt154.posn;
					wpt.comment = Encoding.ASCII.GetString(wpt154.cmnt).Trim();
					wpt.dist = wpt154.dst;
					wpt.facility = Encoding.ASCII.GetString(wpt154.name).Trim();
					wpt.city = Encoding.ASCII.GetString(wpt154.city).Trim();
					wpt.state = Encoding.ASCII.GetString(wpt154.state).Trim();
					wpt.alt = wpt154.alt;
					wpt.cc = Encoding.ASCII.GetString(wpt154.cc).Trim();
					wpt.wpt_class = wpt154.wpt_class;
					wpt.symbol = Enum.GetName(typeof(Symbol), wpt154.smbl);
					break;
				case 155:
					var wpt155 = this.ByteArrayToStructure<D155_Wpt_Type>(data, 0);
					wpt.ident = Encoding.ASCII.GetString(wpt155.ident).Trim();
					wpt.position = wpt155.posn;
					wpt.comment = Encoding.ASCII.GetString(wpt155.cmnt).Trim();
					wpt.dist = wpt155.dst;
					wpt.facility = Encoding.ASCII.GetString(wpt155.name).Trim();
					wpt.city = Encoding.ASCII.GetString(wpt155.city).Trim();
					wpt.state = Encoding.ASCII.GetString(wpt155.state).Trim();
					wpt.alt = wpt155.alt;
					wpt.cc = Encoding.ASCII.GetString(wpt155.cc).Trim();
					wpt.wpt_class = wpt155.wpt_class;
					wpt.symbol = Enum.GetName(typeof(Symbol), wpt155.smbl);
					wpt.dspl = wpt155.dspl;
					break;
				default:
					return false;
			}
			return true;
		}

		/// <summary>
		/// Builds the packet bytes for one waypoint in the layout chosen by WaypointDataProtocol,
		/// filling the fields stWaypoint lacks with fixed values. Returns null for any other layout
		/// number, and WriteWaypoints then skips that waypoint. A symbol name that fails the enum
		/// check falls back to wpt_dot, or to 18 for the Symbol103 layouts.
		/// </summary>
		private byte[] EncodeWaypoint(stWaypoint wpt)
		{
			byte[] data = null;

			switch (WaypointDataProtocol)
			{
				case 100:
					var wpt100 = new D100_Wpt_Type();
					wpt100.ident = String2Bytes(wpt.ident, 6);
					wpt100.posn = wpt.position;
					wpt100.unused = 0;
					wpt100.cmnt = String2Bytes(wpt.comment, 40);
					data = this.StructureToByteArray(wpt100);
					break;
				case 101:
					var wpt101 = new D101_Wpt_Type();
					wpt101.ident = String2Bytes(wpt.ident, 6);
					wpt101.posn = wpt.position;
					wpt101.unused = 0;
					wpt101.cmnt = String2Bytes(wpt.comment, 40);
					wpt101.dst = 1.0E+25F;
					// Enum.IsDefined is case-sensitive, so this check passes only when the
					// lower-cased name exactly matches a constant; Parse then ignores case.
					if (Enum.IsDefined(typeof(Symbol), wpt.symbol.ToLower()))
						wpt101.smbl = (byte)(int)Enum.Parse(typeof(Symbol), wpt.symbol, true);
					else
						wpt101.smbl = (byte)Symbol.wpt_dot;
					data = this.StructureToByteArray(wpt101);
					break;
				case 102:
					var wpt102 = new D102_Wpt_Type();
					wpt102.ident = String2Bytes(wpt.ident, 6);
					wpt102.posn = wpt.position;
					wpt102.unused = 0;
					wpt102.cmnt = String2Bytes(wpt.comment, 40);
					wpt102.dst = 1.0E+25F;
					if (Enum.IsDefined(typeof(Symbol), wpt.symbol.ToLower()))
						wpt102.smbl = (ushort)(int)Enum.Parse(typeof(Symbol), wpt.symbol, true);
					else
						wpt102.smbl = (ushort)Symbol.wpt_dot;
					data = this.StructureToByteArray(wpt102);
					break;
				case 103:
					var wpt103 = new D103_Wpt_Type();
					wpt103.ident = String2Bytes(wpt.ident, 6);
					wpt103.posn = wpt.position;
					wpt103.unused = 0;
					wpt103.cmnt = String2Bytes(wpt.comment, 40);
					if (Enum.IsDefined(typeof(Symbol103), wpt.symbol.ToLower()))
						wpt103.smbl = (byte)(int)Enum.Parse(typeof(Symbol103), wpt.symbol, true);
					else
						wpt103.smbl = 18;
					wpt103.dspl = 0;
					data = this.StructureToByteArray(wpt103);
					break;
				case 104:
					var wpt104 = new D104_Wpt_Type();
					wpt104.ident = String2Bytes(wpt.ident, 6);
					wpt104.posn = wpt.position;
					wpt104.unused = 0;
					wpt104.cmnt = String2Bytes(wpt.comment, 40);
					wpt104.dst = 1.0E+25F;
					if (Enum.IsDefined(typeof(Symbol), wpt.symbol.ToLower()))
						wpt104.smbl = (ushort)(int)Enum.Parse(typeof(Symbol), wpt.symbol, true);
					else
						wpt104.smbl = (ushort)Symbol.wpt_dot;
					wpt104.dspl = 3;
					data = this.StructureToByteArray(wpt104);
					break;
				case 105:
					var wpt105 = new D105_Wpt_Type();
					wpt105.posn = wpt.position;
					if (Enum.IsDefined(typeof(Symbol), wpt.symbol.ToLower()))
						wpt105.smbl = (ushort)(int)Enum.Parse(typeof(Symbol), wpt.symbol, true);
					else
						wpt105.smbl = (ushort)Symbol.wpt_dot;
					// Variable-length layout: the string block is padded to the 256 bytes the
					// structure marshals, and after marshalling the packet is cut back. Example:
					// the block for "HOME" is 5 bytes, so 251 bytes come off the end. Because the
					// cut comes from the end of the buffer, it removes only string padding when
					// this block is the structure's final field.
					wpt105.ident = MergeStrings(wpt.ident);
					int len = wpt105.ident.Length;
					Array.Resize(ref wpt105.ident, 256);
					data = this.StructureToByteArray(wpt105);
					Array.Resize(ref data, data.Length - (256 - len));
					break;
				case 106:
					var wpt106 = new D106_Wpt_Type();
					wpt106.wpt_class = 0;
					wpt106.subclass = new byte[13];
					wpt106.posn = wpt.position;
					if (Enum.IsDefined(typeof(Symbol), wpt.symbol.ToLower()))
						wpt106.smbl = (ushort)(int)Enum.Parse(typeof(Symbol), wpt.symbol, true);
					else
						wpt106.smbl = (ushort)Symbol.wpt_dot;
					// Two-entry block of ident plus an empty comment slot, so the block ends in
					// two zeros; for "HOME" it is 6 bytes.
					wpt106.ident = MergeStrings(wpt.ident, null);
					len = wpt106.ident.Length;
					Array.Resize(ref wpt106.ident, 256);
					data = this.StructureToByteArray(wpt106);
					Array.Resize(ref data, data.Length - (256 - len));
					break;
				case 107:
					var wpt107 = new D107_Wpt_Type();
					wpt107.ident = String2Bytes(wpt.ident, 6);
					wpt107.posn = wpt.position;
					wpt107.unused = 0;
					wpt107.cmnt = String2Bytes(wpt.comment, 40);
					if (Enum.IsDefined(typeof(Symbol103), wpt.symbol.ToLower()))
						wpt107.smbl = (byte)(int)Enum.Parse(typeof(Symbol103), wpt.symbol, true);
					else
						wpt107.smbl = 18;
					wpt107.dspl = 0;
					wpt107.dst = 1.0E+25F;
					wpt107.color = Color2Byte(typeof(WptColor107), wpt.color);
					data = this.StructureToByteArray(wpt107);
					break;
				case 108:
					var wpt108 = new D108_Wpt_Type();
					wpt108.wpt_class = 0;
					wpt108.color = Color2Byte(typeof(WptColor108), wpt.color);
					wpt108.dspl = 0;
					wpt108.attr = 0x60;
					if (Enum.IsDefined(typeof(Symbol), wpt.symbol.ToLower()))
						wpt108.smbl = (ushort)(int)Enum.Parse(typeof(Symbol), wpt.symbol, true);
					else
						wpt108.smbl = (ushort)Symbol.wpt_dot;
					wpt108.subclass = new byte[] { 0, 0, 0, 0, 0, 0, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
					wpt108.posn = wpt.position;
					wpt108.alt = wpt.alt;
					wpt108.dpth = 1.0E+25F;
					wpt108.dist = 1.0E+25F;
					wpt108.state = String2Bytes(wpt.state, 2);
					wpt108.cc = String2Bytes(wpt.cc, 2);
					// Six-entry block in the order SplitStrings0 reads it back: ident, comment,
					// then four empty slots for facility, city, address and cross road.
					wpt108.ident = MergeStrings(wpt.ident, wpt.comment, null, null, null, null);
					len = wpt108.ident.Length;
					Array.Resize(ref wpt108.ident, 256);
					data = this.StructureToByteArray(wpt108);
					Array.Resize(ref data, data.Length - (256 - len));
					break;
				case 109:
					var wpt109 = new D109_Wpt_Type();
					wpt109.dtyp = 1;
					wpt109.wpt_class = 0;
					// The colour index is kept to the low five bits of dspl_color, matching the
					// mask DecodeWaypoint applies.
					wpt109.dspl_color = (byte)(Color2Byte(typeof(WptColor110), wpt.color) & 0x1F);
					if (wpt109.dspl_color == 255)
						wpt109.dspl_color = 31;
					wpt109.attr = 64 + 0x20 + 0x10;
					if (Enum.IsDefined(typeof(Symbol), wpt.symbol.ToLower()))
						wpt109.smbl = (ushort)(int)Enum.Parse(typeof(Symbol), wpt.symbol, true);
					else
						wpt109.smbl = (ushort)Symbol.wpt_dot;
					wpt109.subclass = new byte[] { 0, 0, 0, 0, 0, 0, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
					wpt109.posn = wpt.position;
					wpt109.alt = wpt.alt;
					wpt109.dpth = 1.0E+25F;
					wpt109.dist = 1.0E+25F;
					wpt109.state = String2Bytes(wpt.state, 2);
					wpt109.cc = String2Bytes(wpt.cc, 2);
					wpt109.ete = 0xFFFFFFFF;
					wpt109.ident = MergeStrings(wpt.ident, wpt.comment, null, null, null, null);
					len = wpt109.ident.Length;
					Array.Resize(ref wpt109.ident, 256);
					data = this.StructureToByteArray(wpt109);
					Array.Resize(ref data, data.Length - (256 - len));
					break;
				case 110:
					var wpt110 = new D110_Wpt_Type();
					wpt110.dtyp = 1;
					wpt110.wpt_class = 0;
					wpt110.dspl_color = (byte)(Color2Byte(typeof(WptColor110), wpt.color) & 0x1F);
					wpt110.attr = 64 + 0x20 + 0x20;
					if (Enum.IsDefined(typeof(Symbol), wpt.symbol.ToLower()))
						wpt110.smbl = (ushort)(int)Enum.Parse(typeof(Symbol), wpt.symbol, true);
					else
						wpt110.smbl = (ushort)Symbol.wpt_dot;
					wpt110.subclass = new byte[] { 0, 0, 0, 0, 0, 0, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
					wpt110.posn = wpt.position;
					wpt110.alt = wpt.alt;
					wpt110.dpth = 1.0E+25F;
					wpt110.dist = 1.0E+25F;
					wpt110.state = String2Bytes(wpt.state, 2);
					wpt110.cc = String2Bytes(wpt.cc, 2);
					wpt110.ete = 0xFFFFFFFF;
					wpt110.temp = 1.0E+25F;
					wpt110.time = 0xFFFFFFFF;
					wpt110.wpt_cat = 0;
					wpt110.ident = MergeStrings(wpt.ident, wpt.comment, null, null, null, null);
					len = wpt110.ident.Length;
					Array.Resize(ref wpt110.ident, 256);
					data = this.StructureToByteArray(wpt110);
					Array.Resize(ref data, data.Length - (256 - len));
					break;
				case 120:
					var cat120 = new D120_Wpt_Cat_Type();
					cat120.name = String2Bytes(wpt.ident, 17);
					data = this.StructureToByteArray(cat120);
					break;
				case 150:
					var wpt150 = new D150_Wpt_Type();
					wpt150.ident = String2Bytes(wpt.ident, 6);
					wpt150.cc = String2Bytes(wpt.cc, 2);
					wpt150.wpt_class = 4; // PBN USER (0->A100/Wpt)
					wpt150.posn = wpt.position;
					wpt150.alt = (Int16)wpt.alt;
					wpt150.city = String2Bytes(wpt.city, 24);
					wpt150.state = String2Bytes(wpt.state, 2);
					wpt150.name = String2Bytes(wpt.facility, 30);
					wpt150.cmnt = String2Bytes(wpt.comment, 40);
					data = this.StructureToByteArray(wpt150);
					break;
				case 151: // 'A100'
					var wpt151 = new D151_Wpt_Type();
					wpt151.ident = String2Bytes(wpt.ident, 6);
					wpt151.posn = wpt.position;
					wpt151.unused = 0;
					wpt151.cmnt = String2Bytes(wpt.comment, 40);
					wpt151.dst = 1.0E+25F;
					wpt151.name = String2Bytes(wpt.facility, 30);
					wpt151.city = String2Bytes(wpt.city, 24);
					wpt151.state = String2Bytes(wpt.state, 2);
					wpt151.alt = (Int16)wpt.alt;
					wpt151.cc = String2Bytes(wpt.cc, 2);
					wpt151.unused2 = 0;
					wpt151.wpt_class = 2;
					data = this.StructureToByteArray(wpt151);
					break;
				case 152: // 'A100'
					var wpt152 = new D152_Wpt_Type();
					wpt152.ident = String2Bytes(wpt.ident, 6);
					wpt152.posn = wpt.position;
					wpt152.unused = 0;
					wpt152.cmnt = String2Bytes(wpt.comment, 40);
					wpt152.dst = 1.0E+25F;
					wpt152.name = String2Bytes(wpt.facility, 30);
					wpt152.city = String2Bytes(wpt.city, 24);
					wpt152.state = String2Bytes(wpt.state, 2);
					wpt152.alt = (Int16)wpt.alt;
					wpt152.cc = String2Bytes(wpt.cc, 2);
					wpt152.unused2 = 0;
					wpt152.wpt_class = 4; //PBN USER (0->A100/Wpt)
					data = this.StructureToByteArray(wpt152);
					break;
				case 154:
					var wpt154 = new D154_Wpt_Type();
					wpt154.ident = String2Bytes(wpt.ident, 6);
					wpt154.posn = wpt.position;
					wpt154.unused = 0;
					wpt154.cmnt = String2Bytes(wpt.comment, 40);
					wpt154.dst = 1.0E+25F;
					wpt154.name = String2Bytes(wpt.facility, 30);
					wpt154.city = String2Bytes(wpt.city, 24);
					wpt154.state = String2Bytes(wpt.state, 2);
					wpt154.alt = (Int16)wpt.alt;
					wpt154.cc = String2Bytes(wpt.cc, 2);
					wpt154.unused2 = 0;
					wpt154.wpt_class = 4; //PBN USER (0->A100/Wpt)
					if (Enum.IsDefined(typeof(Symbol), wpt.symbol.ToLower()))
						wpt154.smbl = (ushort)(int)Enum.Parse(typeof(Symbol), wpt.symbol, true);
					else
						wpt154.smbl = (ushort)Symbol.wpt_dot;
					data = this.StructureToByteArray(wpt154);
					break;
				case 155:
					var wpt155 = new D155_Wpt_Type();
					wpt155.ident = String2Bytes(wpt.ident, 6);
					wpt155.posn = wpt.position;
					wpt155.unused = 0;
					wpt155.cmnt = String2Bytes(wpt.comment, 40);
					wpt155.dst = 1.0E+25F;
					wpt155.name = String2Bytes(wpt.facility, 30);
					wpt155.city = String2Bytes(wpt.city, 24);
					wpt155.state = String2Bytes(wpt.state, 2);
					wpt155.alt = (Int16)wpt.alt;
					wpt155.cc = String2Bytes(wpt.cc, 2);
					wpt155.unused2 = 0;
					wpt155.wpt_class = 4; //PBN USER (0->A100/Wpt)
					if (Enum.IsDefined(typeof(Symbol), wpt.symbol.ToLower()))
						wpt155.smbl = (ushort)(int)Enum.Parse(typeof(Symbol), wpt.symbol, true);
					else
						wpt155.smbl = (ushort)Symbol.wpt_dot;
					wpt155.dspl = 3;
					data = this.StructureToByteArray(wpt155);
					break;
			}
			return data;
		}

		/// <summary>
		/// Downloads waypoints. It aborts any running transfer and sends the waypoint transfer
		/// command. It then reads a records packet whose first two bytes give the count, reads that
		/// many packets, and makes one more read that must be the transfer-complete packet. Only
		/// waypoint-data packets that DecodeWaypoint accepts are kept, and the array is shrunk to
		/// those.
		/// </summary>
		private bool GetWaypoints(out stWaypoint[] wpt)
		{
			wpt = null;
			if (!OpenLink())
				return false;
			WriteLinkCommand(CommandID.Cmnd_Abort_Transfer);
			// get waypoint count first
			WriteLinkCommand(CommandID.Cmnd_Transfer_Wpt);
			byte packetId; byte[] data;
			ReadLink(out packetId, out data);
			if (packetId != this.PacketID.Pid_Records)
			{
				CloseLink();
				return false;
			}
			int count = BitConverter.ToUInt16(data, 0);
			wpt = new stWaypoint[count];
			int index = 0;
			for (int i = 0; i < count; i++)
			{
				// Closing the wait dialog is the cancel signal: an abort is sent, the loop ends,
				// and the completion check below still runs.
				if (!FormWait.IsClosed)
					FormWait.Message = string.Format("reading waypoint {0} of {1}", i + 1, count);
				else
				{
					WriteLinkCommand(CommandID.Cmnd_Abort_Transfer);
					break;
				}

				ReadLink(out packetId, out data);
				if (packetId == this.PacketID.Pid_Wpt_Data)
				{
					if (DecodeWaypoint(out wpt[index], data))
						index++;
				}
			}
			// Trims the slots left by skipped packets or an early stop. Example: 10 announced and
			// 8 decoded gives an array of 8.
			Array.Resize(ref wpt, index);

			// The packet after the records must be transfer-complete. Any other ID makes the read
			// report failure even though wpt holds data, and the public GetWaypoints then returns
			// null.
			ReadLink(out packetId, out data);
			CloseLink();

			if (packetId != this.PacketID.Pid_Xfer_Cmplt)
				return false;

			return true;
		}

		/// <summary>
		/// Uploads waypoints. It aborts, sends a records packet with the array length as a 16-bit
		/// count, sends one waypoint-data packet per encodable waypoint, and ends with a
		/// transfer-complete packet. A failed write or a closed dialog stops the loop, but the
		/// completion packet is still sent. The method returns true whenever the link opened.
		/// </summary>
		private bool WriteWaypoints(stWaypoint[] waypoints)
		{
			if (!OpenLink())
				return false;
			WriteLinkCommand(CommandID.Cmnd_Abort_Transfer);

			WriteLink(this.PacketID.Pid_Records, BitConverter.GetBytes((ushort)waypoints.Length));

			for (int i = 0; i < waypoints.Length; i++)
			{
				if (!FormWait.IsClosed)
					FormWait.Message = string.Format("writing waypoint {0} of {1}", i + 1, waypoints.Length);
				else
				{
					WriteLinkCommand(CommandID.Cmnd_Abort_Transfer);
					break;
				}

				byte[] data = EncodeWaypoint(waypoints[i]);
				// Waypoints that EncodeWaypoint cannot produce are skipped, although the count
				// already sent includes them.
				if (data != null && data.Length > 0)
				{
					if (!WriteLink(this.PacketID.Pid_Wpt_Data, data))
						break;
				}
			}
			// The data of the completion packet is the waypoint transfer command ID, turned into
			// bytes by BitConverter.
			WriteLink(this.PacketID.Pid_Xfer_Cmplt, BitConverter.GetBytes(CommandID.Cmnd_Transfer_Wpt));
			CloseLink();
			return true;
		}
		#endregion

		#region Tracks
		/// <summary>
		/// Downloads tracks. It aborts, enables high speed, sends the track transfer command and
		/// reads the records count. It then reads that many packets, which mix headers and points.
		/// A header packet starts a new stTrack that is added to the list, and each point packet is
		/// appended to the current track using the layout chosen by TrackPointProtocol. A failed
		/// read closes the link and returns false; otherwise the final packet must be
		/// transfer-complete.
		/// </summary>
		private bool GetTracks(out List<stTrack> tracks)
		{
			tracks = null;
			if (!OpenLink())
				return false;
			bool rs = WriteLinkCommand(CommandID.Cmnd_Abort_Transfer);

			// Called after the abort and before the transfer command; the base implementation does
			// nothing.
			HighSpeed(true);
			// get track count first
			rs = WriteLinkCommand(CommandID.Cmnd_Transfer_Trk);
			byte packetId; byte[] data;
			rs = ReadLink(out packetId, out data);

			if (packetId != this.PacketID.Pid_Records)
			{
				CloseLink();
				return false;
			}

			int count = BitConverter.ToUInt16(data, 0);
			tracks = new List<stTrack>();
			stTrack track = new stTrack();
			for (int i = 0; i < count; i++)
			{
				if (!FormWait.IsClosed)
					FormWait.Message = string.Format("reading track point {0} of {1}", i + 1, count);
				else
				{
					rs = WriteLinkCommand(CommandID.Cmnd_Abort_Transfer);
					break;
				}

				rs = ReadLink(out packetId, out data);
				if (!rs)
				{
					CloseLink(); return false;
				}

				// Under track protocol 300 the first packet also starts a track. When
				// TrackHeaderProtocol matches no case, the header switch does nothing. Because the
				// point check below is a separate if, the same packet is still read as a point.
				if (packetId == this.PacketID.Pid_Trk_Hdr || (i == 0 && TrackProtocol == 300))
				{
					track = new stTrack();
					track.points = new List<stTrackPoint>();
					tracks.Add(track);
					switch (TrackHeaderProtocol)
					{
						case 310:
							var trk310 = this.ByteArrayToStructure<D310_Trk_Hdr_Type>(data, 0);
							track.visible = trk310.dspl;
							track.color = Byte2Color(typeof(WptColor108), trk310.color);
							SplitStrings0(trk310.ident, out track.ident);
							break;
						case 311:
							var trk311 = this.ByteArrayToStructure<D311_Trk_Hdr_Type>(data, 0);
							track.visible = true;
							track.color = Color.Black;
							track.ident = trk311.index.ToString();
							break;
						case 312:
							var trk312 = this.ByteArrayToStructure<D312_Trk_Hdr_Type>(data, 0);
							track.visible = trk312.dspl;
							track.color = Byte2Color(typeof(TrkColor312), trk312.color);
							SplitStrings0(trk312.ident, out track.ident);
							break;
					}
				}
				// Each point is added to whichever track was started last.
				if (packetId == this.PacketID.Pid_Trk_Data)
				{
					switch (TrackPointProtocol)
					{
						case 300:
							var trkp300 = this.ByteArrayToStructure<D300_Trk_Point_Type>(data, 0);
							var tp300 = new stTrackPoint();
							tp300.position = trkp300.posn;
							tp300.time = trkp300.time;
							tp300.new_segment = trkp300.new_trk;
							track.points.Add(tp300);
							break;
						case 301:
							var trkp301 = this.ByteArrayToStructure<D301_Trk_Point_Type>(data, 0);
							var tp301 = new stTrackPoint();
							tp301.position = trkp301.posn;
							tp301.time = trkp301.time;
							tp301.alt = trkp301.alt;
							tp301.depth = trkp301.dpth;
							tp301.new_segment = trkp301.new_trk;
							track.points.Add(tp301);
							break;
						case 302:
							var trkp302 = this.ByteArrayToStructure<D302_Trk_Point_Type>(data, 0);
							var tp302 = new stTrackPoint();
							tp302.position = trkp302.posn;
							tp302.time = trkp302.time;
							tp302.alt = trkp302.alt;
							tp302.depth = trkp302.dpth;
							tp302.new_segment = trkp302.new_trk;
							track.points.Add(tp302);
							break;
						case 303:
							var trkp303 = this.ByteArrayToStructure<D303_Trk_Point_Type>(data, 0);
							var tp303 = new stTrackPoint();
							tp303.position = trkp303.posn;
							tp303.time = trkp303.time;
							tp303.alt = trkp303.alt;
							// Layouts 303 and 304 carry no segment flag, so new_segment is false
							// for them.
							tp303.new_segment = false;
							track.points.Add(tp303);
							break;
						case 304:
							var trkp304 = this.ByteArrayToStructure<D304_Trk_Point_Type>(data, 0);
							var tp304 = new stTrackPoint();
							tp304.position = trkp304.posn;
							tp304.time = trkp304.time;
							tp304.alt = trkp304.alt;
							tp304.new_segment = false;
							track.points.Add(tp304);
							break;
					}
				}
			}

			rs = ReadLink(out packetId, out data);
			CloseLink();

			if (packetId != this.PacketID.Pid_Xfer_Cmplt)
				return false;

			return true;
		}

		/// <summary>
		/// Uploads tracks. It aborts, enables high speed and sends a records count. Then, for each
		/// track, it sends a header packet when the header layout is 310, 311 or 312, followed by
		/// the track's points. It ends with a transfer-complete packet carrying the track transfer
		/// command ID, and returns true whenever the link opened.
		/// </summary>
		private bool WriteTracks(List<stTrack> tracks)
		{
			if (!OpenLink())
				return false;

			WriteLinkCommand(CommandID.Cmnd_Abort_Transfer);
			HighSpeed(true);
			// The announced count includes one header per track only when the header layout number
			// is 310 or more. Example: tracks of 5 and 3 points give 10 with layout 310 and 8 with
			// layout 0.
			int max = TrackHeaderProtocol < 310 ? 0 : tracks.Count;
			foreach (var track in tracks)
				max += track.points.Count;

			WriteLink(this.PacketID.Pid_Records, BitConverter.GetBytes((ushort)max));
			int count = 0;
			for (int i = 0; i < tracks.Count; i++)
			{
				// Checked once per track. A cancel inside the point loop sends an abort and leaves
				// only that inner loop; this check then ends the outer loop at the next track.
				if (FormWait.IsClosed)
					break;
				FormWait.Message = string.Format("writing track {0}, point {1} of {2}", i + 1, count + 1, max);

				var track = tracks[i];
				switch (TrackHeaderProtocol)
				{
					case 310:
						var trk310 = new D310_Trk_Hdr_Type();
						trk310.dspl = track.visible;
						trk310.color = Color2Byte(typeof(WptColor108), track.color);
						// The name is written as its ASCII bytes plus one 0, padded to the 51
						// bytes the structure marshals, and the packet is cut back to keep len + 1
						// name bytes. Example: "Run" keeps 4 bytes and trims 47.
						trk310.ident = Encoding.ASCII.GetBytes(track.ident);
						int len = trk310.ident.Length;
						Array.Resize(ref trk310.ident, 51);
						trk310.ident[len] = 0;
						byte[] data = this.StructureToByteArray(trk310);
						Array.Resize(ref data, data.Length - (51 - (len + 1)));
						WriteLink(this.PacketID.Pid_Trk_Hdr, data);
						count++;
						break;
					case 311:
						var trk311 = new D311_Trk_Hdr_Type();
						// Layout 311 carries only the track's position in the list, as its index.
						trk311.index = (UInt16)i;
						WriteLink(this.PacketID.Pid_Trk_Hdr, this.StructureToByteArray(trk311));
						count++;
						break;
					case 312:
						var trk312 = new D312_Trk_Hdr_Type();
						trk312.dspl = track.visible;
						trk312.color = Color2Byte(typeof(TrkColor312), track.color);
						trk312.ident = Encoding.ASCII.GetBytes(track.ident);
						len = trk312.ident.Length;
						Array.Resize(ref trk312.ident, 51);
						trk312.ident[len] = 0;
						data = this.StructureToByteArray(trk312);
						Array.Resize(ref data, data.Length - (51 - (len + 1)));
						WriteLink(this.PacketID.Pid_Trk_Hdr, data);
						count++;
						break;
				}
				foreach (var trkp in track.points)
				{
					// count runs across all tracks and includes header packets, so the progress
					// text counts toward the same total as max.
					count++;
					if (!FormWait.IsClosed)
						FormWait.Message = string.Format("writing track {0}, point {1} of {2}", i + 1, count, max);
					else
					{
						WriteLinkCommand(CommandID.Cmnd_Abort_Transfer);
						break;
					}
					switch (TrackPointProtocol)
					{
						case 300:
							var trkp300 = new D300_Trk_Point_Type();
							trkp300.posn = trkp.position;
							trkp300.time = trkp.time;
							trkp300.new_trk = trkp.new_segment;
							WriteLink(this.PacketID.Pid_Trk_Data, this.StructureToByteArray(trkp300));
							break;
						case 301:
							var trkp301 = new D301_Trk_Point_Type();
							trkp301.posn = trkp.position;
							trkp301.time = trkp.time;
							trkp301.alt = trkp.alt;
							// Fields that have no source in stTrackPoint are written as fixed
							// values.
							trkp301.dpth = 1.0E+25F;
							trkp301.new_trk = trkp.new_segment;
							WriteLink(this.PacketID.Pid_Trk_Data, this.StructureToByteArray(trkp301));
							break;
						case 302:
							var trkp302 = new D302_Trk_Point_Type();
							trkp302.posn = trkp.position;
							trkp302.time = trkp.time;
							trkp302.alt = trkp.alt;
							trkp302.dpth = 1.0E+25F;
							trkp302.temp = 1.0E+25F;
							trkp302.new_trk = trkp.new_segment;
							WriteLink(this.PacketID.Pid_Trk_Data, this.StructureToByteArray(trkp302));
							break;
						case 303:
							var trkp303 = new D303_Trk_Point_Type();
							trkp303.posn = trkp.position;
							trkp303.time = trkp.time;
							trkp303.alt = trkp.alt;
							trkp303.heart_rate = 0;
							WriteLink(this.PacketID.Pid_Trk_Data, this.StructureToByteArray(trkp303));
							break;
						case 304:
							var trkp304 = new D304_Trk_Point_Type();
							trkp304.posn = trkp.position;
							trkp304.time = trkp.time;
							trkp304.alt = trkp.alt;
							trkp304.distance = 1.0E+25F;
							trkp304.heart_rate = 0;
							trkp304.cadence = 0xFF;
							trkp304.sensor = false;
							WriteLink(this.PacketID.Pid_Trk_Data, this.StructureToByteArray(trkp304));
							break;
					}
				}
			}
			WriteLink(this.PacketID.Pid_Xfer_Cmplt, BitConverter.GetBytes(CommandID.Cmnd_Transfer_Trk));
			CloseLink();
			return true;
		}

		#endregion

		#endregion

		#endregion
	}
}
