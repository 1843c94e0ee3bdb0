
/*
 * Declares the enumerations and constants shared by the sensor code: device type numbers, chip
 * identifiers, interface adaptor kinds, sub-opcodes of the angle command, address states, value
 * status codes, and the callback type for asynchronous reads. The device type is what
 * InitValueProcessing switches on to choose each device's timing. The callback type is the one
 * ReadSamplingTemperatureAsync takes.
 */
namespace Calsaria
{
    /// <summary>
    /// The first member has value 0, so a field left at its default reads as AddressHasBeenChanged.
    /// </summary>
    public enum WelroNiaAddressChangeState { AddressHasBeenChanged, AddressHasNotBeenChangedYet };

    /// <summary>
    /// Undef is 0 and is therefore the default of an unset field; the others follow in declaration
    /// order as 1 to 4.
    /// </summary>
    public enum WelroNiaAddressScanState { Undef
                                      , SingleDeviceAssumed
                                      , MultipleDevicesAssumed
                                      , SingleDeviceValidated
                                      , Free
                                      };

    /// <summary>
    /// Members are numbered explicitly and not in declaration order, and code compares the numbers,
    /// so existing members must keep their values. A new type needs a free number: 19, 21, 23, 25
    /// to 29 and 31 are unassigned, as is everything from 80 up.
    /// </summary>
    internal enum WelroNiaDeviceType { None = 0
                                  ,
                                  /// <summary>
                                  /// This base type has no case in InitValueProcessing and gets the
                                  /// applied span there; only its variants numbered 32 to 38 get
                                  /// the fixed span.
                                  /// </summary>
                                  BlueMETER_SIGMA = 24,

                                  BlueMETER_SIGMA_Single = 32,
                                  BlueMETER_SIGMA_Differential1 = 33,
                                  BlueMETER_SIGMA_Differential2 = 34,
                                  BlueMETER_SIGMA_PortA = 35,
                                  BlueMETER_SIGMA_PortB = 36,
                                  BlueMETER_SIGMA_PortC = 37,
                                  BlueMETER_SIGMA_PortD = 38,

                                  /// <summary>
                                  /// Numbered 2, apart from its variants at 39 to 42, which have
                                  /// fixed spans while this base type falls to the default.
                                  /// </summary>
                                  BlueMETER = 2,

                                  BlueMETER_Single = 39,
                                  BlueMETER_Differential = 40,
                                  BlueMETER_PortA = 41,
                                  BlueMETER_PortB = 42,

                                  /// <summary>
                                  /// BlueTC has no case in InitValueProcessing and takes the
                                  /// default span.
                                  /// </summary>
                                  BlueTC = 4,
                                  BlueLEVEL = 6,
                                  ZeroPlus  = 8,
                                  MinilevelNT = 10,

                                  Zeromatic21_AxisX = 12,
                                  Zeromatic21_AxisY = 14,
                                  Zeromatic22_AxisX = 16,
                                  Zeromatic22_AxisY = 18,
                                  ClinoPlus   = 20,
                                  BlueCLINO   = 22,

                                  /// <summary>
                                  /// The odd numbers 1 to 17 interleave with the even numbers 2 to
                                  /// 22 declared above.
                                  /// </summary>
                                  NivelSWISS_D = 1,
                                  calsariaCLINO_3D_AxisX = 3,
                                  calsariaCLINO_3D_AxisY = 5,
                                  calsariaCLINO_3D_AxisZ = 7,

                                  /// <summary>
                                  /// The Cube axes share the synchronous case with ZeroPlus in
                                  /// InitValueProcessing.
                                  /// </summary>
                                  Cube_AxisX = 9,
                                  Cube_AxisY = 11,
                                  Cube_AxisZ = 13,

                                  BlueLEVEL_2D_AxisX = 15,
                                  BlueLEVEL_2D_AxisY = 17,

                                  /// <summary>
                                  /// The base LevelAdaptor falls to the default span; only its
                                  /// Single and Differential variants get the short fixed span.
                                  /// </summary>
                                  LevelAdaptor          = 43,
                                  LevelAdaptor_Single   = 44,
                                  LevelAdaptor_Differential = 45,

                                  LevelMeter2000 = 46,
                                  Clino2000      = 47,
                                  Clino2000_Single = 48,
                                  Clino2000_Differential = 49,

                                  LevelMeterLight = 50,
                                  LevelMeterLight_Single = 51,
                                  LevelMeterLight_Differential = 52,

                                  BlueMeterLight = 53,
                                  BlueMeterLight_Single = 54,
                                  BlueMeterLight_Differential = 55,

                                  /// <summary>
                                  /// These four types, including MultiTC, take the default applied
                                  /// span in InitValueProcessing.
                                  /// </summary>
                                  TC      = 56,
                                  MiniTC  = 57,
                                  MultiTC = 58,
                                  MiniTCFunk = 59,

