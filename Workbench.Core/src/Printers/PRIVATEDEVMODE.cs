/*
 * Defines a settings block with a fixed native layout, plus the enums and small structs that
 * describe printer status, errors, models, ribbons, sensors and stations. PRIVATEDEVMODE uses
 * sequential layout, so its field order and field sizes fix the byte offsets used when it is
 * marshalled. It embeds RECT by value, both singly and in five-element arrays, along with three
 * other nested structs. Every enum gives its members explicit numbers, and several enums have gaps
 * or negative sentinels, so each member's value comes from its number rather than its position.
 */
using System.Runtime.InteropServices;

namespace Workbench.Core.Printers
{
  /// <summary>
  /// Sequential layout makes declaration order the marshalled byte order. Pack = 8 limits alignment
  /// to eight bytes, and CharSet.Unicode makes the ByValTStr fields use two bytes per character.
  /// Adding, removing or reordering any field moves the offset of every field after it.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
  public struct PRIVATEDEVMODE
  {
    public uint dwPrivDataID;
    public uint dwOption1;
    public uint dwStateFlag1;
    public uint eOemForm;

    /// <summary>
    /// Marshalled inline as an embedded struct rather than as a pointer, so its whole size sits
    /// between eOemForm and eRibbonType.
    /// </summary>
    [MarshalAs(UnmanagedType.Struct)]
    public FORM_INFO_OEM FormInfo;
    public uint eRibbonType;
    public uint eResMode;
    public ushort wPrintHeat;
    /// <summary>
    /// Takes up the two bytes after wPrintHeat in the layout; leave it where it is when editing
    /// nearby fields.
    /// </summary>
    public ushort wPad_0x98;
    public uint eLamMode;
    public uint eLamType;
    public ushort wDwellTime1;
    public ushort wDwellTime2;
    public ushort wTemperature1;
    public ushort wTemperature2;
    public uint eMagTrack1;
    public uint eMagTrack2;
    public uint eMagTrack3;
    public uint eColorMatch;

    [MarshalAs(UnmanagedType.Struct)]
    public FARGO_COLOR_DATA FargoColor;
    public uint eDitherMode;
    public int nHoriAdjust;
    public int nVertAdjust;
    public int nCentAdjust;
    public uint dwOption2;
    public uint dwStateFlag2;
    public int nResinHeat0_0;
    public int nResinHeat0_1;
    public int nResinHeat0_2;
    public int nResinHeat0_3;
    public uint eMagMode;

    [MarshalAs(UnmanagedType.Struct)]
    public RECT rSmartClip;
    public uint eEjectMode;
    public uint eSmartMode;
    public ushort wDwellTime3;
    public ushort wTemperature3;
    public int nPressure;
    public int nBidiAlignColor;
    public int nBidiAlignMono;
    public uint dwOption3;
    public uint dwStateFlag3;
    public int nCustomWidth;
    public int nCustomHeight;
    public int nRetry;
    public int nHoriAdjust2;
    public int nVertAdjust2;
    public int nDwellTimeImage1;
    public int nDwellTimeImage2;
    public int nDwellTimeImage3;
    public int nTemperatureImage1;
    public int nTemperatureImage2;
    public int nTemperatureImage3;
    public int nFlattener1;
    public int nFlattener2;
    public int nFlattener3;

    /// <summary>
    /// ByValArray embeds exactly five RECTs inline, which is 80 bytes (5 × 16). A default
    /// PRIVATEDEVMODE leaves all four of these arrays null, and an array whose length is not five
    /// does not match the declared layout, so assign five-element arrays before marshalling to
    /// native.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
    public RECT[] rcImageRect1;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
    public RECT[] rcImageRect2;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
    public RECT[] rcResinRect1;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
    public RECT[] rcResinRect2;
    public uint eThickness;
    public uint eOemType;
    public int nResinHeat2_0;
    public int nResinHeat2_1;
    public int nResinHeat2_2;
    public int nResinHeat2_3;

    /// <summary>
    /// ByValTStr stores the string inline in a fixed 64-character buffer, which is 128 bytes under
    /// the Unicode charset; the buffer also has to hold the terminator, so longer strings do not
    /// fit whole.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string tcOemString1;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string tcOemString2;
    public uint eSurfaceMode;
    public uint dwOption4;
    public uint dwStateFlag4;
    public uint eOemType2;
    public int nResinHeat3_0;
    public int nResinHeat3_1;
    public int nResinHeat3_2;
    public int nResinHeat3_3;
    public int nResinHeat3_4;
    public int nResinHeat3_5;
    public int nResinHeat3_6;
    public int nResinHeat3_7;
    public uint eColorTone;
    public int nOverlayHeat;
    /// <summary>
    /// Eighteen reserved ints (72 bytes) hold HTColorAdj at its offset; removing any of them shifts
    /// it.
    /// </summary>
    public int nReserved_0;
    public int nReserved_1;
    public int nReserved_2;
    public int nReserved_3;
    public int nReserved_4;
    public int nReserved_5;
    public int nReserved_6;
    public int nReserved_7;
    public int nReserved_8;
    public int nReserved_9;
    public int nReserved_10;
    public int nReserved_11;
    public int nReserved_12;
    public int nReserved_13;
    public int nReserved_14;
    public int nReserved_15;
    public int nReserved_16;
    public int nReserved_17;

