/*
 * Reads and writes uncompressed single-image TIFF files, with a block of private tags above 64000
 * for imaging metadata. Setup supplies the stream and pixel buffer, and is needed by both paths
 * because it is the only place FileStream is assigned. To write, call CreateTagData, then
 * ImageFileDataWrite, ImageFileDirectoryWrite and finally ImageFileHeaderWrite. The strips go
 * right after the 8-byte header, the directory is appended at the end, and the header is written
 * last because it needs the directory's offset. To read, ImageFileHeaderRead then
 * ImageFileDirectoryRead fill ValuesByTag, size the image and load every strip.
 */
using dbg=System.Diagnostics.Debug;
using MsTest=Microsoft.VisualStudio.TestTools.UnitTesting;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using BelteVik.Helper.Common;

namespace BelteVik.Helper.Common
{
  /// <summary>
  /// One instance holds one image, its tag values and the lazily created reader or writer over
  /// FileStream; Close releases them and ends further use.
  /// </summary>
  public class Tif
  {
    /// <summary>
    /// Tag numbers written as the 16-bit tag field. Every number above PrivateTagStart also gets a
    /// text companion tag at number + 200 (64001 gets 64201), so a new private tag must stay below
    /// 64201 or it would share a number with a companion.
    /// </summary>
    public enum TagNum : UInt16
    {
      NewSubfileType = 254,
      ImageWidth = 256,
      ImageLength = 257,
      BitsPerSample = 258,
      Compression = 259,
      PhotometricInterp = 262,
      ImageDescription = 270,
      CameraMake = 271,
      CameraModel = 272,
      StripOffsets = 273,
      RowsPerStrip = 278,
      StripByteCounts = 279,
      XResolution = 282,
      YResolution = 283,
      ResolutionUnit = 296,
      Software = 305,
      DateTime = 306,
      HostComputer = 316,
      

      /// <summary>
      /// Tag number of first private tag (use to create private tags)
      /// </summary>
      PrivateTagStart = 64000,


      /// <summary>
      /// PrivateTagStart itself fails the strict "greater than" test in IFDEntriesCreate, so
      /// numbering starts at 64001 for tags that should get a companion.
      /// </summary>
      Barcode = 64001,
      ImagingCycle = 64002,
      Lane = 64003,
      Column = 64004,
      Row = 64005,
      PatternID = 64006,
      ScanType = 64007,
      FilterColor = 64008,
      CameraName = 64009,
      CameraBitsPerPixel = 64010,
      CameraExposureTime_ms = 64011,
      CameraGain = 64012,
      FlowcellType = 64013,
      OpticalSystem = 64014,
      SequencerID = 64015,
      IsAlwaysSaveField = 64016,
      IsDiagnosticImage = 64017,

      Field_offsetX_pix = 64018,
      Field_offsetY_pix = 64019,
      Centration_Scale = 64020,
      Centration_Rotation = 64021,
      CentrationX = 64022,
      CentrationY = 64023,
      LaserAutofocusErrVolts = 64024,

      StagePosX_um = 64025,
      StagePosY_um = 64026,
      StagePosZ_um = 64027,

      ActStagePosX_um = 64028,
      ActStagePosY_um = 64029,
      ActStagePosZ_um = 64030
    }

    /// <summary>
    /// Field type codes stored in each entry's type field; the byte size of one element of each
    /// type is in IFDEntry._tagElementSizeBytes.
    /// </summary>
    public enum TagType : Int16
    {
      BYTE_u8 = 1,
      ASCII = 2,
      SHORT_u16 = 3,
      LONG_u32 = 4,
      RATIONAL = 5,
      SBYTE_s8 = 6,
      UNDEFINED = 7,
      SSHORT_s16 = 8,
      SLONG_s32 = 9,
      SRATIONAL = 10,
      FLOAT = 11,
      DOUBLE = 12
    }

    /// <summary>
    /// BitsPerSample value written to the file. ImageFileDataWrite shifts pixels left by BIT_DEPTH
    /// - BitDepth; for example, BIT_DEPTH 16 with BitDepth 12 shifts by 4, so 0x0ABC becomes
    /// 0xABC0.
    /// </summary>
    private int  BIT_DEPTH = 16;
    /// <summary>
    /// Set to 1 or 2 by the matching Setup overload; it chooses which buffer ImgData returns and
    /// scales the strip byte counts.
    /// </summary>
    private int  BYTES_PER_PIXEL = 2;
    /// <summary>
    /// Colon-separated date layout used for the DateTime tag, which CreateTagData fills with local
    /// time.
    /// </summary>
    public const string TIFF_DATE_TIME_FMT_STRING = "yyyy:MM:dd HH:mm:ss";
    public const string TIFF_DATE_TIME_FMT_FILENAME = "yyyyMMddHHmmss";

    protected const uint TAG_VALUE_NEW_SUBFILE_TYPE_NORMAL = 0;
    protected const ushort TAG_VALUE_COMPRESSION_NONE = 1;
    protected const ushort TAG_VALUE_PHOTOMETRIC_INTERP_WHITE_IS_ZERO = 0;
    protected const ushort TAG_VALUE_PHOTOMETRIC_INTERP_BLACK_IS_ZERO = 1;
    protected const ushort TAG_VALUE_RESOLUTION_UNIT_NONE = 1;
    protected const ushort TAG_VALUE_RESOLUTION_UNIT_INCHES = 2;
    protected const ushort TAG_VALUE_RESOLUTION_UNIT_CENTIMETERS = 3;
    protected const ushort TAG_VALUE_PREDICTOR_NONE = 1;
    /// <summary>
    /// RATIONAL values are numerator/denominator pairs: 72/1 means 72 per resolution unit, and the
    /// unit is inches here.
    /// </summary>
    protected static readonly uint[] TAG_VALUE_X_RESOLUTION_72DPI = new uint[] { 72, 1 };
    protected static readonly uint[] TAG_VALUE_Y_RESOLUTION_72DPI = new uint[] { 72, 1 };

    /// <summary>
    /// Built from the file when reading; when writing, it is built from the directory's offset once
    /// that offset is known.
    /// </summary>
    private ImageFileHeader _imageFileHeader;
    /// <summary>
    /// Only directory in the file. Entries are only appended in this class, so each CreateTagData
    /// call adds a full set of entries.
    /// </summary>
    private ImageFileDirectory _imageFileDirectory = new ImageFileDirectory();

    /// <summary>
    /// Scratch buffer resized to each strip's byte count and reused across strips.
    /// </summary>
    protected byte[] _stripAsByteArr = new byte[0];
    /// <summary>
    /// Holds the shifted pixels of the current strip on the shift path; it is read back through the
    /// virtual StripArray.
    /// </summary>
    private UInt16[] _stripAsUshortArr = new UInt16[0];

    /// <summary>
    /// Filled while reading: one value per tag, boxed as int, uint, double or string according to
    /// the entry type. Strip tags and most multi-value entries are not stored here.
    /// </summary>
    protected Dictionary<TagNum, object> _valuesByTag = new Dictionary<TagNum, object>();

    public Dictionary<TagNum, object> ValuesByTag { get { return _valuesByTag; } }

