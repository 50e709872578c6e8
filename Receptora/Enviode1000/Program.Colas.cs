using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Enviode1000
{
    public partial class Program
    {
        // Arranca (o detiene al salir) los threads de la receptora
        static void ini_thread(bool iniciar)
        {
            List<Thread> hilos = new List<Thread> { Cola_Xbee, bridge_TCP, city_TCP, Control_FT };
            if (recGPRS)
            {
                hilos.Add(Rx_gprs);
            }

            if (iniciar)
            {
                // The base is loaded before Control_FT starts, so the first check sees the saved
                // units.
                deserializo();  // la base de equipos guardada, antes de que arranque el control de faltas de test
                foreach (Thread hilo in hilos)
                {
                    // Background threads do not keep the process alive on exit.
                    hilo.IsBackground = true;
                    hilo.Start();
                }
            }
            else
            {
                foreach (Thread hilo in hilos)
                {
                    if (hilo.IsAlive)
                    {
                        hilo.Abort();
                    }
                }
            }
        }

        // Encola un frame API para el modem
        public static void Add_list_to_Xbee(byte[] frame)
        {
            lock (locker)
            {
                Cola_send.Add(frame);
            }
        }

        // Escribe en el modem los frames de la cola, uno cada ms milisegundos
        static void cola_to_Xbee(int ms)
        {
            while (true)
            {
                byte[] frame = null;
                lock (locker)
                {
                    if (Cola_send.Count > 0)
                    {
                        frame = Cola_send[0];
                        Cola_send.RemoveAt(0);
                    }
                }
                if (frame != null)
                {
                    try
                    {
                        // The write happens outside the lock so callers adding frames do not wait
                        // on the serial port. A frame that fails to write is logged and not
                        // retried.
                        ModemPort.Write(frame, 0, frame.Length);
                    }
                    catch (Exception ex)
                    {
                        WriteLine("***;", ";Error cola_to_Xbee, verifique el modem " + ex.Message);
                    }
                }
                // The sleep also runs after a send, so ms 50 allows at most 20 frames per second.
                Thread.Sleep(ms);
            }
        }

        // Frames del modem para los clientes del puente TCP
        public static void Add_list_to_bridge(byte[] frame)
        {
            lock (locker)
            {
                Cola_send_bridge.Add(frame);
            }
        }

        static void Ges_bridge(int timeout_s)
        {
            relay_TCP(Puerto_BT_TCP, timeout_s, Cola_send_bridge, "Bridge");
        }

        // Frames LanvoTor para los clientes City TCP
        public static void Add_list_to_lanvotor(byte[] frame)
        {
            lock (locker)
            {
                Cola_send_lanvotor.Add(frame);
            }
        }

        static void Ges_City(int timeout_s)
        {
            relay_TCP(Puerto_CT_TCP, timeout_s, Cola_send_lanvotor, "City");
        }

        // Servidor TCP: reparte los frames de la cola a sus clientes (sin clientes se descartan) y pasa al modem
        // los frames API (0x7E, largo, ..., checksum) que ellos envian; cierra al cliente inactivo mas de timeout_s
        static void relay_TCP(int puerto, int timeout_s, List<byte[]> cola, string nombre)
        {
            TcpListener servidor = new TcpListener(IPAddress.Any, puerto);
            servidor.Start();
            WriteLine("***;", ";" + nombre + " TCP escuchando en el puerto " + puerto);

            List<TcpClient> clientes = new List<TcpClient>();
            Dictionary<TcpClient, List<byte>> recibido = new Dictionary<TcpClient, List<byte>>();
            Dictionary<TcpClient, DateTime> actividad = new Dictionary<TcpClient, DateTime>();
            while (true)
            {
                // Pending keeps AcceptTcpClient from blocking the relay loop.
                while (servidor.Pending())
                {
                    TcpClient nuevo = servidor.AcceptTcpClient();
                    clientes.Add(nuevo);
                    recibido[nuevo] = new List<byte>();
                    actividad[nuevo] = DateTime.Now;
                    WriteLine("***;", ";Cliente " + nombre + " TCP conectado " + nuevo.Client.RemoteEndPoint);
                }

                byte[][] salientes;
                lock (locker)
                {
                    salientes = cola.ToArray();
                    cola.Clear();
                }

                // This iterates over a copy because clients are removed inside the loop.
                foreach (TcpClient cliente in clientes.ToArray())
                {
                    string motivo = null;
                    try
                    {
                        foreach (byte[] frame in salientes)
                        {
                            cliente.GetStream().Write(frame, 0, frame.Length);
                            actividad[cliente] = DateTime.Now;
                        }
                        if (cliente.Available > 0)
                        {
                            byte[] datos = new byte[cliente.Available];
                            int leidos = cliente.GetStream().Read(datos, 0, datos.Length);
                            recibido[cliente].AddRange(new ArraySegment<byte>(datos, 0, leidos));
                            actividad[cliente] = DateTime.Now;
                            frames_al_modem(recibido[cliente], nombre);
                        }
                        else if (cliente.Client.Poll(0, SelectMode.SelectRead))
                        {
                            motivo = "desconectado";
                        }
                        // The idle time counts from the last send or receive, so a client that
                        // only receives frames stays connected.
                        if ((DateTime.Now - actividad[cliente]).TotalSeconds > timeout_s)
                        {
                            motivo = "inactivo";
                        }
                    }
                    catch (Exception ex)
                    {
                        motivo = ex.Message;
                    }
                    if (motivo != null)
                    {
                        WriteLine("***;", ";Cliente " + nombre + " TCP cerrado: " + motivo);
                        cliente.Close();
                        clientes.Remove(cliente);
                        recibido.Remove(cliente);
                        actividad.Remove(cliente);
                    }
                }
                Thread.Sleep(10);
            }
        }

        // Pasa al modem los frames API completos del buffer de un cliente TCP
        static void frames_al_modem(List<byte> buffer, string nombre)
        {
            // Bytes before the 0x7E delimiter are discarded to resynchronise.
            while (buffer.Count > 0 && buffer[0] != 0x7E)
            {
                buffer.RemoveAt(0);
            }
            // The length field in bytes 1-2 is big-endian. Adding 4 covers the delimiter, the two
            // length bytes and the checksum, e.g. 7E 00 04 gives an 8-byte frame. An incomplete
            // frame stays in the buffer for the next read.
            while (buffer.Count >= 4 && buffer.Count >= (buffer[1] << 8 | buffer[2]) + 4)
            {
                int largo = (buffer[1] << 8 | buffer[2]) + 4;
                byte[] frame = buffer.GetRange(0, largo).ToArray();
                buffer.RemoveRange(0, largo);

                if (Receptora.Xbee_encapsulado.Xbee_CHK_valor(frame) == 0)   // con su checksum la suma da 0xFF
                {
                    WriteLine("RX " + nombre + " TCP;", ";" + BitConverter.ToString(frame).Replace("-", ";"));
                    Add_list_to_Xbee(frame);
                }
                else
                {
                    WriteLine("RX " + nombre + " TCP;", ";Checksum erroneo;" + BitConverter.ToString(frame).Replace("-", ";"));
                }
                while (buffer.Count > 0 && buffer[0] != 0x7E)
                {
                    buffer.RemoveAt(0);
                }
            }
        }
    }
}
