using System;
using System.Linq;
using System.Text;

namespace Workbench.Core.Encoding.Magnetic
{
    /// <summary>
    /// Holds one magnetic stripe track: the data read back, the decoded text, and the tilde command
    /// built from the decoded text, track number, format and sentinels.
    /// </summary>
    public class MagneticEncodingTrack
    {
        /// <summary>
        /// The formatted text used to create the TILDE command used to encode a magnetic stripe
        /// </summary>
        public string MagTildeCommand { get { return magTildeCommand; } }

        /// <summary>
        /// The raw data from the card
        /// </summary>
        string data;

        /// <summary>
        /// The metadata decoded from the card
        /// </summary>
        string encodedData;

        /// <summary>
        /// The formatted text used to create the TILDE command used to encode a magnetic stripe
        /// </summary>
        string magTildeCommand;
        
        /// <summary>
        /// The data to be encoded
        /// </summary>
        string decodedData;

        /// <summary>
        /// The data that was read from a magnetic stripe (magstripe)) 
        /// </summary>
        public string EncodedData
        {
            // This is the input to DecodeTrackData. Setting it neither decodes nor rebuilds the
            // command.
            get { return encodedData; }
            set { encodedData = value; }
        }

        /// <summary>
        /// Gets the decoded data
        /// </summary>
        public string DecodedData
        {
            get { return decodedData; }
            // Every assignment, including the one inside DecodeTrackData, rebuilds MagTildeCommand
            // from the current track number, format and sentinel settings.
            set
            {
                decodedData = value;
                CreateMagCommand();
            }
        }

        /// <summary>
        /// Gets the raw data which may need to be decoded from DLL
        /// </summary>
        public string Data { get { return data; } set { data = value; } }

        /// <summary>
        /// Gets or sets the start sentinel fore a track
        /// </summary>
        public string StartSentinel { get; set; }

        /// <summary>
        /// Gets or sets the end sentinel for a track
        /// </summary>
        public string EndSentinel { get; set; }

        /// <summary>
        /// Starts true, but DecodeTrackData may overwrite it. ISO sets it true, and Raw and JISII
        /// set it false.
        /// </summary>
        private bool useSentinels = true;
        /// <summary>
        /// Indicates whether sentinels should be used to decode the track
        /// </summary>
        public bool UseSentinels
        {
            get { return useSentinels; }
            set { useSentinels = value; }
        }

        /// <summary>
        /// Gets or sets the track number
        /// </summary>
        public MagneticTrackNumber TrackNumber { get; set; }

        /// <summary>
        /// Gets or sets the encoding format used to encode a magnetic stripe
        /// </summary>
        public TrackEncodingFormat EncodingFormat { get; set; }

        /// <summary>
        /// Empty constructor
        /// </summary>
        public MagneticEncodingTrack() { }

        /// <summary>
        /// Constructor that takes encoding format and raw data. NOTE: Will create MagTilde command
        /// </summary>
        /// <param name="format">The encoding format of the track</param>
        /// <param name="rawData">The raw track data</param>
        public MagneticEncodingTrack(TrackEncodingFormat format, string rawData)
        {
            // The format is set before SetData so the command built there takes the right branch.
            // TrackNumber is still 0 here (no member has that value), so with no decoded text the
            // command is just "~0".
            EncodingFormat = format;
            SetData(rawData);
        }

        /// <summary>
        /// Sets the data and creates the MagTilde command used to encode a Magnetic stripe
        /// </summary>
        /// <param name="encodingInput">The raw track data</param>
        public void SetData(string encodingInput)
        {
            //Cache raw data
            data = encodingInput;

            //Create MagTilde command string
            CreateMagCommand();

        }

