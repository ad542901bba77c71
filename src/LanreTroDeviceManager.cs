using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// LanreTro-Gerätemanager. Diese Klasse stellt die Schnittstelle zur
/// Kommunikation mit den LanreTro-Geräten bereit.
/// Im Einzelnen stehen unter anderem folgende Zugriffsmethoden zur Verfügung:
///      - InitGeraet             Initialisierung eines Gerätes.
///      - DeinitDevice           Deinitialisierung eines Gerätes. Schließt Port und gibt Ressourcen frei.
/// </summary>
namespace LanreTro
{
    /// <summary>
    /// One instance manages at most one SerialPort (m_oPort) and the state of the module found on
    /// it; nothing is opened until InitDevice or InitGeraet is called.
    /// </summary>
    public class LanreTroDeviceManager
    {
        #region Constdefinitions
        /// <summary>
        /// Used as the middle field of every neMessage line and as the caption of its message box.
        /// </summary>
        private const String cs_HEADLINE = "LanreTro Gerätemanager";
        /// <summary>
        /// Returned by GetVersion and printed among the device details after a successful
        /// InitDevice.
        /// </summary>
        private const String cs_VERSION = "1.02";

        // Start-Zeichen

        private const Char LANRETRO_START_CHAR_PC = '#';
        /// <summary>
        /// Every reply frame begins with this character; in the eWaitFor_StartChar state
        /// DataReceivedHandler traces and drops any other character, and receiving this one empties
        /// m_sReceiveData for a new frame. Requests use LANRETRO_START_CHAR_PC instead.
        /// </summary>
        private const Char LANRETRO_START_CHAR_CONTROLLER = '!';
        private const Char LANRETRO_NOTHING = '0';

        // allgemeine Befehle

        private const Char LANRETRO_GET_MODUL_INFO = 'A';
        /// <summary>
        /// The second character of a request and of a reply names the module. DataReceivedHandler
        /// uses the reply's second character to pick its receive state, and the module character
        /// decides how a sub-command character is read, because sub-command letters such as 'A'
        /// repeat across the modules below.
        /// </summary>
        private const Char LANRETRO_COMMAND_FOR_DIGIO = 'B';
        private const Char LANRETRO_COMMAND_FOR_DMS = 'C';
        private const Char LANRETRO_COMMAND_FOR_MEMS = 'D';
        private const Char LANRETRO_COMMAND_FOR_RPM = 'E';
        private const Char LANRETRO_COMMAND_FOR_COMMON = 'F';
        /// <summary>
        /// Replies with this module character, with LANRETRO_GET_MODUL_INFO or with
        /// LANRETRO_COMMAND_FOR_COMMON all go to COMMON_EvaluateData; there the system status reply
        /// is only traced.
        /// </summary>
        private const Char LANRETRO_GET_SYSTEM_STATUS = 'Y';
        /// <summary>
        /// As a reply's module character it marks a command the device did not know;
        /// COMMON_EvaluateData accepts such a reply only when the frame is exactly three characters
        /// long.
        /// </summary>
        private const Char LANRETRO_UNKNOWN_COMMAND = 'Z';

        // allgemeine Befehle
        private const Char LANRETRO_SET_SERIENNUMMER = 'A';


        // Subbefehle für Digital-Ausgänge

        private const Char LANRETRO_DIGIO_GET_DIGITAL_INPUT = 'A';
        /// <summary>
        /// Digital I/O sub-commands; requests put them right after 'B', as in "#BA", and
        /// DIGIO_EvaluateData reads them at index 2 of the reply.
        /// </summary>
        private const Char LANRETRO_DIGIO_SET_DIGITAL_OUTPUT = 'B';
        private const Char LANRETRO_DIGIO_GET_DIGITAL_OUTPUT = 'C';
        private const Char LANRETRO_DIGIO_UNKNOWN_COMMAND = 'Z';

        // Subbefehle für DMS

        private const Char LANRETRO_DMS_SET_CONFIGURATION = 'A';
        /// <summary>
        /// DMS sub-commands, written after 'C' in requests ("#CG" resets) and read at index 3 of
        /// the reply by DMS_EvaluateData.
        /// </summary>
        private const Char LANRETRO_DMS_GET_CONFIGURATION = 'B';
        private const Char LANRETRO_DMS_GET_DATA = 'C';
        private const Char LANRETRO_DMS_SET_ENABLE_AUTO_SEND_DATA = 'D';
        private const Char LANRETRO_DMS_GET_TEMPERATURE = 'E';
        private const Char LANRETRO_DMS_GET_SUPPLY_VOLTAGE = 'F';
        private const Char LANRETRO_DMS_RESET_DEVICE = 'G';
        private const Char LANRETRO_DMS_SET_CALIBRATE_INTERNAL_OFFSET = 'H';
        private const Char LANRETRO_DMS_SET_CALIBRATE_SYSTEM_OFFSET = 'I';
        private const Char LANRETRO_DMS_SET_CALIBRATE_SYSTEM_FULL_SCALE = 'J';
        private const Char LANRETRO_DMS_ENABLE_DEMO_MODE = 'K';
        private const Char LANRETRO_DMS_SET_ABTASTRATE = 'L';
        private const Char LANRETRO_DMS_GET_ABTASTRATE = 'M';
        private const Char LANRETRO_DMS_UNKNOWN_COMMAND = 'Z';

        // Subbefehle für MEMS

        private const Char LANRETRO_MEMS_SET_CONFIGURATION = 'A';
        /// <summary>
        /// MEMS sub-commands. In a reply, the sensor-data letter switches DataReceivedHandler from
        /// text to a fixed-size binary block; the other replies end with a carriage return like any
        /// text frame.
        /// </summary>
        private const Char LANRETRO_MEMS_GET_CONFIGURATION = 'B';
        private const Char LANRETRO_MEMS_GET_SENSOR_DATA = 'C';
        private const Char LANRETRO_MEMS_SET_ENABLE_AUTO_SEND_DATA = 'D';
        private const Char LANRETRO_MEMS_RESET_DEVICE = 'E';
        private const Char LANRETRO_MEMS_UNKNOWN_COMMAND = 'Z';

        // Subbefehle für RPM

        private const Char LANRETRO_RPM_GET_ANZAHL_ZYLINDER = 'A';
        /// <summary>
        /// RPM sub-commands; RPM_SetAutosend sends the autosend letter, and RPM_EvaluateData
        /// recognises that acknowledgement and the frequency reply.
        /// </summary>
        private const Char LANRETRO_RPM_SET_ANZAHL_ZYLINDER = 'B';
        private const Char LANRETRO_RPM_SET_ENABLE_AUTO_SEND_ADC_DATA = 'C';
        private const Char LANRETRO_RPM_SET_ENABLE_AUTO_SEND_FREQUENZ = 'D';
        private const Char LANRETRO_RPM_GET_FREQUENZ = 'E';
        private const Char LANRETRO_RPM_GET_ADC_DATA = 'F';

        // Länge der Datenstrings

        private const Byte NUMBER_CHARS_ASCII_BYTE = 2;
        /// <summary>
        /// Character counts passed to Substring when hex fields are cut out of replies;
        /// NUMBER_CHARS_ASCII_BYTE above is the two hex digits of one byte.
        /// </summary>
        private const Byte NUMBER_CHARS_ASCII_WORD = 4;
        private const Byte NUMBER_CHARS_MODULE_INFO = 47;
        private const Byte NUMBER_CHARS_MODULE_INFO1 = 201;
        private const Byte NUMBER_CHARS_DMS_CONFIGURATION = 47;
        /// <summary>
        /// Six hex digits hold values from 0 to 0xFFFFFF = 16777215, the value
        /// DMS_BIPOLAR_POSITIVE_OVERLOAD compares against; the temperature and supply-voltage
        /// fields use the same width.
        /// </summary>
        private const Byte NUMBER_CHARS_DMS_DATA = 6;
        private const Byte NUMBER_CHARS_POWER_SUPPLY = 6;
        private const Byte NUMBER_CHARS_TEMPERATURE = 6;
        private const Byte NUMBER_CHARS_SYSTEM_STATUS = 4;

        // Datenstring-Positionen
        private const Byte POSITION_DATA_MODUL_COMMAND = 1;
        private const Byte POSITION_DATA_SUB_MODUL = 1;
        /// <summary>
        /// Index of the sub-command in DMS, MEMS, RPM and common serial-number replies, one place
        /// further than in digital I/O replies; index 1 (POSITION_DATA_MODUL_COMMAND) holds the
        /// module character.
        /// </summary>
        private const Byte POSITION_DATA_SUB_MODUL_COMMAND = 3;

        // Variablendefinition für Datenempfang 
        private COMStatus m_eCOMStatus;

        // Bibliotheksvariablen
        private SerialPort m_oPort;
        /// <summary>
        /// Handshake between the caller's thread and the receive event thread: each request sets it
        /// to false before writing, and an evaluator sets it to true when it accepts a well-formed
        /// reply. The flag does not record which request a reply belongs to, so any accepted frame,
        /// including an unrequested autosend frame, ends a pending wait.
        /// </summary>
        private bool m_bControllerHasResponded;
        /// <summary>
        /// Characters of the frame being received, kept in a field because one frame can arrive
        /// spread over several DataReceived events; it is emptied when the next '!' starts a frame.
        /// </summary>
        private string m_sReceiveData;

        #endregion
        #region *** Allgemeine Properties****
        /// <summary>
        /// Feld mit Stringinformationen zum letzten aufgetretenen Fehler der Bibliothek.
        /// </summary>
        /// <remarks>
        /// Nach dem Aufruf einer Funktion der Bibliothek kann immer gepreüft werden, ob
        /// diese fehlerfrei durchgeführt wurde. Findet kein Fehler statt, so ist der
        /// Rückgabewert eines Funktionsaufrufs gleich <b>True</b>. Wenn ein Fehler auftritt,
        /// liefert die eine Funktion den Rückgabewert <b>False</b>. Die Eigenschaft <b>Error</b>
        /// kann in diesem Fall Informationen zur Fehlaruehe  liefern.
        /// </remarks>
        public string Error { get; set; }
        /// <summary>
        /// sagt aus, ob das Geraet initialisiert wurde.
        /// </summary>
        public bool Initialized { get; set; }
        /// <summary>
        /// Identification fields filled by COMMON_EvaluateData from the HS:, HV:, SN:, MK: and SV:
        /// entries of the module-information reply, and reset to empty strings by clear().
        /// </summary>
        public String Hersteller { get; set; }
        public String HardwareVariante { get; set; }
        public String SerialNumber { get; set; }
        public String ModulKennung { get; set; }
        public String FirmwareVersionString { get; set; }
        /// <summary>
        /// Number parsed from FirmwareVersionString by checkFirmwareVersion; it stays 0 until then,
        /// and identification fails for values below 1.0.
        /// </summary>
        public double FirmwareVersion { get; set; }
        /// <summary>
        /// Set by checkModuleIdentifier from ModulKennung; DeviceHasDMS, DeviceHasMEMs,
        /// DeviceHasRPM, DefaultUnit, InitDevice and DeinitDevice all branch on it. clear() puts it
        /// back to eNothing.
        /// </summary>
        public MODUL_TYP Modultyp { get; set; }
        /// <summary>
        /// Last byte reported for the digital inputs and outputs, parsed from two hex digits by
        /// DIGIO_EvaluateData; DIGIO_Clear sets both to 0.
        /// </summary>
        public byte DigInData { get; set; }
        public byte DigOutData { get; set; }
        /// <summary>
        /// Free text copied from the AI:, DI:, DO: and BV: entries of the module-information reply;
        /// nothing in this class interprets it, and DMSInfo is only printed by InitDevice.
        /// </summary>
        public String AnaInInfo { get; set; }
        public String DigInInfo { get; set; }
        public String DigOutInfo { get; set; }
        public String DMSInfo { get; set; }
        //==========================================================
        // DMS-Daten
        public double m_dDMS_Value_mV { get; set; }
        public double m_dDMS_Value_mV_V { get; set; }
        public double m_dDMS_SupplyVoltage { get; set; }
        public double m_dDMS_Temperatur { get; set; }
        /// <summary>
        /// Overload state of the last converted DMS value, recomputed by each conversion;
        /// DMS_HadOverload returns it.
        /// </summary>
        public bool m_bDMS_Overload { get; set; }
        /// <summary>
        /// Last sample rate reported by the device or confirmed after DMS_SetSampleRate; DMS_Clear
        /// leaves it unchanged.
        /// </summary>
        public AD779x_Abtastraten DMS_Abtastrate { get; set; }
        /// <summary>
        /// Demo mode confirmed by the last successful DMS_EnableDemoMode; DMS_Clear sets it back to
        /// disabled.
        /// </summary>
        public AD779x_DEMO_MODI DMS_DemoMode { get; set; }
        //==========================================================
        //MEMS-Daten
        public String MEMSInfo { get; set; }

        #endregion
        #region ****Constructors and destructors****
        /// <summary>
        /// An empty name means no log file; neMessage appends to the file only when this is
        /// non-empty and m_oLock_Lockfile is not null.
        /// </summary>
        private String m_sLogFilename = "";
        /// <summary>
        /// Object supplied by the creator and locked around each file append in neMessage, so
        /// instances given the same object serialize their writes to a shared log file. While it is
        /// null, nothing is written to the file.
        /// </summary>
        private Object m_oLock_Lockfile = null;
        /// <summary>
        /// Counts DMS data frames of the wrong length, and clear() resets it. The tenth such frame
        /// raises a message box; later ones are only logged, because the test is for equality.
        /// </summary>
        private ulong m_ulDMS_Kommunikation_ErrorCounter = 0;
        private const ulong cl_DMS_KOMMUNIKATION_MAX_ERROR = 10;
        /// <summary>
        /// Gates the detailed Trace.WriteLineIf output; the constructor overwrites this initializer
        /// with bLogging, whose default is false.
        /// </summary>
        private bool m_bLogKommunikation = true;
        /// <summary>
        /// Set while DIGIO_SetDigOut has a command outstanding; another DIGIO_SetDigOut call waits
        /// on it before sending its own command.
        /// </summary>
        private bool m_bSetDigOutBusy = false;