                                  BlueUSBAdaptor = 60,
                                  BlueUSBAdaptor2 = 61,
                                  ResistorToRS485Adaptor = 62,
                                  BluetoothSerialPort = 63,

                                  /// <summary>
                                  /// Has its own case in InitValueProcessing, which assigns the
                                  /// applied span, the same result as default.
                                  /// </summary>
                                  VirtualDevice_Minus = 64,

                                  /// <summary>
                                  /// The _UnknownExtension members run from 65 to 77, and none of
                                  /// them has a case in InitValueProcessing.
                                  /// </summary>
                                  SerialNumber_UnknownExtension = 65,
                                  LevelAdaptor_UnknownExtension = 66,
                                  LevelMeter2000_UnknownExtension = 67,
                                  Clino2000_UnknownExtension   = 68,

                                  LevelMeterLight_UnknownExtension = 69,
                                  BlueMeterLight_UnknownExtension = 70,

                                  TC_UnknownExtension = 71,
                                  MiniTC_UnknownExtension = 72,
                                  MiniTCFunk_UnknownExtension = 73,

                                  BlueUSBAdaptor_UnknownExtension = 74,
                                  ResistorToRS485Adaptor_UnknownExtension = 75,
                                  BluetoothSerialPort_UnknownExtension = 76,

                                  VirtualDevice_UnknownExtension = 77,

                                  /// <summary>
                                  /// 78 and 79 are the highest numbers in the enum; both take the
                                  /// default span.
                                  /// </summary>
                                  NoOrWrongAliasDeviceType = 78,
                                  Unknown_Type = 79,

                                  /// <summary>
                                  /// Declared last but numbered 30, inside the range of the types
                                  /// above.
                                  /// </summary>
                                  MoreThanOne = 30
                                  };

    /// <summary>
    /// Chip identifiers, numbered separately from WelroNiaDeviceType. The same name, such as
    /// BlueLEVEL, has a different number in each enum, so the two must never be cast into each
    /// other.
    /// </summary>
    internal enum WelroNiaChipID { ZerotronicType1 = 1
                              , ZerotronicType2 = 2
                              , ZerotronicType3 = 3
                              , MinilevelNT     = 4
                              , Clinotronic     = 6
                              , MiniTCFunkEU    = 16
                              , MiniTCFunkUS    = 17
                              , Zeromatic21     = 21
                              , Zeromatic22     = 22
                              , BlueCLINO       = 29
                              , BlueLEVEL       = 30
                              , BlueTC          = 31
                              , BlueMETER       = 32
                              , BlueMETER_SIGMA = 33
                              , calsariaCLINO_3D   = 34
                              , NivelSWISS_D    = 35
                              , Cubetronic      = 36
                              , BlueLEVEL_2D    = 37
                              , KlimaSensor     = 38
                              };

    /// <summary>
    /// Numbered implicitly from Unknown = 0 up to ResistorToRS485Adaptor = 5, so inserting a member
    /// shifts every later value.
    /// </summary>
    internal enum AssumedInterfaceDeviceType
    {
        Unknown = 0,
        BlueUSBAdaptor,
        BlueUSBAdaptor2,
        MiniTC,
        MiniTC2,
        ResistorToRS485Adaptor
    };

    /// <summary>
    /// Reads are 0 to 8 and writes 9 to 14, with Read_RawAngle placed after the writes as 15, so a
    /// code's number alone does not show whether it reads or writes.
    /// </summary>
    internal enum WelroNiaBlueSYSTEM_ReadAngle_SubOpcode { Read_Angle         = 0
                                                      , Read_DisplayAngle  = 1
                                                      , Read_AbsZeroAngle  = 2
                                                      , Read_RelZeroAngle  = 3
                                                      , Read_DisplayUnit   = 4
                                                      , Read_TKValue       = 5
                                                      , Read_Temperature   = 6
                                                      , Read_GroupID       = 7
                                                      , Read_DisplayMode   = 8
                                                      , Write_AbsZeroAngle = 9
                                                      , Write_RelZeroAngle = 10
                                                      , Write_DisplayUnit  = 11
                                                      , Write_TKValue      = 12
                                                      , Write_DisplayMode  = 13
                                                      , Write_FilterType   = 14
                                                      , Read_RawAngle      = 15
                                                      };

    /// <summary>
    /// Status of a WelroNiaValue; a non-zero status is an error.
    /// </summary>
    internal static class WelroNiaStatus { internal const int UnusedX00 = 0x00; internal const int CommunicationFailure = 0x01; }

    /// <summary>
    /// Frame type that a WelroNiaValue carries as its sequence number.
    /// </summary>
    internal static class WelroNiaFrameType { internal const int UnusedX00 = 0x00; }

    /// <summary>
    /// Public callback taking one WelroNiaValue; ReadSamplingTemperatureAsync in the interface
    /// takes one of these.
    /// </summary>
    public delegate void ValueCompleted( WelroNiaValue cValue );
}