        /// <summary>
        /// Decodes the track data based on the input parameters
        /// </summary>
        public void DecodeTrackData()
        {
            // Runs first so that default sentinels are in place before they are passed to Decode.
            SetDefaultSentinels();
            int nCharBits = 0;
            Boolean bReverseChar = false;
            Boolean bReverseField = false;
            Boolean bReversedMSB = false;
            // This initial value is kept only if EncodingFormat holds a value outside the cases
            // below.
            DecodeMag.EncodingFormatType encodingType = DecodeMag.EncodingFormatType.DEC_SIX_BIT_PLUS_PARITY;
            DecodeMag.ParityType parityType = DecodeMag.ParityType.NO_PARITY;

            switch (EncodingFormat)
            {
                case TrackEncodingFormat.None:
                    encodingType = DecodeMag.EncodingFormatType.DO_NOT_DECODE;
                    break;
                case TrackEncodingFormat.Unknown:
                    encodingType = DecodeMag.EncodingFormatType.DO_NOT_DECODE;
                    break;
                case TrackEncodingFormat.ISO:
                    // ISO uses seven bits per character with odd parity, and the track number then
                    // picks the decode table.
                    nCharBits = 7;
                    bReverseChar = false;
                    bReverseField = false;
                    bReversedMSB = false;
                    parityType = DecodeMag.ParityType.ODD_PARITY;
                    encodingType = SetEncodingFormatType();
                    break;
                case TrackEncodingFormat.Raw:
                    // Character size and bit reversal come from this track's settings in
                    // RawEncodeMode. A size of 0 gives 4 bits and any other value gives 8, so the
                    // default 0 decodes as ABA four-bit.
                    nCharBits = (TrackNumber == MagneticTrackNumber.Two ? RawEncodeMode.CharacterSizeTrack2
                        : TrackNumber == MagneticTrackNumber.Three ? RawEncodeMode.CharacterSizeTrack3 : RawEncodeMode.CharacterSizeTrack1) == 0 ? 4 : 8;
                    bReverseChar = TrackNumber == MagneticTrackNumber.Two ? RawEncodeMode.ReverseCharBitsTrack2
                        : TrackNumber == MagneticTrackNumber.Three ? RawEncodeMode.ReverseCharBitsTrack3 : RawEncodeMode.ReverseCharBitsTrack1;
                    bReverseField = false;
                    bReversedMSB = false;
                    parityType = DecodeMag.ParityType.NO_PARITY;
                    // Must come after nCharBits is set, because the bit count picks the decode
                    // type: 4 gives ABA four-bit and 8 gives raw seven-bit.
                    encodingType = SetEncodingFormatType(nCharBits);
                    break;
                case TrackEncodingFormat.JISII:
                    // JISII keeps zero bits and no parity. Only track 2 decodes, while tracks 1
                    // and 3 get DO_NOT_DECODE.
                    encodingType = SetEncodingFormatType();
                    break;
            }

            // useSentinels is read after SetEncodingFormatType has set it. Assigning DecodedData
            // then rebuilds the tilde command with that same setting.
            DecodedData = (new DecodeMag()).Decode(EncodedData, useSentinels, bReverseChar, bReverseField,
                                                  bReversedMSB, StartSentinel, EndSentinel, parityType, encodingType);
        }

        /// <summary>
        /// Fills the ISO default sentinels for the track and turns sentinel use off for the other
        /// formats.
        /// </summary>
        private void SetDefaultSentinels()
        {
            //Check for sentinels
            if (!string.IsNullOrEmpty(StartSentinel) || !string.IsNullOrEmpty(EndSentinel)) return;

            switch (EncodingFormat)
            {
                case TrackEncodingFormat.None:
                    UseSentinels = false;
                    break;
                case TrackEncodingFormat.Unknown:
                    UseSentinels = false;
                    break;
                case TrackEncodingFormat.ISO:
                    // A track number outside One to Three sets no sentinels.
                    switch (TrackNumber)
                    {
                        case MagneticTrackNumber.One:
                            StartSentinel = SentinalDefaults.Track1Start;
                            EndSentinel = SentinalDefaults.Track1End;
                            break;
                        case MagneticTrackNumber.Two:
                            StartSentinel = SentinalDefaults.Track2Start;
                            EndSentinel = SentinalDefaults.Track2End;
                            break;
                        case MagneticTrackNumber.Three:
                            StartSentinel = SentinalDefaults.Track3Start;
                            EndSentinel = SentinalDefaults.Track3End;
                            break;
                    }
                    break;
                case TrackEncodingFormat.Raw:
                    UseSentinels = false;
                    break;
                case TrackEncodingFormat.JISII:
                    UseSentinels = false;
                    break;
            }
        }

        /// <summary>
        /// Picks the decoder table and also sets UseSentinels as a side effect: true for ISO, false
        /// for everything else. charBits only matters for Raw.
        /// </summary>
        private DecodeMag.EncodingFormatType SetEncodingFormatType(int charBits = 0)
        {
            switch (EncodingFormat)
            {
                case TrackEncodingFormat.None:
                    UseSentinels = false;
                    break;

                case TrackEncodingFormat.Unknown:
                    UseSentinels = false;
                    break;

                case TrackEncodingFormat.ISO:
                    UseSentinels = true;
                    switch (TrackNumber)
                    {
                        case MagneticTrackNumber.One:
                            return DecodeMag.EncodingFormatType.DEC_SIX_BIT_PLUS_PARITY;
                        case MagneticTrackNumber.Two:
                            return DecodeMag.EncodingFormatType.ABA_FOUR_BIT_PLUS_PARITY;
                        case MagneticTrackNumber.Three:
                            return DecodeMag.EncodingFormatType.ABA_FOUR_BIT_PLUS_PARITY;
                    }
                    break;

                case TrackEncodingFormat.Raw:
                    UseSentinels = false;
                    switch (charBits)
                    {
                        case 4:
                            return DecodeMag.EncodingFormatType.ABA_FOUR_BIT_PLUS_PARITY;
                        default:
                            return DecodeMag.EncodingFormatType.RAW_SEVEN_BIT_PLUS_PARITY;
                    }

                case TrackEncodingFormat.JISII:
                    UseSentinels = false;
                    switch (TrackNumber)
                    {
                        case MagneticTrackNumber.One:
                            return DecodeMag.EncodingFormatType.DO_NOT_DECODE;
                        case MagneticTrackNumber.Two:
                            return DecodeMag.EncodingFormatType.JIS_SEVEN_BIT_PLUS_PARITY;
                        case MagneticTrackNumber.Three:
                            return DecodeMag.EncodingFormatType.DO_NOT_DECODE;
                    }
                    break;
            }

            // Reached for None, for Unknown, and for any track number outside One to Three.
            return DecodeMag.EncodingFormatType.DO_NOT_DECODE;
        }