        /// <summary>
        /// Only stores settings and resets state; InitDevice opens the port later. Passing a log
        /// file name without a lock object leaves file logging off.
        /// </summary>
        public LanreTroDeviceManager(string sLogfileName = "", bool bLogging = false, object oLock_Lockfile = null)
        {
            m_sLogFilename = sLogfileName;
            m_oLock_Lockfile = oLock_Lockfile;
            m_bLogKommunikation = bLogging;
            // clear() uses none of the fields assigned below, so calling it first is fine; it also
            // runs MEMS_Clear, which allocates the buffer for binary sensor data before any reply
            // can arrive.
            clear();
            // Separators for splitting the module-information reply in COMMON_EvaluateData: comma,
            // carriage return, line feed and NUL.
            m_aSeparators = new char[4];
            m_aSeparators[0] = ',';
            m_aSeparators[1] = '\r';
            m_aSeparators[2] = '\n';
            m_aSeparators[3] ='\0';
            // Created here but started in InitDevice, so times logged before the first InitDevice
            // read 0 ms.
            m_oTimer = new Stopwatch();
        }
        #endregion
        #region ***** Interne Lifecyclemethoden *****
        /// <summary>
        /// Returns the manager to its freshly constructed state: identification strings, Error, the
        /// DMS error counter, the module type, the receive state machine and all module readings.
        /// Initialized ends up false, so every request method refuses to run until InitDevice sets
        /// it again. InitDevice and DeinitDevice both call this, which is why Error is empty after
        /// them unless deinitDeviceKeepError restores it.
        /// </summary>
        private void clear()
        {
            AnaInInfo = "";
            DigInInfo = "";
            DigOutInfo = "";
            HardwareVariante = "";
            Hersteller = "";
            ModulKennung = "";
            SerialNumber = "";
            FirmwareVersionString = "";
            DMSInfo = "";
            Error = "";
            m_ulDMS_Kommunikation_ErrorCounter = 0;
            Modultyp = MODUL_TYP.eNothing;
            // Any partly received frame is abandoned; the next character is accepted only if it
            // starts a new reply.
            m_eCOMStatus = COMStatus.eWaitFor_StartChar;

            DIGIO_Clear();
            DMS_Clear();
            MEMS_Clear();

            Initialized = false;
        }
        #endregion
        #region Bibliotheksdefinitionen
        /// <summary>
        /// Number part of the port name; InitDevice sets it, and IsUsedPort_available and the log
        /// texts rebuild "COM" plus this number from it.
        /// </summary>
        private int m_iComPort = 0;
        private char[] m_aSeparators = null;
        private Stopwatch m_oTimer = null;
        /// <summary>
        /// Gibt die Versions-Nummer der Bibliothek zurück.
        /// </summary>
        /// <returns>Versions-Nummer z.B. 1.02</returns>
        public string GetVersion()
        {
            return cs_VERSION;
        }
        /// <summary>
        /// Fixed culture, so checkFirmwareVersion parses a '.' decimal separator whatever culture
        /// the system uses.
        /// </summary>
        private System.Globalization.CultureInfo m_oEnglishCulture = new System.Globalization.CultureInfo("en");
        #endregion
        #region *** Gemeinsam nutzbare Methoden *** 
        /// <summary>
        /// Verfahren um das Gerät und den PC-Port zu öffnen.
        /// </summary>
        /// <param name="sComPort">COM_PORT-Nummer in der Form "COM<nummer>"</param>
        /// <returns>liefert True wenn das Initialisieren ohne Fehler verläuft, ansonsten False.</returns>
        public bool InitGeraet(string sComPort)
        {
            // Drops the first three characters and converts the rest, so "COM7" opens port 7 and
            // "COM12" opens port 12; if the remainder is not a number, Convert.ToInt32 throws
            // instead of the method returning false.
            return InitDevice(Convert.ToInt32(sComPort.Substring(3)));
        }
        /// <summary>
        /// Opens COM&lt;iComPort&gt;, identifies the module and runs the init of each sub-module it
        /// reports. On any failure it returns false with the reason in Error; if identification
        /// or the init of a sub-module fails, the port is closed again through DeinitDevice.
        /// </summary>
        public bool InitDevice(int iComPort)
        {
            // The stopwatch is started a few lines below, so on the first call this line logs 0
            // ms.
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + String.Format(": InitGeraet({0})...", iComPort));

            m_iComPort = iComPort;
            Initialized = false;
            FirmwareVersion = 0;
            m_sReceiveData = "";

            // Stopwatch.Start has no effect on a running stopwatch, so log times keep counting
            // from the first InitDevice across later calls.
            m_oTimer.Start();

            string sPortName = "COM" + m_iComPort.ToString();

            // Only this instance's own port is checked; a port held by another program shows up
            // later as an exception from Open.
            if (m_oPort != null && m_oPort.IsOpen)
            {
                Error = "RS232-Port " + sPortName + " ist bereits offen.";
                neMessage(Error);
                return false;
            }

            // Only the port name and encoding are set; baud rate, parity, data bits, stop bits and
            // NewLine keep SerialPort's defaults.
            m_oPort = new SerialPort(sPortName);
            // Latin-1 reicht jedes Byte unverändert durch, so bleibt der binäre MEMS-Block heil;
            // die Befehle bleiben ASCII.
            m_oPort.Encoding = System.Text.Encoding.GetEncoding(28591);
            // The handler is attached before Open so that no incoming byte arrives without it;
            // SerialPort raises DataReceived on a secondary thread, not on the caller's.
            m_oPort.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);

