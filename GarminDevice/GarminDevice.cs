/*
 * Declares the identifier tables, enums and waypoint record used to exchange packets with a
 * device, with no behavior of its own. Two structs hold packet and command identifiers that stay
 * zero until assigned. Enums give names to link control bytes, protocol tags, fix quality,
 * symbols, colors and waypoint classes. Several numbered enum variants use the same name for
 * different numbers, so a raw value must be read with the enum that matches its format. The
 * waypoint struct holds one record in a shape shared by all those variants.
 */
using System.Net.Sockets;
using System.Net.Mail;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using SynoLix;

namespace GarminDevice
{
    /// <summary>
    /// Holds one packet identifier per kind of data, and a default instance has every field at
    /// zero, so ids must be filled in before use. The fields up to Pid_Wpt_Cat and the last four
    /// are bytes holding 0 to 255, while the run, workout and course fields are ushort and reach
    /// 65535. Because this is a struct, assignment copies every field, so changes made through a
    /// copy do not reach the stored table.
    /// </summary>
    struct stPacketID
    {
        public byte Pid_Command_Data;
        public byte Pid_Xfer_Cmplt;
        public byte Pid_Date_Time_Data;
        public byte Pid_Position_Data;
        public byte Pid_Prx_Wpt_Data;
        public byte Pid_Records;
        public byte Pid_Rte_Hdr;
        public byte Pid_Rte_Wpt_Data;
        public byte Pid_Almanac_Data;
        public byte Pid_Trk_Data;
        public byte Pid_Wpt_Data;
        public byte Pid_Pvt_Data;
        public byte Pid_Rte_Link_Data;
        public byte Pid_Trk_Hdr;
        public byte Pid_FlightBook_Record;
        public byte Pid_Lap;
        public byte Pid_Wpt_Cat;

        public ushort Pid_Run;
        public ushort Pid_Workout;
        public ushort Pid_Workout_Occurrence;
        public ushort Pid_Fitness_User_Profile;
        public ushort Pid_Workout_Limits;

        public ushort Pid_Course;
        public ushort Pid_Course_Lap;
        public ushort Pid_Course_Point;
        public ushort Pid_Course_Trk_Hdr;
        public ushort Pid_Course_Trk_Data;
        public ushort Pid_Course_Limits;