        /// <summary>
        /// Example: ISO, track 1, default sentinels and decoded text "ABC" give ~1%ABC?. Without
        /// sentinels, or for other formats, the result is ~1ABC. Null decoded text formats as
        /// empty.
        /// </summary>
        private void CreateMagCommand()
        {
            //Create the magTilde command
            //~1%DATA?
            string start = string.Empty;
            string end = string.Empty;

            //Check if sentinels are used
            if (UseSentinels)
            {
                // Sentinels are added only for ISO, even when UseSentinels is true.
                if (EncodingFormat == TrackEncodingFormat.ISO)
                {
                    switch (TrackNumber)
                    {
                        case MagneticTrackNumber.One:
                            start = string.IsNullOrEmpty(StartSentinel) ? SentinalDefaults.Track1Start : StartSentinel;
                            end = string.IsNullOrEmpty(EndSentinel) ? SentinalDefaults.Track1End : EndSentinel;
                            break;
                        case MagneticTrackNumber.Two:
                            start = string.IsNullOrEmpty(StartSentinel) ? SentinalDefaults.Track2Start : StartSentinel;
                            end = string.IsNullOrEmpty(EndSentinel) ? SentinalDefaults.Track2End : EndSentinel;
                            break;
                        case MagneticTrackNumber.Three:
                            start = string.IsNullOrEmpty(StartSentinel) ? SentinalDefaults.Track3Start : StartSentinel;
                            end = string.IsNullOrEmpty(EndSentinel) ? SentinalDefaults.Track3End : EndSentinel;
                            break;
                    }
                    // The track number is written as its integer value.
                    magTildeCommand = string.Format("~{0}{1}{2}{3}", (int)TrackNumber, start, decodedData, end);
                }
                else
                {
                    magTildeCommand = string.Format("~{0}{1}", (int)TrackNumber, decodedData);
                }
            }
            else //No sentinels used
            {
                magTildeCommand = string.Format("~{0}{1}", (int)TrackNumber, decodedData);
            }


        }

    }

    /// <summary>
    /// Sentinal characters for magstripe tracks
    /// </summary>
    public static class SentinalDefaults
    {
        /// <summary>
        /// Char representation of the start sentinel characters
        /// </summary>
        public static string Track1Start = "%";
        /// <summary>
        /// These are mutable static fields, so changing one affects every track built afterwards.
        /// Tracks 2 and 3 use the same characters.
        /// </summary>
        public static string Track2Start = ";";
        public static string Track3Start = ";";

        /// <summary>
        /// Char representation of the end sentinel characters
        /// </summary>
        public static string Track1End = "?";
        public static string Track2End = "?";
        public static string Track3End = "?";
    }

    /// <summary>
    /// The tracks that might exist on a plastic card
    /// </summary>
    public enum MagneticTrackNumber
    {
        /// <summary>
        /// These values are written into the tilde command as digits. No member is 0, so an unset
        /// TrackNumber formats as 0.
        /// </summary>
        One = 1,
        Two = 2,
        Three = 3
    }

    /// <summary>
    /// The encoding format that may be used on a mag stripe
    /// </summary>
    public enum TrackEncodingFormat
    {
        /// <summary>
        /// None and Unknown are handled the same way: no decoding and no sentinels.
        /// </summary>
        None = 0,
        Unknown = 1,
        ISO = 2,
        Raw = 3,
        JISII = 4
    }

    /// <summary>
    /// Raw encoder settings
    /// </summary>
    class RawEncodeMode
    {
        /// <summary>
        /// Static settings shared by all tracks. A character size of 0 means 4-bit characters.
        /// DecodeTrackData reads only the track 1 fields.
        /// </summary>
        static public int CharacterSizeTrack1 = 0;
        static public int CharacterSizeTrack2 = 0;
        static public int CharacterSizeTrack3 = 0;
        static public Boolean ReverseCharBitsTrack1 = true;
        static public Boolean ReverseCharBitsTrack2 = true;
        static public Boolean ReverseCharBitsTrack3 = true;
    }
}
