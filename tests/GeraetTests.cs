/*
 * Tests identification, opening and closing, the serial number, the log file, failed InitGeraet
 * calls and argument checks of LanreTroDeviceManager. Most run against the default simulated
 * modules on COM1, COM2 and COM4. Tests that alter a module register a fresh one on their own port
 * (COM13 to COM15), so the shared defaults stay as the other tests expect them.
 */
using System;
using System.Diagnostics;
using System.IO;
using LanreTro;
using LanreTro.Stubs;
using Xunit;

public class GeraetTests
{
    [Fact]
    public void InitGeraet_identifiziert_das_Modul()
    {
        LanreTroDeviceManager oGeraet = Hilfe.Oeffnen("COM4");
        Assert.Equal("Torvibex PC-Messtechnik", oGeraet.Hersteller);
        Assert.Equal("LanreTro-DMS-MEMs", oGeraet.ModulKennung);
        Assert.Equal("2026.0001", oGeraet.SerialNumber);
        // The module sends the version as the text "1.05"; the manager exposes it as a number.
        Assert.Equal(1.05, oGeraet.FirmwareVersion);
        Assert.Equal("AD7709", oGeraet.DMSInfo);
        Assert.Equal("Beschleunigung+Gyroskop", oGeraet.MEMSInfo);
        Assert.Equal(LanreTroDeviceManager.MODUL_TYP.eLanreTro_DMS_MEMs, oGeraet.Modultyp);
        Assert.True(oGeraet.DeviceHasDMS);
        Assert.True(oGeraet.DeviceHasMEMs);
        Assert.Equal("mV/V", oGeraet.DefaultUnit);
        oGeraet.DeinitDevice();
    }

    [Fact]
    public void DeinitDevice_schliesst_und_der_Port_oeffnet_wieder()
    {
        LanreTroDeviceManager oGeraet = Hilfe.Oeffnen("COM4");
        Assert.True(oGeraet.DeinitDevice());
        Assert.False(oGeraet.Initialized);
        Assert.Equal(LanreTroDeviceManager.MODUL_TYP.eNothing, oGeraet.Modultyp);
        // After DeinitDevice, commands fail again, yet the same object can InitGeraet the same
        // port anew.
        Assert.False(oGeraet.DMS_GetDMSValue());
        Assert.True(oGeraet.InitGeraet("COM4"), oGeraet.Error);
        oGeraet.DeinitDevice();

        // Schließt DeinitDevice den Port, während ein Empfangsereignis läuft, endet dieses ohne Ausnahme.
        oGeraet = new LanreTroDeviceManager("", true);
        Assert.True(oGeraet.InitGeraet("COM1"), oGeraet.Error);
        // The observer calls DeinitDevice from inside the first trace message of the receive
        // handler, so the port closes while that handler is still running.
        EmpfangBeobachter oBeobachter = new EmpfangBeobachter(() => oGeraet.DeinitDevice());
        Trace.Listeners.Add(oBeobachter);
        try
        {
            // An unrequested digI/O input frame, sent only to start a receive event.
            LanreTroModulSimulation.Holen("COM1").SendeRohdaten("!BA00\n\r");
            // Waits for the handler's closing trace message, which shows it ran to its end after
            // the port was closed.
            Hilfe.Warten(() => oBeobachter.Beendet);
        }
        finally
        {
            // Trace.Listeners is shared by the whole process, so the observer is removed even when
            // the wait fails.
            Trace.Listeners.Remove(oBeobachter);
        }
        Assert.False(oGeraet.Initialized);
    }

    /// <summary>
    /// Ruft beim ersten Empfangsereignis aAktion auf und merkt sich, wann der Empfang beendet ist.
    /// </summary>
    private class EmpfangBeobachter : TraceListener
    {
        private Action m_aAktion;
        public bool Beendet { get; private set; }

        public EmpfangBeobachter(Action aAktion)
        {
            m_aAktion = aAktion;
        }