    /// <summary>
    /// Returns the number of TIF strips in total
    /// </summary>
    public virtual Int64 NumStrips
    {
      get
      {
        // Ceiling division: Height 10 with RowsPerStrip 3 gives 3 + 1 = 4 strips. RowsPerStrip is
        // 0 until Setup sets it, so before Setup this throws DivideByZeroException.
        Int64 numStrips = Height / RowsPerStrip + (((Height % RowsPerStrip) == 0) ? 0 : 1);
        return numStrips;
      }
    }

    /// <summary>
    /// Setup fixes this at 3; it is not read from the file.
    /// </summary>
    public UInt32 RowsPerStrip { get; private set; }
    public Int32 Width { get; set;  }
    public Int32 Height { get; set; }
    /// <summary>
    /// Significant bits in the pixel data; set from BitsPerSample when reading. When writing with
    /// BIT_DEPTH 16 it must be set, because at 0 the shift would be 16 and the cast to UInt16 would
    /// turn every pixel into 0.
    /// </summary>
    public virtual Int32 BitDepth { get; set; }
    /// <summary>
    /// 16-bit pixel buffer. The read path stores into it for 8-bit files too, widening each byte.
    /// </summary>
    public UInt16[] _imgData;
    public Byte[] _imgDataByte;
    /// <summary>
    /// Before Setup, BYTES_PER_PIXEL is 2, so this returns _imgData, which may still be null.
    /// </summary>
    public virtual Array ImgData
    {
      get
      {
        if(BYTES_PER_PIXEL == 2) return _imgData;
        else if(BYTES_PER_PIXEL == 1) return _imgDataByte;
        else return null;
      }
    }

    // set in imageFileDataWrite so that derived class (TifPadQC) can access it prior to bit expansion in "else" path
    public virtual Array StripArray { get { return _stripAsUshortArr; } }

    /// <summary>
    /// Assigned only by Setup and cleared by Close; readerCheck and writerCheck assert on it before
    /// creating a reader or writer.
    /// </summary>
    protected Stream FileStream { get; private set; }
    protected OurBinaryReader TiffBinReader { get; private set; }
    protected BinaryWriter TiffBinWriter { get; private set; }

    //=================================================================================
    //=================================================================================
    // Constructors
    //=================================================================================
    public Tif()
    {
    }

    /// <summary></summary>
    /// <param name="image">New image to save</param>
    /// <param name="width">Image width</param>
    /// <param name="height">Image height</param>
    /// <param name="fileStream">Stream the image file is read from or written to</param>
    public void Setup(byte[] image, int width, int height, Stream fileStream)
    {
      // MSTest's Assert.IsTrue throws AssertFailedException when the condition is false, so a null
      // argument stops Setup here.
      MsTest.Assert.IsTrue(image      != null, "Null image passed to TIF constructor");
      MsTest.Assert.IsTrue(fileStream != null, "Null fileStream passed to TIF constructor");

      Width             = width;
      Height            = height;
      FileStream        = fileStream;
      _imgDataByte       = image;
      // Three rows per strip: with Width 1000 and 2 bytes per pixel, each full strip is 1000 × 3 ×
      // 2 = 6000 bytes.
      RowsPerStrip      = 3;
      BYTES_PER_PIXEL = 1;
    }
    /// <summary>
    /// Same as the byte overload, but for 2-byte pixels kept in _imgData.
    /// </summary>
    public void Setup(UInt16[] image,int width,int height,Stream fileStream)
    {
      MsTest.Assert.IsTrue(image      != null, "Null image passed to TIF constructor");
      MsTest.Assert.IsTrue(fileStream != null, "Null fileStream passed to TIF constructor");

      Width             = width;
      Height            = height;
      FileStream        = fileStream;
      _imgData           = image;
      RowsPerStrip      = 3;
      BYTES_PER_PIXEL = 2;
    }

    /// <summary>
    /// Exposes BIT_DEPTH, the BitsPerSample written to the file and the target width of the write
    /// shift.
    /// </summary>
    public int ImageBitDepth
    {
      get { return BIT_DEPTH; }
      set { BIT_DEPTH = value; }
    }

    #region setters for tag values (more accessible)
    /// <summary>
    /// CreateTagData reads these properties; the SetTagValueAs methods below set them by tag. A
    /// null string is written as an empty, terminated string.
    /// </summary>
    public string Barcode { get; set; }
    public int   ImagingCycle       { get; set; }
    public int   Lane               { get; set; }
    public int   Column             { get; set; }
    public int   Row                { get; set; }
    public int   PatternID          { get; set; }

    public string ScanType   	{ get; set; }
    public string FilterColor   { get; set; }
    public string CameraName    { get; set; }
    public int CameraBitsPerPixel{ get; set; }
    public int CameraExposureTime_ms{ get; set; }
    public int CameraGain       { get; set; }
    public string FlowcellType    { get; set; }
    public string OpticalSystem    { get; set; }
    public string SequencerID    { get; set; }
    public int IsAlwaysSaveField{ get; set; }
    public int IsDiagnosticImage{ get; set; }

    public double Field_offsetX_pix{ get; set; }
    public double Field_offsetY_pix{ get; set; }
    public double Centration_Scale{ get; set; }
    public double Centration_Rotation{ get; set; }
    public double CentrationX{ get; set; }
    public double CentrationY{ get; set; }
    public double LaserAutofocusErrVolts{ get; set; }

    public double StagePosX_um   { get; set; }
    public double StagePosY_um   { get; set; }
    public double StagePosZ_um   { get; set; }

    public double ActStagePosX_um{ get; set; }
    public double ActStagePosY_um{ get; set; }
    public double ActStagePosZ_um{ get; set; }
    public string ImgDescription{ get; set; }
    #endregion

    /// <summary>
    /// Set tag values (important imaging parameters for NGS TIFF files)
    /// </summary>
    public void SetTagValueAsInt(TagNum tag, int value)
    {
      // Tags that are not listed are ignored without error, and so are tags that belong to the
      // double or string setters.
      switch (tag)
      {
        case TagNum.Lane             : Lane             = value; break;
        case TagNum.ImagingCycle     : ImagingCycle     = value; break;
        case TagNum.Row	             : Row              = value; break;
        case TagNum.Column           : Column           = value; break;
        case TagNum.PatternID	     : PatternID        = value; break;
        case TagNum.CameraBitsPerPixel : CameraBitsPerPixel = value; break;
        case TagNum.CameraExposureTime_ms   : CameraExposureTime_ms   = value; break;
        case TagNum.CameraGain       : CameraGain       = value; break;
        case TagNum.IsAlwaysSaveField: IsAlwaysSaveField= value; break;
        case TagNum.IsDiagnosticImage: IsDiagnosticImage= value; break;
      }
    }

    public void SetTagValueAsDouble(TagNum tag, double value)
    {
      // Only double-valued tags are handled; any other tag is ignored.
      switch (tag)
      {
        case TagNum.StagePosX_um          : StagePosX_um          = value; break;
        case TagNum.StagePosY_um          : StagePosY_um          = value; break;
        case TagNum.StagePosZ_um          : StagePosZ_um          = value; break;
        case TagNum.Field_offsetX_pix     : Field_offsetX_pix     = value; break;
        case TagNum.Field_offsetY_pix     : Field_offsetY_pix     = value; break;
        case TagNum.Centration_Scale      : Centration_Scale      = value; break;
        case TagNum.Centration_Rotation   : Centration_Rotation   = value; break;
        case TagNum.CentrationX           : CentrationX           = value; break;
        case TagNum.CentrationY           : CentrationY           = value; break;
        case TagNum.LaserAutofocusErrVolts: LaserAutofocusErrVolts= value; break;
        case TagNum.ActStagePosX_um       : ActStagePosX_um= value; break;
        case TagNum.ActStagePosY_um       : ActStagePosY_um= value; break;
        case TagNum.ActStagePosZ_um       : ActStagePosZ_um= value; break;
      }
    }