            try
            {
                Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + String.Format(": InitGeraet({0})...Opening port {0}...", iComPort));
                // Open throws when the port does not exist, is in use or cannot be accessed; the
                // catch turns this into a false return with the reason in Error.
                m_oPort.Open();
                Trace.WriteLine("Öffnen von Port '" + sPortName + "' erfolgreich.");
            }
            catch (Exception e)
            {
                Error = "*** InitGeraet:: Öffnen von Port '" + sPortName + " fehlgeschlagen: " + e.Message;
                neMessage(Error);
                return false;
            }
            // clear() also sets Initialized to false and puts the receive state machine back to
            // waiting for '!'. The next statement sets Initialized to true because
            // GetModulInformation runs through checkModuleStatus, which rejects any call while
            // Initialized is false.
            clear();
            //Ende des Öffnens des Ports

            Initialized = true;
            // Gerät an dem Comport auslesen
            if (!GetModulInformation())
            {
                // The port name goes in front of the detail the failed check left in Error, for
                // example a wrong manufacturer or module identifier.
                Error = "An Port " + sPortName + " wurde kein LanreTro-Gerät gefunden." + Environment.NewLine + Environment.NewLine + Error;
                // Passes bLog = false, so this text reaches only the trace, not the log file.
                neMessage(Error, false, false);
                // If only the firmware check failed, Modultyp is already set, so DeinitDevice
                // sends the DMS or MEMS reset before closing the port.
                deinitDeviceKeepError();
                Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + String.Format(": InitGeraet({0})... returns false", iComPort));
                return false;
            }
            else
            {
                // Which init runs depends on the identifier found in GetModulInformation. digI/O
                // and RPM modules get no reset here, and eNothing cannot occur because
                // checkModuleIdentifier has already rejected unknown identifiers. A failed
                // DIGIO_Init or DMS_Init has already closed the device.
                bool bInitOk = true;
                switch(Modultyp)
                {
                    case MODUL_TYP.eLanreTro_digIO:
                        bInitOk = DIGIO_Init();
                        break;
                    case MODUL_TYP.eLanreTro_DMS:
                        bInitOk = DMS_Init();
                        break;
                    case MODUL_TYP.eLanreTro_MEMs:
                        MEMS_Init();
                        break;
                    case MODUL_TYP.eLanreTro_DMS_MEMs:
                        // && stops after a failed DMS_Init, so MEMS_Init never runs on a device
                        // that DMS_Init has already closed.
                        bInitOk = DMS_Init() && MEMS_Init();
                        break;
                }
                // No close is needed here, because a failing DIGIO_Init or DMS_Init closed the
                // port itself through deinitDeviceKeepError.
                if (!bInitOk)
                {
                    Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + String.Format(": InitGeraet({0})... returns false", iComPort));
                    return false;
                }
                // These lines go through neMessage, so they reach the trace and, when configured,
                // the log file.
                neMessage("InitGeraet(): LanreTro-DMS Gerät an COM-Port '" + sPortName + "' initialisiert ...");
                neMessage("- Hersteller        : " + Hersteller);
                neMessage("- Hardware          : " + HardwareVariante);
                neMessage("- Modulkennung      : " + ModulKennung);
                neMessage("- Seriennummer      : " + SerialNumber);
                // ToString uses the current culture, so 1.5 prints as "1.50" under a culture with
                // a '.' separator and "1,50" under one with ','.
                neMessage("- Firmware Version  : " + FirmwareVersion.ToString("0.00"));
                neMessage("- Brückenverstärker : " + DMSInfo);
                neMessage("- MEMS-Sensor       : " + MEMSInfo);
                neMessage("- LanreTro-Gerätemanager Version: " + GetVersion());
                Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + String.Format(": InitGeraet({0})... returns true (success)", iComPort));
                Initialized = true;
                return true;
            }
        }
        /// <summary>
        /// Verfahren um das Gerät und den PC-Port zu schließen
        /// </summary>
        /// <returns>liefert immer True.</returns>                 
        public bool DeinitDevice()
        {
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": DeInitGeraet():: Deinitialisierung des Gerätes ...");
            // The resets run before Initialized is set false below, because each one goes through
            // checkModuleStatus. Modultyp decides which resets are sent; after clear() it is
            // eNothing, and none are.
            if (DeviceHasDMS)
            {
                // A failed reset is only reported; closing the port goes ahead.
                if (!DMS_ResetDevice())
                {
                    Error = "DeinitGeraet(): DMS_Reset_Device() liefert false ...";
                    neMessage(Error);
                }
            }
            if (DeviceHasMEMs)
            {
                if (!MEMS_Reset_Device())
                {
                    Error = "DeinitGeraet(): MEMS_Reset_Device() liefert false  ...";
                    neMessage(Error);
                }
            }
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": DeInitGeraet():: Schließen von 'COM" + m_iComPort + "'...");
            // From here on checkModuleStatus rejects every request, even while the port is still
            // being closed.
            Initialized = false;
            // If GetPortNames no longer lists the port, Close is not attempted and the SerialPort
            // object is simply dropped below.
            if (IsUsedPort_available())
            {
                if (m_oPort != null && m_oPort.IsOpen)
                {
                    try
                    {
                        m_oPort.DiscardInBuffer();
                        m_oPort.DiscardOutBuffer();
                        m_oPort.Close();
                    }
                    catch
                    {
                        // An exception from discarding or closing is only reported; the method
                        // goes on and still returns true.
                        neMessage("DeinitGeraet(): Fehler beim Schliessen von Port " + m_oPort.PortName);
                    }
                }
            }
            // With m_oPort null, the open-port check in InitDevice passes and a new SerialPort is
            // created there.
            m_oPort = null;
            // clear() empties Error too, which is why failure paths call deinitDeviceKeepError
            // instead of DeinitDevice.
            clear();
            neMessage("DeinitGeraet(): LanreTro-DMS Gerät an COM-Port deinitialisiert ...");
            return true;
        }

        /// <summary>
        /// DeinitDevice leert Error über clear(); nach einer gescheiterten Initialisierung bleibt der
        /// Grund aber für den Aufrufer stehen.
        /// </summary>
        private void deinitDeviceKeepError()
        {
            string sError = Error;
            DeinitDevice();
            // Restoring the saved text also replaces any error text DeinitDevice itself set, such
            // as a failed reset.
            Error = sError;
        }

        /// <summary>
        /// True for the DMS-only module and the combined DMS/MEMS module; DeinitDevice uses it to
        /// decide whether to send the DMS reset.
        /// </summary>
        public bool DeviceHasDMS
        {
            get
            {
                switch (Modultyp)
                {
                    case MODUL_TYP.eLanreTro_DMS:
                    case MODUL_TYP.eLanreTro_DMS_MEMs:
                        return true;
                }
                return false;
            }
        }
        /// <summary>
        /// True for the MEMS-only module and the combined DMS/MEMS module; DeinitDevice uses it to
        /// decide whether to send the MEMS reset.
        /// </summary>
        public bool DeviceHasMEMs
        {
            get
            {
                switch (Modultyp)
                {
                    case MODUL_TYP.eLanreTro_MEMs:
                    case MODUL_TYP.eLanreTro_DMS_MEMs:
                        return true;
                }
                return false;
            }
        }
        /// <summary>
        /// True only for the module type that checkModuleIdentifier chooses from the RPM
        /// identifier.
        /// </summary>
        public bool DeviceHasRPM
        {
            get
            {                
                return (Modultyp == MODUL_TYP.eLanreTro_RPM);
            }
        }
        /// <summary>
        /// Unit of the main reading: mV/V for both module types with a DMS part (the unit of
        /// m_dDMS_Value_mV_V), Hz for RPM, and "?" for digital I/O, MEMS-only and before
        /// identification.
        /// </summary>
        public string DefaultUnit
        {
            get
            {
                if (DeviceHasDMS)
                    return "mV/V";
                else if (Modultyp == MODUL_TYP.eLanreTro_RPM)
                    return "Hz";
                else
                    return "?";
            }
        }
        /// <summary>
        /// Holt die Erweiterte Modulkennung aus dem Gerät und speichert diese
        /// in entsprechenden Variablen.
        /// </summary>
        public bool GetModulInformation()
        {
            // Needs the port open and Initialized set; InitDevice sets Initialized just before
            // calling this.
            if (!checkModuleStatus("GetModulInformation")) return false;
            
            // Cleared before the request so that values from an earlier device cannot pass the
            // checks below if the new reply lacks a field; HardwareVariante and the info fields
            // are not cleared here.
            Hersteller = "";
            ModulKennung = "";
            FirmwareVersionString = "";
            SerialNumber="";
            m_bControllerHasResponded = false;
            
            // The request is only "#A"; the reply is a list of key:value entries that
            // COMMON_EvaluateData parses on the receive thread.
            String sCommand = String.Format("{0}{1}", LANRETRO_START_CHAR_PC, LANRETRO_GET_MODUL_INFO);
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": Erweiterte Modulkennung anfodern: Senden von: " + sCommand);
            if (!writePort(sCommand)) return false;

            // 250 ms, counted in 1 ms sleeps by waitForAnswer; a device that does not answer in
            // that time counts as not found.
            if (!waitForAnswer(250)) return false;

            // The checks run in a fixed order and stop at the first failure: manufacturer, then
            // module identifier, which sets Modultyp, then firmware version. Error holds the
            // reason from the step that failed.
            if (!checkManufacturer()) return false;
            
            if (!checkModuleIdentifier()) return false;
            
            if (!checkFirmwareVersion()) return false;
            
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": GetModulInformation() returns true (success)");
            return true;
        }

        /// <summary>
        /// Schreibt die vorgegebene Seriennummer im Format yyyy.nnnn in das Gerät.
        /// </summary>
        /// <param name="lSerialNumber">Seriennummer.</param>
        public bool Set_SerialNumber(Int64 lSerialNumber)
        {
            if (!checkModuleStatus("Set_SerialNumber")) return false;
            m_bControllerHasResponded = false;

            // Values above 9999 would need more than four digits; negative values are not rejected
            // here.
            if (lSerialNumber > 9999)
            {
                Error = "Set_SerialNumber: Seriennummer zu groß (max 9990)";
                neMessage(Error);
                return false;
            }
            // The current year, a '.', then the number padded to four digits: 42 becomes the year
            // followed by ".0042".
            string sSerBuchstabe = (DateTime.Now.Year).ToString() + "." + lSerialNumber.ToString("0000");
            Trace.WriteLine("Set_SerialNumber: Seriennummer = " + sSerBuchstabe);

            // Sent as "#FA," followed by that string; COMMON_EvaluateData accepts a five-character
            // common reply as the acknowledgement.
            String sCommand = String.Format("{0}{1}{2},{3}", LANRETRO_START_CHAR_PC, LANRETRO_COMMAND_FOR_COMMON, LANRETRO_SET_SERIENNUMMER, sSerBuchstabe);
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": Setzen der Seriennummer: Senden von: " + sCommand);
            if (!writePort(sCommand)) return false;

            // Success means only that an acknowledgement arrived; the stored number is not read
            // back.
            if (!waitForAnswer(250)) return false;

            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": Set_SerialNumber() returns true (success)");
            return true;
        }

        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": DataReceivedHandler aufgerufen: ");
            // The check below uses m_oPort rather than this sender: once DeinitDevice has closed
            // the port or set m_oPort to null, data read here is dropped without being parsed.
            SerialPort oPort = (SerialPort)sender;
            try
            {
                // ReadExisting returns only what has arrived so far. A frame may span several events,
                // or one event may hold several frames, so all parsing state lives in fields and not
                // in locals. On a port closed in the meantime it throws.
                string sInData = oPort.ReadExisting();
                Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + "empfangene Daten: " + sInData);

                if (m_oPort != null && m_oPort.IsOpen)
                {
                    // One character at a time through the state machine: wait for '!', read the
                    // module character, then collect text up to '\r' or, for MEMS sensor data, a
                    // fixed number of raw bytes.
                    foreach (Char ch in sInData)
                    {
                        switch (m_eCOMStatus)
                        {
                            case COMStatus.eWaitFor_StartChar:
                                if (ch == LANRETRO_START_CHAR_CONTROLLER)
                                {
                                    m_eCOMStatus = COMStatus.eWaitFor_CommandInfo;
                                    m_sReceiveData = ""; // Sicherheitshalber löschen
                                    // The '!' itself stays in the buffer, so index 0 of every
                                    // frame handed to an evaluator is '!'.
                                    m_sReceiveData += ch;
                                }
                                else
                                {
                                    Trace.WriteLine("DataReceivedHandler:Unerwartetes Zeichen '" + dataToString(ch.ToString()) + "'empfangen.");
                                }
                                break;
                            // The module character is kept at index 1 of the buffer and selects
                            // which collecting state follows.
                            case COMStatus.eWaitFor_CommandInfo:
                            {
                                 m_sReceiveData += ch;
                                 switch (ch)
                                 {
                                     case LANRETRO_COMMAND_FOR_DIGIO:
                                         m_eCOMStatus = COMStatus.eWaitFor_DIGIO_Data;
                                         break;
                                     case LANRETRO_COMMAND_FOR_DMS:
                                         m_eCOMStatus = COMStatus.eWaitFor_DMS_Data;
                                         break;
                                     case LANRETRO_COMMAND_FOR_MEMS:
                                         m_eCOMStatus = COMStatus.eWaitFor_MEMs_Data;
                                         break;
                                     case LANRETRO_COMMAND_FOR_RPM:
                                         m_eCOMStatus = COMStatus.eWaitFor_RPM_Data;
                                         break;
                                     case LANRETRO_GET_MODUL_INFO:
                                     case LANRETRO_COMMAND_FOR_COMMON:
                                     case LANRETRO_GET_SYSTEM_STATUS:
                                         m_eCOMStatus = COMStatus.eWaitFor_Common_Data;
                                         break;
                                     // An unknown module character drops the frame; characters up
                                     // to the next '!' are then traced as unexpected.
                                     default:
                                          Trace.WriteLine("DataReceivedHandler:Fehlerhafte Daten: Subcommand '" + dataToString(m_sReceiveData) + "'");
                                          m_eCOMStatus = COMStatus.eWaitFor_StartChar;
                                         break;
                                 }
                                break;
                            }
                            case COMStatus.eWaitFor_Common_Data:
                            case COMStatus.eWaitFor_DIGIO_Data:
                            case COMStatus.eWaitFor_DMS_Data:
                            case COMStatus.eWaitFor_RPM_Data:
                                 // '\r' ends a text frame. The evaluator is called before the '\r'
                                 // is appended, so the lengths it checks count from '!' to the
                                 // last data character: a digital-input reply must be exactly 6
                                 // characters, with its two hex digits at indexes 3 and 4.
                                 if (ch == '\r')
                                 {
                                     switch (m_eCOMStatus)
                                     {
                                         case COMStatus.eWaitFor_DIGIO_Data:
                                             DIGIO_EvaluateData(m_sReceiveData);
                                             break;
                                         case COMStatus.eWaitFor_DMS_Data:
                                             DMS_EvaluateData(m_sReceiveData);
                                             break;
                                         case COMStatus.eWaitFor_RPM_Data:
                                             RPM_EvaluateData(m_sReceiveData);
                                              break;
                                         case COMStatus.eWaitFor_Common_Data:
                                              COMMON_EvaluateData(m_sReceiveData);
                                              break;
                                     }
                                     m_eCOMStatus = COMStatus.eWaitFor_StartChar;
                                 }
                                 // The '\r' is appended after the frame was handed on; the buffer
                                 // is emptied when the next '!' arrives, so this character never
                                 // reaches an evaluator.
                                 m_sReceiveData += ch;
                                 break;
                            // MEMS text replies are collected without the '\r', which here ends
                            // the frame directly.
                            case COMStatus.eWaitFor_MEMs_Data: // und Sensor-Data
                               switch(ch)
                               {
                                   // The sensor-data letter marks a binary reply: the buffer now
                                   // holds the header, which MEMS_EvaluateData expects to be four
                                   // characters long, and exactly cul_MEMS_SIZE_OF_DATA raw bytes
                                   // follow with no terminator. The counters are reset so each
                                   // block fills m_abyMEMS_Data from index 0.
                                   case LANRETRO_MEMS_GET_SENSOR_DATA:
                                       m_sReceiveData += ch;
                                       m_ulMEMS_ReceivedData = 0;
                                       m_ulMEMS_HaveToReceiveData = cul_MEMS_SIZE_OF_DATA;
                                       m_eCOMStatus = COMStatus.eWaitFor_MEMs_Sensor_Data;
                                       break;
                                   case '\r':
                                       MEMS_EvaluateData(m_sReceiveData);
                                       m_eCOMStatus = COMStatus.eWaitFor_StartChar;
                                       break;
                                   default:
                                        m_sReceiveData += ch;
                                        break;
                               }
                               break;
                            case COMStatus.eWaitFor_MEMs_Sensor_Data:
                                // Latin-1 makes each char's code equal to the byte received, so
                                // the cast keeps the value; indexes run from 0 to 279.
                                m_abyMEMS_Data[m_ulMEMS_ReceivedData] = (byte)ch;
                                m_ulMEMS_ReceivedData++;                                     
                                // After the 280th byte the header string and the filled buffer are
                                // evaluated together; a '\r' or '!' inside the block is stored as
                                // data, not treated as framing.
                                if (m_ulMEMS_ReceivedData >= m_ulMEMS_HaveToReceiveData)
                                {
                                    MEMS_EvaluateData(m_sReceiveData);
                                    Trace.WriteLine(m_oTimer.ElapsedMilliseconds + " Received: " + m_ulMEMS_ReceivedData + "(" + m_ulMEMS_HaveToReceiveData + ")");
                                    m_eCOMStatus = COMStatus.eWaitFor_StartChar;
                                }
                                 break;
                        }
                    }
                }
            }
            catch (Exception e1)
            {
                Trace.WriteLine(e1.Message + Environment.NewLine + e1.StackTrace);
            }
            Trace.WriteLineIf(m_bLogKommunikation, "DataReceivedHandler:" + m_oTimer.ElapsedMilliseconds + ": beendet");
        }

        /// <summary>
        /// Interpretiert empfangene Bytes auf COMMON-Befehle.
        /// </summary>
        /// <param name="sData">Puffer mit empfangenen Bytes.</param>
        private bool COMMON_EvaluateData(string sData)
        {
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + " COMMON_EvaluateData: '" + dataToString(sData) + "'");
            // Guards the index 1 access below; a frame shorter than two characters cannot carry a
            // module character.
            if (sData.Length < 2)
            {
                Trace.WriteLine("COMMON_EvaluateData: Fehlerhafte Daten empfangen (String ist leer)");
                return false;
            }
            if (sData[0] != LANRETRO_START_CHAR_CONTROLLER)
            {
                Trace.WriteLine("COMMON_EvaluateData: Fehlerhafte Daten empfangen (kein !): '" + dataToString(sData) + "'");
                return false;
            }

            // Common replies are told apart by the module character at index 1; the serial-number
            // acknowledgement also needs its sub-command at index 3.
            switch (sData[POSITION_DATA_MODUL_COMMAND])
            {
                case LANRETRO_COMMAND_FOR_COMMON:
                    if (sData[POSITION_DATA_SUB_MODUL_COMMAND] == LANRETRO_SET_SERIENNUMMER)
                    {
                        // Only an acknowledgement of exactly five characters counts as the answer;
                        // any other length is traced and the caller's wait runs out.
                        if (sData.Length != 5)
                        {
                            Trace.WriteLine(sData[0] + sData[1] + ": Fehlerhafte Daten empfangen: " + dataToString(sData));
                        }
                        else
                        {
                            m_bControllerHasResponded = true;
                        }
                    }
                    break;
                case LANRETRO_GET_MODUL_INFO:
                    // Split on comma, CR, LF and NUL; starting at index 1 skips the first piece,
                    // which begins with "!A". For example, the frame "!A,HS:x,MK:y" gives the
                    // pieces "!A", "HS:x" and "MK:y".
                    string[] aStrings = sData.Split(m_aSeparators);
                    for (int i1 = 1; i1 < aStrings.Length; i1++)
                    {
                                // Pieces shorter than three characters, such as the empty ones
                                // between two neighbouring separators, are skipped; unknown
                                // prefixes are ignored, and a repeated prefix keeps its last
                                // value.
                                if (aStrings[i1].Length < 3) continue;
                                switch (aStrings[i1].Substring(0, 3))
                                {
                                    case "HS:":
                                        Hersteller = aStrings[i1].Substring(3);
                                        break;
                                    case "MK:":
                                        ModulKennung = aStrings[i1].Substring(3);
                                        break;
                                    case "SV:":
                                        FirmwareVersionString = aStrings[i1].Substring(3);
                                        break;
                                    case "HV:":
                                        HardwareVariante = aStrings[i1].Substring(3);
                                        break;
                                    case "SN:":
                                        SerialNumber = aStrings[i1].Substring(3);
                                        break;
                                    case "DI:":
                                        DigInInfo = aStrings[i1].Substring(3);
                                        break;
                                    case "DO:":
                                        DigOutInfo = aStrings[i1].Substring(3);
                                        break;
                                    case "AI:":
                                        AnaInInfo = aStrings[i1].Substring(3);
                                        break;
                                    case "BV:":
                                        DMSInfo = aStrings[i1].Substring(3);
                                        break;
                                   case "ME:":
                                        MEMSInfo = aStrings[i1].Substring(3);
                                        break;
                            }
                    }
                    // Set for every module-information reply, however many fields it had; the
                    // checks in GetModulInformation find missing or wrong fields afterwards.
                    m_bControllerHasResponded = true;
                    break;
            
                case LANRETRO_UNKNOWN_COMMAND:
                    // The unknown-command reply is three characters long; when accepted, it also
                    // ends a pending wait, so the waiting request returns true.
                    if (sData.Length != 3)
                    {
                        Trace.WriteLine(sData[0] + sData[1] + ": Fehlerhafte Daten empfangen: " + dataToString(sData));
                    }
                    else
                    {
                        m_bControllerHasResponded = true;
                    }
                    break;
                // The system status reply is recognised, but nothing is stored and the flag stays
                // false.
                case LANRETRO_GET_SYSTEM_STATUS:
                    Trace.WriteLine("ToD: LANRETRO_GET_SYSTEM_STATUS");
                    break;
                default:
                    break;
            }
            // True unless one of the first two checks failed; DataReceivedHandler ignores the
            // result.
            return true;
        }
        #endregion
        #region *** Funktionen Digital-I/O ****

        /// <summary>
        /// Initialisiert den LanreTro-Bausgtein fü Digital-I/Os
        /// </summary>
        public bool DIGIO_Init()
        {
            // Reads inputs first and outputs second, and || skips the output read when the input
            // read fails. Both results land in DigInData and DigOutData through
            // DIGIO_EvaluateData.
            if (!DIGIO_GetStatusInputs() || !DIGIO_Get_StatusOutputs())
            {
                Error = "InitGeraet(" + m_oPort.PortName + "): Fehler beim Auslesen der aktuellen Input und Output-Stati.";
                neMessage(Error);
                // A failed read closes the device again and keeps the reason in Error, so
                // InitDevice only has to return false.
                deinitDeviceKeepError();
                return false;
            }
            return true;
        }

        public void DIGIO_Clear()
        {
            DigInData = 0;
            DigOutData = 0;
        }
        /// <summary>
        /// Setzt die Digital-Ausgänge des Systems
        /// </summary>
        /// <param name="byValue">Werte, welche an den Ausgängen ausgegeben werden.</param>
        public bool DIGIO_SetDigOut(byte byValue)
        {
            if (!checkModuleStatus("DIGIO_Set_DigOut")) return false;

            bool bIsBusy = false;
            // Waits while another DIGIO_SetDigOut call is between sending and receiving its
            // acknowledgement: up to 1000 rounds of Thread.Sleep(1), so at least about one second,
            // tracing at rounds 0, 100, 200 and so on.
            for (int i1 = 0; i1 < 1000 && m_bSetDigOutBusy; i1++)
            {
                bIsBusy = true;
                if (i1 % 100 == 0 & bIsBusy)
                {
                    Trace.WriteLine("SetDigOut(" + byValue + "): ist busy...");
                }
                Thread.Sleep(1);
            }
            // Still busy after all waiting rounds: this call gives up without sending anything.
            if(m_bSetDigOutBusy)
            {
                Error = "Time Out beim Warten auf beenden von SetDigOut()";
                neMessage(Error);
                return false;
            }
            if(bIsBusy)
            {
                Trace.WriteLine("SetDigOut(" + byValue + "): ist nicht mehr busy.");
            }
            // The flag is set before the send and cleared on every path after it: a failed write,
            // the timeout and success.
            m_bSetDigOutBusy = true;
            m_bControllerHasResponded = false;

            // The output byte is sent as two upper-case hex digits, so 10 gives "#BB,0A" and 255
            // gives "#BB,FF".
            String sCommand = String.Format("{0}{1}{2},{3:X2}", LANRETRO_START_CHAR_PC, LANRETRO_COMMAND_FOR_DIGIO, LANRETRO_DIGIO_SET_DIGITAL_OUTPUT, byValue);
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": Senden von '" + sCommand + "' ...");
            if (!writePort(sCommand))
            {
                m_bSetDigOutBusy = false;
                return false;
            }

            // Same polling as waitForAnswer(100): up to 100 one-millisecond sleeps for the
            // five-character acknowledgement that DIGIO_EvaluateData accepts.
            for (int i1 = 0; i1 < 100 && m_bControllerHasResponded == false; i1++)
            {
                Thread.Sleep(1);
            }
            if (m_bControllerHasResponded == false)
            {
                Error = "SetDigOut(): Keine Antwort vom Controller.";
                neMessage(Error);
                m_bSetDigOutBusy = false;
                return false;
            }
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": Antwort erkannt.");
            m_bSetDigOutBusy = false;
            return true;
        }
        /// <summary>
        /// Liest die aktuellen Status der Digital-Eingänge.
        /// </summary>
        /// <returns>True, wenn fehlerfrei, ansonsten False.</returns>
        public bool DIGIO_GetStatusInputs()
        {
            // A successful reply updates DigInData from two hex digits in the reply.
            if (!checkModuleStatus("DIGIO_Get_StatusInputs")) return false;

            m_bControllerHasResponded = false;

            // Request "#BA"; the reply is accepted only with exactly six characters, and it sets
            // DigInData.
            String sCommand = String.Format("{0}{1}{2}", LANRETRO_START_CHAR_PC, LANRETRO_COMMAND_FOR_DIGIO, LANRETRO_DIGIO_GET_DIGITAL_INPUT);
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + " Dig In lesen: Senden von " + sCommand + "...");
            if (!writePort(sCommand)) return false;

            // Up to 100 rounds of Thread.Sleep(1), the same as waitForAnswer(100).
            for (int i1 = 0; i1 < 100 && m_bControllerHasResponded == false; i1++)
            {
                Thread.Sleep(1);
            }
            if (m_bControllerHasResponded == false)
            {
                Error = "GetStatusInputs(): Keine Antwort vom Controller.";
                neMessage(Error);
                return false;
            }
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": Antwort erkannt.");
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": GetStatusInputs()...returns true (success)");
            return true;
        }
        /// <summary>
        /// Liest die aktuellen Status der Digital-Ausgänge.
        /// </summary>
        public bool DIGIO_Get_StatusOutputs()
        {
            if (!checkModuleStatus("DIGIO_Get_StatusOutputs")) return false;

            m_bControllerHasResponded = false;

            // Request "#BC"; the six-character reply sets DigOutData from its two hex digits at
            // index 3.
            String sCommand = String.Format("{0}{1}{2}", LANRETRO_START_CHAR_PC, LANRETRO_COMMAND_FOR_DIGIO, LANRETRO_DIGIO_GET_DIGITAL_OUTPUT);
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": Senden von '" + sCommand + "' ...");
            if (!writePort(sCommand)) return false;


            // Polls for at most 100 rounds of 1 ms, like the input read.
            for (int i1 = 0; i1 < 100 && m_bControllerHasResponded == false; i1++)
            {
                Thread.Sleep(1);
            }
            if (m_bControllerHasResponded == false)
            {
                Error = "GetStatusOutputs(): Keine Antwort vom Controller.";
                neMessage(Error);
                return false;
            }
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": Antwort erkannt.");
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": GetStatusOutputs()...returns true (success)");
            return true;
        }
        /// <summary>
        /// Interpretiert empfangene Bytes auf Digital-I/O-Befehle.
        /// </summary>
        /// <param name="sData">Puffer mit empfangenen Bytes.</param>
        private bool DIGIO_EvaluateData(string sData)
        {
            // Index 2 holds the sub-command here, not index 3 as in the DMS and MEMS evaluators,
            // because DigIO replies carry no comma after the module character.
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + " DIGIO_EvaluateData: '" + dataToString(sData) + "'");
            // Frames shorter than two characters are rejected before any indexing.
            if (sData.Length < 2)
            {
                Error = "DIGIO_EvaluateData(): Fehlerhafte Daten empfangen (String ist leer)";
                neMessage(Error);
                return false;
            }
            if (sData[0] != LANRETRO_START_CHAR_CONTROLLER)
            {
                Error = "DIGIO_EvaluateData(): Fehlerhafte Daten empfangen (kein !): - Daten:" + dataToString(sData);
                neMessage(Error);
                return false;
            }

            switch (sData[2])
            {
                case LANRETRO_DIGIO_GET_DIGITAL_INPUT:
                    // Six characters: '!', 'B', the sub-command, two hex digits at indexes 3 and
                    // 4, and one more character; any other length leaves the flag false, so the
                    // request times out.
                    if (sData.Length != 6)
                    {
                        Error = "DIGIO_EvaluateData(): LANRETRO_DIGIO_GET_DIGITAL_INPUT: Falsche Anzahl Daten empfangen: Länge (soll/ist): 6 / " + sData.Length + " - Daten:" + dataToString(sData);
                        neMessage(Error);
                    }
                    else
                    {
                        try
                        {
                            // Two hex digits give one byte, for example "3F" gives 63. Non-hex
                            // digits make Convert.ToInt32 throw; the catch reports it and the flag
                            // stays false.
                            DigInData = (byte)Convert.ToInt32(sData.Substring(3, NUMBER_CHARS_ASCII_BYTE), 16);
                            m_bControllerHasResponded = true;
                        }
                        catch (Exception ex)
                        {
                            Error = "*** LANRETRO_DIGIO_GET_DIGITAL_INPUT: Exception: Daten: " + dataToString(sData) + "\n\n" + ex.Message;
                            neMessage(Error);
                        }
                    }
                    break;
                case LANRETRO_DIGIO_SET_DIGITAL_OUTPUT:
                    // The output acknowledgement carries no data and must be exactly five
                    // characters.
                    if (sData.Length != 5)
                    {
                        Error = "DIGIO_EvaluateData(): LANRETRO_DIGIO_SET_DIGITAL_OUTPUT: Falsche Anzahl Daten empfangen: Länge (soll/ist): 5 / " + sData.Length + " - Daten:" + dataToString(sData);
                        neMessage(Error);
                    }
                    else
                    {
                        m_bControllerHasResponded = true;
                    }
                    break;
                case LANRETRO_DIGIO_GET_DIGITAL_OUTPUT:
                    if (sData.Length != 6)
                    {
                        Error = "DIGIO_EvaluateData(): LANRETRO_DIGIO_GET_DIGITAL_OUTPUT: Falsche Anzahl Daten empfangen: Länge (soll/ist): 6 / " + sData.Length + " - Daten:" + dataToString(sData);
                        neMessage(Error);
                    }
                    else
                    {
                        try
                        {
                            DigOutData = (byte)Convert.ToInt32(sData.Substring(3, NUMBER_CHARS_ASCII_BYTE), 16);
                            m_bControllerHasResponded = true;
                        }
                        catch (Exception ex)
                        {
                            Error = "*** LANRETRO_DIGIO_GET_DIGITAL_OUTPUT: Exception: Daten: " + dataToString(sData) + "\n\n" + ex.Message;
                            neMessage(Error);
                        }
                    }
                    break;
                // The device's unknown-command reply under the digital I/O module; one of exactly
                // five characters also ends a pending wait.
                case LANRETRO_DIGIO_UNKNOWN_COMMAND:
                    if (sData.Length != 5)
                    {
                        Error = "DIGIO_EvaluateData(): LANRETRO_DIGIO_UNKNOWN_COMMAND: Falsche Anzahl Daten empfangen: Länge (soll/ist): 5 / " + sData.Length + " - Daten:" + dataToString(sData);
                        neMessage(Error);
                    }
                    else
                    {
                        m_bControllerHasResponded = true;
                    }
                    break;
                // The system status sub-command is only traced here; nothing is stored.
                case LANRETRO_GET_SYSTEM_STATUS:
                    Trace.WriteLine("ToD: LANRETRO_GET_SYSTEM_STATUS");
                    break;
                default:
                    break;
            }
            return true;
        }
        #endregion
        #region *** DMS ***
        //==============================================================================
        //
        //                       Funktionen DMS
        //
        //==============================================================================
        #region *** Konstante DMS ***
        private const UInt64 DMS_MAXIMALE_MEAS_DURATION = 60;
        private const UInt64 DMS_SAMPLE_RATE = 50;
        private const UInt64 DMS_BUF_SIZE = 3000;  // == DMS_MAXIMALE_MEAS_DURATION * DMS_SAMPLE_RATE

        // Referenzspannungen der unterschiedlichen Typen und Skalierungsfaktoren der AD-Wandler
        private const Double AD7709_DMS_REFERENCE = 2.5;       // 2.5 Volt
        /// <summary>
        /// AD7709_DMS_REFERENCE above turns the mV value into mV/V in DMS_CalculateDMSValue; the
        /// bipolar full-scale value and scaling factor define the mV conversion in
        /// DMS_CalculateDMSValue_mV.
        /// </summary>
        private const Double AD7709_FULLSCALE_UNIPOLAR = 16777216.0;
        private const Double AD7709_FULLSCALE_BIPOLAR = 8388608.0;
        private const Double AD7709_SCALING_FACTOR_UNIPOLAR = 19.53125;
        private const Double AD7709_SCALING_FACTOR_BIPOLAR = 19.53125;
        private const Double AD7709_INTERNAL_REFERENCE = 1170;
        private const Double AD7709_RESOLUTION_TEMPERATURE = 0.08;
        private const Double AD7709_SCALING_FACTOR_TEMPERATURE = 6.810296326875687e-06;
        private const Double AD7709_SCALING_FACTOR_SUPPLY_VOLTAGE = 5.448237061500549e-07;
        /// <summary>
        /// Raw values that set m_bDMS_Overload; in the bipolar conversion these are 0 and 16777215
        /// (0xFFFFFF), the two ends of the six-hex-digit range.
        /// </summary>
        private const long DMS_UNIPOLAR_POSITIVE_OVERLOAD = 16777200;
        private const long DMS_BIPOLAR_POSITIVE_OVERLOAD = 16777215;
        private const long DMS_BIPOLAR_NEGATIVE_OVERLOAD = 0;
        #region *** Abtastraten ***
        /// <summary>
        /// Each member's number is what goes over the line: DMS_SetSampleRate sends it as two hex
        /// digits (AD779x_SAMPLE_RATE_50_HZ = 3 gives ",03"), and a reply is cast straight back, so
        /// numbers without a member can occur.
        /// </summary>
        public enum AD779x_Abtastraten
        {
            AD779x_SAMPLE_RATE_CLEAR = 0,
            AD779x_SAMPLE_RATE_123_HZ,
            AD779x_SAMPLE_RATE_62_HZ,
            AD779x_SAMPLE_RATE_50_HZ,
            AD779x_SAMPLE_RATE_33_2_HZ,
            AD779x_SAMPLE_RATE_16_7_HZ_80_DB,
            AD779x_SAMPLE_RATE_16_7_HZ_65_DB,
            AD779x_SAMPLE_RATE_12_5_HZ_66_DB,
            AD779x_SAMPLE_RATE_10_HZ_69_DB,
            AD779x_SAMPLE_RATE_8_33_HZ_70_DB,
            AD779x_SAMPLE_RATE_6_25_HZ_72_DB,
            AD779x_SAMPLE_RATE_4_17_HZ_74_DB,
            AD779x_SAMPLE_RATE_INVALID = 255
        }

        #endregion

        #region Definition der Demo-Modi

        /// <summary>
        /// DMS_EnableDemoMode sends the number as two hex digits and rejects
        /// eAD779x_DEMO_MODUS_UNDEFINED and anything above it.
        /// </summary>
        public enum AD779x_DEMO_MODI
        {
            eAD779x_DEMO_MODUS_DISABLED = 0,
            eAD779x_DEMO_MODUS_TRIANGLE = 1,
            eAD779x_DEMO_MODUS_SQUARE = 2,
            eAD779x_DEMO_MODUS_UNDEFINED = 3
        }

        #endregion
        #endregion

        #region ****Variablendeklaration DMS****
        /// <summary>
        /// Rolling-counter state for DMS data frames, used by DMS_EvaluateData: the value expected
        /// next from the device, and the value in the last frame.
        /// </summary>
        private byte m_byDMS_RC_from_App = 0;
        private byte m_byDMS_RC_from_PIC = 0;
        /// <summary>
        /// Checking starts only after DMS_GetDMSValue sets this, and DMS_Clear turns it off again;
        /// until then only the adopt-and-increment part runs.
        /// </summary>
        private bool m_bDMS_Have_to_Check_RC = false;
        /// <summary>
        /// When true, the next data frame's counter is taken as the starting point instead of being
        /// compared.
        /// </summary>
        private bool m_bDMS_Have_to_Init_RC = true;
        /// <summary>
        /// Time of the previous DMS or RPM frame, used only for the time difference in their trace
        /// lines.
        /// </summary>
        private long lOldTime = 0;
        #endregion

        /// <summary>
        /// Initialisiert den LanreTro-Brückenverstärker
        /// </summary>
        public bool DMS_Init()
        {
            // Initializing the bridge amplifier is just a reset; on success DMS_ResetDevice has
            // already run DMS_Clear.
            if (!DMS_ResetDevice())
            {
                Error = "DMS_Reset_Device(): An Port kann nicht initialisiert werden ...";
                neMessage(Error);
                // Closes the port and keeps the reason in Error, so InitDevice returns false
                // without closing anything itself.
                deinitDeviceKeepError();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Zeroes the readings and re-arms the rolling counter so the next data frame is adopted,
        /// not compared; DMS_Abtastrate keeps its value.
        /// </summary>
        public void DMS_Clear()
        {
            m_dDMS_Value_mV = 0;
            m_dDMS_Value_mV_V = 0;
            m_dDMS_SupplyVoltage = 0;
            m_dDMS_Temperatur = 0;
            m_bDMS_Overload = false;
            DMS_DemoMode = AD779x_DEMO_MODI.eAD779x_DEMO_MODUS_DISABLED;
            m_byDMS_RC_from_App = 0;
            m_byDMS_RC_from_PIC = 0;
            m_bDMS_Have_to_Check_RC = false;
            m_bDMS_Have_to_Init_RC = true;
        }

        /// <summary>
        /// Interpretiert empfangene Bytes auf DMS-Befehle.
        /// </summary>
        /// <param name="sData">Puffer mit empfangenen Bytes.</param>
        private bool DMS_EvaluateData(string sData)
        {
            // The gap to the previous frame, taken from the shared lOldTime, goes into the trace
            // line.
            long lTime = m_oTimer.ElapsedMilliseconds;
            Trace.WriteLineIf(m_bLogKommunikation, lTime + " DMS_EvaluateData: '" + dataToString(sData) + "' Diff-Time: " + (lTime - lOldTime));
            lOldTime = lTime;
            if (sData.Length < 2)
            {
                Error = "DMS_EvaluateData(): DMS_EvaluateData: Fehlerhafte Daten empfangen (String ist leer)";
                neMessage(Error);
                return false;
            }
            if (sData[0] != LANRETRO_START_CHAR_CONTROLLER)
            {
                Error = "DMS_EvaluateData(): Fehlerhafte Daten empfangen (kein !): '" + dataToString(sData) + "'";
                neMessage(Error);
                return false;
            }

            switch (sData[POSITION_DATA_SUB_MODUL_COMMAND])
            {
                case LANRETRO_DMS_SET_CONFIGURATION:
                    if (sData.Length != 5)
                    {
                        Error = "DMS_EvaluateData(): LANRETRO_DMS_SET_CONFIGURATION: Falsche Anzahl Daten empfangen: Länge (soll/ist): 5 / " + sData.Length + " - Daten:" + dataToString(sData);
                        neMessage(Error);
                    }
                    else
                    {
                        m_bControllerHasResponded = true;
                    }
                    break;
                case LANRETRO_DMS_GET_CONFIGURATION:
                    if (sData.Length != 6)
                    {
                        Error = "DMS_EvaluateData(): LANRETRO_DMS_GET_CONFIGURATION: Falsche Anzahl Daten empfangen: Länge (soll/ist): 6 / " + sData.Length + " - Daten:" + dataToString(sData);
                        neMessage(Error);
                    }
                    else
                    {
                        try
                        {
                            DigOutData = (byte)Convert.ToInt32(sData.Substring(3, NUMBER_CHARS_ASCII_BYTE), 16);
                            m_bControllerHasResponded = true;
                        }
                        catch (Exception ex)
                        {
                            Error = "*** LANRETRO_DMS_GET_CONFIGURATION: Exception: Daten: " + dataToString(sData) + "\n\n" + ex.Message;
                            neMessage(Error);
                        }
                    }
                    break;
                case LANRETRO_DMS_GET_DATA:
                    // A data frame is exactly 18 characters: six hex digits of the ADC value at
                    // index 5, the rolling counter at 12 and 13, and the checksum at 15 and 16.
                    if (sData.Length != 18)
                    {
                        m_ulDMS_Kommunikation_ErrorCounter++;
                        Error = "DMS_EvaluateData(): LANRETRO_DMS_GET_DATA: Falsche Anzahl Daten empfangen: Länge (soll/ist): 18 / " + sData.Length + "\n- empfangene Daten:" + dataToString(sData);
                        // Returns before the usual neMessage call below, but neMessage still logs
                        // this text because its bLog argument is true. The message box blocks this
                        // event handler until it is closed.
                        if (m_ulDMS_Kommunikation_ErrorCounter == cl_DMS_KOMMUNIKATION_MAX_ERROR)
                        {
                            Error = Error + "\n\nDie maximale Anzahl von Fehlern in der Kommunikation wurde  überschritten.\nFehlercounter: " + m_ulDMS_Kommunikation_ErrorCounter + "\nIhre Messung ist möglicherweise unbrauchbar.\n\nBitte trennen sie Ihren LanreTro-DMS-Brückenverstärker vom USB-Port.";
                            neMessage(Error, true, true);
                            return false;
                        }
                        neMessage(Error);
                    }
                    else
                    {
                        try
                        {
                            // Six hex digits; for example "C00000" gives 12582912, which
                            // DMS_CalculateDMSValue turns into 9.765625 mV and 3.90625 mV/V.
                            ulong ulADCValue = (ulong)Convert.ToInt32(sData.Substring(5, NUMBER_CHARS_DMS_DATA), 16);
                            m_byDMS_RC_from_PIC = Convert.ToByte(sData.Substring(12, NUMBER_CHARS_ASCII_BYTE), 16);
                            // The first frame after DMS_GetDMSValue or a reset adopts the device's
                            // counter. After that, each frame must carry the expected value, which
                            // is increased once per accepted frame and wraps from 255 to 0. A frame
                            // with another counter is rejected, and counting goes on from its counter.
                            if (m_bDMS_Have_to_Init_RC)
                            {
                                m_byDMS_RC_from_App = m_byDMS_RC_from_PIC;
                                m_bDMS_Have_to_Init_RC = false;
                            }
                            else if (m_byDMS_RC_from_PIC != m_byDMS_RC_from_App && m_bDMS_Have_to_Check_RC)
                            {
                                Error = "***Befehl: LANRETRO_DMS_GET_DATA: Falscher Rollercounter: (soll/ist):  " + m_byDMS_RC_from_App + " / " + m_byDMS_RC_from_PIC;
                                neMessage(Error);
                                m_byDMS_RC_from_App = (byte)(m_byDMS_RC_from_PIC + 1);
                                break;
                            }
                            // Incremented as a byte, so 255 becomes 0.
                            m_byDMS_RC_from_App++;
                            // The checksum is the byte sum, modulo 256, of the counter and the
                            // three bytes of the ADC value: counter 0x05 with value 0x123456 gives
                            // 0x05 + 0x56 + 0x34 + 0x12 = 0xA1.
                            byte byChecksumReceived = Convert.ToByte(sData.Substring(15, NUMBER_CHARS_ASCII_BYTE), 16);
                            byte byChecksumCalculated = m_byDMS_RC_from_PIC;
                            byChecksumCalculated += (byte)ulADCValue;
                            byChecksumCalculated += (byte)(ulADCValue >> 8);
                            byChecksumCalculated += (byte)(ulADCValue >> 16);
                            // A checksum mismatch drops the reading and leaves the flag false; the
                            // expected counter was already advanced above, so the sequence
                            // continues with the next frame.
                            if (byChecksumReceived != byChecksumCalculated)
                            {
                                Error = "***Befehl: LANRETRO_DMS_GET_DATA: Fehlerhafte Checksumme: (soll/ist):  " + byChecksumCalculated + " / " + byChecksumReceived;
                                neMessage(Error);
                                break;
                            }
                            // Only a frame that passed the length, counter and checksum checks
                            // updates the readings and ends a pending wait.
                            DMS_CalculateDMSValue(ulADCValue);
                            m_bControllerHasResponded = true;
                        }
                        catch (Exception ex)
                        {
                            Error = "*** LANRETRO_DMS_GET_DATA: Exception: Daten: " + dataToString(sData) + "\n\n" + ex.Message;
                            neMessage(Error);
                        }
                    }
                    break;
                case LANRETRO_DMS_GET_ABTASTRATE:
                    // Eight characters, with the rate as two hex digits at index 5.
                    if (sData.Length != 8)
                    {
                        Error = "DMS_EvaluateData(): LANRETRO_DMS_GET_ABTASTRATE: Falsche Anzahl Daten empfangen: Länge (soll/ist): 8 / " + sData.Length + " - Daten:" + dataToString(sData);
                        neMessage(Error);
                    }
                    else
                    {
                        try
                        {
                            string sAbtastrate = sData.Substring(5, NUMBER_CHARS_ASCII_BYTE);
                            // Cast without a range check; a number with no enum member is stored
                            // as it is and shows as "nicht definiert" in
                            // DMS_GetSampleRateAsString.
                            DMS_Abtastrate = (AD779x_Abtastraten)Convert.ToByte(sAbtastrate, 16);
                            m_bControllerHasResponded = true;
                        }
                        catch (Exception ex)
                        {
                            Error = "*** LANRETRO_DMS_GET_ABTASTRATE: Exception: Daten: " + dataToString(sData) + "\n\n" + ex.Message;
                            neMessage(Error);
                        }
                    }
                    break;
                case LANRETRO_DMS_SET_ABTASTRATE:
                    if (sData.Length != 5)
                    {
                        Error = "DMS_EvaluateData(): LANRETRO_DMS_SET_ABTASTRATE: Falsche Anzahl Daten empfangen: Länge (soll/ist): 5 / " + sData.Length + " - Daten:" + dataToString(sData);
                        neMessage(Error);
                    }
                    else
                    {
                        m_bControllerHasResponded = true;
                    }
                    break;
                case LANRETRO_DMS_ENABLE_DEMO_MODE:
                    if (sData.Length != 5)
                    {
                        Error = "DMS_EvaluateData(): LANRETRO_DMS_Enable_Demo_Mode: Falsche Anzahl Daten empfangen: Länge (soll/ist): 5 / " + sData.Length + " - Daten:" + dataToString(sData);
                        neMessage(Error);
                    }
                    else
                    {
                        m_bControllerHasResponded = true;
                    }
                    break;
                case LANRETRO_DMS_SET_ENABLE_AUTO_SEND_DATA:
                    if (sData.Length != 5)
                    {
                        Error = "DMS_EvaluateData(): LANRETRO_DMS_SET_ENABLE_AUTO_SEND_DATA: Falsche Anzahl Daten empfangen: Länge (soll/ist): 5 / " + sData.Length + " - Daten:" + dataToString(sData);
                        neMessage(Error);
                    }
                    else
                    {
                        m_bControllerHasResponded = true;
                    }
                    break;
                case LANRETRO_DMS_GET_TEMPERATURE:
                    // Temperature and supply-voltage replies share the 18-character length of data
                    // frames, but only their six hex digits at index 5 are used; no counter or
                    // checksum is checked.
                    if (sData.Length != 18)
                    {
                        Error = "DMS_EvaluateData(): LANRETRO_DMS_GET_TEMPERATURE: Falsche Anzahl Daten empfangen: Länge (soll/ist): 18 / " + sData.Length + " - Daten:" + dataToString(sData);
                        neMessage(Error);
                    }
                    else
                    {
                        try
                        {
                            ulong ulADCValue = (ulong)Convert.ToInt32(sData.Substring(5, NUMBER_CHARS_TEMPERATURE), 16);
                            // Linear conversion in DMS_CalculateTemperature; this reply does not
                            // touch the overload flag.
                            m_dDMS_Temperatur = DMS_CalculateTemperature(ulADCValue);
                            m_bControllerHasResponded = true;
                        }
                        catch (Exception ex)
                        {
                            Error = "*** LANRETRO_DMS_GET_TEMPERATURE: Exception: Daten: " + dataToString(sData) + "\n\n" + ex.Message;
                            neMessage(Error);
                        }
                    }
                    break;
                case LANRETRO_DMS_GET_SUPPLY_VOLTAGE:
                    if (sData.Length != 18)
                    {
                        Error = "DMS_EvaluateData(): LANRETRO_DMS_GET_SUPPLY_VOLTAGE: Falsche Anzahl Daten empfangen: Länge (soll/ist): 18 / " + sData.Length + " - Daten:" + dataToString(sData);
                        neMessage(Error);
                    }
                    else
                    {
                        try
                        {
                            ulong ulADCValue = (ulong)Convert.ToInt32(sData.Substring(5, NUMBER_CHARS_POWER_SUPPLY), 16);
                            m_dDMS_SupplyVoltage = DMS_CalculateSupplyVolatage(ulADCValue);
                            m_bControllerHasResponded = true;
                        }
                        catch (Exception ex)
                        {
                            Error = "*** LANRETRO_DMS_GET_SUPPLY_VOLTAGE: Exception: Daten: " + dataToString(sData) + "\n\n" + ex.Message;
                            neMessage(Error);
                        }
                    }
                    break;
                case LANRETRO_DMS_RESET_DEVICE:
                    // The reset acknowledgement only sets the flag; DMS_ResetDevice clears the
                    // readings afterwards on the caller's thread.
                    if (sData.Length != 5)
                    {
                        Error = "DMS_EvaluateData(): LANRETRO_DMS_RESET_DEVICE: Falsche Anzahl Daten empfangen: Länge (soll/ist): 5 / " + sData.Length + " - Daten:" + dataToString(sData);
                        neMessage(Error);
                    }
                    else
                    {
                        m_bControllerHasResponded = true;
                    }
                    break;
                case LANRETRO_DMS_SET_CALIBRATE_INTERNAL_OFFSET:
                    if (sData.Length != 5)
                    {
                        Error = "DMS_EvaluateData(): LANRETRO_DMS_SET_CALIBRATE_INTERNAL_OFFSET: Falsche Anzahl Daten empfangen: Länge (soll/ist): 5 / " + sData.Length + " - Daten:" + dataToString(sData);
                        neMessage(Error);
                    }
                    else
                    {
                        m_bControllerHasResponded = true;
                    }
                    break;
                case LANRETRO_DMS_SET_CALIBRATE_SYSTEM_OFFSET:
                    if (sData.Length != 5)
                    {
                        Error = "DMS_EvaluateData(): LANRETRO_DMS_SET_CALIBRATE_SYSTEM_OFFSET: Falsche Anzahl Daten empfangen: Länge (soll/ist): 5 / " + sData.Length + " - Daten:" + dataToString(sData);
                        neMessage(Error);
                    }
                    else
                    {
                        m_bControllerHasResponded = true;
                    }
                    break;
                case LANRETRO_DMS_SET_CALIBRATE_SYSTEM_FULL_SCALE:
                    if (sData.Length != 5)
                    {
                        Error = "DMS_EvaluateData(): LANRETRO_DMS_SET_CALIBRATE_SYSTEM_FULL_SCALE: Falsche Anzahl Daten empfangen: Länge (soll/ist): 5 / " + sData.Length + " - Daten:" + dataToString(sData);
                        neMessage(Error);
                    }
                    else
                    {
                        m_bControllerHasResponded = true;
                    }
                    break;
                case LANRETRO_DMS_UNKNOWN_COMMAND:
                    if (sData.Length != 5)
                    {
                        Error = "DMS_EvaluateData(): LANRETRO_DMS_UNKNOWN_COMMAND: Falsche Anzahl Daten empfangen: Länge (soll/ist): 5 / " + sData.Length + " - Daten:" + dataToString(sData);
                        neMessage(Error);
                    }
                    else
                    {
                        m_bControllerHasResponded = true;
                    }
                    break;
                // Unknown DMS sub-commands are ignored and leave the flag false.
                default:
                    break;
            }
            return true;
        }

        /// <summary>
        /// Sends "#CJ,01" and waits up to 500 ms for the five-character acknowledgement; the
        /// acknowledgement carries no calibration result.
        /// </summary>
        public bool DMS_CalibrateSystemFullscale()
        {
            if (!checkModuleStatus("DMS_Set_Autosend")) return false;

            m_bControllerHasResponded = false;

            String sCommand = String.Format("{0}{1}{2},01", LANRETRO_START_CHAR_PC, LANRETRO_COMMAND_FOR_DMS, LANRETRO_DMS_SET_CALIBRATE_SYSTEM_FULL_SCALE);
            if (!writePort(sCommand)) return false;

            if (!waitForAnswer(500)) return false;
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": DMS_Calibrate_System_Fullscale(): ...returns true (success)");
            return true;
        }

        /// <summary>
        /// Same pattern with sub-command 'I': "#CI,01", then up to 500 ms for the acknowledgement.
        /// </summary>
        public bool DMS_CalibrateSystemOffset()
        {
            if (!checkModuleStatus("DMS_Set_Autosend")) return false;

            m_bControllerHasResponded = false;

            String sCommand = String.Format("{0}{1}{2},01", LANRETRO_START_CHAR_PC, LANRETRO_COMMAND_FOR_DMS, LANRETRO_DMS_SET_CALIBRATE_SYSTEM_OFFSET);
            if (!writePort(sCommand)) return false;

            if (!waitForAnswer(500)) return false;
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": DMS_Calibrate_System_Offset(): ...returns true (success)");
            return true;
        }

        /// <summary>
        /// Same pattern with sub-command 'H': "#CH,01", then up to 500 ms for the acknowledgement.
        /// </summary>
        public bool DMS_CalibrateInternalOffset()
        {
            if (!checkModuleStatus("DMS_Set_Autosend")) return false;

            m_bControllerHasResponded = false;

            String sCommand = String.Format("{0}{1}{2},01", LANRETRO_START_CHAR_PC, LANRETRO_COMMAND_FOR_DMS, LANRETRO_DMS_SET_CALIBRATE_INTERNAL_OFFSET);
            if (!writePort(sCommand)) return false;

            if (!waitForAnswer(500)) return false;
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": DMS_Calibrate_Internal_Offset(): ...returns true (success)");
            return true;
        }

        /// <summary>
        /// Overload state of the latest converted value, which each conversion sets anew.
        /// </summary>
        public bool DMS_HadOverload()
        {
            return m_bDMS_Overload;
        }

        /// <summary>
        /// bEnable gives "#CD,01" or "#CD,00". While autosend is on, data frames arrive
        /// unrequested, and DMS_EvaluateData updates the readings from each one that passes its
        /// checks.
        /// </summary>
        public bool DMS_SetAutosend(bool bEnable)
        {
            if (!checkModuleStatus("DMS_Set_Autosend")) return false;

            m_bControllerHasResponded = false;

            String sCommand = String.Format("{0}{1}{2},{3:X2}", LANRETRO_START_CHAR_PC, LANRETRO_COMMAND_FOR_DMS, LANRETRO_DMS_SET_ENABLE_AUTO_SEND_DATA, bEnable ? 1 : 0);
            if (!writePort(sCommand)) return false;

            if (!waitForAnswer(500)) return false;
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": DMS_Set_Autosend(): ...returns true (success)");
            return true;
        }

        /// <summary>
        /// For example, AD779x_SAMPLE_RATE_50_HZ sends "#CL,03"; DMS_Abtastrate is updated only
        /// after the device has acknowledged.
        /// </summary>
        public bool DMS_SetSampleRate(AD779x_Abtastraten eAbtastrate)
        {
            if (!checkModuleStatus("DMS_Set_Abtastrate")) return false;

            m_bControllerHasResponded = false;

            String sCommand = String.Format("{0}{1}{2},{3:X2}", LANRETRO_START_CHAR_PC, LANRETRO_COMMAND_FOR_DMS, LANRETRO_DMS_SET_ABTASTRATE, (byte)eAbtastrate);
            if (!writePort(sCommand)) return false;

            if (!waitForAnswer(500)) return false;
            DMS_Abtastrate = eAbtastrate;
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": DMS_Set_Abtastrate(): ...returns true (success)");
            return true;
        }

        /// <summary>
        /// Sends "#CM"; the reply stores the rate in DMS_Abtastrate on the receive thread, and the
        /// public overloads read it after a successful wait.
        /// </summary>
        private bool DMS_GetSampleRate()
        {
            if (!checkModuleStatus("DMS_Get_Abtastrate")) return false;

            m_bControllerHasResponded = false;

            String sCommand = String.Format("{0}{1}{2}", LANRETRO_START_CHAR_PC, LANRETRO_COMMAND_FOR_DMS, LANRETRO_DMS_GET_ABTASTRATE);
            if (!writePort(sCommand)) return false;

            if (!waitForAnswer(500)) return false;
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": DMS_Get_Abtastrate(): ...returns true (success)");
            return true;
        }

        /// <summary>
        /// eAbtastrate is changed only on success; on failure it keeps the caller's value.
        /// </summary>
        public bool DMS_GetSampleRate(ref AD779x_Abtastraten eAbtastrate)
        {
            if (!DMS_GetSampleRate()) return false;

            eAbtastrate = DMS_Abtastrate;
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": DMS_Get_Abtastrate(): ...returns true (success)");
            return true;
        }

        /// <summary>
        /// Starts from AD779x_SAMPLE_RATE_INVALID and leaves sAbtastrate unchanged when the query
        /// fails.
        /// </summary>
        public bool DMS_GetSampleRate(ref string sAbtastrate)
        {
            AD779x_Abtastraten eAbtastrate = AD779x_Abtastraten.AD779x_SAMPLE_RATE_INVALID;
            if (DMS_GetSampleRate(ref eAbtastrate))
            {
                sAbtastrate = DMS_GetSampleRateAsString(eAbtastrate);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Any number without a named member, including AD779x_SAMPLE_RATE_INVALID, gives "nicht
        /// definiert".
        /// </summary>
        public String DMS_GetSampleRateAsString(AD779x_Abtastraten eAbtastrate)
        {
            switch (eAbtastrate)
            {
                case AD779x_Abtastraten.AD779x_SAMPLE_RATE_CLEAR:
                    return "Clear";
                case AD779x_Abtastraten.AD779x_SAMPLE_RATE_123_HZ:
                    return " 123 Hz";
                case AD779x_Abtastraten.AD779x_SAMPLE_RATE_62_HZ:
                    return "  62 Hz";
                case AD779x_Abtastraten.AD779x_SAMPLE_RATE_50_HZ:
                    return "  50 Hz";
                case AD779x_Abtastraten.AD779x_SAMPLE_RATE_33_2_HZ:
                    return "33.2 Hz";
                case AD779x_Abtastraten.AD779x_SAMPLE_RATE_16_7_HZ_80_DB:
                    return "16.7 Hz 80 dB";
                case AD779x_Abtastraten.AD779x_SAMPLE_RATE_16_7_HZ_65_DB:
                    return "16.7 Hz 65 dB";
                case AD779x_Abtastraten.AD779x_SAMPLE_RATE_12_5_HZ_66_DB:
                    return "12.5 Hz 66 dB";
                case AD779x_Abtastraten.AD779x_SAMPLE_RATE_10_HZ_69_DB:
                    return "  10 Hz 69 dB";
                case AD779x_Abtastraten.AD779x_SAMPLE_RATE_8_33_HZ_70_DB:
                    return "8.33 Hz 70 dB";
                case AD779x_Abtastraten.AD779x_SAMPLE_RATE_6_25_HZ_72_DB:
                    return "6.25 Hz 72 dB";
                case AD779x_Abtastraten.AD779x_SAMPLE_RATE_4_17_HZ_74_DB:
                    return "4.17 Hz 74 dB";
                default:
                    return "nicht definiert";
            }
        }

        public bool DMS_EnableDemoMode(AD779x_DEMO_MODI eDemoMode)
        {
            if (!checkModuleStatus("DMS_Enable_Demo_Mode")) return false;

            // The enum is compared by number, so UNDEFINED (3) and any larger cast value are
            // rejected before anything is sent.
            if (eDemoMode >= AD779x_DEMO_MODI.eAD779x_DEMO_MODUS_UNDEFINED)
            {
                Error = "Üngültiger Parameter füer den Demo-Modus ausgewählt";
                neMessage(Error);
                return false;
            }

            m_bControllerHasResponded = false;
            // For example, eAD779x_DEMO_MODUS_TRIANGLE sends "#CK,01".
            String sCommand = String.Format("{0}{1}{2},{3:X2}", LANRETRO_START_CHAR_PC, LANRETRO_COMMAND_FOR_DMS, LANRETRO_DMS_ENABLE_DEMO_MODE, (byte)eDemoMode);
            if (!writePort(sCommand)) return false;

            if (!waitForAnswer(500)) return false;
            DMS_DemoMode = eDemoMode;
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": DMS_Enable_Demo_Mode(): ...returns true (success)");
            return true;
        }

        /// <summary>
        /// Always uses the bipolar conversion: raw 8388608 gives 0 mV, raw 12582912 gives 9.765625
        /// mV, and dividing that by 2.5 gives 3.90625 mV/V.
        /// </summary>
        public void DMS_CalculateDMSValue(ulong ulValue)
        {
            m_dDMS_Value_mV = DMS_CalculateDMSValue_mV(ulValue, false);
            m_dDMS_Value_mV_V = m_dDMS_Value_mV / AD7709_DMS_REFERENCE;
        }

        /// <summary>
        /// Sets both counter flags, so the answering frame's counter is adopted and every later
        /// data frame, including autosend frames, is compared against the expected sequence.
        /// </summary>
        public bool DMS_GetDMSValue()
        {
            if (!checkModuleStatus("DMS_Get_DMS_Value")) return false;

            m_bControllerHasResponded = false;
            m_bDMS_Have_to_Init_RC = true;
            m_bDMS_Have_to_Check_RC = true;

            String sCommand = String.Format("{0}{1}{2}", LANRETRO_START_CHAR_PC, LANRETRO_COMMAND_FOR_DMS, LANRETRO_DMS_GET_DATA);
            Trace.WriteLine("DMS_Get_DMS_Value(): Sende Anfrage: '" + sCommand + "' ...");
            if (!writePort(sCommand)) return false;

            // Any accepted data frame ends the wait, so with autosend running, the first regular
            // frame can answer this request.
            if (!waitForAnswer(500)) return false;
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": DMS_Get_DMS_Value(): ...returns true (success)");
            return true;
        }

        /// <summary>
        /// "#CF"; the 18-character reply sets m_dDMS_SupplyVoltage.
        /// </summary>
        public bool DMS_GetSupplyVoltage()
        {
            if (!checkModuleStatus("DMS_Get_Supply_Voltage")) return false;

            m_bControllerHasResponded = false;

            String sCommand = String.Format("{0}{1}{2}", LANRETRO_START_CHAR_PC, LANRETRO_COMMAND_FOR_DMS, LANRETRO_DMS_GET_SUPPLY_VOLTAGE);
            if (!writePort(sCommand)) return false;

            if (!waitForAnswer(500)) return false;
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": DMS_Get_Supply_Voltage(): ...returns true (success)");
            return true;
        }

        /// <summary>
        /// "#CE"; the 18-character reply sets m_dDMS_Temperatur.
        /// </summary>
        public bool DMS_GetTemperature()
        {
            if (!checkModuleStatus("DMS_Get_Temperatur")) return false;

            m_bControllerHasResponded = false;

            String sCommand = String.Format("{0}{1}{2}", LANRETRO_START_CHAR_PC, LANRETRO_COMMAND_FOR_DMS, LANRETRO_DMS_GET_TEMPERATURE);
            if (!writePort(sCommand)) return false;

            if (!waitForAnswer(500)) return false;
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": DMS_Get_Temperatur(): ...returns true (success)");
            return true;
        }

        private double DMS_CalculateDMSValue_mV(ulong ulADCValue, bool bUnipoar)
        {
            double dValue = ulADCValue;
            // Reset on every conversion, so the flag reflects only the latest raw value.
            m_bDMS_Overload = false;
            if (bUnipoar)
            {
                if (ulADCValue == DMS_UNIPOLAR_POSITIVE_OVERLOAD)
                    m_bDMS_Overload = true;
                return dValue * AD7709_FULLSCALE_UNIPOLAR;
            }
            else
            {
                // Bipolar: 0 and 0xFFFFFF flag an overload. The raw value is centred on 8388608
                // and then scaled, so 4194304 gives (0.5 - 1) × 19.53125 = -9.765625 mV and 0
                // gives -19.53125 mV.
                if (ulADCValue == DMS_BIPOLAR_POSITIVE_OVERLOAD || ulADCValue == DMS_BIPOLAR_NEGATIVE_OVERLOAD)
                    m_bDMS_Overload = true;
                return (dValue / AD7709_FULLSCALE_BIPOLAR - 1) * AD7709_SCALING_FACTOR_BIPOLAR;
            }
        }

        private double DMS_CalculateTemperature(ulong ulADCValue)
        {
            // Linear with no offset: the raw value times a fixed factor, so raw 0 gives 0.
            return ulADCValue * AD7709_SCALING_FACTOR_TEMPERATURE;
        }

        private double DMS_CalculateSupplyVolatage(ulong ulADCValue)
        {
            // Linear like the temperature, with its own factor.
            return ulADCValue * AD7709_SCALING_FACTOR_SUPPLY_VOLTAGE;
        }

        /// <summary>
        /// Sends "#CG"; on acknowledgement DMS_Clear zeroes the readings and re-arms counter
        /// adoption. DMS_Init and DeinitDevice both call it.
        /// </summary>
        public bool DMS_ResetDevice()
        {
            if (!checkModuleStatus("DMS_Set_Autosend")) return false;

            m_bControllerHasResponded = false;

            String sCommand = String.Format("{0}{1}{2}", LANRETRO_START_CHAR_PC, LANRETRO_COMMAND_FOR_DMS, LANRETRO_DMS_RESET_DEVICE);
            if (!writePort(sCommand)) return false;

            if (!waitForAnswer(500)) return false;
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": DMS_Reset_Amplifer(): ...returns true (success)");
            DMS_Clear();
            return true;
        }
        
        #endregion

        #region *** RPM ***
        /// <summary>
        /// Interpretiert empfangene Bytes auf RPM-Befehle.
        /// </summary>
        /// <param name="sData">Puffer mit empfangenen Bytes.</param>
        private bool RPM_EvaluateData(string sData)
        {
            // Shares lOldTime with DMS_EvaluateData, so the logged gap is to the previous frame of
            // either kind.
            long lTime = m_oTimer.ElapsedMilliseconds;
            Trace.WriteLineIf(m_bLogKommunikation, lTime + " DMS_EvaluateData: '" + dataToString(sData) + "' Diff-Time: " + (lTime - lOldTime));
            lOldTime = lTime;
            if (sData.Length < 2)
            {
                Error = "DMS_EvaluateData(): DMS_EvaluateData: Fehlerhafte Daten empfangen (String ist leer)";
                neMessage(Error);
                return false;
            }
            if (sData[0] != LANRETRO_START_CHAR_CONTROLLER)
            {
                Error = "RPM_EvaluateData(): Fehlerhafte Daten empfangen (kein !): '" + dataToString(sData) + "'";
                neMessage(Error);
                return false;
            }

            // The autosend acknowledgement and the frequency reply are recognised; only their
            // lengths (5 and 7) are checked. No value is extracted.
            if (sData[POSITION_DATA_SUB_MODUL_COMMAND] == LANRETRO_RPM_SET_ENABLE_AUTO_SEND_FREQUENZ)
            {
                if (sData.Length != 5)
                {
                    Error = "RPM_EvaluateData(): LANRETRO_RPM_SET_ENABLE_AUTO_SEND_FREQUENZ: Falsche Anzahl Daten empfangen: Länge (soll/ist): 5 / " + sData.Length + " - Daten:" + dataToString(sData);
                    neMessage(Error);
                }
                else
                {
                    m_bControllerHasResponded = true;
                }
            }
            else if (sData[POSITION_DATA_SUB_MODUL_COMMAND] == LANRETRO_RPM_GET_FREQUENZ)
            {
                if (sData.Length != 7)
                {
                    Error = "RPM_EvaluateData(): LANRETRO_RPM_GET_FREQUENZ: Falsche Anzahl Daten empfangen: Länge (soll/ist): 7 / " + sData.Length + " - Daten:" + dataToString(sData);
                    neMessage(Error);
                }
                else
                {
                    m_bControllerHasResponded = true;
                }
            }
            return true;
        }

        /// <summary>
        /// Sends "#ED,01" or "#ED,00"; RPM_EvaluateData recognises the five-character
        /// acknowledgement.
        /// </summary>
        public bool RPM_SetAutosend(bool bEnable)
        {
            if (!checkModuleStatus("RPM_SetAutosend")) return false;

            m_bControllerHasResponded = false;

            String sCommand = String.Format("{0}{1}{2},{3:X2}", LANRETRO_START_CHAR_PC, LANRETRO_COMMAND_FOR_RPM, LANRETRO_RPM_SET_ENABLE_AUTO_SEND_FREQUENZ, bEnable ? 1 : 0);
            if (!writePort(sCommand)) return false;

            if (!waitForAnswer(500)) return false;
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": RPM_SetAutosend(): ...returns true (success)");
            return true;
        }
        #endregion
        
        #region *** MEMS ***
        #region *** Konstanten ***
        // Skalierungsfatkoren für Messbereiche
        private const UInt64 MEMS_ACCELERATION_FULLSCALE_2G = 16384;
        private const UInt64 MEMS_ACCELERATION_FULLSCALE_4G = 8192;
        private const UInt64 MEMS_ACCELERATION_FULLSCALE_8G = 4096;
        private const UInt64 MEMS_ACCELERATION_FULLSCALE_16G = 2048;

        private const Double MEMS_GYROSKOP_FULLSCALE_250 = 131.0;
        private const Double MEMS_GYROSKOP_FULLSCALE_500 = 65.5;
        private const Double MEMS_GYROSKOP_FULLSCALE_1000 = 32.8;
        private const Double MEMS_GYROSKOP_FULLSCALE_2000 = 16.4;
        /// <summary>
        /// Length of the binary sensor-data block that follows the sensor-data header, and the size
        /// of m_abyMEMS_Data.
        /// </summary>
        private const UInt64 cul_MEMS_SIZE_OF_DATA = 280;

        // Messbereiche als Enum
        public enum MEMS_Gyroscope_Messbereiche
        {
           /// <summary>
           /// Numbers as sent to the device, with 2 left out: 250 is 0, 500 is 1, 1000 is 3 and
           /// 2000 is 4.
           /// </summary>
           eMessbereich_250 = 0,
           eMessbereich_500,
           eMessbereich_1000 = 3,
           eMessbereich_2000
        }
        public enum MEMS_Acceleration_Messbereiche
        {
            /// <summary>
            /// Same numbering as the gyroscope ranges: 2 g is 0, 4 g is 1, 8 g is 3 and 16 g is 4.
            /// </summary>
            eMessbereich_2_g = 0,
            eMessbereich_4_g,
            eMessbereich_8_g = 3,
            eMessbereich_16_g
        }
        // Filtereinstellungen (Controller) im Enum
        // -	00 = 260 Hz 
        // - 01 =	184 Hz 
        //- 	03 =		94 Hz 
        //-    04 =	 44 Hz 
        //-    05 =	 21 Hz 
        //-   06 =	 10 Hz 
        //-   07 =	   5 Hz 
        public enum MEMS_Filtereinstellungen
        {
            /// <summary>
            /// Sent as two hex digits by MEMS_Set_Configuration; the value 2 has no member.
            /// </summary>
            eBandbreite_260Hz = 0,
            eBandbreite_184Hz = 1,
            eBandbreite_94_Hz = 3,
            eBandbreite_44_Hz = 4,
            eBandbreite_21_Hz = 5,
            eBandbreite_10_Hz = 6,
            eBandbreite_5_Hz = 7
        }

        #endregion
        #region ****Variablendeklaration****
        /// <summary>
        /// Last requested or reported MEMS configuration, set by MEMS_Set_Configuration before
        /// sending and by a configuration reply; only the three text getters read it.
        /// </summary>
        MEMS_Gyroscope_Messbereiche m_eMEMS_Gyroscope_Messbereich;
        MEMS_Acceleration_Messbereiche m_eMEMS_Acceleration_Messbereich;
        MEMS_Filtereinstellungen m_eMEMS_Filtereinstellung;
        /// <summary>
        /// True when the configuration reply reports a non-zero autosend byte.
        /// </summary>
        public bool m_bAutosendData { get; set; }

        /// <summary>
        /// Sensor readings set from the binary block by MEMS_EvaluateData on the receive thread;
        /// MEMS_Clear zeroes all of them except the temperature.
        /// </summary>
        public double m_dMEMS_Gyro_X { get; set; }
        public double m_dMEMS_Gyro_Y { get; set; }
        public double m_dMEMS_Gyro_Z { get; set; }
        public double m_dMEMS_Acceleration_X { get; set; }
        public double m_dMEMS_Acceleration_Y { get; set; }
        public double m_dMEMS_Acceleration_Z { get; set; }
        public double m_dMEMS_Temperature { get; set; }
        /// <summary>
        /// Raw sensor-data block of cul_MEMS_SIZE_OF_DATA bytes, allocated by MEMS_Clear and filled
        /// byte by byte in DataReceivedHandler.
        /// </summary>
        byte[] m_abyMEMS_Data = null;
        /// <summary>
        /// Target and progress of the binary block being received; DataReceivedHandler sets the
        /// target to cul_MEMS_SIZE_OF_DATA when the sensor-data header arrives.
        /// </summary>
        UInt64 m_ulMEMS_HaveToReceiveData = 0;
        UInt64 m_ulMEMS_ReceivedData = 0;

        /// <summary>
        /// Initialisiert den MEMS-Sensor
        /// </summary>
        public bool MEMS_Init()
        {
            // The MEMS init is just a reset; a failed reset is reported in Error and in the trace.
            if (!MEMS_Reset_Device())
            {
                Error = "MEMS_Reset_Device(): kann nicht initialisiert werden ...";
                neMessage(Error);
                Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + String.Format(": MEMS_Init({0})... returns false", m_iComPort));
            }
            return true;
        }
        /// <summary>
        /// Allocates the binary buffer and zeroes the readings and block counters; through clear()
        /// the constructor relies on this allocation.
        /// </summary>
        public void MEMS_Clear()
        {
            m_abyMEMS_Data = new byte[cul_MEMS_SIZE_OF_DATA];
            Array.Clear(m_abyMEMS_Data, 0, m_abyMEMS_Data.Length);
            m_dMEMS_Gyro_X = 0;
            m_dMEMS_Gyro_Y = 0;
            m_dMEMS_Gyro_Z = 0;
            m_dMEMS_Acceleration_X = 0;
            m_dMEMS_Acceleration_Y = 0;
            m_dMEMS_Acceleration_Z = 0;
            m_ulMEMS_HaveToReceiveData = 0;
            m_ulMEMS_ReceivedData = 0;
        }
        #endregion
        /// <summary>
        /// Sends "#DE"; on acknowledgement MEMS_Clear empties the buffer and the readings.
        /// MEMS_Init and DeinitDevice both call it.
        /// </summary>
        public bool MEMS_Reset_Device()
        {
            if (!checkModuleStatus("GetModulInformation")) return false;

            m_bControllerHasResponded = false;

            String sCommand = String.Format("{0}{1}{2}", LANRETRO_START_CHAR_PC, LANRETRO_COMMAND_FOR_MEMS, LANRETRO_MEMS_RESET_DEVICE);
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": MEMS_Reset_Device(): Txd >> " + sCommand);
            if (!writePort(sCommand)) return false;


            if (!waitForAnswer(500)) return false;
            MEMS_Clear();
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": MEMS_Reset_Device():  returns true (success)");
            return true;
        }

        /// <summary>
        /// "#DD,01" turns autosend on and "#DD,00" turns it off; while it is on, each sensor block
        /// that arrives updates the readings.
        /// </summary>
        public bool MEMS_Set_Autosend(bool bEnable)
        {
            if (!checkModuleStatus("GetModulInformation")) return false;

            m_bControllerHasResponded = false;
            String sCommand = "";
            if (bEnable)
                sCommand = String.Format("{0}{1}{2},01", LANRETRO_START_CHAR_PC, LANRETRO_COMMAND_FOR_MEMS, LANRETRO_MEMS_SET_ENABLE_AUTO_SEND_DATA);
            else
                sCommand = String.Format("{0}{1}{2},00", LANRETRO_START_CHAR_PC, LANRETRO_COMMAND_FOR_MEMS, LANRETRO_MEMS_SET_ENABLE_AUTO_SEND_DATA);

            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": MEMS_Set_Autosend(): Txd >> " + sCommand);
            if (!writePort(sCommand)) return false;

            if (!waitForAnswer(500)) return false;
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": MEMS_Set_Autosend(): returns true (success)");
            return true;
        }

        /// <summary>
        /// Musn NUR dann aufgerufen werden, wenn kein Autosend aktiv ist
        /// </summary>
        public bool MEMS_Get_Sensor_Data()
        {
            // Sends "#DC"; the reply's header switches DataReceivedHandler to binary mode, and the
            // wait ends only after all cul_MEMS_SIZE_OF_DATA bytes have arrived and been evaluated
            // within 500 ms.
            if (!checkModuleStatus("GetModulInformation")) return false;

            m_bControllerHasResponded = false;

            String sCommand = String.Format("{0}{1}{2}", LANRETRO_START_CHAR_PC, LANRETRO_COMMAND_FOR_MEMS, LANRETRO_MEMS_GET_SENSOR_DATA);
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": MEMS_Get_Sensor_Data(): Txd >> " + sCommand);
            if (!writePort(sCommand)) return false;

            if (!waitForAnswer(500)) return false;
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": MEMS_Get_Sensor_Data(): ...returns true (success)");
            return true;
        }

        public bool MEMS_Get_Configuration()
        {
            if (!checkModuleStatus("GetModulInformation")) return false;

            m_bControllerHasResponded = false;

            // This request has a comma between the module character and the sub-command, "#D,B";
            // the reply must be 18 characters.
            String sCommand = String.Format("{0}{1},{2}", LANRETRO_START_CHAR_PC, LANRETRO_COMMAND_FOR_MEMS, LANRETRO_MEMS_GET_CONFIGURATION);
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": MEMS_Get_Configuration(): Txd >> " + sCommand);
            if (!writePort(sCommand)) return false;

            if (!waitForAnswer(500)) return false;
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": MEMS_Get_Configuration(): ...returns true (success)");
            return true;
        }

        public bool MEMS_Set_Configuration(
                                            MEMS_Gyroscope_Messbereiche eMEMS_Gyroscope_Messbereich,
                                            MEMS_Acceleration_Messbereiche eMEMS_Acceleration_Messbereich,
                                            MEMS_Filtereinstellungen eMEMS_Filtereinstellung)
        {
            if (!checkModuleStatus("GetModulInformation")) return false;

            m_bControllerHasResponded = false;

            // The requested values are stored before sending, so the text getters show them even
            // if the device never acknowledges.
            m_eMEMS_Gyroscope_Messbereich = eMEMS_Gyroscope_Messbereich;
            m_eMEMS_Acceleration_Messbereich = eMEMS_Acceleration_Messbereich;
            m_eMEMS_Filtereinstellung = eMEMS_Filtereinstellung;

            // For example, 500 deg/s, 4 g and 44 Hz give "#D,A,01,01,04".
            String sCommand =  String.Format("{0}{1},{2},{3:X2},{4:X2},{5:X2}",
                                                LANRETRO_START_CHAR_PC, 
                                                LANRETRO_COMMAND_FOR_MEMS, 
                                                LANRETRO_MEMS_SET_CONFIGURATION, 
                                                ((Byte)eMEMS_Gyroscope_Messbereich), 
                                                ((Byte)eMEMS_Acceleration_Messbereich), 
                                                ((Byte)eMEMS_Filtereinstellung));
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": MEMS_Set_Configuration(): Txd >> " + sCommand);
            if (!writePort(sCommand)) return false;

            if (!waitForAnswer(500)) return false;

            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": MEMS_Set_Configuration(): ...returns true (success)");
            return true;
        }

        /// <summary>
        /// Text for the stored gyroscope range; a number without a member gives "unbekannt".
        /// </summary>
        public String MEMS_Get_Gyroskop_Messbereich()
        {
            switch(m_eMEMS_Gyroscope_Messbereich)
            {
                case MEMS_Gyroscope_Messbereiche.eMessbereich_250:
                    return "+-  250 Grad/sec";
                case MEMS_Gyroscope_Messbereiche.eMessbereich_500:
                    return "+-  500 Grad/sec";
                case MEMS_Gyroscope_Messbereiche.eMessbereich_1000:
                    return "+- 1000 Grad/sec";
                case MEMS_Gyroscope_Messbereiche.eMessbereich_2000:
                    return "+- 2000 Grad/sec";
                default:
                    return "unbekannt";
            }
        }
        /// <summary>
        /// Text for the stored acceleration range; a number without a member gives "unbekannt".
        /// </summary>
        public String MEMS_Get_Accelerarion_Messbereich()
        {
            switch (m_eMEMS_Acceleration_Messbereich)
            {
                case MEMS_Acceleration_Messbereiche.eMessbereich_2_g:
                    return "+- 2 g";
                case MEMS_Acceleration_Messbereiche.eMessbereich_4_g:
                    return "+- 4 g";
                case MEMS_Acceleration_Messbereiche.eMessbereich_8_g:
                    return "+- 8 g";
                case MEMS_Acceleration_Messbereiche.eMessbereich_16_g:
                    return "+-16 g";
                default:
                    return "unbekannt";
            }
        }
        /// <summary>
        /// Text for the stored filter bandwidth; a number without a member, such as 2, gives
        /// "unbekannt".
        /// </summary>
        public String MEMS_Get_Filtereinstellungen()
        {
            switch (m_eMEMS_Filtereinstellung)
            {
                case MEMS_Filtereinstellungen.eBandbreite_5_Hz:
                    return "  5 Hz";
                case MEMS_Filtereinstellungen.eBandbreite_10_Hz:
                    return " 10 Hz";
                case MEMS_Filtereinstellungen.eBandbreite_21_Hz:
                    return " 21 Hz";
                case MEMS_Filtereinstellungen.eBandbreite_44_Hz:
                    return " 44 Hz";
                case MEMS_Filtereinstellungen.eBandbreite_94_Hz:
                    return " 94 Hz";
                case MEMS_Filtereinstellungen.eBandbreite_184Hz:
                    return " 184 Hz";
                case MEMS_Filtereinstellungen.eBandbreite_260Hz:
                    return " 260 Hz";
                default:
                    return "unbekannt";
            }
         }

        private bool MEMS_EvaluateData(string sData)
        {
            
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + " MEMS_EvaluateData: '" + dataToString(sData) + "'");
            if (sData.Length < 2)
            {
                Error = "MEMS_EvaluateData(): Fehlerhafte Daten empfangen (String ist leer)";
                neMessage(Error);
                return false;
            }
            if (sData[0] != LANRETRO_START_CHAR_CONTROLLER)
            {
                Error = "MEMS_EvaluateData(): Fehlerhafte Daten empfangen (kein !) - Daten:" + dataToString(sData);
                neMessage(Error);
                return false;
            }

            // Index 3 holds the MEMS sub-command, as it does for DMS.
            switch (sData[POSITION_DATA_SUB_MODUL_COMMAND])
            {
                case LANRETRO_MEMS_RESET_DEVICE:
                    if (sData.Length != 5)
                    {
                        Error = "MEMS_EvaluateData(): LANRETRO_MEMS_RESET_DEVICE: Falsche Anzahl Daten empfangen: Länge (soll/ist): 5 / " + sData.Length + " - Daten:" + dataToString(sData);
                        neMessage(Error);
                    }
                    else
                    {
                        m_bControllerHasResponded = true;
                    }
                    break;
                case LANRETRO_MEMS_SET_CONFIGURATION:
                    if (sData.Length != 5)
                    {
                        Error = "MEMS_EvaluateData(): LANRETRO_MEMS_SET_CONFIGURATION: Falsche Anzahl Daten empfangen: Länge (soll/ist): 5 / " + sData.Length + " - Daten:" + dataToString(sData);
                        neMessage(Error);
                    }
                    else
                    {
                        m_bControllerHasResponded = true;
                    }
                    break;
                case LANRETRO_MEMS_GET_CONFIGURATION:
                    // Eighteen characters with four two-digit hex fields at indexes 5, 8, 11 and
                    // 14: gyroscope range, acceleration range, filter and autosend.
                    if (sData.Length != 18)
                    {
                        Error = "MEMS_EvaluateData(): LANRETRO_MEMS_GET_CONFIGURATION: Falsche Anzahl Daten empfangen: Länge (soll/ist): 18 / " + sData.Length + " - Daten:" + dataToString(sData);
                        neMessage(Error);
                    }
                    else
                    {
                        try
                        {
                            // Each byte is cast to its enum without a range check.
                            m_eMEMS_Gyroscope_Messbereich = (MEMS_Gyroscope_Messbereiche)Convert.ToByte(sData.Substring(5, NUMBER_CHARS_ASCII_BYTE), 16);
                            m_eMEMS_Acceleration_Messbereich = (MEMS_Acceleration_Messbereiche)Convert.ToByte(sData.Substring(8, NUMBER_CHARS_ASCII_BYTE), 16);
                            m_eMEMS_Filtereinstellung = (MEMS_Filtereinstellungen)Convert.ToByte(sData.Substring(11, NUMBER_CHARS_ASCII_BYTE), 16);
                            m_bAutosendData = Convert.ToByte(sData.Substring(14, NUMBER_CHARS_ASCII_BYTE), 16) != 0;
                            m_bControllerHasResponded = true;
                        }
                        catch (Exception ex)
                        {
                            Error = "*** LANRETRO_MEMS_GET_CONFIGURATION: Exception: Daten: " + dataToString(sData) + "\n\n" + ex.Message;
                            neMessage(Error);
                        }
                    }
                    break;
                case LANRETRO_MEMS_GET_SENSOR_DATA:
                    // For sensor data the text part is only the four-character header; the
                    // readings come from m_abyMEMS_Data, which DataReceivedHandler filled before
                    // this call.
                    if (sData.Length != 4)
                    {
                        Error = "MEMS_EvaluateData(): LANRETRO_MEMS_GET_SENSOR_DATA: Falsche Anzahl Daten empfangen: Länge (soll/ist): 4 / " + sData.Length + " - Daten:" + dataToString(sData);
                        neMessage(Error);
                    }
                    else
                    {
                        try
                        {
                            short iRawValue;
                            
                            // Seven 16-bit values are read from bytes 14 to 27 in this order:
                            // acceleration X, Y, Z, temperature, gyroscope X, Y, Z; the other
                            // bytes of the block are not read. BitConverter.ToInt16 uses the
                            // machine's byte order, which is little-endian on x86 and x64.
                            int iOffset = 14;
                            iRawValue = BitConverter.ToInt16(m_abyMEMS_Data, iOffset);
                            m_dMEMS_Acceleration_X = MEMs_Calulate_Acceleration_Value(iRawValue);
                            iOffset+=2;

                            iRawValue = BitConverter.ToInt16(m_abyMEMS_Data, iOffset);
                            m_dMEMS_Acceleration_Y = MEMs_Calulate_Acceleration_Value(iRawValue);
                            iOffset+=2;

                            iRawValue = BitConverter.ToInt16(m_abyMEMS_Data, iOffset);
                            m_dMEMS_Acceleration_Z = MEMs_Calulate_Acceleration_Value(iRawValue);
                            iOffset+=2;

                            iRawValue = BitConverter.ToInt16(m_abyMEMS_Data, iOffset);
                            m_dMEMS_Temperature = MEMs_CalculateTemperatureValue(iRawValue);
                            iOffset+=2;

                            iRawValue = BitConverter.ToInt16(m_abyMEMS_Data, iOffset);
                            m_dMEMS_Gyro_X = MEMs_Calulate_Gyroskop_Value(iRawValue);
                            iOffset += 2;

                            iRawValue = BitConverter.ToInt16(m_abyMEMS_Data, iOffset);
                            m_dMEMS_Gyro_Y = MEMs_Calulate_Gyroskop_Value(iRawValue);
                            iOffset += 2;

                            iRawValue = BitConverter.ToInt16(m_abyMEMS_Data, iOffset);
                            m_dMEMS_Gyro_Z = MEMs_Calulate_Gyroskop_Value(iRawValue);

                            // Zeroed after a successful parse, so the next block cannot mix with
                            // this one's bytes; after a failure the bytes stay.
                            Array.Clear(m_abyMEMS_Data, 0, m_abyMEMS_Data.Length);
                            m_bControllerHasResponded = true;
                        }
                        catch (Exception ex)
                        {
                            Error = "*** LANRETRO_MEMS_GET_SENSOR_DATA: Exception: Daten: " + dataToString(sData) + "\n\n" + ex.Message;
                            neMessage(Error);
                        }
                    }
                    break;
                case LANRETRO_MEMS_SET_ENABLE_AUTO_SEND_DATA:
                    if (sData.Length != 5)
                    {
                        Error = "MEMS_EvaluateData(): LANRETRO_MEMS_SET_ENABLE_AUTO_SEND_DATA: Falsche Anzahl Daten empfangen: Länge (soll/ist): 5 / " + sData.Length + " - Daten:" + dataToString(sData);
                        neMessage(Error);
                    }
                    else
                    {
                        m_bControllerHasResponded = true;
                    }
                    break;
                
                case LANRETRO_MEMS_UNKNOWN_COMMAND:
                    if (sData.Length != 5)
                    {
                        Error = "MEMS_EvaluateData(): LANRETRO_MEMS_UNKNOWN_COMMAND: Falsche Anzahl Daten empfangen: Länge (soll/ist): 5 / " + sData.Length + " - Daten:" + dataToString(sData);
                        neMessage(Error);
                    }
                    else
                    {
                        m_bControllerHasResponded = true;
                    }
                    break;
                

                default:
                    break;
            }
            return true;
        }

        private double MEMs_Calulate_Gyroskop_Value(Int16 ilADCValue)
        {
            // Raw value divided by 16.4, so 164 gives 10.0 and -328 gives -20.0.
            return ilADCValue / MEMS_GYROSKOP_FULLSCALE_2000;
        }
        private double MEMs_Calulate_Acceleration_Value(Int16 ilADCValue)
        {
            // Raw value divided by 16384 and multiplied by 9.81, so 8192 gives 4.905 and -16384
            // gives -9.81.
            return ilADCValue / (double)MEMS_ACCELERATION_FULLSCALE_2G * 9.81;
        }
        private double MEMs_CalculateTemperatureValue(Int16 iADCValue)
        {
            double dResult = 0;
            // A raw 0, as in a zeroed buffer, gives 0 instead of 36.53; otherwise 340 gives 37.53
            // and -340 gives 35.53.
            if(iADCValue!=0)
                dResult = iADCValue / 340.0 + 36.53;
            return dResult;
        }

        #endregion
        #region *** private Helper-Methoden ***
        /// <summary>
        /// Exact, case-sensitive comparison with "COM" plus m_iComPort, for example "COM3" for 3.
        /// </summary>
        public bool IsUsedPort_available()
        {
            string[] asCOM_Ports = System.IO.Ports.SerialPort.GetPortNames();
            foreach (String sPort in asCOM_Ports)
            {
                if (sPort == "COM" + m_iComPort)  return true;
            }
            return false;
        }
        /// <summary>
        /// wandelt Input in Textstring um
        /// </summary>
        /// <param name="sData"></param>
        /// <returns>formatierter Hex-String</returns>
        private string dataToString(String sData)
        {
            // Printable ASCII from 32 to 127 is kept and everything else becomes two hex digits in
            // angle brackets, so a carriage return becomes <0D>; used only for trace and error
            // texts.
            string sText = string.Empty;
            for (int i1 = 0; i1 < sData.Length; i1++)
            {
                if (sData[i1] >= 32 && sData[i1] < 128)
                    sText += sData[i1];
                else
                    sText += string.Format("<{0:X2}>", (int)sData[i1]);
            }
            return sText;
        }

        /// <summary>
        /// Returns at once when the flag is already true, which is why every caller sets it to
        /// false before writing. The limit counts rounds of Thread.Sleep(1), so the real wait can
        /// be longer than iMillisekuden milliseconds, and the logged response time is that round
        /// count.
        /// </summary>
        private bool waitForAnswer(int iMillisekuden)
        {
            int iCount = 0;
            for (iCount = 0; iCount < iMillisekuden && m_bControllerHasResponded == false; iCount++)
            {
                Thread.Sleep(1);
            }
            if (m_bControllerHasResponded == false)
            {
                Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": >> NO Answer : " + m_bControllerHasResponded + " Response time (ms): " + iCount);
                return false;
            }
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + ": Answer detected: " + m_bControllerHasResponded + " Response time (ms): " + iCount);
            return true;
        }
        private bool checkModuleStatus(string sFunctionCall)
        {
            sFunctionCall = ": " + sFunctionCall + " (): ";
            Trace.WriteLineIf(m_bLogKommunikation, m_oTimer.ElapsedMilliseconds + sFunctionCall + "...");
            // Initialized is tested first: within this class it is false whenever m_oPort is null,
            // so the IsOpen test below is never reached on a missing port.
            if (Initialized == false)
            {
                Error = "Bitte erst InitGeraet(COM-Port-Nummer) aufrufen";
                neMessage(Error);
                return false;
            }
            if (m_oPort.IsOpen == false)
            {
                Error = sFunctionCall + "COM-Port ist nicht offen.";
                neMessage(Error);
                return false;
            }
            return true;
        }

        private bool checkManufacturer()
        {
            // Exact comparison with a fixed manufacturer name; an empty Hersteller, as after a
            // reply without an HS: entry, fails here.
            if (Hersteller != "Torvibex PC-Messtechnik")
            {
                Error = "GetModulInformation(): Falsche Herstellerkennung (ist: '" + Hersteller + "', soll sein:'Torvibex PC-Messtechnik')";
                neMessage(Error);
                return false;
            }
            return true;
        }
        private bool checkFirmwareVersion()
        {
            // Empty after a reply without an SV: entry, because GetModulInformation cleared it
            // before the request.
            if (FirmwareVersionString == "")
            {
                Error = "CkeckFirmwareVersion(): Firmware Version ist leer.";
                neMessage(Error);
                return false;
            }
            FirmwareVersion = 0;
            try
            {
                // The first eight characters are skipped and the rest is parsed with '.' as
                // decimal point, so eight characters followed by "1.05" give 1.05; a shorter
                // string or a non-number throws, and the catch reports it.
                FirmwareVersion = Convert.ToDouble(FirmwareVersionString.Substring(8), m_oEnglishCulture);
            }
            catch
            {
                Error = "CkeckFirmwareVersion(): Firmware konnte nicht aus String ausgelesen werden.";
                neMessage(Error);
                return false;
            }
            // Versions below 1.0, such as 0.9, fail identification.
            if (FirmwareVersion < 1.0)
            {
                Error = "CkeckFirmwareVersion(): Version (" + FirmwareVersionString + ") zu niedrig, soll sein >= 1.0";
                neMessage(Error);
                return false;
            }
            return true;

        }
        private bool checkModuleIdentifier()
        {
            // Exact, case-sensitive matches; any other identifier leaves Modultyp unchanged, which
            // is eNothing after clear().
            if (ModulKennung == "LanreTro-digI/O")
                Modultyp = MODUL_TYP.eLanreTro_digIO;
            else if (ModulKennung == "LanreTro-DMS")
                Modultyp = MODUL_TYP.eLanreTro_DMS;
            else if (ModulKennung == "LanreTro-MEMs")
                Modultyp = MODUL_TYP.eLanreTro_MEMs;
            else if (ModulKennung == "LanreTro-DMS-MEMs")
                Modultyp = MODUL_TYP.eLanreTro_DMS_MEMs;
            else if (ModulKennung == "NeAcoustikRPM")
                Modultyp = MODUL_TYP.eLanreTro_RPM;
            else
            {
                Error = "checkModuleIdentifier(): Ungültige Modulkennung '" + ModulKennung + "'.";
                neMessage(Error);
                return false;
            }
            return true;
        }
        /// <summary>
        /// eNothing is the value after clear(); only checkModuleIdentifier sets the others.
        /// </summary>
        public enum MODUL_TYP
        {
            eNothing,
            eLanreTro_digIO,
            eLanreTro_DMS,
            eLanreTro_MEMs,
            eLanreTro_DMS_MEMs,
            eLanreTro_RPM
        }
        /// <summary>
        /// States of the receive state machine in DataReceivedHandler: the text states end on '\r',
        /// while eWaitFor_MEMs_Sensor_Data ends after a fixed byte count.
        /// </summary>
        private enum COMStatus
        {
            eWaitFor_StartChar,
            eWaitFor_CommandInfo,
            eWaitFor_Common_Data,
            eWaitFor_DIGIO_Data,
            eWaitFor_DMS_Data,
            eWaitFor_MEMs_Data,
            eWaitFor_MEMs_Sensor_Data,
            eWaitFor_RPM_Data
        }
        private bool writePort(string sOut)
        {
            try
            {
                // WriteLine appends SerialPort.NewLine, a line feed unless changed, and InitDevice
                // does not change it; an exception such as writing to a closed port returns false
                // without setting Error.
                m_oPort.WriteLine(sOut);
            }
            catch
            {
                Trace.WriteLine(": writePort(): fails");
                return false;
            }
            return true;
        }
        private void neMessage(string sMessage, bool bShowMessage = false, bool bLog = true)
        {
            // Ten-digit millisecond timestamp from the stopwatch, so 1234 ms gives 0000001234.
            String sTime = m_oTimer.ElapsedMilliseconds.ToString("0000000000");
            String sLogLine = sTime + " : " + cs_HEADLINE + " : " + sMessage;

            // Written to the file only when a file name and a lock object were supplied and bLog
            // is true; line breaks become '-', so each message stays on one line in the file.
            if ((m_sLogFilename != "") & (bLog == true) & (m_oLock_Lockfile != null))
            {
                sLogLine = sLogLine.Replace("\n", "-");
                lock (m_oLock_Lockfile)
                {
                    File.AppendAllText(m_sLogFilename, sLogLine + "\n");
                }
            }
            if(bShowMessage)
            {
                // MessageBox.Show blocks the calling thread until the box is closed;
                // DefaultDesktopOnly shows it on the active desktop without an owner window.
                MessageBox.Show(sMessage, cs_HEADLINE, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);

            }
            // Every message reaches the trace, whatever bLog and bShowMessage say; the line breaks
            // are still in it only when the file branch did not run.
            Trace.WriteLine(sLogLine);
        }
        #endregion
    }
}
