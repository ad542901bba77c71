/*
 * Checks the device manager against simulated modules looked up by port name. Each test opens a
 * manager with Hilfe.Oeffnen, sets or reads module state through LanreTroModulSimulation.Holen,
 * asserts on what the manager reports, and ends with DeinitDevice. Module state set on a port
 * stays in place for later tests, so the configuration test uses a fresh module on its own port.
 */
using LanreTro;
using LanreTro.Stubs;
using Xunit;

public class ModulTests
{
    [Fact]
    public void DIGIO_Ausgaenge_und_Eingaenge_lesen()
    {
        LanreTroDeviceManager oGeraet = Hilfe.Oeffnen("COM1");
        // The manager only learns this input value through DIGIO_GetStatusInputs, so setting it
        // after opening is enough.
        LanreTroModulSimulation.Holen("COM1").DigInData = 0x81;
        Assert.True(oGeraet.DIGIO_SetDigOut(0xA5));
        Assert.True(oGeraet.DIGIO_Get_StatusOutputs());
        // The status read must return exactly the 0xA5 written just before.
        Assert.Equal(0xA5, oGeraet.DigOutData);
        Assert.True(oGeraet.DIGIO_GetStatusInputs());
        Assert.Equal(0x81, oGeraet.DigInData);

        // Ein einmal gescheitertes Schreiben blockiert die folgenden Aufrufe nicht.
        LanreTroModulSimulation.Holen("COM1").Entfernt = true;
        // With the module marked removed, the write must fail; the next write then checks that the
        // manager recovers.
        Assert.False(oGeraet.DIGIO_SetDigOut(0x01));
        LanreTroModulSimulation.Holen("COM1").Entfernt = false;
        Assert.True(oGeraet.DIGIO_SetDigOut(0x5A), oGeraet.Error);
        // Checks the module itself received the value, not only the manager's own field.
        Assert.Equal(0x5A, LanreTroModulSimulation.Holen("COM1").DigOutData);
        oGeraet.DeinitDevice();
    }

    [Fact]
    public void MEMS_Sensordaten_mit_negativen_Werten()
    {
        // The asserts fix the scaling: 16384 counts give 9.81 and -8192 give -4.905, temperature
        // 340 gives 37.53 (340/340 plus 36.53), and gyro 164 gives 10 (164/16.4).
        LanreTroModulSimulation.Holen("COM3").MEMS_Sensordaten = new short[] { 0, -8192, 16384, 340, 164, -164, 0 };
        LanreTroDeviceManager oGeraet = Hilfe.Oeffnen("COM3");
        Assert.True(oGeraet.MEMS_Get_Sensor_Data());
        Assert.Equal(0, oGeraet.m_dMEMS_Acceleration_X, 9);
        Assert.Equal(-4.905, oGeraet.m_dMEMS_Acceleration_Y, 9);
        Assert.Equal(9.81, oGeraet.m_dMEMS_Acceleration_Z, 9);
        Assert.Equal(37.53, oGeraet.m_dMEMS_Temperature, 9);
        Assert.Equal(10, oGeraet.m_dMEMS_Gyro_X, 9);
        Assert.Equal(-10, oGeraet.m_dMEMS_Gyro_Y, 9);
        Assert.Equal(0, oGeraet.m_dMEMS_Gyro_Z, 9);
        oGeraet.DeinitDevice();
    }

    [Fact]
    public void MEMS_Konfiguration_wird_vom_Modul_gelesen()
    {
        // A fresh module, so no configuration written by other tests is present.
        Hilfe.NeuesModul("COM30", new LanreTroModulSimulation("LanreTro-MEMs"));
        LanreTroDeviceManager oGeraet = Hilfe.Oeffnen("COM30");
        Assert.True(oGeraet.MEMS_Set_Configuration(LanreTroDeviceManager.MEMS_Gyroscope_Messbereiche.eMessbereich_1000,
            LanreTroDeviceManager.MEMS_Acceleration_Messbereiche.eMessbereich_8_g, LanreTroDeviceManager.MEMS_Filtereinstellungen.eBandbreite_44_Hz));
        oGeraet.DeinitDevice();

        // Ein neuer Manager kennt nur, was das Modul meldet.
        oGeraet = Hilfe.Oeffnen("COM30");
        // This manager never set the configuration, so these values can only come from the module.
        Assert.True(oGeraet.MEMS_Get_Configuration());
        Assert.Equal("+- 1000 Grad/sec", oGeraet.MEMS_Get_Gyroskop_Messbereich());
        Assert.Equal("+- 8 g", oGeraet.MEMS_Get_Accelerarion_Messbereich());
        Assert.Equal(" 44 Hz", oGeraet.MEMS_Get_Filtereinstellungen());
        oGeraet.DeinitDevice();
    }

    [Fact]
    public void MEMS_Reset_und_Autosend()
    {
        LanreTroDeviceManager oGeraet = Hilfe.Oeffnen("COM3");
        Assert.True(oGeraet.MEMS_Set_Autosend(true));
        Assert.True(oGeraet.MEMS_Get_Configuration());
        // The autosend flag is read back from the module by MEMS_Get_Configuration.
        Assert.True(oGeraet.m_bAutosendData);
        Assert.True(oGeraet.MEMS_Set_Autosend(false));
        Assert.True(oGeraet.MEMS_Reset_Device());
        oGeraet.DeinitDevice();
    }

    [Fact]
    public void RPM_Autosend_ein_und_aus()
    {
        LanreTroDeviceManager oGeraet = Hilfe.Oeffnen("COM5");
        Assert.True(oGeraet.RPM_SetAutosend(true));
        Assert.True(oGeraet.RPM_SetAutosend(false));
        oGeraet.DeinitDevice();
    }
}