        /// <summary>
        /// Only WriteLine is watched; output through Write is dropped.
        /// </summary>
        public override void Write(string sMessage)
        {
        }

        public override void WriteLine(string sMessage)
        {
            // m_aAktion is cleared before the call, so trace lines written during the action
            // cannot start it a second time. The closing message is counted only after the action
            // has run.
            Action aAktion = m_aAktion;
            if (aAktion != null && sMessage.Contains("DataReceivedHandler aufgerufen"))
            {
                m_aAktion = null;
                aAktion();
            }
            else if (aAktion == null && sMessage.StartsWith("DataReceivedHandler:") && sMessage.EndsWith("beendet"))
            {
                Beendet = true;
            }
        }
    }

    [Fact]
    public void Set_SerialNumber_wird_vom_Modul_gemeldet()
    {
        Hilfe.NeuesModul("COM14", new LanreTroModulSimulation("LanreTro-DMS"));
        LanreTroDeviceManager oGeraet = Hilfe.Oeffnen("COM14");
        Assert.True(oGeraet.Set_SerialNumber(42));
        Assert.True(oGeraet.GetModulInformation());
        // The number is written zero-padded to four digits after the current year, and
        // GetModulInformation reads the stored value back from the module.
        Assert.Equal(DateTime.Now.Year + ".0042", oGeraet.SerialNumber);
        oGeraet.DeinitDevice();
    }

    [Fact]
    public void Logdatei_erhaelt_die_Zeilen_von_InitGeraet()
    {
        string sDatei = Path.GetTempFileName();
        LanreTroDeviceManager oGeraet = new LanreTroDeviceManager(sDatei, true, new object());
        Assert.True(oGeraet.InitGeraet("COM2"), oGeraet.Error);
        // Read before DeinitDevice, so only the lines written while opening are counted.
        string[] asZeilen = File.ReadAllLines(sDatei);
        oGeraet.DeinitDevice();
        File.Delete(sDatei);

        // Exactly nine lines are expected, each starting with a ten-digit number and the manager's
        // name.
        Assert.Equal(9, asZeilen.Length);
        Assert.All(asZeilen, s => Assert.Matches(@"^\d{10} : LanreTro Gerätemanager : ", s));
        Assert.Contains(asZeilen, s => s.EndsWith(" : - Modulkennung      : LanreTro-DMS"));
    }

    [Fact]
    public void InitGeraet_scheitert_mit_Grund()
    {
        LanreTroDeviceManager oGeraet = new LanreTroDeviceManager();
        // COM9 has no module, so opening fails and the error names the port.
        Assert.False(oGeraet.InitGeraet("COM9"));
        Assert.Contains("COM9", oGeraet.Error);
        Assert.False(oGeraet.Initialized);

        var aFaelle = new[]
        {
            Tuple.Create(new LanreTroModulSimulation("LanreTro-DMS") { Hersteller = "Fremdfirma" }, "Falsche Herstellerkennung"),
            Tuple.Create(new LanreTroModulSimulation("LanreTro-XYZ"), "Ungültige Modulkennung"),
            Tuple.Create(new LanreTroModulSimulation("LanreTro-DMS") { FirmwareVersion = "0.99" }, "zu niedrig"),
            // Meldet sich als digI/O (das letzte MK-Feld zählt), beantwortet aber keine digI/O-Befehle.
            Tuple.Create(new LanreTroModulSimulation("Fremd,MK:LanreTro-digI/O"), "Fehler beim Auslesen"),
        };
        foreach (var oFall in aFaelle)
        {
            // Each case replaces the module on COM13 and uses a new manager, so no state carries
            // over between cases.
            Hilfe.NeuesModul("COM13", oFall.Item1);
            oGeraet = new LanreTroDeviceManager();
            Assert.False(oGeraet.InitGeraet("COM13"));
            Assert.Contains(oFall.Item2, oGeraet.Error);
            Assert.False(oGeraet.Initialized);
        }

        oGeraet = Hilfe.Oeffnen("COM2");
        // A second InitGeraet on a manager that is already open is refused.
        Assert.False(oGeraet.InitGeraet("COM2"));
        Assert.Contains("bereits offen", oGeraet.Error);
        oGeraet.DeinitDevice();
    }