    public void SetTagValueAsString(TagNum tag,string value)
    {
      // String-valued tags are handled here. The three numeric camera tags are accepted but
      // discarded, because only SetTagValueAsInt sets them.
      switch (tag)
      {
        case TagNum.Barcode            : Barcode          = value;  break;
        case TagNum.ScanType           : ScanType   	      = value; break;
        case TagNum.FilterColor        : FilterColor      = value; break;
        case TagNum.CameraName         : CameraName       = value; break;
        case TagNum.FlowcellType       : FlowcellType     = value; break;
        case TagNum.OpticalSystem      : OpticalSystem    = value; break;
        case TagNum.SequencerID        : SequencerID      = value; break;
        case TagNum.ImageDescription   : ImgDescription = value; break;
        case TagNum.CameraBitsPerPixel : break;
        case TagNum.CameraExposureTime_ms   : break;
        case TagNum.CameraGain         : break;
      }
    }

    /// <summary>
    /// Computes the strip layout returned through the out arrays, then queues every directory
    /// entry. For Width 4, Height 10 and 2 bytes per pixel: 80 bytes in total and 24 per strip,
    /// giving offsets 8, 32, 56, 80 and counts 24, 24, 24, 8.
    /// </summary>
    public void CreateTagData(out uint[] stripOffsets, out uint[] stripByteCounts)
    {
      stripOffsets = new uint[NumStrips];
      stripByteCounts = new uint[NumStrips];

      // Strip 0 starts right after the 8-byte header, which is where ImageFileDataWrite seeks
      // before writing strips.
      Int64 offset = ImageFileHeader.IMAGE_FILE_HEADER_LEN_BYTES;
      Int64 totalBytesLeft = (Int64)Width * (Int64)Height * BYTES_PER_PIXEL;
      Int64 maxBytesPerStrip = (Int64)Width * (Int64)RowsPerStrip * BYTES_PER_PIXEL;
      for (uint stripNum = 0; stripNum < NumStrips; ++stripNum)
      {
        stripOffsets[stripNum] = (uint)offset;
        // Only the last strip can be shorter; Math.Min cuts it to the bytes that remain.
        stripByteCounts[stripNum] = (uint)Math.Min(maxBytesPerStrip, totalBytesLeft);
        offset += maxBytesPerStrip;
        totalBytesLeft -= maxBytesPerStrip;
      }

      // Entries are sorted by TagNum (IFDEntry.CompareTo) before they are written
      IFDEntryAddLong(TagNum.ImageWidth, (uint)Width);
      IFDEntryAddLong(TagNum.ImageLength, (uint)Height);
      IFDEntryAddLong(TagNum.RowsPerStrip, RowsPerStrip);
      // BitsPerSample comes from BIT_DEPTH, the width after the write shift, not from BitDepth.
      IFDEntryAddShort(TagNum.BitsPerSample, (ushort)BIT_DEPTH);
      IFDEntryAddShort(TagNum.Compression, TAG_VALUE_COMPRESSION_NONE);
      IFDEntryAddShort(TagNum.PhotometricInterp, TAG_VALUE_PHOTOMETRIC_INTERP_BLACK_IS_ZERO);
      IFDEntryAddShort(TagNum.ResolutionUnit, TAG_VALUE_RESOLUTION_UNIT_INCHES);
      // When there is one strip its 4-byte value is stored in the entry itself; otherwise the
      // array is written out of line by WriteDataAtOffset.
      IFDEntryAdd(TagNum.StripOffsets, Tif.TagType.LONG_u32, stripOffsets, stripOffsets.Length);
      IFDEntryAdd(TagNum.StripByteCounts, Tif.TagType.LONG_u32, stripByteCounts, stripByteCounts.Length);
      // One RATIONAL is 8 bytes, so it never fits inside the entry and is always written out of
      // line.
      IFDEntryAdd(TagNum.XResolution, Tif.TagType.RATIONAL, TAG_VALUE_X_RESOLUTION_72DPI, 1);
      IFDEntryAdd(TagNum.YResolution, Tif.TagType.RATIONAL, TAG_VALUE_Y_RESOLUTION_72DPI, 1);
      IFDEntryAddLong(TagNum.NewSubfileType, TAG_VALUE_NEW_SUBFILE_TYPE_NORMAL);
      IFDEntryAddAscii(TagNum.ImageDescription, ImgDescription);
      IFDEntryAddAscii(TagNum.CameraMake, "Not Supported In This Version");
      IFDEntryAddAscii(TagNum.CameraModel, "Not Supported In This Version");
      IFDEntryAddAscii(TagNum.Software, "Not Supported In This Version");
      // Local time at the moment the tags are built, in TIFF_DATE_TIME_FMT_STRING layout.
      IFDEntryAddAscii(TagNum.DateTime, System.DateTime.Now.ToString(TIFF_DATE_TIME_FMT_STRING));
      IFDEntryAddAscii(TagNum.HostComputer, System.Environment.MachineName);
      // Each private tag added from here down becomes two entries: its value and its "Name=value"
      // text companion.
      IFDEntryAddAscii(TagNum.Barcode, Barcode);
      IFDEntryAddAscii(TagNum.FilterColor, FilterColor);
      IFDEntryAddAscii(TagNum.ScanType, ScanType);
      IFDEntryAddAscii(TagNum.CameraName, CameraName);
      IFDEntryAddAscii(TagNum.FlowcellType, FlowcellType);
      IFDEntryAddAscii(TagNum.OpticalSystem, OpticalSystem);
      IFDEntryAddAscii(TagNum.SequencerID, SequencerID);
      // The int overload casts to UInt32, so a negative value is stored as its bit pattern: -1
      // becomes 4294967295. It reads back as a uint.
      IFDEntryAddLong(TagNum.Lane, Lane);
      IFDEntryAddLong(TagNum.ImagingCycle, ImagingCycle);
      IFDEntryAddLong(TagNum.Row, Row);
      IFDEntryAddLong(TagNum.Column, Column);
      IFDEntryAddLong(TagNum.PatternID, PatternID);
      IFDEntryAddLong(TagNum.CameraBitsPerPixel, CameraBitsPerPixel);
      IFDEntryAddLong(TagNum.CameraExposureTime_ms, CameraExposureTime_ms);
      IFDEntryAddLong(TagNum.CameraGain, CameraGain);
      IFDEntryAddLong(TagNum.IsAlwaysSaveField, IsAlwaysSaveField);
      IFDEntryAddLong(TagNum.IsDiagnosticImage, IsDiagnosticImage);
      // A DOUBLE is 8 bytes and is always stored out of line.
      IFDEntryAddDouble(TagNum.Field_offsetX_pix, Field_offsetX_pix);
      IFDEntryAddDouble(TagNum.Field_offsetY_pix, Field_offsetY_pix);
      IFDEntryAddDouble(TagNum.Centration_Scale, Centration_Scale);
      IFDEntryAddDouble(TagNum.Centration_Rotation, Centration_Rotation);
      IFDEntryAddDouble(TagNum.CentrationX, CentrationX);
      IFDEntryAddDouble(TagNum.CentrationY, CentrationY);
      IFDEntryAddDouble(TagNum.LaserAutofocusErrVolts, LaserAutofocusErrVolts);
      IFDEntryAddDouble(TagNum.StagePosX_um, StagePosX_um);
      IFDEntryAddDouble(TagNum.StagePosY_um, StagePosY_um);
      IFDEntryAddDouble(TagNum.StagePosZ_um, StagePosZ_um);
      IFDEntryAddDouble(TagNum.ActStagePosX_um, ActStagePosX_um);
      IFDEntryAddDouble(TagNum.ActStagePosY_um, ActStagePosY_um);
      IFDEntryAddDouble(TagNum.ActStagePosZ_um, ActStagePosZ_um);
    }

