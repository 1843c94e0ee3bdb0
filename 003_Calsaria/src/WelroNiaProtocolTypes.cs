/*
 * Gives names to numeric codes: message types, measurement modes, display units, switch-box power
 * states, two sets of command codes, and two state sets. The display-unit enum and the two state
 * enums number members by position, so inserting a member shifts every later value; the other
 * enums set most or all values explicitly. In each command enum, the member name spells its
 * command and response patterns, read against the bit7…bit0 header comment above the members.
 * WelroNiaUNION32 overlays four bytes with 16-bit, 32-bit and float views, so a value can be
 * written byte by byte and read back whole, or the reverse.
 */
using System.Runtime.InteropServices;

namespace Calsaria
{
    #region message type

    /// <summary>
    /// Values are partly explicit and partly implicit. No member has 6 or 11. None = 0 is also what
    /// an unassigned field of this type holds.
    /// </summary>
    internal enum WelroNiaMsgType
    {
        None = 0,
        Levelmeter2000 = 1,
        Clino2000 = 4,
        LevelmeterBluemeterLight = 5,
        Leveladaptor = 7,
        /// <summary>
        /// This member has no explicit value, so it takes 8, one more than Leveladaptor = 7, and
        /// the next two members take 9 and 10. Changing Leveladaptor or inserting a member above
        /// these three shifts all of them.
        /// </summary>
        WelroNiaExtFrame_9600_OverBluetooth,
        WelroNia_9600_OverTC,
        WelroNia_57600_OverTC,
        WelroNia_9600 = 2,
        WelroNia_57600 = 12,
        WelroNiaExtFrame_9600 = 3,
        MiniTCFunk = 14,
        Unknown = 13,
    }

    #endregion

    #region message mode

    /// <summary>
    /// Every member has an explicit value, and each value from 0 through 32 is used exactly once.
    /// Lines can therefore be reordered freely, and a new member needs 33 or higher.
    /// </summary>
    internal enum WelroNiaMessMode
    {
        None = 0,
        BlueLEVEL_None = 1,
        BlueLEVEL_AofA = 2,
        BlueLEVEL_BofB = 3,
        BlueLEVEL_AofAmB = 4,
        BlueLEVEL_BofAmB = 5,
        BlueLEVEL_AofApB = 6,
        BlueLEVEL_BofApB = 7,
        BlueLEVEL_AofA_B = 8,
        BlueLEVEL_BofA_B = 9,
        BlueMETER_Idle_PassThrough = 10,
        BlueMETER_A = 11,
        BlueMETER_B = 12,
        BlueMETER_AmB = 13,
        BlueMETER_ApB = 14,
        BlueMETER_A_B = 15,
        BlueMETER_A_B_C = 24,
        BlueMETER_AmB_CmD = 20,
        BlueMETER_A_B_C_D = 21,
        BlueMETER_NotDefined = 16,
        BlueMETER_Online = 17,
        BlueMETER_NoSensor = 18,
        BlueMETER_Menu = 19,
        LevelmeterLight_A = 22,
        LevelmeterLight_AminusB = 23,
        LevelmeterLight_Unknown = 25,
        BluemeterLight_A = 26,
        BluemeterLight_AminusB = 27,
        BluemeterLight_Unknown = 28,
        Clino2000_A = 29,
        Clino2000_AminusB = 30,
        Clino2000_Unknown = 31,
        NotDone = 32,
    }

    #endregion

    #region display unit