        public byte Pid_Magic_Set;
        public byte Pid_Serial_Number;
        public byte Pid_Change_Baudrate;
        public byte Pid_Baudrate_Changed;
    };
    /// <summary>
    /// Every command identifier is a ushort from 0 to 65535, and as with stPacketID a default
    /// instance reads 0 for any command not yet assigned.
    /// </summary>
    struct stCommandID
    {
        public ushort Cmnd_Abort_Transfer;
        public ushort Cmnd_Transfer_Alm;
        public ushort Cmnd_Transfer_Posn;
        public ushort Cmnd_Transfer_Prx;
        public ushort Cmnd_Transfer_Rte;
        public ushort Cmnd_Transfer_Time;
        public ushort Cmnd_Transfer_Trk;
        public ushort Cmnd_Transfer_Wpt;
        public ushort Cmnd_Turn_Off_Pwr;
        public ushort Cmnd_Start_Pvt_Data;
        public ushort Cmnd_Stop_Pvt_Data;
        public ushort Cmnd_FlightBook_Transfer;
        public ushort Cmnd_Transfer_Laps; // request laps
        public ushort Cmnd_Transfer_Wpt_Cats; // request waypoint categories
        public ushort Cmnd_Transfer_Runs; // request run, workout, fitness...Garmin training devices
        public ushort Cmnd_Transfer_Workouts; // request run, workout, fitness...Garmin training devices
        public ushort Cmnd_Transfer_Workout_Occurrences; // request run, workout, fitness...Garmin training devices
        public ushort Cmnd_Transfer_Fitness_User_Profile; // request run, workout, fitness...Garmin training devices
        public ushort Cmnd_Transfer_Workout_Limits; // request run, workout, fitness...Garmin training devices
        public ushort Cmnd_Transfer_Courses; // request course struct
        public ushort Cmnd_Transfer_Course_Laps; // request course struct
        public ushort Cmnd_Transfer_Course_Points; // request course struct
        public ushort Cmnd_Transfer_Course_Tracks; // request course struct
        public ushort Cmnd_Transfer_Course_Limits; // request course struct
        public ushort Cmnd_Get_Serial_Number;
        public ushort Cmnd_Get_Available_Baudrates;
        public ushort Cmnd_Test_Transfer;
    };
    /// <summary>
    /// Each value equals the ASCII control code of the same name, so DLE is 16, ETX is 3, ACK is 6
    /// and NAK is 21 in decimal.
    /// </summary>
    enum P000
    {
        DLE = 0x10,
        ETX = 0x3,
        ACK = 0x6,
        NAK = 0x15
    };
    /// <summary>
    /// Each tag takes the numeric code of its character, so P is 80, L is 76, A is 65 and D is 68,
    /// which lets a received tag byte be cast to this enum and compared directly.
    /// </summary>
    enum ProtocolTag
    {
        Tag_Phys_Prot_Id = 'P',
        Tag_Link_Prot_Id = 'L',
        Tag_Appl_Prot_Id = 'A',
        Tag_Data_Type_Id = 'D'
    };
    /// <summary>
    /// Values 0 to 3 are consecutive, but snap sits at 255, the top of a byte, so a check for 0 to
    /// 3 alone would reject it.
    /// </summary>
    enum LinkClass202 
    {
        line = 0,
        link = 1,
        net = 2,
        direct = 3,
        snap = 255
    };
    /// <summary>
    /// All values lie between 0xF8 and 0xFF (248 to 255), and Pid_Ext_Product_Data stands apart
    /// from the run 0xFC to 0xFF, which leaves 0xF9 to 0xFB unnamed.
    /// </summary>
    enum L000
    {
        Pid_Baud_Rates = 0xfc,
        Pid_Protocol_Array = 0xfd,
        Pid_Product_Rqst = 0xfe,
        Pid_Product_Data = 0xff,
        Pid_Ext_Product_Data = 0xf8
    };
    /// <summary>
    /// Codes 0 and 1 name fixes that cannot be used, and 2 to 5 pair 2D with 3D, with 4 and 5 being
    /// the _diff forms of 2 and 3.
    /// </summary>
    enum PositionFix
    {
        unusable = 0,
        invalid = 1,
        _2D = 2,
        _3D = 3,
        _2D_diff = 4,
        _3D_diff = 5
    };
    /// <summary>
    /// Members without an initializer count up by one from the member before them, so bell is 1 and
    /// mob is 21, and each explicit value restarts the count. The underlying type is int, so codes
    /// from 0x2000 upward need at least 16 bits when stored.
    /// </summary>
    enum Symbol
    {
        anchor = 0x00,
        bell,
        diamond_grn,
        diamond_red,
        dive1,
        dive2,
        dollar,
        fish,
        fuel,
        horn,
        house,
        knife,
        light,
        mug,
        skull,
        square_grn,
        square_red,
        wbuoy,
        wpt_dot,
        wreck,
        symbol_null,
        mob,

        /// <summary>
        /// Continues the first run with no gap, so buoy_ambr is 22 and rbcn is 37.
        /// </summary>
        buoy_ambr,
        buoy_blck,
        buoy_blue,
        buoy_grn,
        buoy_grn_red,
        buoy_grn_wht,
        buoy_orng,
        buoy_red,
        buoy_red_grn,
        buoy_red_wht,
        buoy_violet,
        buoy_wht,
        buoy_wht_grn,
        buoy_wht_red,
        dot,
        rbcn,

        /// <summary>
        /// Restarts at 0x96 (150), leaving 38 to 149 unnamed, so camp is 151 and stump is 193.
        /// </summary>
        boat_ramp = 0x96,
        camp,
        restrooms,
        showers,
        drinking_wtr,
        phone,
        first_aid,
        info,
        parking,
        park,
        picnic,
        scenic,
        skiing,
        swimming,
        dam,
        controlled,
        danger,
        restricted,
        null_2,
        ball,
        car,
        deer,
        shpng_cart,
        lodging,
        mine,
        trail_head,
        truck_stop,
        user_exit,
        flag,
        circle_x,
        open_24hr,
        fhs_facility,
        bot_cond,
        tide_pred_stn,
        anchor_prohib,
        beacon,
        coast_guard,
        reef,
        weedbed,
        dropoff,
        dock,
        marina,
        bait_tackle,
        stump,

        /// <summary>
        /// Marks the two ends of a 512-code range, 0x1E00 through 0x1FFF inclusive, and the codes
        /// in between have no member name.
        /// </summary>
        sym_begin_custom = 0x1e00,
        sym_end_custom = 0x1fff,