    /// <summary>
    /// Reads the 8-byte header from the stream's current position and switches the reader to
    /// big-endian if the file says so. It must run before ImageFileDirectoryRead, which needs
    /// OffsetFirstIFD.
    /// </summary>
    public void ImageFileHeaderRead()
    {
      readerCheck("ImageFileHeaderRead");

      _imageFileHeader = new ImageFileHeader();
      _imageFileHeader.Read(TiffBinReader);
    }

    /// <summary>
    /// OffsetOfThisIFD is only set by ImageFileDirectory.Write, so this must run after
    /// ImageFileDirectoryWrite, or the header would point to offset 0. The values written after the
    /// header go through BinaryWriter, which is little-endian, matching BYTE_ORDER_LITTLE_ENDIAN.
    /// </summary>
    public void ImageFileHeaderWrite(ushort byteOrder)
    {
      writerCheck("ImageFileHeaderWrite");

      uint offsetOfThisIFD = _imageFileDirectory.OffsetOfThisIFD;
      _imageFileHeader = new ImageFileHeader(byteOrder, offsetOfThisIFD);
      _imageFileHeader.Write(TiffBinWriter);
    }

    /// <summary>
    /// This one call finishes the whole read after the header: it parses the entries, fills
    /// ValuesByTag, allocates the image and reads all strips.
    /// </summary>
    public void ImageFileDirectoryRead()
    {
      readerCheck("ImageFileDirectoryRead");

      TiffBinReader.BaseStream.Seek(_imageFileHeader.OffsetFirstIFD, SeekOrigin.Begin);
      _imageFileDirectory.Read(TiffBinReader);

      imageFileDirectoryEntriesRead();
    }

    /// <summary>
    /// Asserts that the directory is not empty, so CreateTagData must come first. With lastIFD
    /// false, the current OffsetOfNextIFD is written, which is 0 unless it was set.
    /// </summary>
    public void ImageFileDirectoryWrite(bool lastIFD)
    {
      writerCheck("ImageFileDirectoryWrite");

      MsTest.Assert.IsTrue(_imageFileDirectory.Entries.Count > 0,
        "TIF.ImageFileDirectoryWrite attempt to write an empty IFD");

      _imageFileDirectory.Write(TiffBinWriter, lastIFD);
    }

    /// <summary>
    /// Does no readerCheck, so the reader must already exist and _imgData must already be sized;
    /// imageFileDirectoryEntriesRead ensures both. pixelNum runs across strips: a 16-bit strip of
    /// 24 bytes yields 12 pixels.
    /// </summary>
    public void ImageFileDataRead(UInt32[] stripOffsets, UInt32[] stripByteCounts)
    {
      MsTest.Assert.IsTrue(stripOffsets.Length == stripByteCounts.Length,
        "imageDataGet mismatched strip array sizes");

      long pixelCount = (long)Width * (long)Height;
      int pixelNum = 0;
      for (int strip = 0; strip < stripOffsets.Length; ++strip)
      {
        // Each strip is positioned separately, because the ValueAs getters and the previous strip
        // leave the shared stream anywhere.
        TiffBinReader.BaseStream.Seek(stripOffsets[strip], SeekOrigin.Begin);
        // Each pixel is read as a UInt16, so the byte count is halved, or as one byte when the
        // file holds 8 bits per sample. An odd trailing byte of a 16-bit strip is ignored.
        for (int i = 0; i < stripByteCounts[strip] / (BitDepth > 8 ? 2 : 1); ++i)
        {
          if (pixelNum >= pixelCount)
          {
            throw new InvalidDataException("TIF strip byte counts exceed the image size");
          }
          readPixel(pixelNum++);
        }
      }
    }

    /// <summary>
    /// ImageFileDataWrite
    /// Must be called after CreateTagData(), so that image data is
    /// written in correct file position defined in strip arrays.
    /// </summary>
    public virtual void ImageFileDataWrite(UInt32[] stripOffsets, UInt32[] stripByteCounts)
    {
      // Null when the buffer for the current BYTES_PER_PIXEL was never supplied, for example a
      // byte Setup that was given no byte data.
      if(ImgData == null)
      {
        throw new Exception("Can't write image to file - image data is null.");
      }
      int bitShiftL = BIT_DEPTH - BitDepth;
      writerCheck("ImageFileDataWrite");

      // Strips are written back to back from byte 8 instead of seeking each offset; this matches
      // CreateTagData's layout, where each strip but the last is full size.
      TiffBinWriter.Seek(ImageFileHeader.IMAGE_FILE_HEADER_LEN_BYTES, SeekOrigin.Begin);

      int offset = 0;

      // Without a shift, strip bytes are copied straight from ImgData; Buffer.BlockCopy counts
      // bytes, so the same code serves byte and UInt16 buffers.
      if (bitShiftL == 0)
      {
        for (uint strip = 0; strip < NumStrips; ++strip)
        {
          Int32 numBytes = (Int32)stripByteCounts[strip];
          Array.Resize(ref _stripAsByteArr, numBytes);
          Buffer.BlockCopy(ImgData, offset, _stripAsByteArr, 0, numBytes);
          TiffBinWriter.Write(_stripAsByteArr);

          offset += numBytes;
        }
      }

      else
      {
        // The shift path always reads _imgData; ushortOffset counts pixels while offset counts
        // bytes.
        int ushortOffset = 0;
        for (uint strip = 0; strip < NumStrips; ++strip)
        {
          Int32 numBytes   = (Int32)stripByteCounts[strip];
          Int32 ushortSize = numBytes/2;

          Array.Resize(ref _stripAsByteArr, numBytes);
          Array.Resize(ref _stripAsUshortArr, ushortSize);

          for(uint i = 0; i < ushortSize; ++i)
          {
            // The shift is done in int and then truncated: with a shift of 4, 0x0ABC becomes
            // 0xABC0.
            _stripAsUshortArr[i] = (UInt16)(_imgData[i+ushortOffset] << bitShiftL);
          }
          // Copies through the virtual StripArray, so a derived class that overrides it decides
          // which array is written.
          Buffer.BlockCopy(StripArray, 0, _stripAsByteArr, 0, numBytes);
          TiffBinWriter.Write(_stripAsByteArr);

          offset += numBytes;
          ushortOffset += ushortSize;
        }
      }
    }

    /// <summary>
    /// Errors while closing are swallowed. Afterwards FileStream is null, so any further read or
    /// write call fails its assert; closing a BinaryWriter also closes the stream under it.
    /// </summary>
    public void Close()
    {
      if (TiffBinReader != null)
      {
        try { TiffBinReader.Close(); } catch { }
        TiffBinReader = null;
      }

      if (TiffBinWriter != null)
      {
        try { TiffBinWriter.Close(); } catch { }
        TiffBinWriter = null;
      }

      FileStream = null;
    }

