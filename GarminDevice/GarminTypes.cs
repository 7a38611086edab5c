/*
 * Declares the packed wire layouts of the Garmin protocol data types, along with colour enums and
 * host-side track records. The structs use Pack = 1, so their marshalled size is the plain sum of
 * their fields, with no padding. Fixed string and byte blocks are ByValArray fields, and when
 * marshalled each array must hold exactly SizeConst bytes. The InternalsVisibleTo attribute lets
 * the Tests assembly use these internal types.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]

// Data types of the Garmin Device Interface Specification, laid out as they go over the link
// (little-endian, packed); variable-length strings are blocks of 256 bytes (51 in track headers),
// cut to their length when sent.
namespace GarminDevice
{
    /// <summary>
    /// Holds product data as fields, the descriptions as an array of strings; unlike the structs
    /// below, it has no fixed layout attribute.
    /// </summary>
    class Product_Data_Type
    {
        public UInt16 product_ID;
        public Int16 software_version;
        public string[] descriptions;
    }

    /// <summary>
    /// Packed to 3 bytes: a one-byte tag followed by a 16-bit value, with no padding byte between
    /// them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct Protocol_Data_Type
    {
        public byte tag;
        public UInt16 data;
    }

    /// <summary>
    /// Latitude and longitude as 32-bit semicircles, where 2^31 semicircles are 180 degrees; 2^30
    /// is therefore 90 degrees. The struct is 8 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct Semicircle_Type
    {
        public Int32 lat;
        public Int32 lon;
    }

    /// <summary>
    /// Latitude and longitude in radians as two doubles, 16 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct Radian_Type
    {
        public double lat;
        public double lon;
    }

    /// <summary>
    /// 6 + 8 + 4 + 40 = 58 bytes; D101 through D104 and D107 begin with this same 58-byte prefix.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct D100_Wpt_Type
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public byte[] ident;
        public Semicircle_Type posn;
        public UInt32 unused;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)] public byte[] cmnt;
    }

    /// <summary>
    /// The 58-byte prefix plus a 4-byte distance and a one-byte symbol: 63 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct D101_Wpt_Type
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public byte[] ident;
        public Semicircle_Type posn;
        public UInt32 unused;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)] public byte[] cmnt;
        public float dst;
        public byte smbl;
    }

    /// <summary>
    /// Like D101, but the symbol is 16 bits wide: 64 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct D102_Wpt_Type
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public byte[] ident;
        public Semicircle_Type posn;
        public UInt32 unused;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)] public byte[] cmnt;
        public float dst;
        public UInt16 smbl;
    }

    /// <summary>
    /// No distance field; two one-byte fields follow the comment: 60 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct D103_Wpt_Type
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public byte[] ident;
        public Semicircle_Type posn;
        public UInt32 unused;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)] public byte[] cmnt;
        public byte smbl;
        public byte dspl;
    }

    /// <summary>
    /// The 58-byte prefix plus 4 + 2 + 1 bytes: 65 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct D104_Wpt_Type
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public byte[] ident;
        public Semicircle_Type posn;
        public UInt32 unused;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)] public byte[] cmnt;
        public float dst;
        public UInt16 smbl;
        public byte dspl;
    }

    /// <summary>
    /// The ident block comes last, so the 10 fixed bytes before it keep their offsets when it is
    /// cut to the string's length; in full it is 266 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct D105_Wpt_Type
    {
        public Semicircle_Type posn;
        public UInt16 smbl;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public byte[] ident;
    }

    /// <summary>
    /// 1 + 13 + 8 + 2 fixed bytes, then the 256-byte ident: 280 bytes in full.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct D106_Wpt_Type
    {
        public byte wpt_class;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)] public byte[] subclass;
        public Semicircle_Type posn;
        public UInt16 smbl;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public byte[] ident;
    }

    /// <summary>
    /// Same size as D104, 65 bytes, but the field order differs: the distance comes after the two
    /// one-byte fields, and a colour byte ends it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct D107_Wpt_Type
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public byte[] ident;
        public Semicircle_Type posn;
        public UInt32 unused;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)] public byte[] cmnt;
        public byte smbl;
        public byte dspl;
        public float dst;
        public byte color;
    }

    /// <summary>
    /// 48 fixed bytes (4 one-byte fields, a 2-byte symbol, 18 subclass bytes, 8 position bytes, 3
    /// floats, 2 + 2 bytes), then the 256-byte ident: 304 bytes in full.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct D108_Wpt_Type
    {
        public byte wpt_class;
        public byte color;
        public byte dspl;
        public byte attr;
        public UInt16 smbl;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 18)] public byte[] subclass;
        public Semicircle_Type posn;
        public float alt;
        public float dpth;
        public float dist;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] state;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] cc;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public byte[] ident;
    }

    /// <summary>
    /// Like D108 after its first byte, with a leading byte and a 4-byte ete before the ident: 52
    /// fixed bytes, 308 in full.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct D109_Wpt_Type
    {
        public byte dtyp;
        public byte wpt_class;
        public byte dspl_color;
        public byte attr;
        public UInt16 smbl;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 18)] public byte[] subclass;
        public Semicircle_Type posn;
        public float alt;
        public float dpth;
        public float dist;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] state;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] cc;
        public UInt32 ete;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public byte[] ident;
    }

    /// <summary>
    /// D109's fields plus a temperature, a time and a 2-byte category before the ident: 62 fixed
    /// bytes, 318 in full.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct D110_Wpt_Type
    {
        public byte dtyp;
        public byte wpt_class;
        public byte dspl_color;
        public byte attr;
        public UInt16 smbl;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 18)] public byte[] subclass;
        public Semicircle_Type posn;
        public float alt;
        public float dpth;
        public float dist;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] state;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] cc;
        public UInt32 ete;
        public float temp;
        public UInt32 time;
        public UInt16 wpt_cat;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public byte[] ident;
    }

    /// <summary>
    /// A single 17-byte name block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct D120_Wpt_Cat_Type
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)] public byte[] name;
    }

    /// <summary>
    /// Fixed blocks only: 6 + 2 + 1 + 8 + 2 + 24 + 2 + 30 + 40 = 115 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct D150_Wpt_Type
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public byte[] ident;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] cc;
        public byte wpt_class;
        public Semicircle_Type posn;
        public Int16 alt;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)] public byte[] city;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] state;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)] public byte[] name;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)] public byte[] cmnt;
    }

    /// <summary>
    /// The 58-byte prefix, then a distance, name, city, state, a 16-bit altitude, cc and two bytes:
    /// 124 bytes; D152 has the same layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct D151_Wpt_Type
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public byte[] ident;
        public Semicircle_Type posn;
        public UInt32 unused;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)] public byte[] cmnt;
        public float dst;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)] public byte[] name;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)] public byte[] city;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] state;
        public Int16 alt;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] cc;
        public byte unused2;
        public byte wpt_class;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct D152_Wpt_Type
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public byte[] ident;
        public Semicircle_Type posn;
        public UInt32 unused;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)] public byte[] cmnt;
        public float dst;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)] public byte[] name;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)] public byte[] city;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] state;
        public Int16 alt;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] cc;
        public byte unused2;
        public byte wpt_class;
    }

    /// <summary>
    /// D152's 124 bytes plus a 16-bit symbol: 126 bytes; D155 adds one more byte, for 127.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct D154_Wpt_Type
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public byte[] ident;
        public Semicircle_Type posn;
        public UInt32 unused;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)] public byte[] cmnt;
        public float dst;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)] public byte[] name;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)] public byte[] city;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] state;
        public Int16 alt;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] cc;
        public byte unused2;
        public byte wpt_class;
        public UInt16 smbl;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct D155_Wpt_Type
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public byte[] ident;
        public Semicircle_Type posn;
        public UInt32 unused;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)] public byte[] cmnt;
        public float dst;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)] public byte[] name;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)] public byte[] city;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] state;
        public Int16 alt;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] cc;
        public byte unused2;
        public byte wpt_class;
        public UInt16 smbl;
        public byte dspl;
    }

    /// <summary>
    /// 8 + 4 + 1 = 13 bytes. The U1 attribute makes the bool one byte on the link; without it the
    /// bool would marshal as 4 bytes and shift every later field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct D300_Trk_Point_Type
    {
        public Semicircle_Type posn;
        public UInt32 time;
        [MarshalAs(UnmanagedType.U1)] public bool new_trk;
    }

    /// <summary>
    /// Adds altitude and depth floats to D300: 21 bytes; D302 also adds a temperature, for 25.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct D301_Trk_Point_Type
    {
        public Semicircle_Type posn;
        public UInt32 time;
        public float alt;
        public float dpth;
        [MarshalAs(UnmanagedType.U1)] public bool new_trk;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct D302_Trk_Point_Type
    {
        public Semicircle_Type posn;
        public UInt32 time;
        public float alt;
        public float dpth;
        public float temp;
        [MarshalAs(UnmanagedType.U1)] public bool new_trk;
    }

    /// <summary>
    /// No depth or new-track flag; it ends with a one-byte heart rate: 17 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct D303_Trk_Point_Type
    {
        public Semicircle_Type posn;
        public UInt32 time;
        public float alt;
        public byte heart_rate;
    }

    /// <summary>
    /// 8 + 4 + 4 + 4 + 1 + 1 + 1 = 23 bytes; the final bool is one byte through U1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct D304_Trk_Point_Type
    {
        public Semicircle_Type posn;
        public UInt32 time;
        public float alt;
        public float distance;
        public byte heart_rate;
        public byte cadence;
        [MarshalAs(UnmanagedType.U1)] public bool sensor;
    }

    /// <summary>
    /// Two one-byte fields and a 51-byte ident block: 53 bytes; D312 has the same layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct D310_Trk_Hdr_Type
    {
        [MarshalAs(UnmanagedType.U1)] public bool dspl;
        public byte color;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 51)] public byte[] ident;
    }

    /// <summary>
    /// Only a 16-bit index: 2 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct D311_Trk_Hdr_Type
    {
        public UInt16 index;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct D312_Trk_Hdr_Type
    {
        [MarshalAs(UnmanagedType.U1)] public bool dspl;
        public byte color;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 51)] public byte[] ident;
    }

    /// <summary>
    /// Packed to 64 bytes: 16 for four floats, 2 for fix, 8 for tow, 16 for the position, 16 for
    /// four more floats, 2 for leap seconds and 4 for wn_days.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct D800_Pvt_Data_Type
    {
        public float alt;
        public float epe;
        public float eph;
        public float epv;
        public UInt16 fix;
        public double tow;
        public Radian_Type posn;
        public float east;
        public float north;
        public float up;
        public float msl_hght;
        public Int16 leap_scnds;
        public UInt32 wn_days;
    }

    // colours by their value on the link; the names are those of System.Drawing's known colours
    enum WptColor108
    {
        /// <summary>
        /// The values follow declaration order, Black 0 to White 15, with Default set apart at
        /// 0xFF.
        /// </summary>
        Black, DarkRed, DarkGreen, Olive, DarkBlue, DarkMagenta, DarkCyan, LightGray,
        DarkGray, Red, Lime, Yellow, Blue, Magenta, Cyan, White,
        Default = 0xFF
    };

    enum WptColor110
    {
        Black, DarkRed, DarkGreen, Olive, DarkBlue, DarkMagenta, DarkCyan, LightGray,
        DarkGray, Red, Lime, Yellow, Blue, Magenta, Cyan, White,
        /// <summary>
        /// Same colour values as WptColor108, but Default is 0x1F.
        /// </summary>
        Default = 0x1F
    };

    enum TrkColor312
    {
        Black, DarkRed, DarkGreen, Olive, DarkBlue, DarkMagenta, DarkCyan, LightGray,
        DarkGray, Red, Lime, Yellow, Blue, Magenta, Cyan, White,
        /// <summary>
        /// Adds Transparent at value 16, after White; Default is again 0xFF.
        /// </summary>
        Transparent,
        Default = 0xFF
    };

    /// <summary>
    /// A host-side track, independent of the header and point format on the link, with its colour
    /// as a System.Drawing Color and its points in order.
    /// </summary>
    class stTrack
    {
        public string ident;
        public Color color;
        public bool visible;
        public List<stTrackPoint> points;
    }

    /// <summary>
    /// A host-side track point with the fields shared by the track point formats; the position
    /// stays in semicircles, and new_segment marks where a new segment begins.
    /// </summary>
    struct stTrackPoint
    {
        public Semicircle_Type position;
        public UInt32 time;
        public float alt;
        public float depth;
        public bool new_segment;
    }
}