        /// <summary>
        /// This block runs from 0x2000 to st_int at 0x201F, and because weigh_sttn restarts at
        /// 0x2022, casting 0x2020 or 0x2021 gives an unnamed value.
        /// </summary>
        is_hwy = 0x2000,
        us_hwy,
        st_hwy,
        mi_mrkr,
        trcbck,
        golf,
        sml_cty,
        med_cty,
        lrg_cty,
        freeway,
        ntl_hwy,
        cap_cty,
        amuse_pk,
        bowling,
        car_rental,
        car_repair,
        fastfood,
        fitness,
        movie,
        museum,
        pharmacy,
        pizza,
        post_ofc,
        rv_park,
        school,
        stadium,
        store,
        zoo,
        gas_plus,
        faces,
        ramp_int,
        st_int,

        weigh_sttn = 0x2022,
        toll_booth,
        elev_pt,
        ex_no_srvc,
        geo_place_mm,
        geo_place_wtr,
        geo_place_lnd,
        bridge,
        building,
        cemetery,
        church,
        civil,
        crossing,
        hist_town,
        levee,
        military,
        oil_field,
        tunnel,
        beach,
        forest,
        summit,
        lrg_ramp_int,
        lrg_ex_no_srvc,
        badge,
        cards,
        snowski,
        iceskate,
        wrecker,
        border,
        geocache,
        geocache_fnd,

        /// <summary>
        /// Follows geocache_fnd at 0x2040, so cntct_smiley is 0x2041 and cntct_pig is 0x2054.
        /// </summary>
        cntct_smiley,
        cntct_ball_cap,
        cntct_big_ears,
        cntct_spike,
        cntct_goatee,
        cntct_afro,
        cntct_dreads,
        cntct_female1,
        cntct_female2,
        cntct_female3,
        cntct_ranger,
        cntct_kung_fu,
        cntct_sumo,
        cntct_pirate,
        cntct_biker,
        cntct_alien,
        cntct_bug,
        cntct_cat,
        cntct_dog,
        cntct_pig,

        /// <summary>
        /// hydrant and flag_blue each restart the count, which leaves 0x2055 to 0x2059 and 0x205B
        /// unnamed, and circle_blue ends this run at 0x2068.
        /// </summary>
        hydrant = 0x205a,
        flag_blue = 0x205c,
        flag_green,
        flag_red,
        pin_blue,
        pin_green,
        pin_red,
        block_blue,
        block_green,
        block_red,
        bike_trail,
        circle_red,
        circle_green,
        circle_blue,
        /// <summary>
        /// diamond_blue skips 0x2069 and 0x206A, and square_blue skips 0x2072 and 0x2073 after
        /// rect_blue at 0x2071.
        /// </summary>
        diamond_blue = 0x206b,
        oval_red,
        oval_green,
        oval_blue,
        rect_red,
        rect_green,
        rect_blue,
        square_blue = 0x2074,
        /// <summary>
        /// The letters run from 0x2075 to 0x2080, and the digits start at number_0_red, 0x2081,
        /// with ten codes per color. So number_0_green is 0x208B, number_0_blue is 0x2095 and
        /// triangle_red is 0x20A1.
        /// </summary>
        letter_a_red,
        letter_b_red,
        letter_c_red,
        letter_d_red,
        letter_a_green,
        letter_c_green,
        letter_b_green,
        letter_d_green,
        letter_a_blue,
        letter_b_blue,
        letter_c_blue,
        letter_d_blue,
        number_0_red,
        number_1_red,
        number_2_red,
        number_3_red,
        number_4_red,
        number_5_red,
        number_6_red,
        number_7_red,
        number_8_red,
        number_9_red,
        number_0_green,
        number_1_green,
        number_2_green,
        number_3_green,
        number_4_green,
        number_5_green,
        number_6_green,
        number_7_green,
        number_8_green,
        number_9_green,
        number_0_blue,
        number_1_blue,
        number_2_blue,
        number_3_blue,
        number_4_blue,
        number_5_blue,
        number_6_blue,
        number_7_blue,
        number_8_blue,
        number_9_blue,
        triangle_blue,
        triangle_green,
        triangle_red,