    /// <summary>
    /// Reads one pixel at the reader's position into _imgData, using 2 bytes when BitDepth &gt; 8
    /// and 1 byte otherwise; it is virtual so a derived class can store pixels differently.
    /// </summary>
    protected virtual void readPixel(int i)
    {
      _imgData[i] = (BitDepth > 8) ? TiffBinReader.ReadUInt16() : TiffBinReader.ReadByte();
    }

    //==================================================================================
    protected void IFDEntryAddAscii(TagNum tagNum, string value)
    {
      // The terminator is part of the count: "AB" becomes "AB\0" with count 3. A null value
      // becomes "\0".
      value += "\0";     // append terminator
      _imageFileDirectory.Entries.AddRange(IFDEntriesCreate(tagNum, Tif.TagType.ASCII, value.Length, value));
    }

    /// <summary>
    /// The count is fixed at 1, so callers pass a single value.
    /// </summary>
    protected void IFDEntryAddDouble(TagNum tagNum, params double[] values)
    {
      _imageFileDirectory.Entries.AddRange(IFDEntriesCreate(tagNum, Tif.TagType.DOUBLE, 1, values));
    }

    protected void IFDEntryAddLong(TagNum tagNum, int value)
    {
      _imageFileDirectory.Entries.AddRange(IFDEntriesCreate(tagNum, Tif.TagType.LONG_u32, 1, (UInt32)value));
    }

    protected void IFDEntryAddLong(TagNum tagNum, UInt32 value)
    {
      _imageFileDirectory.Entries.AddRange(IFDEntriesCreate(tagNum, Tif.TagType.LONG_u32, 1, value));
    }

    protected void IFDEntryAddShort(TagNum tagNum, UInt16 value)
    {
      _imageFileDirectory.Entries.AddRange(IFDEntriesCreate(tagNum, Tif.TagType.SHORT_u16, 1, value));
    }

    /// <summary>
    /// The type of values must match what the IFDEntry constructor casts to: a UInt32[] for LONG
    /// arrays and a two-element UInt32[] for a RATIONAL.
    /// </summary>
    protected void IFDEntryAdd(TagNum tagNum, TagType tagType, object values, int count)
    {
      _imageFileDirectory.Entries.AddRange(IFDEntriesCreate(tagNum, tagType, count, values));
    }

    /// <summary>
    /// Returns the entry, plus a text companion for private tags. For example, Lane = 3 gives a
    /// LONG entry 64003 and an ASCII entry 64203 holding "Lane=3".
    /// </summary>
    protected IEnumerable<IFDEntry> IFDEntriesCreate(TagNum tagNum, TagType tagType,int count, object values)
    {
      List<IFDEntry> entries = new List<IFDEntry>();

      entries.Add( new IFDEntry(tagNum, tagType, count, values) );

      if (tagNum > TagNum.PrivateTagStart)
      {
        TagNum tagNumName = (TagNum)(UInt16)((UInt16)tagNum + 200);
        string st;
        if (tagType == Tif.TagType.ASCII)
        {
          // ASCII values already end with the terminator added by IFDEntryAddAscii, so the count
          // is one less than the text length.
          st = string.Format("{0}={1}", tagNum, values);
          entries.Add(new IFDEntry(tagNumName, Tif.TagType.ASCII, st.Length - 1, st));
        }
        else
        {
          IEnumerable list = values as IEnumerable;
          // Array values are joined into text by Str.FromList; here the terminator is appended
          // after the length is taken as the count.
          st = string.Format("{0}={1}", tagNum, list == null ? values : Str.FromList(list).Trim());
          entries.Add(new IFDEntry(tagNumName, Tif.TagType.ASCII, st.Length, st + "\0"));
        }
      }

      return entries;
    }


    private void Write<T>(params T[] values)
    {
      writerCheck("Write");

      foreach (T d in values)
      {
        Type valueType = d.GetType();
        if (typeof(UInt16).IsInstanceOfType(d))
        {
          TiffBinWriter.Write((UInt16)Activator.CreateInstance(valueType));
        }
      }
    }

    /// <summary>
    /// BinaryWriter writes characters through its encoding (UTF-8 by default), so ASCII text takes
    /// one byte per character, followed by the zero byte.
    /// </summary>
    private void WriteAsciiString(string asciiString)
    {
      writerCheck("WriteAsciiString");

      TiffBinWriter.Write(asciiString.ToCharArray());
      TiffBinWriter.Write((byte)0);    // Terminate with 0
    }

    /// <summary>
    /// Strip offsets and counts are kept aside for the pixel read; every other tag goes into
    /// ValuesByTag by type. Numeric types are stored only for count 1, and an unknown type code
    /// throws.
    /// </summary>
    private void imageFileDirectoryEntriesRead()
    {
      if (_imageFileDirectory.Entries.Count == 0)
      {
        throw new Exception("No TIF Image File Directory (IFD) Entries");
      }

      uint[] stripOffsets = null;
      uint[] stripByteCounts = null;

      foreach (IFDEntry d in _imageFileDirectory.Entries)
      {
        switch (d.Tag)
        {
          case TagNum.StripOffsets:
            stripOffsets = d.ValueAsUInt32Array();
            break;

          case TagNum.StripByteCounts:
            stripByteCounts = d.ValueAsUInt32Array();
            break;

          default:
            switch (d.Type)
            {
              case TagType.BYTE_u8    : if (d.Count == 1) { _valuesByTag[d.Tag] = d.ValueAsInt(); } break;
              case TagType.ASCII      :                     _valuesByTag[d.Tag] = d.ValueAsAsciiString(); break;
              case TagType.SHORT_u16  : if (d.Count == 1) { _valuesByTag[d.Tag] = d.ValueAsUInt32(); } break;
              case TagType.LONG_u32   : if (d.Count == 1) { _valuesByTag[d.Tag] = d.ValueAsUInt32(); } break;
              // A RATIONAL becomes a double: 72/1 gives 72.0, and a zero denominator gives NaN
              // instead of dividing by zero.
              case TagType.RATIONAL   : var a = d.ValueAsUInt32Array(); var num = a[0]; var den = a[1]; _valuesByTag[d.Tag] = den == 0 ? double.NaN : (double)num/(double)den; break;
              case TagType.SBYTE_s8   : break;
              case TagType.UNDEFINED  : break; 
              case TagType.SSHORT_s16 : if (d.Count == 1) { _valuesByTag[d.Tag] = d.ValueAsInt(); } break;
              case TagType.SLONG_s32  : if (d.Count == 1) { _valuesByTag[d.Tag] = d.ValueAsInt(); } break;
              case TagType.SRATIONAL     : break; 
              case TagType.FLOAT      : break; 
              case TagType.DOUBLE     : if (d.Count == 1) { _valuesByTag[d.Tag] = d.ValueAsDouble(); } break;
              default               : throw new Exception(d.Type.ToString());
            }
            break;
        }
      }

      // These unbox as uint, so each tag must be a count-1 SHORT or LONG, which are stored by
      // ValueAsUInt32. A missing tag throws KeyNotFoundException, and a tag stored as int throws
      // InvalidCastException.
      int imageWidth   = (int)(uint)_valuesByTag[TagNum.ImageWidth];
      int imageHeight  = (int)(uint)_valuesByTag[TagNum.ImageLength];
      int bitsPerPixel = (int)(uint)_valuesByTag[TagNum.BitsPerSample];
      // Loose size bound, at least one byte per pixel: a 1000 × 1000 image needs a file of at
      // least 1,000,000 bytes, or reading stops before any allocation.
      if (imageWidth < 0 || imageHeight < 0 ||
          (long)imageWidth * (long)imageHeight > TiffBinReader.BaseStream.Length)
      {
        throw new InvalidDataException("TIF image dimensions do not fit the file");
      }
      constructImage(imageWidth,imageHeight,bitsPerPixel);

      ImageFileDataRead(stripOffsets, stripByteCounts);
    }

