/*
 * Checks the DMS functions of LanreTroDeviceManager against simulated modules: value scaling,
 * overload, supply and temperature scaling, sample rate, calibration, demo mode, autosend, reset
 * and rejection of damaged frames. Tests that change module state or depend on the frame counter
 * starting fresh get their own module on an unused port through OeffnenMitNeuemModul. The others
 * use the shared module on COM2 and put back what they change.
 */
using LanreTro;
using LanreTro.Stubs;
using Xunit;

public class DmsTests
{
    /// <summary>
    /// Expected mV for 0xC00000. The tests show the value is linear in the distance from 0x800000:
    /// 0x800000 gives 0, 0xA00000 gives 4.8828125 and 0xC00000 twice that.
    /// </summary>
    private const double cd_BIPOLAR_0xC00000_mV = 9.765625;

    private static LanreTroDeviceManager OeffnenMitNeuemModul(string sPort, out LanreTroModulSimulation oModul)
    {
        oModul = Hilfe.NeuesModul(sPort, new LanreTroModulSimulation("LanreTro-DMS"));
        return Hilfe.Oeffnen(sPort);
    }

    [Fact]
    public void DMS_GetDMSValue_rechnet_mV_und_mV_V()
    {
        LanreTroModulSimulation oModul;
        LanreTroDeviceManager oGeraet = OeffnenMitNeuemModul("COM20", out oModul);
        oModul.DMS_ADC = 0xC00000;
        Assert.True(oGeraet.DMS_GetDMSValue());
        Assert.Equal(cd_BIPOLAR_0xC00000_mV, oGeraet.m_dDMS_Value_mV, 9);
        // mV/V is expected to be mV divided by 2.5: 9.765625 / 2.5 = 3.90625. The third argument
        // is the number of decimal places compared.
        Assert.Equal(3.90625, oGeraet.m_dDMS_Value_mV_V, 9);
        oGeraet.DeinitDevice();
    }

    [Fact]
    public void DMS_Ueberlast_nur_an_den_Enden()
    {
        LanreTroModulSimulation oModul = LanreTroModulSimulation.Holen("COM2");
        LanreTroDeviceManager oGeraet = Hilfe.Oeffnen("COM2");
        // Midscale of the 24-bit range reads as 0 mV and is not an overload; both ends of the
        // range, 0xFFFFFF and 0, are.
        oModul.DMS_ADC = 0x800000;
        Assert.True(oGeraet.DMS_GetDMSValue());
        Assert.Equal(0, oGeraet.m_dDMS_Value_mV, 9);
        Assert.False(oGeraet.DMS_HadOverload());
        foreach (int iEnde in new[] { 0xFFFFFF, 0 })
        {
            oModul.DMS_ADC = iEnde;
            Assert.True(oGeraet.DMS_GetDMSValue());
            Assert.True(oGeraet.DMS_HadOverload());
        }
        // Restores the default of the shared COM2 module so later tests reading it see 0xC00000
        // again.
        oModul.DMS_ADC = 0xC00000;
        oGeraet.DeinitDevice();
    }

    [Fact]
    public void DMS_Versorgung_und_Temperatur_skaliert()
    {
        LanreTroModulSimulation oModul;
        LanreTroDeviceManager oGeraet = OeffnenMitNeuemModul("COM21", out oModul);
        Assert.True(oGeraet.DMS_GetSupplyVoltage());
        Assert.True(oGeraet.DMS_GetTemperature());
        // Expected values are the module's raw integers times fixed factors. With the defaults,
        // 0x8C0000 gives about 5.0 V and 0x380000 a temperature of about 25.
        Assert.Equal(oModul.DMS_Versorgung * 5.448237061500549e-07, oGeraet.m_dDMS_SupplyVoltage, 9);
        Assert.Equal(oModul.DMS_Temperatur * 6.810296326875687e-06, oGeraet.m_dDMS_Temperatur, 9);
        oGeraet.DeinitDevice();
    }

    [Fact]
    public void DMS_Abtastrate_setzen_und_lesen()
    {
        LanreTroDeviceManager oGeraet = Hilfe.Oeffnen("COM2");
        string sAbtastrate = "";
        Assert.True(oGeraet.DMS_SetSampleRate(LanreTroDeviceManager.AD779x_Abtastraten.AD779x_SAMPLE_RATE_10_HZ_69_DB));
        Assert.True(oGeraet.DMS_GetSampleRate(ref sAbtastrate));
        // The leading spaces are part of the text the manager returns. An enum value without a
        // name gives "nicht definiert" instead of an exception.
        Assert.Equal("  10 Hz 69 dB", sAbtastrate);
        Assert.Equal("nicht definiert", oGeraet.DMS_GetSampleRateAsString((LanreTroDeviceManager.AD779x_Abtastraten)42));
        oGeraet.DeinitDevice();
    }