        /// <summary>
        /// food_asian restarts at 0x20A7 and food_steak is 0x20AB, then airport opens a separate
        /// block at 0x4000 that ends with seaplane at 0x4012.
        /// </summary>
        food_asian = 0x20a7,
        food_deli,
        food_italian,
        food_seafood,
        food_steak,
        airport = 0x4000,
        intersection,
        ndb,
        vor,
        heliport,
        private_field,
        soft_fld,
        tall_tower,
        short_tower,
        glider,
        ultralight,
        parachute,
        vortac,
        vordme,
        faf,
        lom,
        map,
        tacan,
        seaplane
    };
    /// <summary>
    /// The four colors are numbered 0 to 3, with Default at 0, so a zeroed value reads as Default.
    /// </summary>
    enum WptColor107 // waypoint color
    {
        Default,
        Red,
        Green,
        Blue
    };
    /// <summary>
    /// Sixteen codes run from dot at 0 to back_track at 15, and they do not match Symbol: house is
    /// 1 here but 10 there.
    /// </summary>
    enum Symbol103
    {
        dot,
        house,
        gas,
        car,
        fish,
        boat,
        anchor,
        wreck,
        exit,
        skull,
        flag,
        camp,
        circle_x,
        deer,
        first_aid,
        back_track
    };
    /// <summary>
    /// Class codes fall in three groups, 0, 64 to 70 and 128 to 133, and all of them fit in a byte.
    /// </summary>
    enum WptClass108
    {
        USER_WPT = 0,
        AVTN_APT_WPT = 64,          // aviation waypoint
        AVTN_INT_WPT = 65,          // intersection
        AVTN_NDB_WPT = 66,          // non directional beacon
        AVTN_VOR_WPT = 67,          // VHF omni range
        AVTN_ARWY_WPT = 68,         // aviation runway
        AVTN_AINT_WPT = 69,         // aviation intersection
        AVTN_ANDB_WPT = 70,         // aviation NDB
        MAP_PNT_WPT = 128,          // map or land use point
        MAP_AREA_WPT = 129,         // map or land use area waypoint
        MAP_INT_WPT = 130,          // map or land use intersection
        MAP_ADRS_WPT = 131,         // map or land use address
        MAP_LABEL_WPT = 132,        // map or land use label
        MAP_LINE_WPT = 133          // map or land use line
    };
    /// <summary>
    /// This matches WptClass108 up to 131, but here 132 is map_line_wpt, while WptClass108 uses 132
    /// for MAP_LABEL_WPT and 133 for its line class. The variant must therefore be known before a
    /// class byte of 132 is named.
    /// </summary>
    enum WptClass110
    {
        user_wpt = 0,
        avtn_apt_wpt = 64,          // aviation waypoint
        avtn_int_wpt = 65,          // intersection
        avtn_ndb_wpt = 66,          // non directional beacon
        avtn_vor_wpt = 67,          // vhf omni range
        avtn_arwy_wpt = 68,         // aviation runway
        avtn_aint_wpt = 69,         // aviation intersection
        avtn_andb_wpt = 70,         // aviation non directional beacon
        map_pnt_wpt = 128,          // map or land use
        map_area_wpt = 129,         // map or land use
        map_int_wpt = 130,          // map or land use
        map_adrs_wpt = 131,         // map or land use, address
        map_line_wpt = 132          // map or land use line
    };
    /// <summary>
    /// This variant has only four classes, and vor_wpt_class is 1 here against 3 in WptClass152 and
    /// WptClass155, while usr_wpt_class is 2 here against 4 there.
    /// </summary>
    enum WptClass151
    {
        apt_wpt_class = 0,
        vor_wpt_class = 1,
        usr_wpt_class = 2,
        locked_wpt_class = 3
    };
    /// <summary>
    /// Uses the same six names and values, 0 to 5, as WptClass155.
    /// </summary>
    enum WptClass152
    {
        apt_wpt_class = 0,
        int_wpt_class = 1,
        ndb_wpt_class = 2,
        vor_wpt_class = 3,
        usr_wpt_class = 4,
        locked_wpt_class = 5
    };
    enum WptClass155
    {
        apt_wpt_class = 0,
        int_wpt_class = 1,
        ndb_wpt_class = 2,
        vor_wpt_class = 3,
        usr_wpt_class = 4,
        locked_wpt_class = 5
    };

    /// <summary>
    /// One record shape serves every waypoint variant, with class and display values kept as raw
    /// bytes and symbol and text fields kept as strings. In a default instance every string is
    /// null, every number is zero and color is the default Color.
    /// </summary>
    struct stWaypoint
    {
        public string ident;
        public Semicircle_Type position;
        public string comment;
        public string symbol;
        public byte dspl;
        /// <summary>
        /// This is a raw byte rather than one of the WptClass enums, and it holds every listed
        /// class value, the largest being 133. Its meaning depends on which variant enum is
        /// applied, for example 132.
        /// </summary>
        public byte wpt_class;
        public string subclass;
        /// <summary>
        /// The type is System.Drawing.Color rather than WptColor107, and default(Color) is the
        /// empty color, which differs from every named color.
        /// </summary>
        public Color color;
        public byte attr;
        public float alt;
        public float dpth;
        public float dist;
        public string state;
        public string cc;
        public string addr;
        public string cross_road;
        public string city;
        public string facility;
    };
}