    /// <summary>
    /// Always allocates a UInt16 buffer, whatever the bit depth; checked makes an overflowing Width
    /// × Height throw OverflowException instead of wrapping.
    /// </summary>
    protected virtual void constructImage(int imageWidth, int imageHeight, int bitDepth)
    {
      Width = imageWidth;
      Height = imageHeight;
      BitDepth = bitDepth;
      _imgData = new UInt16[checked(Width * Height)];
    }

    /// <summary>
    /// Creates the reader on first use and reuses it afterwards, so all reads share one stream
    /// position.
    /// </summary>
    private void readerCheck(string caller)
    {
      MsTest.Assert.IsTrue(FileStream != null, caller + " called after Close");

      if (TiffBinReader == null) { TiffBinReader = new OurBinaryReader(FileStream); }
    }

    /// <summary>
    /// Creates the writer on first use; the header, strips and directory all share it.
    /// </summary>
    protected void writerCheck(string caller)
    {
      MsTest.Assert.IsTrue(FileStream != null, caller + " called after Close");

      if (TiffBinWriter == null) { TiffBinWriter = new BinaryWriter(FileStream); }
    }

    /// <summary>
    /// One TIFF directory: a 16-bit entry count, 12-byte entries and the offset of the next
    /// directory.
    /// </summary>
    protected class ImageFileDirectory
    {
      public List<IFDEntry> Entries;
      public ushort NumEntries { get { return (ushort)Entries.Count; } }
      public const uint NO_MORE_IFDS_OFFSET = 0;
      /// <summary>
      /// A value of 0 (NO_MORE_IFDS_OFFSET) ends the directory chain.
      /// </summary>
      public uint OffsetOfNextIFD;
      private uint _offsetOfThisIFD;
      public uint OffsetOfThisIFD { get { return _offsetOfThisIFD; } }

      public ImageFileDirectory()
      {
        Entries = new List<IFDEntry>();
      }

      public void Read(OurBinaryReader tifReader)
      {
        MsTest.Assert.IsTrue(tifReader != null, "Null tifReader passed to IFD.Read()");

        ushort numEntries = tifReader.ReadUInt16();
        for (int i = 0; i < numEntries; ++i)
        {
          IFDEntry entry = new IFDEntry();
          entry.Read(tifReader);
          Entries.Add(entry);
        }
      }

      /// <summary>
      /// Appends at the end of the stream: first all out-of-line values, then the directory. Values
      /// must come first, because WriteDataAtOffset records each data offset that Write then puts
      /// into its entry.
      /// </summary>
      public void Write(BinaryWriter tifWriter, bool lastIFD)
      {
        MsTest.Assert.IsTrue(tifWriter != null, "Null tifWriter passed to IFD.Write()");

        tifWriter.Seek(0, SeekOrigin.End);

        // Must sort by tag number since values written in ascending sequence order
        Entries.Sort();

        foreach (IFDEntry d in Entries)
        {
          d.WriteDataAtOffset(tifWriter);
        }

        // The position after the out-of-line data is the directory's own offset, which
        // ImageFileHeaderWrite puts into the header.
        _offsetOfThisIFD = (uint)tifWriter.BaseStream.Position;
        tifWriter.Write(NumEntries);
        foreach (IFDEntry d in Entries)
        {
          d.Write(tifWriter);
        }

        if (lastIFD) { OffsetOfNextIFD = NO_MORE_IFDS_OFFSET; }
        tifWriter.Write(OffsetOfNextIFD);
      }
    }
    /// <summary>
    /// One 12-byte directory entry: tag (2), type (2), count (4), and a 4-byte field that holds the
    /// value when it fits, or otherwise the file offset of the data.
    /// </summary>
    protected class IFDEntry : IComparable<IFDEntry>
    {
      private ushort _tagNum;
      private ushort _tagType;
      private uint   _count;
      /// <summary>
      /// Holds a boxed byte, UInt16 or UInt32, a char[] for inline text, or a stream offset; after
      /// Read it is always a UInt32.
      /// </summary>
      private object _valueOrOffset;

      private TagNum _tag;
      public TagNum Tag { get { return _tag; } }

      private TagType _type;
      public TagType Type { get { return _type; } }

      /// <summary>
      /// Out-of-line data to write; null when the value fits inside the entry.
      /// </summary>
      private object _values;
      public uint Count { get { return _count; } }

      /// <summary>
      /// Set only by Read. The ValueAs getters seek this shared reader, which moves the stream
      /// position.
      /// </summary>
      private OurBinaryReader _tifReader;

      private static readonly Dictionary<TagType, int> _tagElementSizeBytes;

      public long ValueSizeBytes
      {
        get
        {
          // uint times int gives a long, so this cannot overflow: 3 SHORTs are 6 bytes, more than
          // 4, so they are out of line.
          return _count * _tagElementSizeBytes[_type];
        }
      }

      /// <summary>
      /// Signed types are narrowed from the raw field: an SSHORT field of 0x0000FFFF gives (short)
      /// -1. Other types go through ValueAsUInt32, where a LONG above int.MaxValue comes out
      /// negative.
      /// </summary>
      public int ValueAsInt()
      {
        // BYTE, SSHORT and SLONG are taken from the value field at their own size and sign.
        switch (Type)
        {
          case TagType.BYTE_u8   : return (byte)_valueAsUInt32;
          case TagType.SSHORT_s16: return (short)_valueAsUInt32;
          case TagType.SLONG_s32 : return (int)_valueAsUInt32;
        }
        uint v = ValueAsUInt32();
        return (int)v;
      }

      /// <summary>
      /// Valid only for a single SHORT or LONG, whose value is inline; Read has already put 16-bit
      /// values in the low half.
      /// </summary>
      public uint ValueAsUInt32()
      {
        MsTest.Assert.IsTrue(_tifReader != null, "IFDEntry.ValueAsUInt32 called before IFDEntry.Read");
        MsTest.Assert.IsTrue((Type == TagType.SHORT_u16 || Type == TagType.LONG_u32) && _count == 1,
          Str.SafeFmt("IFDEntry.ValueAsUInt32 not valid for {0}[{1}]", Type, _count));

        return _valueAsUInt32;
      }

