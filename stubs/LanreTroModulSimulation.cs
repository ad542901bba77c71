// Stand-in (kein Produktivcode): simuliertes LanreTro-Modul hinter dem SerialPort-Stand-in aus
// SerialPort.cs, nur in Builds außerhalb von Windows. Das Gerät selbst wird nicht nachgebaut: das
// Modul beantwortet jede Befehlszeile aus seinem eigenen Zustand, in den Rahmen, die der Parser der
// Bibliothek erwartet, und sendet bei eingeschaltetem Autosend von sich aus.
// Voreinstellung: COM1 digI/O, COM2 DMS, COM3 MEMs, COM4 DMS-MEMs, COM5 RPM.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace LanreTro.Stubs
{
    public class LanreTroModulSimulation
    {
        #region *** Port-Zuordnung ***
        private static readonly Dictionary<string, LanreTroModulSimulation> s_dictModule = new Dictionary<string, LanreTroModulSimulation>();

        static LanreTroModulSimulation()
        {
            Setzen("COM1", new LanreTroModulSimulation("LanreTro-digI/O"));
            Setzen("COM2", new LanreTroModulSimulation("LanreTro-DMS"));
            Setzen("COM3", new LanreTroModulSimulation("LanreTro-MEMs"));
            Setzen("COM4", new LanreTroModulSimulation("LanreTro-DMS-MEMs"));
            Setzen("COM5", new LanreTroModulSimulation("NeAcoustikRPM"));
        }

        /// <summary>
        /// Setzt ein Modul an den Port sPortName.
        /// </summary>
        public static void Setzen(string sPortName, LanreTroModulSimulation oModul)
        {
            lock (s_dictModule)
                s_dictModule[sPortName] = oModul;
        }

        public static LanreTroModulSimulation Holen(string sPortName)
        {
            lock (s_dictModule)
                return s_dictModule.ContainsKey(sPortName) ? s_dictModule[sPortName] : null;
        }

        internal static string[] GetPortNames()
        {
            lock (s_dictModule)
                return s_dictModule.Keys.ToArray();
        }
        #endregion

        #region *** Kennung und Messwerte ***
        public string Hersteller { get; set; }
        public string ModulKennung { get; set; }
        public string FirmwareVersion { get; set; }
        public string SerialNumber { get; set; }
        public byte DigInData { get; set; }
        public byte DigOutData { get; set; }
        public int DMS_ADC { get; set; }
        public int DMS_Temperatur { get; set; }
        public int DMS_Versorgung { get; set; }
        /// <summary>
        /// Beschleunigung X, Y, Z, Temperatur, Gyroskop X, Y, Z (Rohwerte).
        /// </summary>
        public short[] MEMS_Sensordaten { get; set; }
        public byte RPM_Frequenz { get; set; }
        /// <summary>
        /// Das Modul ist abgezogen: Schreiben auf seinen Port scheitert, bis es wieder gesetzt wird.
        /// </summary>
        public bool Entfernt { get; set; }
        #endregion

        #region ****Variablendeklaration****
        private const int ci_TAKT_MS = 20;  // DMS-Autosend: 50 Rahmen pro Sekunde
        private readonly object m_oLock = new object();
        private SerialPort m_oPort;
        private Timer m_oTimer;
        private int m_iTakt;
        private byte m_byDMS_Zaehler;
        private byte m_byDMS_Abtastrate = 3;
        private byte m_byDMS_DemoModus;
        private bool m_bDMS_Autosend;
        private byte[] m_abyMEMS_Konfiguration = new byte[3];
        private bool m_bMEMS_Autosend;
        private bool m_bRPM_Autosend;
        #endregion

        public LanreTroModulSimulation(string sModulKennung)
        {
            Hersteller = "Torvibex PC-Messtechnik";
            ModulKennung = sModulKennung;
            FirmwareVersion = "1.05";
            SerialNumber = "2026.0001";
            DigInData = 0x3C;
            DMS_ADC = 0xC00000;
            DMS_Temperatur = 0x380000;
            DMS_Versorgung = 0x8C0000;
            MEMS_Sensordaten = new short[] { 0, -8192, 16384, 340, 164, -164, 0 };
            RPM_Frequenz = 0x32;
        }

        private bool HatDMS { get { return ModulKennung == "LanreTro-DMS" || ModulKennung == "LanreTro-DMS-MEMs"; } }
        private bool HatDigIO { get { return ModulKennung == "LanreTro-digI/O"; } }
        private bool HatMEMS { get { return ModulKennung == "LanreTro-MEMs" || ModulKennung == "LanreTro-DMS-MEMs"; } }

        #region *** Verbindung zum Port ***
        internal void Verbinden(SerialPort oPort)
        {
            lock (m_oLock)
                m_oPort = oPort;
        }

        internal void Trennen(SerialPort oPort)
        {
            lock (m_oLock)
            {
                if (m_oPort == oPort)
                    m_oPort = null;
            }
        }

        /// <summary>
        /// Sendet einen beliebigen Rahmen, so wie er ist (für die Fehlerpfade des Parsers).
        /// </summary>
        public void SendeRohdaten(string sRahmen)
        {
            lock (m_oLock)
                Senden(Encoding.GetEncoding(28591).GetBytes(sRahmen));
        }

        // Ein Rahmen geht immer als Ganzes in den Eingangspuffer des Ports.
        private void Senden(byte[] abyRahmen)
        {
            if (m_oPort != null)
                m_oPort.DatenAnkommen(abyRahmen);
        }

        private void SendenText(string sRahmen)
        {
            Senden(Encoding.ASCII.GetBytes(sRahmen + "\n\r"));
        }
        #endregion

        #region *** Befehle ***
        /// <summary>
        /// Nimmt eine Befehlszeile entgegen: '#', Modulzeichen, Subbefehl, dann Argumente durch ','
        /// getrennt (bei MEMS-Konfigurationsbefehlen steht ein ',' nach dem Modulzeichen).
        /// </summary>
        internal void Empfangen(string sZeile)
        {
            lock (m_oLock)
            {
                string sAntwort;
                try
                {
                    sAntwort = Beantworten(sZeile);
                }
                catch (Exception)
                {
                    sAntwort = "!Z";
                }
                if (sAntwort != null)
                    SendenText(sAntwort);
                AutosendStellen();
            }
        }

        private string Beantworten(string sZeile)
        {
            if (sZeile.Length < 2 || sZeile[0] != '#')
                return "!Z";
            string sRest = sZeile.Substring(2);
            if (sRest.StartsWith(","))
                sRest = sRest.Substring(1);
            char chSub = sRest.Length > 0 ? sRest[0] : '\0';
            string[] asArg = sRest.Length > 2 ? sRest.Substring(2).Split(',') : new string[0];

            switch (sZeile[1])
            {
                case 'A':
                    return "!A,HS:" + Hersteller + ",MK:" + ModulKennung + ",SV:Version " + FirmwareVersion
                        + ",HV:1.0,SN:" + SerialNumber + ",DI:" + (HatDigIO ? "8" : "0")
                        + ",DO:" + (HatDigIO ? "8" : "0") + ",AI:0"
                        + ",BV:" + (HatDMS ? "AD7709" : "-") + ",ME:" + (HatMEMS ? "Beschleunigung+Gyroskop" : "-");
                case 'F':
                    if (chSub != 'A' || asArg.Length != 1)
                        return "!Z";
                    SerialNumber = asArg[0];
                    return "!F,A";
                case 'B':
                    if (HatDigIO)
                        return DIGIO_Beantworten(chSub, asArg);
                    break;
                case 'C':
                    if (HatDMS)
                        return DMS_Beantworten(chSub, asArg);
                    break;
                case 'D':
                    if (HatMEMS)
                        return MEMS_Beantworten(chSub, asArg);
                    break;
                case 'E':
                    if (ModulKennung == "NeAcoustikRPM" && chSub == 'D')
                    {
                        m_bRPM_Autosend = Convert.ToByte(asArg[0], 16) != 0;
                        return "!E,D";
                    }
                    break;
            }
            return "!Z";
        }

        private string DIGIO_Beantworten(char chSub, string[] asArg)
        {
            switch (chSub)
            {
                case 'A':
                    return String.Format("!BA{0:X2}", DigInData);
                case 'B':
                    DigOutData = Convert.ToByte(asArg[0], 16);
                    return "!BB0";
                case 'C':
                    return String.Format("!BC{0:X2}", DigOutData);
            }
            return "!Z";
        }

        private string DMS_Beantworten(char chSub, string[] asArg)
        {
            switch (chSub)
            {
                case 'C':
                    return DMS_Datenrahmen('C', DMS_ADC);
                case 'E':
                    return DMS_Datenrahmen('E', DMS_Temperatur);
                case 'F':
                    return DMS_Datenrahmen('F', DMS_Versorgung);
                case 'D':
                    m_bDMS_Autosend = Convert.ToByte(asArg[0], 16) != 0;
                    break;
                case 'K':
                    m_byDMS_DemoModus = Convert.ToByte(asArg[0], 16);
                    break;
                case 'L':
                    m_byDMS_Abtastrate = Convert.ToByte(asArg[0], 16);
                    break;
                case 'M':
                    return String.Format("!C,M,{0:X2}", m_byDMS_Abtastrate);
                case 'G':
                    m_byDMS_Zaehler = 0;
                    m_bDMS_Autosend = false;
                    m_byDMS_DemoModus = 0;
                    break;
                case 'H':
                case 'I':
                case 'J':
                    break;
                default:
                    return "!Z";
            }
            return "!C," + chSub;
        }

        /// <summary>
        /// "!C,&lt;sub&gt;,&lt;ADC 6 hex&gt;,&lt;Zähler 2 hex&gt;,&lt;Prüfsumme 2 hex&gt;"; die Prüfsumme ist
        /// die Bytesumme (mod 256) aus Zähler und den drei ADC-Bytes. Der Zähler steigt je Messwert-Rahmen.
        /// </summary>
        private string DMS_Datenrahmen(char chSub, int iWert)
        {
            byte byZaehler = m_byDMS_Zaehler;
            if (chSub == 'C')
                m_byDMS_Zaehler++;
            byte byPruefsumme = (byte)(byZaehler + iWert + (iWert >> 8) + (iWert >> 16));
            return String.Format("!C,{0},{1:X6},{2:X2},{3:X2}", chSub, iWert & 0xFFFFFF, byZaehler, byPruefsumme);
        }

        private string MEMS_Beantworten(char chSub, string[] asArg)
        {
            switch (chSub)
            {
                case 'A':
                    m_abyMEMS_Konfiguration = asArg.Select(s => Convert.ToByte(s, 16)).ToArray();
                    break;
                case 'B':
                    return String.Format("!D,B,{0:X2},{1:X2},{2:X2},{3:X2},", m_abyMEMS_Konfiguration[0],
                        m_abyMEMS_Konfiguration[1], m_abyMEMS_Konfiguration[2], m_bMEMS_Autosend ? 1 : 0);
                case 'C':
                    MEMS_Block_Senden();
                    return null;
                case 'D':
                    m_bMEMS_Autosend = Convert.ToByte(asArg[0], 16) != 0;
                    break;
                case 'E':
                    m_bMEMS_Autosend = false;
                    break;
                default:
                    return "!Z";
            }
            return "!D," + chSub;
        }

        /// <summary>
        /// "!D,C" und 280 Rohbytes ohne Abschluss; die sieben Werte stehen little-endian ab Byte 14.
        /// </summary>
        private void MEMS_Block_Senden()
        {
            byte[] abyRahmen = new byte[4 + 280];
            Encoding.ASCII.GetBytes("!D,C").CopyTo(abyRahmen, 0);
            for (int i1 = 0; i1 < 7; i1++)
            {
                abyRahmen[4 + 14 + 2 * i1] = (byte)MEMS_Sensordaten[i1];
                abyRahmen[4 + 15 + 2 * i1] = (byte)(MEMS_Sensordaten[i1] >> 8);
            }
            Senden(abyRahmen);
        }
        #endregion

        #region *** Autosend ***
        private void AutosendStellen()
        {
            bool bAutosend = m_bDMS_Autosend || m_bMEMS_Autosend || m_bRPM_Autosend;
            if (bAutosend && m_oTimer == null)
            {
                m_oTimer = new Timer(Takt, null, ci_TAKT_MS, ci_TAKT_MS);
            }
            else if (!bAutosend && m_oTimer != null)
            {
                m_oTimer.Dispose();
                m_oTimer = null;
            }
        }

        // DMS-Rahmen bei jedem Takt, MEMS-Blöcke etwa viermal und RPM-Rahmen fünfmal pro Sekunde.
        private void Takt(object oZustand)
        {
            lock (m_oLock)
            {
                m_iTakt++;
                if (m_bDMS_Autosend)
                    SendenText(DMS_Datenrahmen('C', DMS_ADC));
                if (m_bMEMS_Autosend && m_iTakt % 12 == 0)
                    MEMS_Block_Senden();
                if (m_bRPM_Autosend && m_iTakt % 10 == 0)
                    SendenText(String.Format("!E,E{0:X2}", RPM_Frequenz));
            }
        }
        #endregion
    }
}