    /// <summary>
    /// Members take their values by position, starting at None = 0, so the number in each trailing
    /// comment equals the member's index. Inserting or removing a line shifts every value below it.
    /// </summary>
    internal enum WelroNiaDisplayUnit
    {
        None,//0	Not defined
        DEG_3D,//		1	000.000°
        DEG_3D_r2,//	2	000.000°
        DEG_GM,//		3	000.000°
        DEG_MS,//		4	000.000°
        DEG_MS_r2,//	5	000.000°
        DEG_MS_r5,//	6	000.000°
        DEG_MS_r10,//	7	000.000°
        DEG_MS_r20,//	8	000.000°
        DEG_S,//		9	000.000°
        DEG_S_r2,//	10	360.00°
        DEG_S_r10,//	11	360.00°
        DEG_S_r20,//	12	360.00°
        DEG_S_1D_r2,//	13	360.0°
        DEG_S_1D_r10,//	14	360.0°
        DEG_S_1D_r20,//	15	360.0°
        DEG_S_1D_r100,//	16	360.0°
        DEG_S_1D_r200,//	17	360.0°
        DEG_GMS,//		18	000.000°
        DEG_GMS_r2,//	19	000.000°
        DEG_GMS_r5,//	20	000.000°
        DEG_GMS_r10,//	21 	000.000°
        DEG_GMS_r20,//	22 	000.000°
        GON_3D,//		23	000.000°
        GON_3D_r2,//	24	000.000°
        GON_4D,//		25	0000.00°
        MMM_2D,//		26	00.000°
        MMM_2D_r2,//	27	00.000°
        MMM_2D_r5,//	28	00.000°
        MMM_2D_r10,//	29	00.000°
        MMM_3D,//		30	000.000°
        MMM_3D_r5,//	31	000.000°
        MMM_3D_r10,//	32	000.000°
        MMM_3D_r50,//	33	000.000°
        MMM_3D_r100,//	34	000.000°
        MMM_4D,//		35	0000.000°
        MMM_4D_r5,//	36	0000.000°
        I10_4D,//		37	0000.00°
        I10_4D_r2,//	38	0000.00°
        I12_4D,//		39	0000.00°
        I12_4D_r2,//	40	0000.00°
        MRAD_2D,//		41	00.00°
        MRAD_2D_r2,//	42	00.00°
        MRAD_3D,//		43	00.000°
        Edit_MMREL,//	44	000.000
        MMREL_2D,//	    45 	00.000
        MMREL_2D_r2,//	46	00.000
        MMREL_3D,//		47	000.000
        IREL_4D,//		48	0000.00
        IREL_4D_r2,//	49	0000.00
        Edit_IREL_3D,//	50 	000.000
        ARTPRO_2D,       //      51   100.00% %
        PRO_2D,//	    52	100.00% %
        PRO_2D_r2,//	53	360.00° %
        DEG_G16tel,      // 54  DMSG.d
        UMM_2D,          // 55   000.00° also 90 degree =100%
    };

    #endregion

    #region switchbox power state

    /// <summary>
    /// This enum is public, unlike the six internal enums in this file, so it can appear in members
    /// visible outside the assembly. Its values 0 to 6 are all set explicitly.
    /// </summary>
    public enum WelroNiaSwitchBoxPowerState
    {
        psOff = 0,
        psOn = 1,
        psPowerError = 2,
        psCommError = 3,
        psNoSwitchBoxDevice = 4,
        psUnknownError = 5,
        psGetPowerState = 6,
    };

    #endregion

    #region radio group handling commands and constants

    /// <summary>
    /// Every value has its low four bits clear, so commands differ only in the upper nibble.
    /// </summary>
    internal enum WelroNiaRadioGroupHandling
    { //   |bit7|bit6|bit5|bit4|bit3|bit2|bit1|bit0
        Read_MemberBits_Restore_FromEEPROM__Rsp_0000bbbb_Cmd_00000000 = 0x00,
        Read_GroupID________________________Rsp_iiiiiiii_Cmd_10000000 = 0x10,
        Read_MemberBDADDR_High______________Rsp_00hhhhhh_Cmd_2m000000 = 0x20,
        Read_MemberBDADDR_Low_______________Rsp_00llllll_Cmd_3m000000 = 0x30,
        Read_MemberSerialNr_________________Rsp_00ssssss_Cmd_4m000000 = 0x40,
        Write_MemberBDADDR_High_____________Rsp_00000000_Cmd_5mhhhhhh = 0x50,
        Write_MemberBDADDR_Low______________Rsp_00000000_Cmd_6mllllll = 0x60,
        Write_MemberSerialNr________________Rsp_00000000_Cmd_7mssssss = 0x70,
        Write_GroupID_______________________Rsp_00000000_Cmd_8iiiiiii = 0x80,
        Erease_Group________________________Rsp_00000000_Cmd_90000000 = 0x90,
        Save_ToEEPROM_______________________Rsp_000000dd_Cmd_F0000000 = 0xF0
    };

    #endregion

    #region serial nr handling commands

