// Stand-in (kein Produktivcode): ersetzt System.IO.Ports.SerialPort in Builds außerhalb von Windows.
// Monos SerialPort kann kein Pseudo-Terminal öffnen und löst DataReceived nie aus; dieser Port ist
// statt dessen mit den simulierten LanreTro-Modulen aus LanreTroModulSimulation.cs verbunden.
// Er enthält nur die Member, die die Bibliothek aufruft.
using System.Collections.Generic;
using System.Text;
using System.Threading;
using LanreTro.Stubs;

namespace System.IO.Ports
{
    public class SerialPort
    {
        private readonly List<byte> m_lstEingangspuffer = new List<byte>();
        private readonly object m_oEreignisLock = new object();
        private LanreTroModulSimulation m_oModul;

        public SerialPort(string portName)
        {
            PortName = portName;
            Encoding = new ASCIIEncoding();
        }

        public string PortName { get; set; }
        public bool IsOpen { get { return m_oModul != null; } }
        public Encoding Encoding { get; set; }
        public event SerialDataReceivedEventHandler DataReceived;

        public static string[] GetPortNames()
        {
            return LanreTroModulSimulation.GetPortNames();
        }

        public void Open()
        {
            LanreTroModulSimulation oModul = LanreTroModulSimulation.Holen(PortName);
            if (oModul == null)
                throw new IOException("Der Port '" + PortName + "' ist nicht vorhanden.");
            oModul.Verbinden(this);
            m_oModul = oModul;
        }

        public void Close()
        {
            if (m_oModul != null)
                m_oModul.Trennen(this);
            m_oModul = null;
        }

        public void DiscardInBuffer()
        {
            lock (m_lstEingangspuffer)
                m_lstEingangspuffer.Clear();
        }

        public void DiscardOutBuffer()
        {
            // Geschriebene Zeilen gehen sofort an das Modul, es gibt keinen Ausgangspuffer.
        }

        public void WriteLine(string sText)
        {
            LanreTroModulSimulation oModul = m_oModul;
            if (oModul == null)
                throw new InvalidOperationException("Der Port ist geschlossen.");
            // Ein abgezogenes Gerät: der Port bleibt offen, das Schreiben scheitert.
            if (oModul.Entfernt)
                throw new IOException("Das Gerät an '" + PortName + "' wurde entfernt.");
            oModul.Empfangen(sText);
        }

        public string ReadExisting()
        {
            if (!IsOpen)
                throw new InvalidOperationException("Der Port ist geschlossen.");
            byte[] abyDaten;
            lock (m_lstEingangspuffer)
            {
                abyDaten = m_lstEingangspuffer.ToArray();
                m_lstEingangspuffer.Clear();
            }
            return Encoding.GetString(abyDaten);
        }

        /// <summary>
        /// Vom Modul aufgerufen: legt die Bytes in den Eingangspuffer und löst DataReceived auf einem
        /// anderen Thread aus. Die Ereignisse laufen nacheinander, wie beim echten Port.
        /// </summary>
        internal void DatenAnkommen(byte[] abyDaten)
        {
            lock (m_lstEingangspuffer)
                m_lstEingangspuffer.AddRange(abyDaten);
            ThreadPool.QueueUserWorkItem(delegate
            {
                lock (m_oEreignisLock)
                {
                    SerialDataReceivedEventHandler oHandler = DataReceived;
                    if (oHandler != null && IsOpen)
                        oHandler(this, null);
                }
            });
        }
    }
}
