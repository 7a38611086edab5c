using System;
using System.Drawing;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;

namespace GarminDevice
{
	internal abstract class GarminProtocol
	{
		#region Fields

		private bool isBusy;
		private Product_Data_Type PrData;

		#region Link Protocol

		protected stPacketID PacketID;
		protected stCommandID CommandID;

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

		public GarminProtocol(string name)
		{
		}

		#endregion

		#region Private Functions

		#region Abstract Functions
		protected abstract bool OpenLink();
		protected abstract void CloseLink();
		protected abstract bool WriteLink(byte PacketID, byte[] data);
		protected abstract bool WriteLinkCommand(UInt16 command);
		protected abstract bool ReadLink(out byte PacketID, out byte[] data);
		#endregion

		#region Conversion Functions
		private T ByteArrayToStructure<T>(byte[] bytes, int offset) //Convert Bytes to Struct
		{
			int size = Marshal.SizeOf(typeof(T));
			if (offset < 0 || offset > bytes.Length)
				throw new ArgumentOutOfRangeException("offset");
			if (bytes.Length - offset < size)
			{
				// shorter packets (variable-length records) are zero-padded to the full structure size
				byte[] padded = new byte[size];
				Array.Copy(bytes, offset, padded, 0, bytes.Length - offset);
				bytes = padded;
				offset = 0;
			}

			GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
			var ret = (T)Marshal.PtrToStructure(Marshal.UnsafeAddrOfPinnedArrayElement(bytes, offset), typeof(T));
			handle.Free();
			return ret;
		}

		private byte[] StructureToByteArray<T>(T data) //Convert Struct to bytes
		{
			int rawsize = Marshal.SizeOf(typeof(T));
			byte[] rawdatas = new byte[rawsize];

			GCHandle handle = GCHandle.Alloc(rawdatas, GCHandleType.Pinned);
			Marshal.StructureToPtr(data, handle.AddrOfPinnedObject(), true);
			handle.Free();
			return rawdatas;
		}

		private void SplitStrings0(byte[] data, out string val1)
		{
			string[] val = SplitStrings0(data, 1);
			val1 = val[0];
		}

		private void SplitStrings0(byte[] data, out string val1, out string val2)
		{
			string[] val = SplitStrings0(data, 2);
			val1 = val[0];
			val2 = val.Length > 1 ? val[1] : null;
		}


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

		private string[] SplitStrings0(byte[] data, int count)
		{
			string temp = Encoding.ASCII.GetString(data);
			return temp.Split(new char[] { '\0' }, count + 1);//Inline Split terminated Strings
		}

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
				merge[count - 1] = 0;
			}