      /// <summary>
      /// Returns count values, or the numerator and denominator for a single RATIONAL; SHORT data
      /// stored elsewhere is read as 2 bytes per element.
      /// </summary>
      public uint[] ValueAsUInt32Array()
      {
        MsTest.Assert.IsTrue(_tifReader != null, "IFDEntry.ValueAsUInt32 called before IFDEntry.Read");
        MsTest.Assert.IsTrue(((Type == TagType.SHORT_u16 || Type == TagType.LONG_u32) ||
          (Type == TagType.RATIONAL && _count == 1 )),
          Str.SafeFmt("IFDEntry.ValueAsUInt32 not valid for {0}[{1}]", Type, _count));

        // Rejects counts whose data could not fit in the file before allocating an array of that
        // size.
        if (ValueSizeBytes > _tifReader.BaseStream.Length)
        {
          throw new InvalidDataException("IFDEntry value count exceeds the file size");
        }

        uint numValues = (Type == TagType.RATIONAL) ? 2 : _count;
        uint[] values = new uint[numValues];

        if (ValueSizeBytes <= 4) // 1 x SHORT_u16, 2 x SHORT_u16 (low half first) or 1 x LONG_u32
        {
          values[0] = _valueAsUInt32;
          // Two inline SHORTs split the field: 0x00030002 gives [2, 3].
          if (Type == TagType.SHORT_u16 && _count == 2) { values[0] &= 0xffff; values[1] = _valueAsUInt32 >> 16; }
        }

        else
        {
          _tifReader.BaseStream.Seek(_offset, SeekOrigin.Begin);
          for (uint i = 0; i < numValues; ++i)
          {
            values[i] = (Type == TagType.SHORT_u16) ? _tifReader.ReadUInt16() : _tifReader.ReadUInt32();
          }
        }

        return values;
      }

      /// <summary>
      /// A DOUBLE never fits in 4 bytes, so its field is always an offset.
      /// </summary>
      public double ValueAsDouble()
      {
        MsTest.Assert.IsTrue(_tifReader != null, "IFDEntry.ValueAsDouble called before IFDEntry.Read");
        MsTest.Assert.IsTrue(Type == TagType.DOUBLE, "IFDEntry.ValueAsDouble called for type: " + Type.ToString() );

        _tifReader.BaseStream.Seek(_offset, SeekOrigin.Begin);
        double value = _tifReader.ReadDouble();
        return value;
      }

      public string ValueAsAsciiString()
      {
        MsTest.Assert.IsTrue(_tifReader != null, "IFDEntry.ValueAsAsciiString called before IFDEntry.Read");
        MsTest.Assert.IsTrue(Type == TagType.ASCII, "IFDEntry.ValueAsAsciiString called for type: " + Type.ToString());
        // Text over 4 bytes is read at the offset and keeps its terminator. Shorter text is taken
        // from the field, low byte first, and always comes back as 4 characters, including any
        // zeros.
        if (_count > 4)
        {
          _tifReader.BaseStream.Seek(_offset, SeekOrigin.Begin);
          var stAsChars = _tifReader.ReadChars((int)ValueSizeBytes);
          string rtn = new string(stAsChars);
          return rtn;
        }
        else
        {
          char[] stAsChars = new char[4];
          stAsChars[0] = (char)( _offset        & 0xff);
          stAsChars[1] = (char)((_offset >>  8) & 0xff);
          stAsChars[2] = (char)((_offset >> 16) & 0xff);
          stAsChars[3] = (char)((_offset >> 24) & 0xff);
          string rtn = new string(stAsChars);
          rtn.Trim();
          return rtn;
        }
      }

      static IFDEntry()
      {
        _tagElementSizeBytes = new Dictionary<TagType, int>
        {
          { TagType.BYTE_u8    ,   1 },
          { TagType.ASCII      ,   1 },
          { TagType.SHORT_u16  ,   2 },
          { TagType.LONG_u32   ,   4 },
          { TagType.RATIONAL ,     8 },
          { TagType.SBYTE_s8   ,   1 },
          { TagType.UNDEFINED  ,   1 },
          { TagType.SSHORT_s16 ,   2 },
          { TagType.SLONG_s32  ,   4 },
          { TagType.SRATIONAL  ,   8 },
          { TagType.FLOAT      ,   4 },
          { TagType.DOUBLE     ,   8 }
        };
      }

      public IFDEntry()
      {
      }

      /// <summary>
      /// Used when writing: depending on type and size, the value is stored inline in
      /// _valueOrOffset or kept in _values for WriteDataAtOffset.
      /// </summary>
      public IFDEntry(TagNum tagNum, TagType tagType, int count, object values)
      {
        // _valueOrOffset - value is 4 bytes and 16 bits aligned, 
                          //or an offset from beginning of file
        // _tagType - 1 SHORT (16 bits) *See* TagType
        _tagNum = (UInt16)tagNum;
        _tagType = (UInt16)tagType;
        _count = (UInt32)count;

        _tag = tagNum;
        _type = tagType;

        bool valueFitsInDirEntry = (ValueSizeBytes <= 4);

        switch (_type)
        {
          case TagType.BYTE_u8:
            if(ValueSizeBytes > 4)
            {
              byte[] v = (byte[])values;
              // Grows the data past its length to a multiple of 4: 5 bytes become 8, and 8 bytes
              // become 12.
              int len = v.Length+4-v.Length%4;
              Array.Resize(ref v, len);
              _values = v;
            }
            else
            {
              _valueOrOffset = (byte)values;
            }
            break;

          case TagType.ASCII:
            // Note: tag strings are padded to the nearest whole DWORD
            string st = (string)values;
            // Pads with spaces to a multiple of 4 ("hello\0" goes from 6 to 8 characters); the
            // count keeps the unpadded length.
            int remainder = (st.Length%4);
            int bytesNeeded = st.Length + ((remainder == 0) ? 0 : 4-remainder);
            if (valueFitsInDirEntry)
            {
              // Inline text is a char[] that Write puts into the 4-byte field as is; this fits
              // only when the count is at most 4.
              _valueOrOffset = st.PadRight(bytesNeeded).ToCharArray();
            }
            else _values = st.PadRight(bytesNeeded).ToCharArray();
            break;

          case TagType.SHORT_u16:
            if (valueFitsInDirEntry)
            {
              // Write widens this UInt16 to a UInt32, so in little-endian the value fills the
              // first two bytes of the field and zeros follow.
              _valueOrOffset = (UInt16)values;
            }
            else
            {
              _values = (UInt16[])values;
            }
            break;

          case TagType.LONG_u32:
            if (valueFitsInDirEntry)
            {
              // Accepts a single UInt32 or an array, of which only the first element fits inline.
              if((values as System.Collections.IEnumerable) == null) _valueOrOffset = (UInt32)values;
              else _valueOrOffset = ((UInt32[])values)[0];
            }
            else
            {
              _values = (UInt32[])values;
            }
            break;

          case TagType.RATIONAL:
            if (!valueFitsInDirEntry)
            {
              _values = (UInt32[])values;
            }
            break;
          // For these types no value is stored; Write then writes Convert.ToUInt32(null), which is
          // 0.
          case TagType.UNDEFINED    : break;
          case TagType.SSHORT_s16   : break;
          case TagType.SLONG_s32    : break;
          case TagType.SRATIONAL    : break;
          case TagType.FLOAT        : break;
          case TagType.DOUBLE       :
            if (!valueFitsInDirEntry)
            {
              _values = (Double[])values;
            }
            break;
          default     :
            throw new Exception(_type.ToString());
        }
      }