    [Fact]
    public void Befehle_vor_InitGeraet_werden_abgelehnt()
    {
        LanreTroDeviceManager oGeraet = new LanreTroDeviceManager();
        string sAbtastrate = "";
        LanreTroDeviceManager.AD779x_Abtastraten eAbtastrate = LanreTroDeviceManager.AD779x_Abtastraten.AD779x_SAMPLE_RATE_CLEAR;
        Func<bool>[] aBefehle =
        {
            oGeraet.GetModulInformation, () => oGeraet.Set_SerialNumber(1),
            () => oGeraet.DIGIO_SetDigOut(1), oGeraet.DIGIO_GetStatusInputs, oGeraet.DIGIO_Get_StatusOutputs,
            oGeraet.DMS_GetDMSValue, oGeraet.DMS_GetSupplyVoltage, oGeraet.DMS_GetTemperature,
            () => oGeraet.DMS_SetSampleRate(eAbtastrate), () => oGeraet.DMS_GetSampleRate(ref sAbtastrate),
            () => oGeraet.DMS_GetSampleRate(ref eAbtastrate),
            () => oGeraet.DMS_EnableDemoMode(LanreTroDeviceManager.AD779x_DEMO_MODI.eAD779x_DEMO_MODUS_SQUARE),
            oGeraet.DMS_CalibrateInternalOffset, oGeraet.DMS_CalibrateSystemOffset, oGeraet.DMS_CalibrateSystemFullscale,
            () => oGeraet.DMS_SetAutosend(true), oGeraet.DMS_ResetDevice, () => oGeraet.RPM_SetAutosend(true),
            oGeraet.MEMS_Reset_Device, () => oGeraet.MEMS_Set_Autosend(true), oGeraet.MEMS_Get_Sensor_Data,
            oGeraet.MEMS_Get_Configuration,
            () => oGeraet.MEMS_Set_Configuration(LanreTroDeviceManager.MEMS_Gyroscope_Messbereiche.eMessbereich_250,
                LanreTroDeviceManager.MEMS_Acceleration_Messbereiche.eMessbereich_2_g, LanreTroDeviceManager.MEMS_Filtereinstellungen.eBandbreite_5_Hz),
        };
        foreach (Func<bool> fBefehl in aBefehle)
        {
            // Reset before each command, so every command must set the message itself.
            oGeraet.Error = "";
            Assert.False(fBefehl());
            Assert.Equal("Bitte erst InitGeraet(COM-Port-Nummer) aufrufen", oGeraet.Error);
        }
    }

    [Fact]
    public void Ungueltige_Parameter_erreichen_das_Modul_nicht()
    {
        LanreTroModulSimulation oModul = Hilfe.NeuesModul("COM15", new LanreTroModulSimulation("LanreTro-DMS"));
        LanreTroDeviceManager oGeraet = Hilfe.Oeffnen("COM15");
        // Five digits are refused before anything is sent; the module keeps its default serial
        // number.
        Assert.False(oGeraet.Set_SerialNumber(10000));
        Assert.Contains("Seriennummer zu groß", oGeraet.Error);
        Assert.Equal("2026.0001", oModul.SerialNumber);

        Assert.False(oGeraet.DMS_EnableDemoMode(LanreTroDeviceManager.AD779x_DEMO_MODI.eAD779x_DEMO_MODUS_UNDEFINED));
        Assert.Contains("Demo-Modus", oGeraet.Error);
        // The undefined mode is rejected and the reported mode stays DISABLED.
        Assert.Equal(LanreTroDeviceManager.AD779x_DEMO_MODI.eAD779x_DEMO_MODUS_DISABLED, oGeraet.DMS_DemoMode);
        oGeraet.DeinitDevice();
    }
}