    /// <summary>
    /// Unlike the radio-group set, several values here use the low nibble: the PM_ members run from
    /// 0x30 to 0x33 and the DM_ members from 0x40 to 0x45.
    /// </summary>
    internal enum WelroNiaSerialNrHandling
    { //   |bit7|bit6|bit5|bit4|bit3|bit2|bit1|bit0
        Read_SerialNr_RS485Address__________________Rsp_aassssss_Cmd_ee000000 = 0x00,
        Read_RelaisNr_Status________________________Rsp_0sssssss_Cmd_ee600000 = 0x60,
        Read_EntryNr_Status_XXXX_____________________Rsp_0s0000ee_Cmd_007sssss = 0x70,
        Read_RS485Address___________________________Rsp_000000aa_Cmd_008sssss = 0x80,
        Write_RS485Address__________________________Rsp_00000000_Cmd_aa1sssss = 0x10,
        Write_SerialNr______________________________Rsp_00000000_Cmd_ee9sssss = 0x90,
        Write_RelaisNr______________________________Rsp_00000000_Cmd_eeArrrrr = 0xA0,
        Read_GroupID________________________________Rsp_iiiiiiii_Cmd_00C00000 = 0xC0,
        Read_SerialNr_Status________________________Rsp_0sssssss_Cmd_ee200000 = 0x20,
        PM_Update_WiredDeviceStatus_________________Rsp_00000000_Cmd_0030000r = 0x30,
        PM_Check_Address____________________________Rsp_00000000_Cmd_aa310000 = 0x31,
        PM_Change_Address___________________________Rsp_00000000_Cmd_aa3200nn = 0x32,
        PM_Split_Address____________________________Rsp_00000000_Cmd_aa33hhll = 0x33,
        DM_Read_DeviceMode_HasRadio_RadioEnable_____Rsp_000e0r0t_Cmd_AA400000 = 0x40,
        DM_Write_DeviceMode_________________________Rsp_000e0r0t_Cmd_AA41000t = 0x41,
        DM_Write_HasRadio___________________________Rsp_000e0r0t_Cmd_AA42000r = 0x42,
        DM_Write_RadioEnable________________________Rsp_000e0r0t_Cmd_AA43000e = 0x43,
        DM_Write_MessMode___________________________Rsp_mm00bbaa_Cmd_mm44bbaa = 0x44,
        DM_Read_MessMode____________________________Rsp_mm00bbaa_Cmd_00450000 = 0x45,
        /// <summary>
        /// This member and the next two all share 0x50, so a value of 0x50 cannot tell them apart.
        /// Enum.ToString may return any of the three names, and a switch cannot list two of them as
        /// separate cases.
        /// </summary>
        AR_Clear_QuitMode___________________________Rsp_00000000_Cmd_01500000 = 0x50,
        AR_Set_QuitMode_SerialNr_Read_RS485Address__Rsp_000000aa_Cmd_025sssss = 0x50,
        AR_Read_QuitMode_SerialNrAndRS485Address____Rsp_aassssss_Cmd_035000xx = 0x50,
        Write_DeviceSerialNr________________________Rsp_00000000_Cmd_AAFsssss = 0xF0,
        Read_ValidEntryBits31t00____________________Rsp_bbbbbbbb_Cmd_00D00000 = 0xD0,
        Read_ValidEntryBits63t32____________________Rsp_bbbbbbbb_Cmd_00E00000 = 0xE0
    };

    #endregion

    #region struct WelroNiaUNION32

    /// <summary>
    /// Every field starts within the same four bytes, so writing one view changes the others. The
    /// struct occupies exactly four bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct WelroNiaUNION32
    {
        /// <summary>
        /// The byte views follow memory order. On a little-endian machine nU8_0 is the least
        /// significant byte of nU16 and nU32: setting nU8_0 = 0x01 and nU8_1 = 0x02 with the rest
        /// zero reads back as nU16 = 0x0201 = 513.
        /// </summary>
        [FieldOffset(0)] public byte nU8_0;
        [FieldOffset(1)] public byte nU8_1;
        [FieldOffset(2)] public byte nU8_2;
        [FieldOffset(3)] public byte nU8_3;
        [FieldOffset(0)] public ushort nU16;
        [FieldOffset(0)] public uint nU32;
        /// <summary>
        /// Reinterprets the same 32 bits as an IEEE-754 single without numeric conversion, so nU32
        /// = 0x3F800000 reads as nF32 = 1.0.
        /// </summary>
        [FieldOffset(0)] public float nF32;
    }

    #endregion

    #region enum WelroNiaState

    /// <summary>
    /// Values are implicit, from Idle = 0 to SamplingInProgress = 6. Idle is therefore also the
    /// value of an unassigned field, and any reordering changes the numbers stored for each member.
    /// </summary>
    public enum WelroNiaState
    {
        Idle,
        PortsListed,
        PortsSelected,
        DevicesListed,
        DevicesSelected,
        DevicesConnected,
        SamplingInProgress
    };

    #endregion

    #region thread state

    /// <summary>
    /// Started is 0, so an unassigned field of this type reads as Started, not Stopped.
    /// </summary>
    internal enum WelroNiaThreadState
    {
        Started,
        StopPending,
        Stopped
    };

    #endregion
}