      /// <summary>
      /// One-line text form of the entry for diagnostics: tag number, name, type, count and value.
      /// </summary>
      public override string ToString()
      {
        string valueString = (_valueOrOffset != null) ? _valueOrOffset.ToString() : String.Empty;
        if (_type == Tif.TagType.ASCII)
        {
          valueString = Str.SafeFmt("{0} @ offset {1}", new string((char[])_values), _offset);
        }
        return Str.SafeFmt("Tag# {0,-5} {1,-20} {2,-11}[{3}] Value: {4}", _tagNum, Tag, Type, Count, valueString);
      }

      /// <summary>
      /// Reads the 12-byte entry and keeps the reader so the value can be fetched later; inline
      /// values and offsets are both stored as the raw 32-bit field.
      /// </summary>
      public void Read(OurBinaryReader tifReader)
      {
        MsTest.Assert.IsTrue(tifReader != null, "Null tifReader passed to IFDEntry.Read()");

        _tifReader = tifReader;

        _tagNum = tifReader.ReadUInt16();
        _tagType = tifReader.ReadUInt16();
        _count = tifReader.ReadUInt32();
        _valueOrOffset = tifReader.ReadUInt32();

        _tag = (TagNum)_tagNum;
        _type = (TagType)_tagType;
        // In a big-endian file inline 16-bit values fill the value field from its first byte, so
        // the 32-bit read puts the first one in the high half; swapping the halves gives the
        // little-endian layout that the value getters read.
        if (tifReader.isBigEndian && (_type == TagType.SHORT_u16 || _type == TagType.SSHORT_s16) && _count <= 2)
        {
          uint v = (uint)_valueOrOffset;
          _valueOrOffset = (v >> 16) | (v << 16);
        }
      }

      /// <summary>
      /// Must follow WriteDataAtOffset, since for out-of-line data _valueOrOffset only then holds
      /// the offset of the data.
      /// </summary>
      public void Write(BinaryWriter tifWriter)
      {
        MsTest.Assert.IsTrue(tifWriter != null, "Null tifWriter passed to IFDEntry.Write()"); 

        tifWriter.Write(_tagNum);
        tifWriter.Write(_tagType);
        tifWriter.Write(_count);

        char[] chars = _valueOrOffset as char[];
        if (chars != null)
        {
          tifWriter.Write(chars);
        }
        else
        {
          tifWriter.Write(Convert.ToUInt32(_valueOrOffset));
        }
      }

      /// <summary>
      /// Writes out-of-line data at the current position and records that position in
      /// _valueOrOffset for Write. Inline entries return at once.
      /// </summary>
      public void WriteDataAtOffset(BinaryWriter tifWriter)
      {
        if (_values == null)
        {
          MsTest.Assert.IsTrue(ValueSizeBytes <= 4, "_values == null && ValueSizeBytes <= 4 in IFDEntry.WriteDataAtOffset()");
          return;  // nothing todo - value embedded in Write().
        }

        MsTest.Assert.IsTrue(tifWriter != null, "Null tifWriter passed to IFDEntry.WriteDataAtOffset()");

        _valueOrOffset = (UInt32)tifWriter.BaseStream.Position;
        switch (_type)
        {
          case TagType.BYTE_u8  :
            tifWriter.Write( (byte[])_values);
            break;
          
          case TagType.ASCII  :
            tifWriter.Write((char[])_values);
            break;

          case TagType.SHORT_u16 :
            UInt16[] shortValues = (UInt16[])_values;
            for (int i = 0; i < shortValues.Length; ++i) { tifWriter.Write(shortValues[i]); }
            break;
         
          case TagType.LONG_u32 :
            UInt32[] longValues = (UInt32[])_values;
            for (int i = 0; i < longValues.Length; ++i) { tifWriter.Write(longValues[i]); }
             break;

          case TagType.RATIONAL :
            UInt32[] rationalValues = (UInt32[])_values;
            for (int i = 0; i < rationalValues.Length; ++i) { tifWriter.Write(rationalValues[i]); }
            break;

          case TagType.DOUBLE   :
            Double[] doubleValues = (Double[])_values;
            for (int i = 0; i < doubleValues.Length; ++i) { tifWriter.Write(doubleValues[i]); }
             break;

          default :
            throw new Exception(_type.ToString());
        }
      }

      /// <summary>
      /// Returns _valueOrOffset as a uint (a value, or a file offset of the data)
      /// </summary>
      private UInt32  _valueAsUInt32 { get { return Convert.ToUInt32( _valueOrOffset); } }
      /// <summary>
      /// Same conversion as _valueAsUInt32, named for fields that hold a file offset.
      /// </summary>
      private UInt32 _offset { get { return Convert.ToUInt32(_valueOrOffset); } }

      // sort to IFDEntry objects ascending, used by ImageFileDirectory.Write()
      public int CompareTo(IFDEntry other)
      {
        // Orders entries by tag number only; List.Sort is unstable, so entries with the same tag
        // number end up in no fixed order.
        return _tagNum.CompareTo(other._tagNum);
      }
    }

    /// <summary>
    /// The 8-byte TIFF header: byte-order mark, version 42, and the offset of the first directory.
    /// </summary>
    public class ImageFileHeader
    {
      private ushort _byteOrder;
      private UInt16 _versionNum = VERSION_NUM;

      private UInt32 _offsetFirstIFD;
      public UInt32 OffsetFirstIFD { get { return _offsetFirstIFD; } }

      /// <summary>
      /// Both bytes of each mark are the same, so the mark reads the same in either byte order and
      /// can be checked before the order is known.
      /// </summary>
      public const ushort BYTE_ORDER_LITTLE_ENDIAN = 0x4949;
      public const ushort BYTE_ORDER_BIG_ENDIAN    = 0x4D4D;
      public const ushort VERSION_NUM = 42;

      public const int IMAGE_FILE_HEADER_LEN_BYTES = 2 + 2 + 4;

      public ImageFileHeader()
      {
      }

      public ImageFileHeader(ushort byteOrder, UInt32 offsetFirstIFD)
      {
        _byteOrder = byteOrder;
        _offsetFirstIFD = offsetFirstIFD;
      }

      public override string ToString()
      {
        return Str.SafeFmt("ByteOrder: {0}  VersionNum: {1}  OffsetFirstIFD: {2}",
          _byteOrder, _versionNum, _offsetFirstIFD);
      }

      /// <summary>
      /// The byte order is read first and switches the reader to big-endian, so the version and
      /// offset are then read in the file's order.
      /// </summary>
      public void Read(OurBinaryReader tifReader)
      {
        MsTest.Assert.IsTrue(tifReader != null, "Null tifReader passed to ImageFileHeader.Read()");

        _byteOrder = tifReader.ReadUInt16();
        if (_byteOrder == Tif.ImageFileHeader.BYTE_ORDER_BIG_ENDIAN)
          tifReader.isBigEndian = true;
        _versionNum = tifReader.ReadUInt16();
        _offsetFirstIFD = tifReader.ReadUInt32();
      }

      public void Write(BinaryWriter tifWriter)
      {
        MsTest.Assert.IsTrue(tifWriter != null, "Null tifWriter passed to ImageFileHeader.Write()");

        // Seeks to byte 0 and overwrites the 8 bytes that ImageFileDataWrite skipped before the
        // first strip.
        tifWriter.BaseStream.Seek(0, SeekOrigin.Begin);
        tifWriter.Write(_byteOrder);
        tifWriter.Write(_versionNum);
        tifWriter.Write(_offsetFirstIFD);
      }
    }
  }
}