			Array.Resize(ref merge, count);
			return merge;
		}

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
			Array.Clear(data, count, size - count);
			return data;
		}

		private Color Byte2Color(Type enumColor, byte value)
		{
			// get enum name (byte value must correspond with order of Enum constants)
			string name = Enum.GetName(enumColor, value);
			if (string.IsNullOrEmpty(name) || name == "Default")
				return Color.Empty;

			Color color = Color.FromName(name);
			return color;
		}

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
		public static DateTime ConvertTime(UInt32 value)
		{
			if (value == 0x7FFFFFFF || value == UInt32.MaxValue)
				return DateTime.MinValue;

			DateTime time = new DateTime((Int64)value * 10000000L, DateTimeKind.Utc);
			time = time.AddDays(726466.0);
			return time;
		}
		public static UInt32 ConvertTime(DateTime value)
		{
			if (value.Year < 1990)
				return 0x7FFFFFFF;

			value = value.ToUniversalTime().AddDays(-726466.0);
			UInt32 time = (UInt32)(value.Ticks / 10000000L);
			return time;
		}
		public bool PresenceCheck(out string name)
		{
			name = null;
			if (!isBusy)
			{
				isBusy = true;
				try
				{
					Protocol_Data_Type[] protocolData;
					if (!GetProductData(out this.PrData, out protocolData))
						return false;
				}
				finally { isBusy = false; }
			}

			if (PrData != null)
				name = PrData.descriptions[0];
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
				FormWait.Create();
				if (GetTracks(out tracks)) return tracks;
			}
			finally { isBusy = false; FormWait.Close(); }
			return null;
		}

		public stWaypoint[] GetWaypoints()
		{
			if (isBusy)
				return null;

			stWaypoint[] waypointsl;
			isBusy = true;
			try
			{
				FormWait.Create();
				if (GetWaypoints(out waypointsl)) return waypointsl;
			}
			finally { isBusy = false; FormWait.Close(); }
			return null;
		}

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
				if (!OpenLink())
					return false;

				WriteLinkCommand(CommandID.Cmnd_Start_Pvt_Data);
				byte PacketID; byte[] data;
				ReadLink(out PacketID, out data);
				CloseLink();

				if (PacketID != this.PacketID.Pid_Pvt_Data)
					return false;

				var pvt = ByteArrayToStructure<D800_Pvt_Data_Type>(data, 0);
				return true;
			}
			finally { isBusy = false; }
		}

		/// <summary>Reads Position/Velocity/Time reports which return current latitude and longitude.</summary>
		public bool ReadPVT(out double latitude, out double longitude)
		{
			latitude = longitude = 0;
			if (isBusy)
				return false;

			isBusy = true;
			try
			{
				if (!OpenLink())
					return false;

				byte PacketID; byte[] data;
				ReadLink(out PacketID, out data);
				CloseLink();

				if (PacketID != this.PacketID.Pid_Pvt_Data)
					return false;

				var pvt = ByteArrayToStructure<D800_Pvt_Data_Type>(data, 0);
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

		private void SetProtocols(Protocol_Data_Type[] prot)
		{
			int iRoute = 0;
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
						iRoute = i;
						if (prot[i].data == 100) WaypointProtocol = prot[i].data;
						if (prot[i].data >= 200 && prot[i].data < 300) RouteProtocol = prot[i].data;
						if (prot[i].data >= 300 && prot[i].data < 400) TrackProtocol = prot[i].data;
						if (prot[i].data >= 500 && prot[i].data < 600) AlmanacProtocol = prot[i].data;
					}
				}
				else if (prot[i].tag == 'D') // Device-specific protocols
				{
					if (prot[iRoute].data == 100)
					{
						// Protocol 1: Waypoint data type
						WaypointDataProtocol = prot[i].data;
					}
					if (prot[iRoute].data >= 200 && prot[iRoute].data < 300)
					{
						// Protocol 2: Route with 106-108 protocol
						if (prot[i].data >= 200 && prot[i].data < 210) RouteHeaderProtocol = prot[i].data;
						if (prot[i].data >= 210 && prot[i].data < 300) RouteLinkProtocol = prot[i].data;
						if (prot[i].data >= 100 && prot[i].data < 200) RouteWaypointProtocol = prot[i].data;
					}
					if (prot[iRoute].data >= 300 && prot[iRoute].data < 400)
					{
						// Protocol 3: Track log data type
						if (prot[i].data >= 300 && prot[i].data < 310) TrackPointProtocol = prot[i].data;
						if (prot[i].data >= 310 && prot[i].data < 400) TrackHeaderProtocol = prot[i].data;
					}
					if (prot[iRoute].data >= 500 && prot[iRoute].data < 600) // Protocol 5: Almanac data type
					{
						AlmanacDataProtocol = prot[i].data;
					}
				}
			}
		}
		#endregion
		#region Link Commands

		private bool GetProductData(out Product_Data_Type productData, out Protocol_Data_Type[] protocolData)
		{
			productData = null;
			protocolData = null;

			if (!OpenLink())
				return false;

			if (this.PacketID.Pid_Command_Data != 0)	// Ready to accept commands
				WriteLinkCommand(CommandID.Cmnd_Abort_Transfer);	// Must get ready first

			WriteLink(254, null);
			byte PacketID; byte[] data;
			ReadLink(out PacketID, out data);
			if (PacketID != 255) //255 Pid_Product_Data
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
				productData.descriptions = temp.Split(new char[] { '\0' });//Inline Split terminated Strings
			}

			SetLinkProtocol(01);                                     // Application layer packet ID for L001 link protocol    
			while (ReadLink(out PacketID, out data))
			{
				if (PacketID == 248) //248 Pid_Ext_Product_Data
					break;
				if (PacketID == 253) //253 Pid_Protocol_Array
				{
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

		private UInt32 GetSerialNumber()
		{
			UInt32 serial = 0;
			if (!OpenLink())
				return 0;

			WriteLinkCommand(CommandID.Cmnd_Get_Serial_Number);
			byte[] data; byte PacketID;
			ReadLink(out PacketID, out data);
			CloseLink();

			if (PacketID == this.PacketID.Pid_Serial_Number)
				serial = BitConverter.ToUInt32(data, 0);
			return serial;
		}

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

		private bool GetDateTime(out byte[] data)
		{
			data = null;
			if (!OpenLink())
				return false;

			WriteLinkCommand(CommandID.Cmnd_Transfer_Time);
			byte PacketID; 
			ReadLink(out PacketID, out data);
			CloseLink();

			if (PacketID != this.PacketID.Pid_Date_Time_Data)
				return false;
			return true;
		}

		private bool GetPosition(out byte[] data)
		{
			data = null;
			if (!OpenLink())
				return false;

			WriteLinkCommand(CommandID.Cmnd_Transfer_Posn);
			byte PacketID; 
			ReadLink(out PacketID, out data);
			CloseLink();

			if (PacketID != this.PacketID.Pid_Position_Data)
				return false;
			return true;
		}

		#region Waypoints

		private bool DecodeWaypoint(out stWaypoint wpt, byte[] data)
		{
			wpt = new stWaypoint();
			switch (WaypointDataProtocol)
			{
				case  100:
					var wpt1 = this.ByteArrayToStructure<D100_Wpt_Type>(data, 0);
					wpt.ident = Encoding.ASCII.GetString(wpt1.ident).Trim();
					wpt.position = wpt1.posn;
					wpt.comment = Encoding.ASCII.GetString(wpt1.cmnt).Trim();
					break;
				case  101:
					var wpt2 = this.ByteArrayToStructure<D101_Wpt_Type>(data, 0);
					wpt.ident = Encoding.ASCII.GetString(wpt2.ident).Trim();
					wpt.position = wpt2.posn;
					wpt.comment = Encoding.ASCII.GetString(wpt2.cmnt).Trim();
					wpt.dist = wpt2.dst;
					wpt.symbol = Enum.GetName(typeof(Symbol), wpt2.smbl);
					break;
				case  102:
					var wpt3 = this.ByteArrayToStructure<D102_Wpt_Type>(data, 0);
					wpt.ident = Encoding.ASCII.GetString(wpt3.ident).Trim();
					wpt.position = wpt3.posn;
					wpt.comment = Encoding.ASCII.GetString(wpt3.cmnt).Trim();
					wpt.dist = wpt3.dst;
					wpt.symbol = Enum.GetName(typeof(Symbol), wpt3.smbl);
					break;
				case  103:
					var wpt4 = this.ByteArrayToStructure<D103_Wpt_Type>(data, 0);
					wpt.ident = Encoding.ASCII.GetString(wpt4.ident).Trim();
					wpt.position = wpt4.posn;
					wpt.comment = Encoding.ASCII.GetString(wpt4.cmnt).Trim();
					wpt.symbol = Enum.GetName(typeof(Symbol103), wpt4.smbl);
					wpt.dspl = wpt4.dspl;
					break;
				case  104:
					var wpt5 = this.ByteArrayToStructure<D104_Wpt_Type>(data, 0);
					wpt.ident = Encoding.ASCII.GetString(wpt5.ident).Trim();
					wpt.position = wpt5.posn;
					wpt.comment = Encoding.ASCII.GetString(wpt5.cmnt).Trim();
					wpt.dist = wpt5.dst;
					wpt.symbol = Enum.GetName(typeof(Symbol), wpt5.smbl);
					wpt.dspl = wpt5.dspl;
					break;
				case  105:
					var wpt6 = this.ByteArrayToStructure<D105_Wpt_Type>(data, 0);
					wpt.position = wpt6.posn;
					wpt.symbol = Enum.GetName(typeof(Symbol), wpt6.smbl);
					SplitStrings0(wpt6.ident, out wpt.ident);
					break;
				case  106:
					var wpt7 = this.ByteArrayToStructure<D106_Wpt_Type>(data, 0);
					wpt.wpt_class = wpt7.wpt_class;
					wpt.subclass = Encoding.ASCII.GetString(wpt7.subclass).Trim();
					wpt.position = wpt7.posn;
					wpt.symbol = Enum.GetName(typeof(Symbol), wpt7.smbl);
					SplitStrings0(wpt7.ident, out wpt.ident, out wpt.comment);
					break;
				case  107:
					var wpt8 = this.ByteArrayToStructure<D107_Wpt_Type>(data, 0);
					wpt.ident = Encoding.ASCII.GetString(wpt8.ident).Trim();
					wpt.position = wpt8.posn;
					wpt.comment = Encoding.ASCII.GetString(wpt8.cmnt).Trim();
					wpt.symbol = Enum.GetName(typeof(Symbol103), wpt8.smbl);
					wpt.dspl = wpt8.dspl;
					wpt.dist = wpt8.dst;
					wpt.color = Byte2Color(typeof(WptColor107), wpt8.color);
					break;
				case  108:
					var wpt9 = this.ByteArrayToStructure<D108_Wpt_Type>(data, 0);
					wpt.wpt_class = wpt9.wpt_class;
					wpt.color = Byte2Color(typeof(WptColor108), wpt9.color);
					wpt.dspl = wpt9.dspl;
					wpt.attr = wpt9.attr;
					wpt.symbol = Enum.GetName(typeof(Symbol), wpt9.smbl);
					wpt.subclass = Encoding.ASCII.GetString(wpt9.subclass).Trim();
					wpt.position = wpt9.posn;
					wpt.alt = wpt9.alt;
					wpt.dpth = wpt9.dpth;
					wpt.dist = wpt9.dist;
					wpt.state = Encoding.ASCII.GetString(wpt9.state).Trim();
					wpt.cc = Encoding.ASCII.GetString(wpt9.cc).Trim();
					SplitStrings0(wpt9.ident, out wpt.ident, out wpt.comment, out wpt.facility, out wpt.city, out wpt.addr, out wpt.cross_road);
					break;
				case  109:
					var wpt10 = this.ByteArrayToStructure<D109_Wpt_Type>(data, 0);
					wpt.wpt_class = wpt10.wpt_class;
					wpt.color = Byte2Color(typeof(WptColor110), (byte)(wpt10.dspl_color & 0x1F));
					wpt.attr = wpt10.attr;
					wpt.symbol = Enum.GetName(typeof(Symbol), wpt10.smbl);
					wpt.subclass = Encoding.ASCII.GetString(wpt10.subclass).Trim();
					wpt.position = wpt10.posn;
					wpt.alt = wpt10.alt;
					wpt.dpth = wpt10.dpth;
					wpt.dist = wpt10.dist;
					wpt.state = Encoding.ASCII.GetString(wpt10.state).Trim();
					wpt.cc = Encoding.ASCII.GetString(wpt10.cc).Trim();
					SplitStrings0(wpt10.ident, out wpt.ident, out wpt.comment, out wpt.facility, out wpt.city, out wpt.addr, out wpt.cross_road);
					break;
				case 110:
					var wpt11 = this.ByteArrayToStructure<D110_Wpt_Type>(data, 0);
					wpt.wpt_class = wpt11.wpt_class;
					wpt.color = Byte2Color(typeof(WptColor110), (byte)(wpt11.dspl_color & 0x1F));
					wpt.attr = wpt11.attr;
					wpt.symbol = Enum.GetName(typeof(Symbol), wpt11.smbl);
					wpt.subclass = Encoding.ASCII.GetString(wpt11.subclass).Trim();
					wpt.position = wpt11.posn;
					wpt.alt = wpt11.alt;
					wpt.dpth = wpt11.dpth;
					wpt.dist = wpt11.dist;
					wpt.state = Encoding.ASCII.GetString(wpt11.state).Trim();
					wpt.cc = Encoding.ASCII.GetString(wpt11.cc).Trim();
					SplitStrings0(wpt11.ident, out wpt.ident, out wpt.comment, out wpt.facility, out wpt.city, out wpt.addr, out wpt.cross_road);
					break;
				case 120:
					var cat121 = this.ByteArrayToStructure<D120_Wpt_Cat_Type>(data, 0);
					wpt.ident = Encoding.ASCII.GetString(cat121.name).Trim();
					break;
				case 150:
					var wpt12 = this.ByteArrayToStructure<D150_Wpt_Type>(data, 0);
					wpt.ident = Encoding.ASCII.GetString(wpt12.ident).Trim();
					wpt.cc = Encoding.ASCII.GetString(wpt12.cc).Trim();
					wpt.wpt_class = wpt12.wpt_class;
					wpt.position = wpt12.posn;
					wpt.alt = wpt12.alt;
					wpt.city = Encoding.ASCII.GetString(wpt12.city).Trim();
					wpt.state = Encoding.ASCII.GetString(wpt12.state).Trim();
					wpt.facility = Encoding.ASCII.GetString(wpt12.name).Trim();
					wpt.comment = Encoding.ASCII.GetString(wpt12.cmnt).Trim();
					break;
				case 151: // 'A100'
				case 152: // 'A100'
					var wpt13 = this.ByteArrayToStructure<D151_Wpt_Type>(data, 0);
					wpt.ident = Encoding.ASCII.GetString(wpt13.ident).Trim();
					wpt.position = wpt13.posn;
					wpt.comment = Encoding.ASCII.GetString(wpt13.cmnt).Trim();
					wpt.dist = wpt13.dst;
					wpt.facility = Encoding.ASCII.GetString(wpt13.name).Trim();
					wpt.city = Encoding.ASCII.GetString(wpt13.city).Trim();
					wpt.state = Encoding.ASCII.GetString(wpt13.state).Trim();
					wpt.alt = wpt13.alt;
					wpt.cc = Encoding.ASCII.GetString(wpt13.cc).Trim();
					wpt.wpt_class = wpt13.wpt_class;
					break;
				case 154:
					var wpt14 = this.ByteArrayToStructure<D154_Wpt_Type>(data, 0);
					wpt.ident = Encoding.ASCII.GetString(wpt14.ident).Trim();
					wpt.position = wpt14.posn;
					wpt.comment = Encoding.ASCII.GetString(wpt14.cmnt).Trim();
					wpt.dist = wpt14.dst;
					wpt.facility = Encoding.ASCII.GetString(wpt14.name).Trim();
					wpt.city = Encoding.ASCII.GetString(wpt14.city).Trim();
					wpt.state = Encoding.ASCII.GetString(wpt14.state).Trim();
					wpt.alt = wpt14.alt;
					wpt.cc = Encoding.ASCII.GetString(wpt14.cc).Trim();
					wpt.wpt_class = wpt14.wpt_class;
					wpt.symbol = Enum.GetName(typeof(Symbol), wpt14.smbl);
					break;
				case 155:
					var wpt15 = this.ByteArrayToStructure<D155_Wpt_Type>(data, 0);
					wpt.ident = Encoding.ASCII.GetString(wpt15.ident).Trim();
					wpt.position = wpt15.posn;
					wpt.comment = Encoding.ASCII.GetString(wpt15.cmnt).Trim();
					wpt.dist = wpt15.dst;
					wpt.facility = Encoding.ASCII.GetString(wpt15.name).Trim();
					wpt.city = Encoding.ASCII.GetString(wpt15.city).Trim();
					wpt.state = Encoding.ASCII.GetString(wpt15.state).Trim();
					wpt.alt = wpt15.alt;
					wpt.cc = Encoding.ASCII.GetString(wpt15.cc).Trim();
					wpt.wpt_class = wpt15.wpt_class;
					wpt.symbol = Enum.GetName(typeof(Symbol), wpt15.smbl);
					wpt.dspl = wpt15.dspl;
					break;
				default:
					return false;
			}
			return true;
		}

		private byte[] EncodeWaypoint(stWaypoint wpt)
		{
			byte[] data = null;

			switch (WaypointDataProtocol)
			{
				case 100:
					var wpt1 = new D100_Wpt_Type();
					wpt1.ident = String2Bytes(wpt.ident, 6);
					wpt1.posn = wpt.position;
					wpt1.unused = 0;
					wpt1.cmnt = String2Bytes(wpt.comment, 40);
					data = this.StructureToByteArray(wpt1);
					break;
				case 101:
					var wpt2 = new D101_Wpt_Type();
					wpt2.ident = String2Bytes(wpt.ident, 6);
					wpt2.posn = wpt.position;
					wpt2.unused = 0;
					wpt2.cmnt = String2Bytes(wpt.comment, 40);
					wpt2.dst = 1.0E+25F;
					if (Enum.IsDefined(typeof(Symbol), wpt.symbol.ToLower()))
						wpt2.smbl = (byte)(int)Enum.Parse(typeof(Symbol), wpt.symbol, true);
					else
						wpt2.smbl = 18;
					data = this.StructureToByteArray(wpt2);
					break;
				case 102:
					var wpt3 = new D102_Wpt_Type();
					wpt3.ident = String2Bytes(wpt.ident, 6);
					wpt3.posn = wpt.position;
					wpt3.unused = 0;
					wpt3.cmnt = String2Bytes(wpt.comment, 40);
					wpt3.dst = 1.0E+25F;
					if (Enum.IsDefined(typeof(Symbol), wpt.symbol.ToLower()))
						wpt3.smbl = (ushort)(int)Enum.Parse(typeof(Symbol), wpt.symbol, true);
					else
						wpt3.smbl = 18;
					data = this.StructureToByteArray(wpt3);
					break;
				case 103:
					var wpt4 = new D103_Wpt_Type();
					wpt4.ident = String2Bytes(wpt.ident, 6);
					wpt4.posn = wpt.position;
					wpt4.unused = 0;
					wpt4.cmnt = String2Bytes(wpt.comment, 40);
					if (Enum.IsDefined(typeof(Symbol103), wpt.symbol.ToLower()))
						wpt4.smbl = (byte)(int)Enum.Parse(typeof(Symbol103), wpt.symbol, true);
					else
						wpt4.smbl = 18;
					wpt4.dspl = 0;
					data = this.StructureToByteArray(wpt4);
					break;
				case 104:
					var wpt5 = new D104_Wpt_Type();
					wpt5.ident = String2Bytes(wpt.ident, 6);
					wpt5.posn = wpt.position;
					wpt5.unused = 0;
					wpt5.cmnt = String2Bytes(wpt.comment, 40);
					wpt5.dst = 1.0E+25F;
					if (Enum.IsDefined(typeof(Symbol), wpt.symbol.ToLower()))
						wpt5.smbl = (ushort)(int)Enum.Parse(typeof(Symbol), wpt.symbol, true);
					else
						wpt5.smbl = 18;
					wpt5.dspl = 3;
					data = this.StructureToByteArray(wpt5);
					break;
				case 105:
					var wpt6 = new D105_Wpt_Type();
					wpt6.posn = wpt.position;
					if (Enum.IsDefined(typeof(Symbol), wpt.symbol.ToLower()))
						wpt6.smbl = (ushort)(int)Enum.Parse(typeof(Symbol), wpt.symbol, true);
					else
						wpt6.smbl = 18;
					wpt6.ident = MergeStrings(wpt.ident);
					int len = wpt6.ident.Length;
					Array.Resize(ref wpt6.ident, 256);
					data = this.StructureToByteArray(wpt6);
					Array.Resize(ref data, data.Length - (256 - len));
					break;
				case 106:
					var wpt7 = new D106_Wpt_Type();
					wpt7.wpt_class = 0;
					wpt7.subclass = new byte[13];
					wpt7.posn = wpt.position;
					if (Enum.IsDefined(typeof(Symbol), wpt.symbol.ToLower()))
						wpt7.smbl = (ushort)(int)Enum.Parse(typeof(Symbol), wpt.symbol, true);
					else
						wpt7.smbl = 18;
					wpt7.ident = MergeStrings(wpt.ident, null);
					len = wpt7.ident.Length;
					Array.Resize(ref wpt7.ident, 256);
					data = this.StructureToByteArray(wpt7);
					Array.Resize(ref data, data.Length - (256 - len));
					break;
				case 107:
					var wpt8 = new D107_Wpt_Type();
					wpt8.ident = String2Bytes(wpt.ident, 6);
					wpt8.posn = wpt.position;
					wpt8.unused = 0;
					wpt8.cmnt = String2Bytes(wpt.comment, 40);
					if (Enum.IsDefined(typeof(Symbol103), wpt.symbol.ToLower()))
						wpt8.smbl = (byte)(int)Enum.Parse(typeof(Symbol103), wpt.symbol, true);
					else
						wpt8.smbl = 18;
					wpt8.dspl = 0;
					wpt8.dst = 1.0E+25F;
					wpt8.color = Color2Byte(typeof(WptColor107), wpt.color);
					data = this.StructureToByteArray(wpt8);
					break;
				case 108:
					var wpt9 = new D108_Wpt_Type();
					wpt9.wpt_class = 0;
					wpt9.color = Color2Byte(typeof(WptColor108), wpt.color);
					wpt9.dspl = 0;
					wpt9.attr = 0x60;
					if (Enum.IsDefined(typeof(Symbol), wpt.symbol.ToLower()))
						wpt9.smbl = (ushort)(int)Enum.Parse(typeof(Symbol), wpt.symbol, true);
					else
						wpt9.smbl = 18;
					wpt9.subclass = new byte[] { 0, 0, 0, 0, 0, 0, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
					wpt9.posn = wpt.position;
					wpt9.alt = wpt.alt;
					wpt9.dpth = 1.0E+25F;
					wpt9.dist = 1.0E+25F;
					wpt9.state = String2Bytes(wpt.state, 2);
					wpt9.cc = String2Bytes(wpt.cc, 2);
					wpt9.ident = MergeStrings(wpt.ident, wpt.comment, null, null, null, null);
					len = wpt9.ident.Length;
					Array.Resize(ref wpt9.ident, 256);
					data = this.StructureToByteArray(wpt9);
					Array.Resize(ref data, data.Length - (256 - len));
					break;
				case 109:
					var wpt10 = new D109_Wpt_Type();
					wpt10.dtyp = 1;
					wpt10.wpt_class = 0;
					wpt10.dspl_color = (byte)(Color2Byte(typeof(WptColor110), wpt.color) & 0x1F);
					if (wpt10.dspl_color == 255)
						wpt10.dspl_color = 31;
					wpt10.attr = 64 + 0x20 + 0x10;
					if (Enum.IsDefined(typeof(Symbol), wpt.symbol.ToLower()))
						wpt10.smbl = (ushort)(int)Enum.Parse(typeof(Symbol), wpt.symbol, true);
					else
						wpt10.smbl = 18;
					wpt10.subclass = new byte[] { 0, 0, 0, 0, 0, 0, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
					wpt10.posn = wpt.position;
					wpt10.alt = wpt.alt;
					wpt10.dpth = 1.0E+25F;
					wpt10.dist = 1.0E+25F;
					wpt10.state = String2Bytes(wpt.state, 2);
					wpt10.cc = String2Bytes(wpt.cc, 2);
					wpt10.ete = 0xFFFFFFFF;
					wpt10.ident = MergeStrings(wpt.ident, wpt.comment, null, null, null, null);
					len = wpt10.ident.Length;
					Array.Resize(ref wpt10.ident, 256);
					data = this.StructureToByteArray(wpt10);
					Array.Resize(ref data, data.Length - (256 - len));
					break;
				case 110:
					var wpt11 = new D110_Wpt_Type();
					wpt11.dtyp = 1;
					wpt11.wpt_class = 0;
					wpt11.dspl_color = (byte)(Color2Byte(typeof(WptColor110), wpt.color) & 0x1F);
					wpt11.attr = 64 + 0x20 + 0x20;
					if (Enum.IsDefined(typeof(Symbol), wpt.symbol.ToLower()))
						wpt11.smbl = (ushort)(int)Enum.Parse(typeof(Symbol), wpt.symbol, true);
					else
						wpt11.smbl = 18;
					wpt11.subclass = new byte[] { 0, 0, 0, 0, 0, 0, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
					wpt11.posn = wpt.position;
					wpt11.alt = wpt.alt;
					wpt11.dpth = 1.0E+25F;
					wpt11.dist = 1.0E+25F;
					wpt11.state = String2Bytes(wpt.state, 2);
					wpt11.cc = String2Bytes(wpt.cc, 2);
					wpt11.ete = 0xFFFFFFFF;
					wpt11.temp = 1.0E+25F;
					wpt11.time = 0xFFFFFFFF;
					wpt11.wpt_cat = 0;
					wpt11.ident = MergeStrings(wpt.ident, wpt.comment, null, null, null, null);
					len = wpt11.ident.Length;
					Array.Resize(ref wpt11.ident, 256);
					data = this.StructureToByteArray(wpt11);
					Array.Resize(ref data, data.Length - (256 - len));
					break;
				case 120:
					var cat120 = new D120_Wpt_Cat_Type();
					cat120.name = String2Bytes(wpt.ident, 17);
					data = this.StructureToByteArray(cat120);
					break;
				case 150:
					var wpt12 = new D150_Wpt_Type();
					wpt12.ident = String2Bytes(wpt.ident, 6);
					wpt12.cc = String2Bytes(wpt.cc, 2);
					wpt12.wpt_class = 4; // PBN USER (0->A100/Wpt)
					wpt12.posn = wpt.position;
					wpt12.alt = (Int16)wpt.alt;
					wpt12.city = String2Bytes(wpt.city, 24);
					wpt12.state = String2Bytes(wpt.state, 2);
					wpt12.name = String2Bytes(wpt.facility, 30);
					wpt12.cmnt = String2Bytes(wpt.comment, 40);
					data = this.StructureToByteArray(wpt12);
					break;
				case 151: // 'A100'
					var wpt13 = new D151_Wpt_Type();
					wpt13.ident = String2Bytes(wpt.ident, 6);
					wpt13.posn = wpt.position;
					wpt13.unused = 0;
					wpt13.cmnt = String2Bytes(wpt.comment, 40);
					wpt13.dst = 1.0E+25F;
					wpt13.name = String2Bytes(wpt.facility, 30);
					wpt13.city = String2Bytes(wpt.city, 24);
					wpt13.state = String2Bytes(wpt.state, 2);
					wpt13.alt = (Int16)wpt.alt;
					wpt13.cc = String2Bytes(wpt.cc, 2);
					wpt13.unused2 = 0;
					wpt13.wpt_class = 2;
					data = this.StructureToByteArray(wpt13);
					break;
				case 152: // 'A100'
					var wpt14 = new D152_Wpt_Type();
					wpt14.ident = String2Bytes(wpt.ident, 6);
					wpt14.posn = wpt.position;
					wpt14.unused = 0;
					wpt14.cmnt = String2Bytes(wpt.comment, 40);
					wpt14.dst = 1.0E+25F;
					wpt14.name = String2Bytes(wpt.facility, 30);
					wpt14.city = String2Bytes(wpt.city, 24);
					wpt14.state = String2Bytes(wpt.state, 2);
					wpt14.alt = (Int16)wpt.alt;
					wpt14.cc = String2Bytes(wpt.cc, 2);
					wpt14.unused2 = 0;
					wpt14.wpt_class = 4; //PBN USER (0->A100/Wpt)
					data = this.StructureToByteArray(wpt14);
					break;
				case 154:
					var wpt15 = new D154_Wpt_Type();
					wpt15.ident = String2Bytes(wpt.ident, 6);
					wpt15.posn = wpt.position;
					wpt15.unused = 0;
					wpt15.cmnt = String2Bytes(wpt.comment, 40);
					wpt15.dst = 1.0E+25F;
					wpt15.name = String2Bytes(wpt.facility, 30);
					wpt15.city = String2Bytes(wpt.city, 24);
					wpt15.state = String2Bytes(wpt.state, 2);
					wpt15.alt = (Int16)wpt.alt;
					wpt15.cc = String2Bytes(wpt.cc, 2);
					wpt15.unused2 = 0;
					wpt15.wpt_class = 4; //PBN USER (0->A100/Wpt)
					if (Enum.IsDefined(typeof(Symbol), wpt.symbol.ToLower()))
						wpt15.smbl = (ushort)(int)Enum.Parse(typeof(Symbol), wpt.symbol, true);
					else
						wpt15.smbl = 18;
					data = this.StructureToByteArray(wpt15);
					break;
				case 155:
					var wpt16 = new D155_Wpt_Type();
					wpt16.ident = String2Bytes(wpt.ident, 6);
					wpt16.posn = wpt.position;
					wpt16.unused = 0;
					wpt16.cmnt = String2Bytes(wpt.comment, 40);
					wpt16.dst = 1.0E+25F;
					wpt16.name = String2Bytes(wpt.facility, 30);
					wpt16.city = String2Bytes(wpt.city, 24);
					wpt16.state = String2Bytes(wpt.state, 2);
					wpt16.alt = (Int16)wpt.alt;
					wpt16.cc = String2Bytes(wpt.cc, 2);
					wpt16.unused2 = 0;
					wpt16.wpt_class = 4; //PBN USER (0->A100/Wpt)
					if (Enum.IsDefined(typeof(Symbol), wpt.symbol.ToLower()))
						wpt16.smbl = (ushort)(int)Enum.Parse(typeof(Symbol), wpt.symbol, true);
					else
						wpt16.smbl = 18;
					wpt16.dspl = 3;
					data = this.StructureToByteArray(wpt16);
					break;
			}
			return data;
		}

		private bool GetWaypoints(out stWaypoint[] wpt)
		{
			wpt = null;
			if (!OpenLink())
				return false;
			WriteLinkCommand(CommandID.Cmnd_Abort_Transfer);
			// get waypoint count first
			WriteLinkCommand(CommandID.Cmnd_Transfer_Wpt);
			byte PacketID; byte[] data;
			ReadLink(out PacketID, out data);
			if (PacketID != this.PacketID.Pid_Records)
			{
				CloseLink();
				return false;
			}
			int count = BitConverter.ToUInt16(data, 0);
			wpt = new stWaypoint[count];
			int index = 0;
			for (int i = 0; i < count; i++)
			{
				if (!FormWait.IsClosed)
					FormWait.Message = string.Format("reading waypoint {0} of {1}", i + 1, count);
				else
				{
					WriteLinkCommand(CommandID.Cmnd_Abort_Transfer);
					break;
				}

				ReadLink(out PacketID, out data);
				if (PacketID == this.PacketID.Pid_Wpt_Data)
				{
					if (DecodeWaypoint(out wpt[index], data))
						index++;
				}
			}
			Array.Resize(ref wpt, index);

			ReadLink(out PacketID, out data);
			CloseLink();

			if (PacketID != this.PacketID.Pid_Xfer_Cmplt)
				return false;

			return true;
		}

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
				if (data != null && data.Length > 0)
				{
					if (!WriteLink(this.PacketID.Pid_Wpt_Data, data))
						break;
				}
			}
			WriteLink(this.PacketID.Pid_Xfer_Cmplt, BitConverter.GetBytes(CommandID.Cmnd_Transfer_Wpt));
			CloseLink();
			return true;
		}
		#endregion

		#region Tracks
		private bool GetTracks(out List<stTrack> tracks)
		{
			tracks = null;
			if (!OpenLink())
				return false;
			bool rs = WriteLinkCommand(CommandID.Cmnd_Abort_Transfer);

			HighSpeed(true);
			// get track count first
			rs = WriteLinkCommand(CommandID.Cmnd_Transfer_Trk);
			byte PacketID; byte[] data;
			rs = ReadLink(out PacketID, out data);

			if (PacketID != this.PacketID.Pid_Records)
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

				rs = ReadLink(out PacketID, out data);
				if (!rs)
				{
					CloseLink(); return false;
				}

				if (PacketID == this.PacketID.Pid_Trk_Hdr || (i == 0 && TrackProtocol == 300))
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
				if (PacketID == this.PacketID.Pid_Trk_Data)
				{
					switch (TrackPointProtocol)
					{
						case 300:
							var trkp300 = this.ByteArrayToStructure<D300_Trk_Point_Type>(data, 0);
							var tp = new stTrackPoint();
							tp.position = trkp300.posn;
							tp.time = trkp300.time;
							tp.new_segment = trkp300.new_trk;
							track.points.Add(tp);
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

			rs = ReadLink(out PacketID, out data);
			CloseLink();

			if (PacketID != this.PacketID.Pid_Xfer_Cmplt)
				return false;

			return true;
		}

		private bool WriteTracks(List<stTrack> tracks)
		{
			if (!OpenLink())
				return false;

			WriteLinkCommand(CommandID.Cmnd_Abort_Transfer);
			HighSpeed(true);
			int max = TrackHeaderProtocol < 310 ? 0 : tracks.Count;
			foreach (var track in tracks)
				max += track.points.Count;

			WriteLink(this.PacketID.Pid_Records, BitConverter.GetBytes((ushort)max));
			int count = 0;
			for (int i = 0; i < tracks.Count; i++)
			{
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
