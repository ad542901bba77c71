using System;
using System.Threading;
using LanreTro;
using LanreTro.Stubs;
using Xunit;

// Die Tests teilen sich die simulierten Module der Ports: nacheinander ausführen.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Hilfe
{
    public static LanreTroDeviceManager Oeffnen(string sPort)
    {
        LanreTroDeviceManager oGeraet = new LanreTroDeviceManager();
        Assert.True(oGeraet.InitGeraet(sPort), oGeraet.Error);
        return oGeraet;
    }

    public static LanreTroModulSimulation NeuesModul(string sPort, LanreTroModulSimulation oModul)
    {
        LanreTroModulSimulation.Setzen(sPort, oModul);
        return oModul;
    }

    /// <summary>
    /// Wartet höchstens zwei Sekunden, bis die Bedingung erfüllt ist (Daten kommen auf einem anderen Thread an).
    /// </summary>
    public static void Warten(Func<bool> fBedingung)
    {
        for (int i1 = 0; i1 < 2000 && !fBedingung(); i1++)
            Thread.Sleep(1);
        Assert.True(fBedingung());
    }
}
