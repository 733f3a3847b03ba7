/*
 * Drives the digital I/O and board queries of a single-board computer through the native Susi4
 * library, with static helper classes for its status codes, ID encodings and entry points. Pins
 * are declared as inputs or outputs first. Connect then initializes the library, probes up to four
 * GPIO banks, sets pin directions and safe output levels, lists every pin that supports input or
 * output, and starts a background thread. That thread polls the lower eight pins of the selected
 * bank and raises DigitalIOChanged with a rising or falling edge for each configured input pin
 * whose bit flipped. Direct reads and writes address pins by their position in the enumerated pin
 * list, while board values, reboot and shutdown go straight to the library or the operating
 * system.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices; 
using System.Threading;
// SBC
using BelteVik.Control.Interface;

namespace BelteVik.Control.Device.Physical
{
  /// <summary>
  /// ConfigureDIPin and ConfigureDOPin must be called before Connect, because InitializeGPIO reads
  /// their lists only once to set directions and to build the input map that the polling thread
  /// uses.
  /// </summary>
  public  class VAdvantechSUSI4 : DevBase, IDIO, ISBC
    {
    /// <summary>
    /// Temperatures decoded here are in tenths of a kelvin, so the offset is also kept in tenths.
    /// </summary>
    public const uint SUSI_KELVINS_OFFSET = 2731;

          // Temperature
    public static double SusiDecodeCelcius(uint KelvinsTenth) {
    // Convert.ToInt32 makes the left side an int, and int minus uint is evaluated as long, so
    // readings below the offset give negative Celsius instead of wrapping: 2981 gives (2981 -
    // 2731) / 10 = 25.0 and 2631 gives -10.0. A raw value above int.MaxValue makes Convert.ToInt32
    // throw OverflowException.
    return (Convert.ToInt32(KelvinsTenth) - SUSI_KELVINS_OFFSET) / 10.0;
  } // SusiDecodeCelcius

        /// <summary>
        /// No hardware is touched here; the first call into the library happens in Connect.
        /// </summary>
        public VAdvantechSUSI4(string name) : base(name)
        {

        }
        #region Device Specific Declarations
        /// <summary>
        /// Each bank supports 8 pins
        /// </summary>
        private const int NUM_DIO_PINS = 8;
        private const string CONFIG_CATEGORY = "SBC";
 
        /// <summary>
        /// Bool array that maps to Digital Input enabled/configured pins
        /// </summary>
        private bool[] _InputPinsArrayMap = new bool[NUM_DIO_PINS];

        /// <summary>
        /// List of configured digital pins that are used as inputs
        /// </summary>
        private List<Helper.Common.DIODevPin> _DigInputPins = new List<Helper.Common.DIODevPin>();
        /// <summary>
        /// List of configured digital pins that are used as outputs
        /// </summary>
        private List<Helper.Common.DIODevPin> _DigOutputPins = new List<Helper.Common.DIODevPin>();
        /// <summary>
        /// Raised on the polling thread while _CurrentDIOValueLock is held, so handlers run off the
        /// caller's thread and a handler that blocks delays the next poll.
        /// </summary>
        public event Interface.DigitalIOEventHandle DigitalIOChanged;

        /// <summary>
        /// Loop condition of the polling thread; DisConnect clears it and then joins the thread
        /// held in _GetDataThread.
        /// </summary>
        private bool _RunGetData = true;
        private Thread _GetDataThread;
        /// <summary>
        /// Only GetAllPinValuesLoop takes this lock, around the read and compare of
        /// _CurrentDIOValues.
        /// </summary>
        private object _CurrentDIOValueLock = new object();
        /// <summary>
        /// Last level bitmask read from the selected bank, bit i for pin i. It starts at 0, so an
        /// input pin that is already high on the first poll reports a RisingEdge.
        /// </summary>
        private uint _CurrentDIOValues = 0;

        #endregion


        #region Start Up / Shutdown
        /// <summary>
        /// Order matters: the library must be initialized before any GPIO call, and banks must be
        /// enumerated before InitializePins reads _GPIOBankL. The polling thread starts only after
        /// _InputPinsArrayMap is filled, so its first poll already knows which pins are inputs.
        /// </summary>
        public override void Connect()
    {
      uint susiStatusCode = 0;

      // INITIALIZED is accepted alongside SUCCESS, so a repeated Connect does not fail at this
      // step. Any exception from the call, including the one thrown just below, is replaced by a
      // plain Exception that does not carry the original.
      try {
        susiStatusCode = SusiLib.SusiLibInitialize();

        if (susiStatusCode!=SusiStatus.SUSI_STATUS_SUCCESS 
         && susiStatusCode!=SusiStatus.SUSI_STATUS_INITIALIZED) {
          throw new Exception("Failed to initialize SUSI SBC API.");
        }
      } catch (Exception) {
        throw new Exception("Exception caught initailizing SUSI SBC API.");
      }

      InitializeGPIO();
      InitializePins();

      _RunGetData = true;
      // IsBackground lets the process exit even when DisConnect is never called.
      _GetDataThread = new Thread(GetAllPinValuesLoop) { IsBackground = true, Name = "SUSI4 GPIO" };
      _GetDataThread.Start();
      // Set only after every step above succeeded; an exception leaves Connected unchanged.
      Connected = true;
    } // Connect

    public override void DisConnect()
    {
      try {
        // Polling stops and the bank list is emptied; a later Connect enumerates the banks again.
        _RunGetData = false;
        // Join blocks until the loop sees the cleared flag, which can take up to the current
        // sleep: 1 ms normally, 1000 ms after a failed read. The null check covers DisConnect
        // before any Connect.
        _GetDataThread?.Join();
        _GPIOBankL.Clear();
        Connected = false;
      } 
            catch (Exception)
            {
                // Any failure here is rethrown with a generic message and without the original
                // exception.
                throw new Exception("SBC disConnect error");
            }
        } // DisConnect
        #endregion

        #region DIO Functions
        /// <summary>
        /// Runs on the thread started by Connect until _RunGetData is cleared. Each pass reads the
        /// whole selected bank in one call and compares it with the last value, raising events only
        /// for bits mapped as inputs. Changes on output pins update the stored value without
        /// events.
        /// </summary>
        private void GetAllPinValuesLoop()
    { 
      int sleepTime = 1;
      UInt64 readCount = 0;

      while ( _RunGetData ) {
            try {
          lock ( _CurrentDIOValueLock ) {
            // Loop through the supported/available pins to get its states
            uint value;
            // SUSI_ID_GPIO_BANK turns the bank number into a bank ID (0 becomes 0x10000), and mask
            // 255 asks for pins 0 to 7 together, matching NUM_DIO_PINS.
            uint susiStatusCode =
              SusiGPIO.SusiGPIOGetLevel(
                SusiGPIO.SUSI_ID_GPIO_BANK(_SelectedGPIOBankIndex),
                SusiGPIO.SUSI_ID_GPIO(255),
                out value
              );
            readCount++;

            if ( susiStatusCode != SusiStatus.SUSI_STATUS_SUCCESS ) {
              // Thrown only to reach the catch below, which keeps the loop running with a
              // one-second retry delay; the lock statement releases the lock as the exception
              // leaves it.
              throw new Exception("Failed to retreive level for GPIO pin.");
            }

            // Only if value has changed, update records
            if ( _CurrentDIOValues != value ) {
              uint curVal;
              uint newVal;

              uint testValue = 1;
              // testValue walks bits 1, 2, 4 ... 128 in step with i. Example with old 0b101, new
              // 0b110 and inputs 0 to 2: bit 0 goes from 1 to 0 (FallingEdge), bit 1 goes from 0
              // to 1 (RisingEdge), and bit 2 is unchanged and raises nothing.
              for ( int i = 0; i < NUM_DIO_PINS; i++ ) {
                if ( _InputPinsArrayMap[i] ) {
                  curVal = _CurrentDIOValues & testValue;
                  newVal = value & testValue;
                  if ( curVal != newVal ) {
                    Helper.Common.DigitalIOEventArgs ioEventArgs = new Helper.Common.DigitalIOEventArgs();
                    ioEventArgs.DevName = DeviceName;
                    ioEventArgs.PinNumber = i;
                    // newVal keeps the bit in its position, so any non-zero value means the pin is
                    // now high.
                    ioEventArgs.PinChange = newVal > 0 ? Helper.Common.PinChangeEnum.RisingEdge : Helper.Common.PinChangeEnum.FallingEdge;
                    DigitalIOChanged?.Invoke(ioEventArgs);
                  }
                }
                testValue <<= 1;
              } // for(i)
              // Stored only after the loop, so every comparison in this pass uses the previous
              // reading.
              _CurrentDIOValues = value;
              readCount = 0;
            } //  if[_CurrentDIOValues != value)
          } //lock
          // A successful pass resets the delay to 1 ms, so polling returns to full rate after a
          // transient error.
          sleepTime = 1;
        } catch ( Exception ) {
                    sleepTime = 1000;
        }

        System.Threading.Thread.Sleep(sleepTime);
      } // while
    } // GetAllPinValuesLoop

    /// <summary>
    /// Only queues the pin; it takes effect at the next Connect. Pin must be 0 to 7, since
    /// InitializeGPIO uses it as an index into _InputPinsArrayMap.
    /// </summary>
    public void ConfigureDIPin(Helper.Common.DIODevPin pinInfo)
    {
                _DigInputPins.Add(pinInfo);
            }

    /// <summary>
    /// Queues an output pin for Connect, which sets its direction to output and drives it to
    /// SafeState.
    /// </summary>
    public void ConfigureDOPin(Helper.Common.DIODevPin pinInfo)
    {
                _DigOutputPins.Add(pinInfo);
    } // ConfigureDOPin

    /// <summary>
    /// pin is a position in _GPIOBankPinL, not a hardware bit. If bank 0 supports only bits 0, 1
    /// and 4, positions 0, 1 and 2 address pin IDs 0, 1 and 4. An out-of-range position throws
    /// ArgumentOutOfRangeException from the list, so every call throws while the list is empty
    /// before Connect.
    /// </summary>
    public bool GetPinInput(int pin)
    {
        uint bitMask = 0;
      uint pinStateVal;

      // The pin ID goes in as the ID with mask 1. This read bypasses both the polling lock and the
      // cached _CurrentDIOValues.
      uint susiStatusCode = 
        SusiGPIO.SusiGPIOGetLevel( 
         _GPIOBankPinL[pin].ID,
          1, 
          out pinStateVal
        );

      if ( susiStatusCode != SusiStatus.SUSI_STATUS_SUCCESS ) {
        throw new Exception("Failed to retreive level for GPIO pin.");
      }
      bitMask = pinStateVal;
      // Any non-zero level counts as high.
      return ( bitMask != 0 );
    } 

    /// <summary>
    /// Uses the same list-position addressing as GetPinInput. The pin's direction is not checked
    /// here; configured outputs were set to output by Connect.
    /// </summary>
    public void SetPinOutput(int pinIndex, bool isOn)
    {
      // HIGH is 1 and LOW is 0, written with mask 1 to the single pin ID.
      uint pinStateVal = isOn ? SusiGPIO.SUSI_GPIO_HIGH : SusiGPIO.SUSI_GPIO_LOW;

            uint susiStatusCode = 
                    SusiGPIO.SusiGPIOSetLevel( 
                      _GPIOBankPinL[pinIndex].ID,                     
                      1, 
                      pinStateVal
                    );
      if ( susiStatusCode != SusiStatus.SUSI_STATUS_SUCCESS ) {
        throw new Exception("Failed to set level for GPIO pin.");
      }
    }
        
        #endregion

        #region SBC values

        /// <summary>
        /// An unsupported ID returns 0 instead of throwing, so a result of 0 means either a real
        /// zero or a value the board does not provide. Every other non-success status throws.
        /// </summary>
        uint ISBC.GetBoardValue(uint boardID)
    {
      uint val = 0;
      uint susiStatusCode = SusiBoard.SusiBoardGetValue(boardID, ref val);

      if ( susiStatusCode ==SusiStatus.SUSI_STATUS_SUCCESS ) {
      } else if ( susiStatusCode == SusiStatus.SUSI_STATUS_UNSUPPORTED ) {
        val = 0;
      } else {
        throw new Exception("Failed to retreive board info.");
      }
      return val;
        }
        void ISBC.SBCReboot()
    {
      // With shutdown.exe, -f forces running applications to close, -r restarts and -t 0 removes
      // the delay. Process.Start returns once the process is launched, without waiting for it.
      System.Diagnostics.Process.Start("shutdown.exe", "-f -r -t 0");
        }
        void ISBC.SBCShutdown()
    {
      // Same as SBCReboot, but -s powers the machine off instead of restarting.
      System.Diagnostics.Process.Start("shutdown.exe", "-f -s -t 0");
        }
        void ISBC.SendCPUTemp()
    {

        }
    #endregion 

    #region Private Vars
    /// <summary>
    /// Banks whose input and output capability queries both succeeded, in probe order. A list
    /// position matches the hardware bank number only while no earlier bank was skipped.
    /// </summary>
    List<DeviceInfo> _GPIOBankL = new List<DeviceInfo>();
    /// <summary>
    /// Bank number polled by GetAllPinValuesLoop; no code here sets it to anything but 0.
    /// </summary>
    uint _SelectedGPIOBankIndex = 0;

    /// <summary>
    /// Every pin that supports input or output, in bank then bit order; GetPinInput and
    /// SetPinOutput index into this list.
    /// </summary>
    List<DevPinInfo> _GPIOBankPinL = new List<DevPinInfo>();

    /// <summary>
    /// Probes banks 0 to MAX_BANK_NUM - 1, then brings the configured pins in line with the
    /// hardware. Inputs are switched to input and marked in _InputPinsArrayMap, and outputs are
    /// switched to output and set to their safe level.
    /// </summary>
    private void InitializeGPIO()
    {
      uint susiStatusCode;

        for ( int curBankIndex = 0; curBankIndex < MAX_BANK_NUM; curBankIndex++ ) {
          DeviceInfo deviceInfo = new DeviceInfo(SusiGPIO.SUSI_ID_GPIO_BANK((uint)curBankIndex));
          // Each capability comes back as a bitmask with one bit per pin. Passing the DeviceInfo
          // members as out works because they are fields, not properties. A bank that fails either
          // query is left out of _GPIOBankL.
          susiStatusCode = SusiGPIO.SusiGPIOGetCaps(deviceInfo.ID, SusiGPIO.SUSI_ID_GPIO_INPUT_SUPPORT, out deviceInfo.SupportInput);
          if ( susiStatusCode != SusiStatus.SUSI_STATUS_SUCCESS ) {
            continue;
          }

          susiStatusCode = SusiGPIO.SusiGPIOGetCaps(deviceInfo.ID, SusiGPIO.SUSI_ID_GPIO_OUTPUT_SUPPORT, out deviceInfo.SupportOutput);
          if ( susiStatusCode != SusiStatus.SUSI_STATUS_SUCCESS ) {
            continue;
          }
          _GPIOBankL.Add(deviceInfo);
        } 

        if ( _GPIOBankL.Count > 0 ) {
          _SelectedGPIOBankIndex = 0;
        }

                foreach ( var devPin in _DigInputPins ) {
          uint dir;
          // The configured pin number is passed as the ID with mask 255. The direction is changed
          // only when the read succeeds and reports output.
          susiStatusCode = SusiGPIO.SusiGPIOGetDirection((uint)devPin.Pin, SusiGPIO.SUSI_ID_GPIO(255), out dir);
          if ( susiStatusCode == SusiStatus.SUSI_STATUS_SUCCESS ) {
            if ( dir == SusiGPIO.SUSI_GPIO_OUTPUT )
              susiStatusCode = SusiGPIO.SusiGPIOSetDirection((uint)devPin.Pin, SusiGPIO.SUSI_ID_GPIO(255), SusiGPIO.SUSI_GPIO_INPUT);
          }
          // The input flag is set even when the direction query fails, so polling still reports
          // that pin. A pin outside 0 to 7 throws IndexOutOfRangeException, which aborts Connect
          // before the polling thread starts.
          _InputPinsArrayMap[devPin.Pin] = true;
        }

        foreach ( var devPin in _DigOutputPins ) {
          uint dir;
          susiStatusCode = SusiGPIO.SusiGPIOGetDirection((uint)devPin.Pin, SusiGPIO.SUSI_ID_GPIO(255), out dir);
          if ( susiStatusCode == SusiStatus.SUSI_STATUS_SUCCESS ) {
            if ( dir == SusiGPIO.SUSI_GPIO_INPUT )
              susiStatusCode = SusiGPIO.SusiGPIOSetDirection((uint)devPin.Pin, SusiGPIO.SUSI_ID_GPIO(255), SusiGPIO.SUSI_GPIO_OUTPUT);
            // Runs only when the direction read succeeded, right after any direction change, so
            // the pin starts at a known level: SafeState true gives HIGH and false gives LOW.
            susiStatusCode = SusiGPIO.SusiGPIOSetLevel((uint)devPin.Pin, SusiGPIO.SUSI_ID_GPIO(255), devPin.SafeState ? SusiGPIO.SUSI_GPIO_HIGH : SusiGPIO.SUSI_GPIO_LOW);
          }
        }
    } // InitializeGPIO
    #endregion
    /// <summary>
    /// Holds a bank ID and the input and output capability bitmasks that InitializeGPIO fills in.
    /// </summary>
    private class DeviceInfo
    {
      public uint ID;
      public uint SupportInput;
      public uint SupportOutput;

      public DeviceInfo(uint DeviceID)
      {
        ID = DeviceID;
        SupportInput = 0;
        SupportOutput = 0;
      } // DeviceInfo 
    }

    /// <summary>
    /// Builds _GPIOBankPinL from the capability masks. For each found bank and each of its 32 bits,
    /// a pin whose bit is set in either mask is added with ID equal to the list position times 32
    /// plus the bit. Example: bit 5 of the second found bank gives (1 &lt;&lt; 5) + 5 = 37.
    /// </summary>
    private void InitializePins()
    {
      uint value;
      int bankNum = _GPIOBankL.Count;

      for ( int curBank = 0; curBank < bankNum; curBank++ ) {
        for ( int curPin = 0; curPin < 32; curPin++ ) {
          // 1 << 31 is a negative int, but the cast to uint gives 0x80000000, so bit 31 is tested
          // like the others.
          value = (uint)( 1 << curPin );
          // For unsigned values, > 0 and != 0 give the same result.
          if ( ( _GPIOBankL[curBank].SupportInput & value ) > 0 ||
               ( _GPIOBankL[curBank].SupportOutput & value ) != 0
             ) {
            DevPinInfo devPinInfo = new DevPinInfo((uint)( ( curBank << 5 ) + curPin ));
            _GPIOBankPinL.Add(devPinInfo);
          }
        }
      }
    } // InitializePins


    /// <summary>
    /// A pin entry with its numeric ID and the name the library reports for it, looked up once at
    /// construction.
    /// </summary>
    private class DevPinInfo
    {
      public uint ID;

      public string Name
      {
        get {
          return _Name;
        }
      }
      string _Name = "";

      public DevPinInfo(uint DeviceID)
      {
        ID = DeviceID;

        // size goes in as the buffer capacity and is passed by ref. On any non-success status the
        // name stays empty, so ToString for ID 37 then yields "37 ()".
        uint size = 32;
        StringBuilder name = new StringBuilder((int)size);

        if ( SusiBoard.SusiBoardGetStringA(
            SusiBoard.SUSI_ID_MAPPING_GET_NAME_GPIO(ID), name, ref size)
            == SusiStatus.SUSI_STATUS_SUCCESS ) {
          _Name = name.ToString();
        }
      } // DevPinInfo 
      public override string ToString()
      {
        return String.Format("{0} ({1})", ID, Name);
      } // ToString
    } 

    /// <summary>
    /// Number of bank IDs that InitializeGPIO probes, giving IDs 0x10000 to 0x10003.
    /// </summary>
    const int MAX_BANK_NUM = 4;


  /// <summary>
  /// Status codes returned by every Susi4 call. Success is 0 and every other code is a large
  /// unsigned value; the callers here compare directly against SUSI_STATUS_SUCCESS.
  /// </summary>
  public static class SusiStatus
  {
    // Statuses
    public const uint SUSI_STATUS_NOT_INITIALIZED = 0xFFFFFFFF;
    public const uint SUSI_STATUS_INITIALIZED = 0xFFFFFFFE;
    public const uint SUSI_STATUS_ALLOC_ERROR = 0xFFFFFFFD;
    public const uint SUSI_STATUS_DRIVER_TIMEOUT = 0xFFFFFFFC;
    public const uint SUSI_STATUS_INVALID_PARAMETER = 0xFFFFFEFF;
    public const uint SUSI_STATUS_INVALID_BLOCK_ALIGNMENT = 0xFFFFFEFE;
    public const uint SUSI_STATUS_INVALID_BLOCK_LENGTH = 0xFFFFFEFD;
    public const uint SUSI_STATUS_INVALID_DIRECTION = 0xFFFFFEFC;
    public const uint SUSI_STATUS_INVALID_BITMASK = 0xFFFFFEFB;
    public const uint SUSI_STATUS_RUNNING = 0xFFFFFEFA;
    public const uint SUSI_STATUS_UNSUPPORTED = 0xFFFFFCFF;
    public const uint SUSI_STATUS_NOT_FOUND = 0xFFFFFBFF;
    public const uint SUSI_STATUS_TIMEOUT = 0xFFFFFBFE;
    public const uint SUSI_STATUS_BUSY_COLLISION = 0xFFFFFBFD;
    public const uint SUSI_STATUS_READ_ERROR = 0xFFFFFAFF;
    public const uint SUSI_STATUS_WRITE_ERROR = 0xFFFFFAFE;
    public const uint SUSI_STATUS_MORE_DATA = 0xFFFFF9FF;
    public const uint SUSI_STATUS_ERROR = 0xFFFFF0FF;
    public const uint SUSI_STATUS_SUCCESS = 0x00000000;

    /// <summary>
    /// Maps a status code to readable text; any value not listed returns "Unknown Code" rather than
    /// throwing.
    /// </summary>
    public static string GetStatusStr(uint status)
    {
      string str;
      switch ( status ) {
        case SUSI_STATUS_SUCCESS:           str = "Success";          break;
        case SUSI_STATUS_ERROR:             str = "Error";            break;
        case SUSI_STATUS_MORE_DATA:         str = "More Data";        break;
        case SUSI_STATUS_WRITE_ERROR:       str = "Write Error";      break;
        case SUSI_STATUS_READ_ERROR:        str = "Read Error";       break;
        case SUSI_STATUS_NOT_FOUND:         str = "Not Found";        break;
        case SUSI_STATUS_BUSY_COLLISION:    str = "Busy Collision";   break;
        case SUSI_STATUS_TIMEOUT:           str = "Timeout";          break;
        case SUSI_STATUS_UNSUPPORTED:       str = "Unsupported";      break;
        case SUSI_STATUS_RUNNING:           str = "Running";          break;
        case SUSI_STATUS_INVALID_BITMASK:   str = "Invalid Bitmask";  break;
        case SUSI_STATUS_INVALID_DIRECTION: str = "Invalid Direction";break;
        case SUSI_STATUS_INVALID_BLOCK_LENGTH:str = "Invalid Block Length";break;
        case SUSI_STATUS_INVALID_BLOCK_ALIGNMENT: str = "Invalid Block Alignment"; break;
        case SUSI_STATUS_INVALID_PARAMETER: str = "Invalid Parameter"; break;
        case SUSI_STATUS_DRIVER_TIMEOUT:    str = "Driver Timeout";  break;
        case SUSI_STATUS_ALLOC_ERROR:       str = "Alloc Error";     break;
        case SUSI_STATUS_INITIALIZED:       str = "Initialized";     break;
        case SUSI_STATUS_NOT_INITIALIZED:   str = "Not Initialized"; break;
        default: str = "Unknown Code"; break;
      } // switch
      return str;
    } // GetStatusStr
  } // class SusiStatus


  /// <summary>
  /// Constants, ID helpers and entry points for GPIO. Directions are OUTPUT = 0 and INPUT = 1, and
  /// levels are LOW = 0 and HIGH = 1.
  /// </summary>
  public static class SusiGPIO
  {

    #region Constants

    /// <summary>
    /// Item IDs for SusiGPIOGetCaps, selecting the input or the output capability bitmask.
    /// </summary>
    public const uint SUSI_ID_GPIO_INPUT_SUPPORT = 0;
    public const uint SUSI_ID_GPIO_OUTPUT_SUPPORT = 1;

    public const uint SUSI_GPIO_OUTPUT = 0;
    public const uint SUSI_GPIO_INPUT = 1;


    public const uint SUSI_GPIO_LOW = 0;
    public const uint SUSI_GPIO_HIGH = 1;

    #endregion

    /// <summary>
    /// Identity mapping. A single pin's ID is its number, and the same helper supplies plain
    /// bitmasks such as 255.
    /// </summary>
    public static uint SUSI_ID_GPIO(uint Num)
    {
      return Num;    
    }

    /// <summary>
    /// A bank ID is the bank number plus 0x10000; for example, bank 2 gives 0x10002.
    /// </summary>
    public static uint SUSI_ID_GPIO_BANK(uint BankNum)
    {
      return BankNum + 0x0001_0000;
    }

    /// <summary>
    /// Finds the bank ID for a pin ID numbered 32 per bank: 37 &gt;&gt; 5 is 1, giving 0x10001,
    /// which matches the numbering InitializePins uses.
    /// </summary>
    public static uint SUSI_ID_GPIO_PIN_BANK(uint GPIO_NUM)
    {
      return 0x0001_0000 | ( GPIO_NUM >> 5 );
    }

    #region DLL Functions

    /// <summary>
    /// Each import returns a SusiStatus code and passes data through out or ref parameters. The
    /// runtime resolves the Susi4 native library on the first call, so a missing library surfaces
    /// then as DllNotFoundException.
    /// </summary>
    [DllImport("Susi4")]
    public static extern
    uint SusiGPIOGetCaps(uint Id,
                          uint ItemId,
                          out uint pValue
                        );

    [DllImport("Susi4")]
    public static extern
    uint SusiGPIOGetDirection(uint Id,
                              uint Bitmask,
                              out uint pDirection
                            );

    [DllImport("Susi4")]
    public static extern
    uint SusiGPIOSetDirection(uint Id,
                                uint Bitmask,
                                uint Direction
                            );

    /// <summary>
    /// Id can be a bank ID with a multi-bit mask, as in the polling loop, or a pin ID with mask 1,
    /// as in GetPinInput.
    /// </summary>
    [DllImport("Susi4")]
    public static extern
    uint SusiGPIOGetLevel(uint Id,
                          uint Bitmask,
                          out uint pLevel
                      );

    [DllImport("Susi4")]
    public static extern
    uint SusiGPIOSetLevel(uint Id,
                            uint Bitmask,
                            uint Level
                    );
    #endregion
  } // class SusiGPIO


  /// <summary>
  /// Library lifetime calls. Connect accepts INITIALIZED as well as SUCCESS from SusiLibInitialize.
  /// </summary>
  public static class SusiLib
  {

    [DllImport("Susi4")]
    public static extern
    uint SusiLibInitialize();

    [DllImport("Susi4")]
    public static extern
    uint SusiLibUninitialize();
  }


  /// <summary>
  /// Board value IDs, string IDs, name-mapping helpers and raw board access entry points. The value
  /// IDs are grouped by their upper 16 bits, for example 0x0002_xxxx for the SUSI_ID_HWM_ readings,
  /// and are passed to SusiBoardGetValue.
  /// </summary>
  public static class SusiBoard
  {
    public const uint SUSI_ID_UNKNOWN = 0xFFFFFFFF;
    public const uint SUSI_ID_GET_SPEC_VERSION = 0;
    public const uint SUSI_ID_BOARD_BOOT_COUNTER_VAL = 1;
    public const uint SUSI_ID_BOARD_RUNNING_TIME_METER_VAL = 2;
    public const uint SUSI_ID_BOARD_PNPID_VAL = 3;
    public const uint SUSI_ID_BOARD_PLATFORM_REV_VAL = 4;
    public const uint SUSI_ID_BOARD_DRIVER_VERSION_VAL = 0x0001_0000;
    public const uint SUSI_ID_BOARD_LIB_VERSION_VAL = 0x0001_0001;
    public const uint SUSI_ID_BOARD_FIRMWARE_VERSION_VAL = 0x0001_0002;
    public const uint SUSI_ID_HWM_TEMP_MAX = 10;
    public const uint SUSI_ID_HWM_TEMP_CPU = 0x0002_0000;
    public const uint SUSI_ID_HWM_TEMP_CHIPSET = 0x0002_0001;
    public const uint SUSI_ID_HWM_TEMP_SYSTEM = 0x0002_0002;
    public const uint SUSI_ID_HWM_TEMP_CPU2 = 0x0002_0003;
    public const uint SUSI_ID_HWM_TEMP_OEM0 = 0x0002_0004;
    public const uint SUSI_ID_HWM_TEMP_OEM1 = 0x0002_0005;
    public const uint SUSI_ID_HWM_TEMP_OEM2 = 0x0002_0006;
    public const uint SUSI_ID_HWM_TEMP_OEM3 = 0x0002_0007;
    public const uint SUSI_ID_HWM_TEMP_OEM4 = 0x0002_0008;
    public const uint SUSI_ID_HWM_TEMP_OEM5 = 0x0002_0009;
    public const uint SUSI_ID_HWM_VOLTAGE_MAX = 23;
    public const uint SUSI_ID_HWM_VOLTAGE_VCORE = 0x0002_1000;
    public const uint SUSI_ID_HWM_VOLTAGE_VCORE2 = 0x0002_1001;
    public const uint SUSI_ID_HWM_VOLTAGE_2V5 = 0x0002_1002;
    public const uint SUSI_ID_HWM_VOLTAGE_3V3 = 0x0002_1003;
    public const uint SUSI_ID_HWM_VOLTAGE_5V = 0x0002_1004;
    public const uint SUSI_ID_HWM_VOLTAGE_12V = 0x0002_1005;
    public const uint SUSI_ID_HWM_VOLTAGE_5VSB = 0x0002_1006;
    public const uint SUSI_ID_HWM_VOLTAGE_3VSB = 0x0002_1007;
    public const uint SUSI_ID_HWM_VOLTAGE_VBAT = 0x0002_1008;
    public const uint SUSI_ID_HWM_VOLTAGE_5NV = 0x0002_1009;
    public const uint SUSI_ID_HWM_VOLTAGE_12NV = 0x0002_100A;
    public const uint SUSI_ID_HWM_VOLTAGE_VTT = 0x0002_100b;
    public const uint SUSI_ID_HWM_VOLTAGE_24V = 0x0002_100c;
    public const uint SUSI_ID_HWM_VOLTAGE_DC = 0x0002_100d;
    public const uint SUSI_ID_HWM_VOLTAGE_DCSTBY = 0x0002_100e;
    public const uint SUSI_ID_HWM_VOLTAGE_VBATLI = 0x0002_100f;
    public const uint SUSI_ID_HWM_VOLTAGE_OEM0 = 0x0002_1010;
    public const uint SUSI_ID_HWM_VOLTAGE_OEM1 = 0x0002_1011;
    public const uint SUSI_ID_HWM_VOLTAGE_OEM2 = 0x0002_1012;
    public const uint SUSI_ID_HWM_VOLTAGE_OEM3 = 0x0002_1013;
    public const uint SUSI_ID_HWM_VOLTAGE_1V05 = 0x0002_1014;
    public const uint SUSI_ID_HWM_VOLTAGE_1V5 = 0x0002_1015;
    public const uint SUSI_ID_HWM_VOLTAGE_1V8 = 0x0002_1016;
    public const uint SUSI_ID_HWM_FAN_MAX = 10;
    public const uint SUSI_ID_HWM_FAN_CPU = 0x0002_2000;
    public const uint SUSI_ID_HWM_FAN_SYSTEM = 0x0002_2001;
    public const uint SUSI_ID_HWM_FAN_CPU2 = 0x0002_2002;
    public const uint SUSI_ID_HWM_FAN_OEM0 = 0x0002_2003;
    public const uint SUSI_ID_HWM_FAN_OEM1 = 0x0002_2004;
    public const uint SUSI_ID_HWM_FAN_OEM2 = 0x0002_2005;
    public const uint SUSI_ID_HWM_FAN_OEM3 = 0x0002_2006;
    public const uint SUSI_ID_HWM_FAN_OEM4 = 0x0002_2007;
    public const uint SUSI_ID_HWM_FAN_OEM5 = 0x0002_2008;
    public const uint SUSI_ID_HWM_FAN_OEM6 = 0x0002_2009;
    public const uint SUSI_ID_HWM_CURRENT_MAX = 3;
    public const uint SUSI_ID_HWM_CURRENT_OEM0 = 0x0002_3000;
    public const uint SUSI_ID_HWM_CURRENT_OEM1 = 0x0002_3001;
    public const uint SUSI_ID_HWM_CURRENT_OEM2 = 0x0002_3002;
    public const uint SUSI_ID_HWM_CASEOPEN_MAX = 3;
    public const uint SUSI_ID_HWM_CASEOPEN_OEM0 = 0x0002_4000;
    public const uint SUSI_ID_HWM_CASEOPEN_OEM1 = 0x0002_4001;
    public const uint SUSI_ID_HWM_CASEOPEN_OEM2 = 0x0002_4002;
    public const uint CASEOPEN_CLEAR_CMD = 0x55AA55AA;
    public const uint SUSI_ID_SMBUS_SUPPORTED = 0x0003_0000;

    /// <summary>
    /// Each flag holds a single distinct bit, so several can be combined with | and tested with
    /// &amp;.
    /// </summary>
    public const uint SUSI_SMBUS_EXTERNAL_SUPPORTED = 0x00000001;
    public const uint SUSI_SMBUS_OEM0_SUPPORTED = 0x00000002;
    public const uint SUSI_SMBUS_OEM1_SUPPORTED = 0x00000004;
    public const uint SUSI_SMBUS_OEM2_SUPPORTED = 0x00000008;
    public const uint SUSI_SMBUS_OEM3_SUPPORTED = 0x00000010;

    public const uint SUSI_ID_I2C_SUPPORTED = 0x0003_0100;
    public const uint SUSI_I2C_EXTERNAL_SUPPORTED = 0x00000001;
    public const uint SUSI_I2C_OEM0_SUPPORTED = 0x00000002;
    public const uint SUSI_I2C_OEM1_SUPPORTED = 0x00000004;
    public const uint SUSI_I2C_OEM2_SUPPORTED = 0x00000008;

    public const uint SUSI_KELVINS_OFFSET = 2731;

    // Temperature
    public static uint SusiEncodeCelcius(uint Celsius) {
    // Inverse of the decode: 25 gives 25 * 10 + 2731 = 2981. Because the arithmetic is uint,
    // negative temperatures cannot be encoded and very large inputs wrap.
    return Celsius * 10 + SUSI_KELVINS_OFFSET;
  } // SusiEncodeCelcius
  public static float SusiDecodeCelcius(uint KelvinsTenth) {
    // Same arithmetic as VAdvantechSUSI4.SusiDecodeCelcius, but the result is a float: 2981 gives
    // 25.0f.
    return ( Convert.ToInt32(KelvinsTenth) - SUSI_KELVINS_OFFSET ) / 10.0f;
  } // SusiDecodeCelcius

    /// <summary>
    /// Name IDs carry their category in the top four bits, selected by this mask, and the item in
    /// the remaining bits.
    /// </summary>
    public const uint SUSI_ID_GET_NAME_MASK = 0xF0000000;
    public const uint SUSI_ID_BASE_GET_NAME_HWM = 0x00000000;
    public const uint SUSI_ID_BASE_GET_NAME_HWM_FANCONTROL = 0x10000000;
    public const uint SUSI_ID_BASE_GET_NAME_I2C = 0x20000000;
    public const uint SUSI_ID_BASE_GET_NAME_SMB = 0x30000000;
    public const uint SUSI_ID_BASE_GET_NAME_GPIO = 0x40000000;
    public const uint SUSI_ID_BASE_GET_NAME_WDT = 0x50000000;
    public const uint SUSI_ID_BASE_GET_NAME_VGA_BACKLIGHT = 0x60000000;
    public const uint SUSI_ID_BASE_GET_NAME_STORAGE = 0x70000000;
    public const uint SUSI_ID_BASE_GET_NAME_TML = 0x80000000;
    public const uint SUSI_ID_BASE_GET_NAME_INFO = 0x90000000;
    /// <summary>
    /// String item IDs for SusiBoardGetStringA.
    /// </summary>
    public const uint SUSI_ID_BOARD_MANUFACTURER_STR = 0;
    public const uint SUSI_ID_BOARD_NAME_STR = 1;
    public const uint SUSI_ID_BOARD_REVISION_STR = 2;
    public const uint SUSI_ID_BOARD_SERIAL_STR = 3;
    public const uint SUSI_ID_BOARD_BIOS_REVISION_STR = 4;
    public const uint SUSI_ID_BOARD_HW_REVISION_STR = 5;
    public const uint SUSI_ID_BOARD_PLATFORM_TYPE_STR = 6;
    public const uint SUSI_ID_BOARD_OEM0_STR = 16;
    public const uint SUSI_ID_BOARD_OEM1_STR = 17;
    public const uint SUSI_ID_BOARD_OEM2_STR = 18;


    // Function Import
    [DllImport("Susi4")]
    public static extern
    uint SusiBoardGetValue(uint Id,
                                ref uint pValue
                                );

    /// <summary>
    /// The StringBuilder is marshaled as an ANSI string buffer. pBufLen goes in as the buffer size
    /// and is passed by ref, so the library can write a length back.
    /// </summary>
    [DllImport("Susi4")]
    public static extern
    uint SusiBoardGetStringA(uint Id,
                              [MarshalAs(UnmanagedType.LPStr)]
                                    StringBuilder pBuffer,
                                  ref uint pBufLen
                                  );


    [DllImport("Susi4")]
    public static extern
    uint SusiBoardReadIO(ushort Port,
                              ref uint pValue,
                              uint Length
                              );
    [DllImport("Susi4")]
    public static extern
    uint SusiBoardWriteIO(ushort Port,
                              uint Value,
                              uint Length
                             );

    /// <summary>
    /// SizeParamIndex = 5 names the zero-based Length parameter as the element count of pData.
    /// </summary>
    [DllImport("Susi4")]
    public static extern
    uint SusiBoardReadPCI(byte Bus,
                               byte Device,
                               byte Function,
                               uint Offset,
                               [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5)] byte[] pData,
                               uint Length
                             );
    [DllImport("Susi4")]
    public static extern
    uint SusiBoardWritePCI(byte Bus,
                            byte Device,
                            byte Function,
                            uint Offset,
                            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5)] byte[] pData,
                            uint Length
                            );

    /// <summary>
    /// Here SizeParamIndex = 2 points at Length, the third parameter.
    /// </summary>
    [DllImport("Susi4")]
    public static extern
    uint SusiBoardReadMemory(uint Address,
                              [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)]
                                    byte[] pData,
                                  uint Length
                              );

    [DllImport("Susi4")]
    public static extern
    uint SusiBoardWriteMemory(uint Address,
                              [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)]
                                    byte[] pData,
                                  uint Length
                              );

    /// <summary>
    /// The 64-bit register value is split into its low and high 32 bits, named after the EAX and
    /// EDX registers.
    /// </summary>
    [DllImport("Susi4")]
    public static extern
    uint SusiBoardReadMSR(uint index,
                              ref uint EAX,
                              ref uint EDX
                             );

    [DllImport("Susi4")]
    public static extern
    uint SusiBoardWriteMSR(uint index,
                              uint EAX,
                              uint EDX
                             );

    // DLL Function Helper
    public static uint SUSI_ID_GET_NAME_BASE(uint Id) 
    {
      // Keeps only the category bits: 0x40000025 gives 0x40000000.
      return ( Id & SUSI_ID_GET_NAME_MASK );
    }

    public static uint SUSI_ID_MAPPING_GET_NAME_HWM(uint Id) 
    {
      // The HWM base is 0, so this returns Id unchanged.
      return ( Id | SUSI_ID_BASE_GET_NAME_HWM );
    }

    public static uint SUSI_ID_MAPPING_GET_NAME_HWM_FANCONTROL(uint Id) 
    {
      return ( Id | SUSI_ID_BASE_GET_NAME_HWM_FANCONTROL );
    }

    public static uint SUSI_ID_MAPPING_GET_NAME_I2C(uint Id) 
    {
      return ( Id | SUSI_ID_BASE_GET_NAME_I2C );
    }

    public static uint SUSI_ID_MAPPING_GET_NAME_SMB(uint Id) 
    {
      return ( Id | SUSI_ID_BASE_GET_NAME_SMB );
    }

    public static uint SUSI_ID_MAPPING_GET_NAME_GPIO(uint Id) 
    {
      // Used by DevPinInfo: pin ID 37 becomes 0x40000025.
      return ( Id | SUSI_ID_BASE_GET_NAME_GPIO );
    }

    public static uint SUSI_ID_MAPPING_GET_NAME_WDT(uint Id) 
    {
      return ( Id | SUSI_ID_BASE_GET_NAME_WDT );
    }

    public static uint SUSI_ID_MAPPING_GET_NAME_VGA_BACKLIGHT(uint Id) 
    {
      return (Id | SUSI_ID_BASE_GET_NAME_VGA_BACKLIGHT );
    }

    public static uint SUSI_ID_MAPPING_GET_NAME_STORAGE(uint Id) 
    {
      return ( Id | SUSI_ID_BASE_GET_NAME_STORAGE );
    }

    public static uint SUSI_ID_MAPPING_GET_NAME_TML(uint Id) 
    {
      return ( Id | SUSI_ID_BASE_GET_NAME_TML );
    }

    public static uint SUSI_ID_MAPPING_GET_NAME_INFO(uint Id) 
    {
      return ( Id | SUSI_ID_BASE_GET_NAME_INFO );
    }
  } // class SusiBoard
  } // class VAdvantechSUSI4
} // namespace