    /// <summary>
    /// The final embedded struct, so every field above it determines its offset.
    /// </summary>
    [MarshalAs(UnmanagedType.Struct)]
    public COLORADJUSTMENT HTColorAdj;
  }

  /// <summary>
  /// UP is 0, so default(PrintHeadPosition) reads as UP, not POS_UNDEF.
  /// </summary>
  public enum PrintHeadPosition
  {
    UP = 0,
    GOING_UP = 1,
    DOWN = 2,
    GOING_DOWN = 3,
    POS_UNDEF = 4,
    INITING = 5,
  }

  /// <summary>
  /// Online is 0, so a field that was never set reads as Online rather than Unknown.
  /// </summary>
  public enum PrinterConnectionState
  {
    Online = 0,
    NetworkOnline = 1,
    Unknown = 2,
    Offline = 3,
    NetworkOffline = 4,
  }

  /// <summary>
  /// Fail is 0 and Success is 1, so default(PrinterError) is Fail; Unknown is -1. The codes come in
  /// groups with gaps between them (6, then 10), so casting an arbitrary int can give a value that
  /// matches no member, and Enum.IsDefined tells the two cases apart.
  /// </summary>
  public enum PrinterError
  {
    PrinterErrorUnknown = -1,
    PrinterErrorFail = 0,
    PrinterErrorSuccess = 1,
    PrinterErrorGeneral = 2,
    PrinterErrorPortError = 3,
    PrinterErrorDataError = 4,
    PrinterErrorDeniedAccess = 5,
    PrinterErrorCoverOpen = 6,
    PrinterErrorHopperEmpty = 10,
    PrinterErrorHopperFull = 11,
    PrinterErrorCardFeed = 20,
    PrinterErrorCardJam = 21,
    PrinterErrorCardJamEncoder = 22,
    PrinterErrorCardJamFlipper = 23,
    PrinterErrorCardJamLaminator = 24,
    PrinterErrorCardJamEject = 25,
    PrinterErrorCardNotFound = 26,
    PrinterErrorFlipperJam = 30,
    PrinterErrorFlipperNone = 31,
    PrinterErrorRibbonRFID = 40,
    PrinterErrorRibbonType = 41,
    PrinterErrorRibbonNone = 42,
    PrinterErrorRibbonOut = 43,
    PrinterErrorRibbonBreak = 44,
    PrinterErrorRibbonSensor = 45,
    PrinterErrorRibbonGrade = 46,
    PrinterErrorRibbonSecure = 47,
    PrinterErrorRibbonInvalid1 = 48,
    PrinterErrorRibbonInvalid2 = 49,
    PrinterErrorRibbonInvalid3 = 50,
    PrinterErrorRibbon = 51,
    PrinterErrorMagNone = 60,
    PrinterErrorMagVerifier = 61,
    PrinterErrorMagNoData = 62,
    PrinterErrorSmartNone = 70,
    PrinterErrorProxNone = 80,
    PrinterErrorHeadLift = 90,
    PrinterErrorPassword = 100,
    PrinterErrorLam = 110,
    PrinterErrorLamPower = 111,
    PrinterErrorLamHeaterOff = 112,
    PrinterErrorLamHeaterTimeout = 113,
    PrinterErrorLaminateNone = 114,
    PrinterErrorLaminateType = 115,
    PrinterErrorLaminateRemove = 116,
    PrinterErrorLaminateBreak = 117,
    PrinterErrorLaminateSensor = 118,
    PrinterErrorLaminateOut = 119,
    PrinterErrorFilmOut = 130,
    PrinterErrorFilmSensor = 131,
    PrinterErrorFilmNone = 132,
    PrinterErrorFilmType = 133,
    PrinterErrorFilmSecure = 134,
    PrinterErrorFilm = 135,
    PrinterErrorInvalidProgramFlow = 200,
  }

  /// <summary>
  /// Unknown is the last member (30); default(PrinterModelType) is C30CardPrinter, not Unknown.
  /// </summary>
  public enum PrinterModelType
  {
    C30CardPrinter = 0,
    C30eCardPrinter = 1,
    C50CardPrinter = 2,
    HDP8500CardPrinter = 3,
    HDP5000CardPrinter = 4,
    HDPiiCardPrinter = 5,
    HDPiiPlusCardPrinter = 6,
    HDP600CardPrinter = 7,
    HDP600CR100CardPrinter = 8,
    HDP5600CardPrinter = 9,
    DTC1000CardPrinter = 10,
    DTC1000mCardPrinter = 11,
    DTC1000MeCardPrinter = 12,
    DTC1250eCardPrinter = 13,
    DTC300CardPrinter = 14,
    DTC300mCardPrinter = 15,
    DTC400CardPrinter = 16,
    DTC400eCardPrinter = 17,
    DTC4000CardPrinter = 18,
    DTC4250eCardPrinter = 19,
    DTC4500CardPrinter = 20,
    DTC4500eCardPrinter = 21,
    DTC550CardPrinter = 22,
    DTC5500LMXCardPrinter = 23,
    M30CardPrinter = 24,
    M30ECardPrinter = 25,
    DTC4000LECardPrinter = 26,
    DTC4250eLECardPrinter = 27,
    DTCiiCardPrinter = 28,
    DTC1500CardPrinter = 29,
    Unknown = 30,
  }

