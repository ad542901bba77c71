/*
 * Command-line example that opens one module on the serial port named by the first argument (COM1
 * when none is given), prints its identification and then queries each function the module
 * reports. A digI/O module gets its outputs written and both output and input states read. A DMS
 * module reports its value, supply voltage, temperature and sample rate, and a MEMS module its
 * acceleration, temperature and gyroscope. RPM autosend is switched on and off. Every device call
 * goes through Pruefen, so with && each later call runs only when the one before succeeded.
 */
using System;
using LanreTro;

/// <summary>
/// Beispiel: öffnet ein LanreTro-Modul, gibt die Kennung und je Teil einen Messwert aus.
/// Aufruf: dotnet run --project example -- COM&lt;n&gt;
/// </summary>
internal static class Program
{
    /// <summary>
    /// Static so that Pruefen can read the Error text of the same manager that Main drives.
    /// </summary>
    private static LanreTroDeviceManager s_oGeraet;

    private static void Main(string[] asArgs)
    {
        s_oGeraet = new LanreTroDeviceManager("LanreTro.log", true, new object());
        if (!Pruefen(s_oGeraet.InitGeraet(asArgs.Length > 0 ? asArgs[0] : "COM1")))
            return;

        Console.WriteLine("Hersteller   : " + s_oGeraet.Hersteller);
        Console.WriteLine("Modulkennung : " + s_oGeraet.ModulKennung);
        Console.WriteLine("Seriennummer : " + s_oGeraet.SerialNumber);
        // The version is a number here, so "0.00" prints a module reporting 1.05 as 1.05 rather
        // than 1.05000.
        Console.WriteLine("Firmware     : " + s_oGeraet.FirmwareVersion.ToString("0.00"));
        Console.WriteLine("DMS          : " + s_oGeraet.DMSInfo);
        Console.WriteLine("MEMS         : " + s_oGeraet.MEMSInfo);
        Console.WriteLine("Einheit      : " + s_oGeraet.DefaultUnit);

        // The status line prints only when the write of 0xA5 and both reads succeeded; X2 shows
        // each byte as two hex digits, e.g. 0xA5.
        if (s_oGeraet.Modultyp == LanreTroDeviceManager.MODUL_TYP.eLanreTro_digIO
            && Pruefen(s_oGeraet.DIGIO_SetDigOut(0xA5))
            && Pruefen(s_oGeraet.DIGIO_Get_StatusOutputs())
            && Pruefen(s_oGeraet.DIGIO_GetStatusInputs()))
        {
            Console.WriteLine("Ausgänge     : 0x{0:X2}, Eingänge: 0x{1:X2}", s_oGeraet.DigOutData, s_oGeraet.DigInData);
        }
        if (s_oGeraet.DeviceHasDMS && Pruefen(s_oGeraet.DMS_GetDMSValue()))
        {
            Console.WriteLine("DMS-Wert     : " + s_oGeraet.m_dDMS_Value_mV_V + " mV/V, Überlast: " + s_oGeraet.DMS_HadOverload());
            // DMS_GetSampleRate fills this through its ref argument with the rate as text. A
            // failure in any of the three reads suppresses all three lines.
            string sAbtastrate = "";
            if (Pruefen(s_oGeraet.DMS_GetSupplyVoltage()) && Pruefen(s_oGeraet.DMS_GetTemperature())
                && Pruefen(s_oGeraet.DMS_GetSampleRate(ref sAbtastrate)))
            {
                Console.WriteLine("Versorgung   : " + s_oGeraet.m_dDMS_SupplyVoltage + " V");
                Console.WriteLine("Temperatur   : " + s_oGeraet.m_dDMS_Temperatur);
                Console.WriteLine("Abtastrate   : " + sAbtastrate);
            }
        }
        if (s_oGeraet.DeviceHasMEMs && Pruefen(s_oGeraet.MEMS_Get_Sensor_Data()))
        {
            Console.WriteLine("Beschleunig. : {0} / {1} / {2} m/s²", s_oGeraet.m_dMEMS_Acceleration_X, s_oGeraet.m_dMEMS_Acceleration_Y, s_oGeraet.m_dMEMS_Acceleration_Z);
            Console.WriteLine("Temperatur   : " + s_oGeraet.m_dMEMS_Temperature);
            Console.WriteLine("Gyroskop     : {0} / {1} / {2} Grad/s", s_oGeraet.m_dMEMS_Gyro_X, s_oGeraet.m_dMEMS_Gyro_Y, s_oGeraet.m_dMEMS_Gyro_Z);
        }
        if (s_oGeraet.DeviceHasRPM && Pruefen(s_oGeraet.RPM_SetAutosend(true)) && Pruefen(s_oGeraet.RPM_SetAutosend(false)))
        {
            Console.WriteLine("RPM-Autosend : ein und aus");
        }
        s_oGeraet.DeinitDevice();
    }

    /// <summary>
    /// Returns its argument unchanged so it can sit inside conditions; on false it prints the
    /// manager's Error first.
    /// </summary>
    private static bool Pruefen(bool bErgebnis)
    {
        if (!bErgebnis)
            Console.WriteLine("Error: " + s_oGeraet.Error);
        return bErgebnis;
    }
}