    [Fact]
    public void DMS_Kalibrierungen()
    {
        LanreTroDeviceManager oGeraet = Hilfe.Oeffnen("COM2");
        Assert.True(oGeraet.DMS_CalibrateInternalOffset());
        Assert.True(oGeraet.DMS_CalibrateSystemOffset());
        Assert.True(oGeraet.DMS_CalibrateSystemFullscale());
        oGeraet.DeinitDevice();
    }

    [Fact]
    public void DMS_Autosend_liefert_Werte_ohne_Anfrage()
    {
        LanreTroModulSimulation oModul;
        LanreTroDeviceManager oGeraet = OeffnenMitNeuemModul("COM22", out oModul);
        Assert.True(oGeraet.DMS_SetAutosend(true));
        // Changed after autosend is on, so the wait succeeds only once a frame sent without any
        // request carries the new value.
        oModul.DMS_ADC = 0xA00000;
        Hilfe.Warten(() => oGeraet.m_dDMS_Value_mV == 4.8828125);
        Assert.True(oGeraet.DMS_SetAutosend(false));
        oGeraet.DeinitDevice();
    }

    [Fact]
    public void DMS_Demomodus()
    {
        LanreTroDeviceManager oGeraet = Hilfe.Oeffnen("COM2");
        Assert.True(oGeraet.DMS_EnableDemoMode(LanreTroDeviceManager.AD779x_DEMO_MODI.eAD779x_DEMO_MODUS_TRIANGLE));
        Assert.Equal(LanreTroDeviceManager.AD779x_DEMO_MODI.eAD779x_DEMO_MODUS_TRIANGLE, oGeraet.DMS_DemoMode);
        oGeraet.DeinitDevice();
    }

    [Fact]
    public void DMS_ResetDevice_leert_die_Werte()
    {
        LanreTroModulSimulation oModul;
        LanreTroDeviceManager oGeraet = OeffnenMitNeuemModul("COM23", out oModul);
        // All three reads must have filled their fields first, so that the zeroes after
        // DMS_ResetDevice show the reset clearing them.
        Assert.True(oGeraet.DMS_GetDMSValue() && oGeraet.DMS_GetSupplyVoltage() && oGeraet.DMS_GetTemperature());
        Assert.NotEqual(0, oGeraet.m_dDMS_Value_mV);
        Assert.True(oGeraet.DMS_ResetDevice());
        Assert.Equal(0, oGeraet.m_dDMS_Value_mV);
        Assert.Equal(0, oGeraet.m_dDMS_Value_mV_V);
        Assert.Equal(0, oGeraet.m_dDMS_SupplyVoltage);
        Assert.Equal(0, oGeraet.m_dDMS_Temperatur);
        oGeraet.DeinitDevice();
    }

    [Fact]
    public void DMS_fehlerhafte_Rahmen_behalten_den_alten_Wert()
    {
        LanreTroModulSimulation oModul;
        LanreTroDeviceManager oGeraet = OeffnenMitNeuemModul("COM24", out oModul);
        // Nach dem Reset sendet das Modul Zähler 0; die Bibliothek erwartet danach 1.
        Assert.True(oGeraet.DMS_GetDMSValue());
        string[,] asFaelle =
        {
            { "!C,C,A00000,01,00\n\r", "Fehlerhafte Checksumme" },
            { "!C,C,A00000,07,A7\n\r", "Falscher Rollercounter" },
            { "!C,C,A00000,02\n\r", "Falsche Anzahl Daten" },
        };
        for (int i1 = 0; i1 < asFaelle.GetLength(0); i1++)
        {
            // Cleared so that the wait below ends only on the message this frame produces.
            oGeraet.Error = "";
            oModul.SendeRohdaten(asFaelle[i1, 0]);
            Hilfe.Warten(() => oGeraet.Error != "");
            Assert.Contains(asFaelle[i1, 1], oGeraet.Error);
            // Every rejected frame leaves the value from the first read, 0xC00000, untouched.
            Assert.Equal(cd_BIPOLAR_0xC00000_mV, oGeraet.m_dDMS_Value_mV, 9);
        }

        // Nach dem Rahmen mit Zähler 07 (ein verlorener Rahmen) zählt die Bibliothek von dort weiter.
        oModul.SendeRohdaten("!C,C,A00000,08,A8\n\r");
        Hilfe.Warten(() => oGeraet.m_dDMS_Value_mV == 4.8828125);

        // Der zehnte Rahmen falscher Länge meldet das Überschreiten der Fehlergrenze.
        for (int i1 = 0; i1 < 9; i1++)
            oModul.SendeRohdaten("!C,C,A00000,02\n\r");
        // The expected text contains two spaces before "überschritten" and must match that
        // exactly.
        Hilfe.Warten(() => oGeraet.Error.Contains("Die maximale Anzahl von Fehlern in der Kommunikation wurde  überschritten."));
        oGeraet.DeinitDevice();
    }
}