  /// <summary>
  /// CoverOpen is 0, so default(PrinterStatus) reads as cover open; Unknown is -1.
  /// </summary>
  public enum PrinterStatus
  {
    PrinterStatusUnknown = -1,
    PrinterStatusCoverOpen = 0,
    PrinterStatusCleanPrinter = 1,
    PrinterStatusRibbonLow = 2,
    PrinterStatusFilmLow = 3,
    PrinterStatusLaminateLow = 4,
  }

  /// <summary>
  /// C# structs are sequential by default, so the four ints keep this order (16 bytes) when
  /// embedded in PRIVATEDEVMODE.
  /// </summary>
  public struct RECT
  {
    public int left;
    public int top;
    public int right;
    public int bottom;
  }

  /// <summary>
  /// The numbers skip 12 and 17, so casting either of them gives a value that matches no member.
  /// </summary>
  public enum RibbonTypes
  {
    eNO_RIBBON = 0,
    eMONO_KSTD = 1,
    eMONO_KPREMIUM = 2,
    eMONO_COLOR = 3,
    eMONO_METAL = 4,
    eKO = 5,
    eYMCKK = 6,
    eYMCKO = 7,
    eYMCKOK = 8,
    eBO = 9,
    eYMC = 10,
    eYMCKH = 11,
    eYMCKO_HALF = 13,
    eYMCI = 14,
    eYMCKI = 15,
    eYMCKIKI = 16,
    eYMCK = 18,
    eYMCFKO = 19,
    eYMCFKOK = 20,
    eYMCFK = 21,
    eYMCFKK = 22,
  }

  /// <summary>
  /// Two ints, cx then cy, laid out sequentially by default.
  /// </summary>
  public struct SIZEL
  {
    public int cx;
    public int cy;
  }

  public enum SensorType
  {
    CardFlipperHomeSensor = 0,
    CardFlipperInfeedSensor = 1,
    CardFlipSensor = 2,
    Cardinfeedsensor = 3,
    CardMagneticSensor = 4,
    CardPrintPlatenSensor = 5,
    SmartCardSensor = 6,
    FilmSensor = 7,
    FlipperPosition = 8,
    HopperFullSensor = 9,
    InputHopperHorizontalPositionSensor = 10,
    InputHopperVerticalPositionSensor = 11,
    LaminatorBottomHeadLiftSensor = 12,
    LaminatorBottomMarkSensor = 13,
    LaminatorCardPathSensor = 14,
    LaminatorDoorSensor = 15,
    LaminatorTopHeadLiftSensor = 16,
    LaminatorTopMarkSensor = 17,
    Laminator2BottomHeadLiftSensor = 18,
    Laminator2BottomMarkSensor = 19,
    Laminator2CardPathSensor = 20,
    Laminator2DoorSensor = 21,
    Laminator2TopHeadLiftSensor = 22,
    Laminator2TopMarkSensor = 23,
    PrintHeadLatchSensor = 24,
    PrintHeadPositionSensor = 25,
    RibbonSensor = 26,
    CoverOpenSensor = 27,
    TransferLiftSensor = 28,
  }

  public enum Station
  {
    Eject = 0,
    Reject = 1,
    ContactCard = 2,
    Proximity = 3,
    iCLASS = 4,
    MIFARE = 5,
    Magnetic = 6,
    Seos = 7,
    DesFire = 8,
  }

  /// <summary>
  /// StationNotSupported is -1 and CardNotPresent (0) is the default. Every member from 6 upward is
  /// an error state, so testing value &gt;= Error covers Error through ErrorEject.
  /// </summary>
  public enum StationStatus
  {
    StationNotSupported = -1,
    CardNotPresent = 0,
    CardPresent = 1,
    CardLoading = 2,
    CardReading = 3,
    CardWriting = 4,
    CardEjecting = 5,
    Error = 6,
    ErrorRead = 7,
    ErrorWrite = 8,
    ErrorLoad = 9,
    ErrorEject = 10,
  }

  /// <summary>
  /// The numbers rise with supply health: Unknown 0, Critical 1, Warning 2, Ok 3. Comparing values
  /// therefore orders severity, for example Warning (2) &lt; Ok (3), and the default is Unknown.
  /// </summary>
  public enum SupplyState
  {
    Ok = 3,
    Warning = 2,
    Critical = 1,
    Unknown = 0,
  }

  public enum TestType
  {
    Mechanic = 0,
    SelfTests = 1,
  }
}
