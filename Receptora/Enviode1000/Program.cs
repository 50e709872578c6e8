/*
 * Holds the receiver's shared static state and methods that read and update it. Much of the work
 * centres on BaseDatos, a per-device table keyed by the integer MAC; the state also includes
 * serial ports, outgoing byte-frame lists, counters and worker threads. Outgoing frames are never
 * written to a port here: they are passed to Add_list_to_Xbee or Add_list_to_bridge, and changed
 * device states are handed to Actualizo_base. Nucleator packet numbers are checked against the
 * last values stored per MAC. Test-period programming goes to one device at a time, and its
 * outcome is kept in peri_66 and peri_6A3. Access-control commands are routed by account number,
 * UDP datagrams are answered with their own payload, and a MAC-to-nucleator map is passed to
 * m_Request.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Threading;
using System.Timers;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using Receptora;
using System.IO.Ports;
using System.Collections;
using System.Data.SqlClient;
using System.Data;
using MelletraRequest;
using System.Globalization;
using System.Management;
using System.IO.Compression;
using System.Collections.Concurrent;

using UpdateLib;

namespace Enviode1000
{
    /// <summary>
    /// An implementation of a server that uses asynchronous
    /// socket functions and can handle multiple clients.
    /// </summary>
    public partial class Program
    {

        private static bool isRunningOnMono = false;
        private static bool isRunningOnInitialized = false;
        
        //Hace el enlace entre la lib y el aplicativo. 
        //Solo se instancia la primera vez, el resto de las veces solo se reusa
        
        private static System.IO.FileStream stream = null;
        /// <summary>
        /// send_nucleators calls writeLog and sendNucleationData on this object without checking
        /// it, so it must be assigned before that method runs.
        /// </summary>
        private static MelletraRequest.MelletraRequest m_Request = null;
        private static System.IO.StreamWriter writer = null;

        private static System.IO.FileStream streamCuentas = null;

        private static System.IO.StreamWriter writerCuentas=null;
        /// <summary>
        /// The three serial ports are created with default settings when the class is initialized;
        /// nothing in their initializers opens them.
        /// </summary>
        private static System.IO.Ports.SerialPort ModemPort = new System.IO.Ports.SerialPort();
        private static System.IO.Ports.SerialPort managementPort = new System.IO.Ports.SerialPort();
        private static System.IO.Ports.SerialPort backupSerialPort = new System.IO.Ports.SerialPort();

        static string[] cadena = new string[1000];
        static DateTime thisDate = DateTime.Now;

        static byte[] melletra_id = new byte[2];
        static bool melletra_conectado = false;
        static short idCount = 0;
        static long melletra_error = 0;
        static int ultimo_puerto_usado = 0;

       
        static short exit = 0;
        static Stopwatch stopwatch2 = new Stopwatch();
        static int pasada_reiniciar = 0;

        static int watchdogled = 0;
        static string leido = "";
        static string sp_name1 = "";
        static string sp_name2 = "";
        static string sp_name3 = "";

        static int sp_timeout = 30;
        static int sp_rate1 = 0;
        static int sp_rate2 = 0;
        static int sp_rate3 = 0;


        static string rx_name = "";
        static long errors = 0;
        static long errors_acum = 0;
        static long errora = 0;
        static long error_msj = 0;
        static long error_api = 0;

        static short[] test_gestion = new short[99999];
        static bool[] test_gestion2 = new bool[99999];
        static byte[,] lista_mac = new byte[99999, 4];
        
        
        //Clase para guardar los datos de los difentes XBEEs en la base de Datos
        [Serializable]
        public class StateXbee
        {
            /// <summary>
            /// The same integer is this entry's key in BaseDatos; control_access turns it back into
            /// a hex string with ToString("X") to address frames to the device.
            /// </summary>
            public int MAC;
            /// <summary>
            /// control_access compares this with the account rendered as four uppercase hex digits,
            /// so only a string stored in exactly that form can match.
            /// </summary>
            public string Acount;
            public int Period;
            public bool Fail;
            public int AFail;
            public int AmensPer;
            /// <summary>
            /// actualizo_estado_prog_test stores a whole-minute count here (Ticks divided by
            /// tiempoXMinu), while the placeholder entries built in this file pass raw Ticks.
            /// </summary>
            public long Datelastsig;
            public byte[] Last_Data;
            public long Last_time;
            public Boolean estado_process;
            public int noise;
            public int repeated;
            public int AmensPerTotal;
            /// <summary>
            /// nucleadores reads these two counters as the last sequence number seen and overwrites
            /// them with every received number, whether it was in sequence, out of sequence or a
            /// duplicate.
            /// </summary>
            public int contador_paquete_nucleador_prio_y_choclo;
            public int contador_paquete_nucleador_cola;
            /// <summary>
            /// send_nucleators reads these bytes as one big-endian hex number into a uint, so more
            /// than four bytes makes that parse fail.
            /// </summary>
            public byte[] Cuenta_nucleador;
            public long Date6A3;
            public long Date66;
            /// <summary>
            /// As set in this file: 3 once a programming frame is queued, 2 when it was still 3 and
            /// another device is programmed next, and 1 when actualizo_estado_prog_test sees the
            /// matching status; a value of 1 or 4 stops Auto_prog_senial_test from sending again.
            /// </summary>
            public int peri_6A3;
            public int peri_66;

            /// <summary>
            /// Arguments map in order onto the fields above; arrays are stored by reference, so the
            /// caller's Last_Data and Cuenta_nucleador arrays are shared with the entry.
            /// </summary>
            public StateXbee(int mac, string cuenta, int periodo, bool caido,int Ccaido,int Cpaquetperi, long fecha, byte[] ultim_datoRX, long ultim_tiempo, bool procesado, int ruido, int repetido, int CpaquetperiTotal, int cont_paq_nucleador_ch_pri, int cont_paq_nucleador_cola,byte[] Cuenta_del_nucleador,long fecha_6A3,long fecha_66,int per6A3,int per66)
            {
                MAC = mac;
                Acount = cuenta;
                Period = periodo;
                Fail = caido;
                AFail = Ccaido;
                AmensPer = Cpaquetperi;
                Datelastsig = fecha;
                Last_Data = ultim_datoRX;
                Last_time = ultim_tiempo;
                estado_process = procesado;
                noise = ruido;
                repeated = repetido;
                AmensPerTotal = CpaquetperiTotal;
                contador_paquete_nucleador_prio_y_choclo = cont_paq_nucleador_ch_pri;
                contador_paquete_nucleador_cola = cont_paq_nucleador_cola;
                Cuenta_nucleador = Cuenta_del_nucleador;
                Date6A3 = fecha_6A3;
                Date66 = fecha_66;
                peri_6A3 = per6A3;
                peri_66 = per66;

            }
           
        }
        // BaseDatos guarda los datos almacenados de cada XBEE, es un Dictionary para poder buscarlo segun la MAC del Xbee
        
        public static Dictionary<int, StateXbee> BaseDatos = new Dictionary<int, StateXbee>();

        public static int Max66 = 5;
        public static int MaxFail = 3;
        /// <summary>
        /// Period given to the placeholder StateXbee objects that several methods here create
        /// before looking up the real entry.
        /// </summary>
        public static int PeriodXDefec = 5;
        /// <summary>
        /// A tick is 100 ns, so 600,000,000 ticks are 60 s; dividing DateTime.Now.Ticks by this
        /// gives the minute count compared with frecuencia_envio_prog and stored in
        /// progamando_test.ULTIMO_ENVIO.
        /// </summary>
        public static long tiempoXMinu = 600000000;  // 1 minuto en ticks
        public static long DeltaT = 30;
        public static bool broadcast_duplicados = false;

        static string monthn = "";
        static string dayn = "";
        static string hourn = "00";
        static string yearn = "" + DateTime.Now.Year;

        static string filename = "";

        /// <summary>
        /// actualizo_estado_prog_test reads the status type from entrada[4] and the device address
        /// from source_SL, so both must describe the frame being handled when it is called.
        /// </summary>
        static byte[] entrada = new byte[9];
        static byte[] source_SL = new byte[4];
        static byte[] entrada5 = new byte[9];

        static bool reading_modem = false;

        static int LastQueueResult = -1;

        static bool no_responder = false;

        static byte ID_modem_H = 0;
        static byte ID_modem_L = 0;

       static int check_conexiones = 10000; 
       static bool descartar_rf_test2 = false;
        
        static string ultimo_error ="";

        /// <summary>
        /// These Thread objects are built during class initialization, and the Thread constructor
        /// does not start them; each Run wrapper only supplies a fixed argument, for example 20 for
        /// cola_to_Xbee or PuertoGPRS for RX_GPRS.
        /// </summary>
        public static Thread bridge_TCP = new Thread(RunBridgeThread);
        
        public static Thread city_TCP = new Thread(RunCityThread);
        public static Thread Cola_Xbee = new Thread(RunXbeeQueueThread);

        private static void RunBridgeThread()
        {
            Ges_bridge(timeout_BT_TCP);
        }    
        
        private static void RunCityThread()
        {
            Ges_City(timeout_CT_TCP);
        }

        private static void RunXbeeQueueThread()
        {
            cola_to_Xbee(20);
        }

        private static void RunGprsReceiverThread()
        {
            RX_GPRS(PuertoGPRS);
        }

        private static void RunControlFtThread()
        {
            ControlFT(CFT_periodo);
        }

        static bool mensajes_en_cola = false;

        static byte[] cola_modem = new byte[9];

        static int cuenta = 0;

        static bool errorapi = true;
        static bool clonado = false;
        static bool ultimo_ack = false;
        static bool kissoff_preventivo = false;
        static int repeticion_caido = 0;
        static bool enviar_rf_test_melletra = false;

        static int enviados_a_melletra = 0;

        static byte[] hgr = new byte[100];

        public static int index_tcp = 10;
        public static bool puente = false;
        static bool espera_IP = false;
        static int counter_espera_IP = 50;
        public static bool black = false;
        public static bool actividadxbee = true;
        static bool era_broadcast = false;

        public static Thread Control_FT = new Thread(RunControlFtThread);

        public static int colaMonitoreoPosicion = 0;
        public static bool esperando06 = false;
        static bool ack_ok = true;


        public static int colaTamano = 1000;
        public static int colaTimeoutS = 180; // segundos
        public static int mensajeTimeoutS = 120; // segundos
        public static int servicioTimeoutM = 30; // minutos
        public static long modoServicioInicio = 0; // ticks del sistema
        public static bool modoServicio = false;

        static string nro_receptora = "011";

        [Serializable]
        public struct colaMonitoreoStruct
        {
            public string mensajeEntero;
            public long ticksOrg;
        }

        static bool ignore_ackError = false;
        static bool cts_monitoreo = false;
        static bool Buzzer = true;

        static int clientfailmax = 3;
        static long clientfail_ticks = 0;

        public static byte[] rx_ack = new byte[1];
        const byte ACK = 0x06;  // acuse de recibo del soft de monitoreo
        static long delayBkpSerie = 1;

        public static string Mac_Xbee = " ";
        public static string Name_Xbee = " ";

        static bool beagleBoardDetected = false;
        static string beagle = "none";

        static bool melletra66envio = true;
        static bool melletra6a3as66 = false;
        static bool monitoreo66as6a3 = false;
        
        public static Thread Rx_gprs = new Thread(RunGprsReceiverThread);

       static int contadorAPI = 0;

       static int período_reinicio_receptora = 0;
       public static bool encriptarTCP = false;
       public static string passwordTCP = "";

        /// <summary>
        /// ArrayList.Synchronized makes each single call lock internally; walking the list with
        /// foreach is not covered and needs a lock on its SyncRoot.
        /// </summary>
        static ArrayList m_workerSocketList = ArrayList.Synchronized(new ArrayList());
        static int m_clientCount = 0;
        static string portStr = "8008";
        static bool waitack2 = false;

        static bool loop = false;

        static Stopwatch stopwatch = new Stopwatch();

        static bool errorSp = false;
        static bool errorSp2 = false;
        static bool errorSp3 = false;

        static bool huboCola = false;
        static bool existequeueMonitoreo = true;

        static bool test66aGestion = true;

        static bool teclasHab = false;
        static bool yaTAB = false;

        static string zona4por2 = "AAA";

        static bool TCPmlr = false;
        static bool mlr3 = false;

        static bool falloComGenerado = false;

        // DATOS DESDE LOS CLIENTES.
        //cliente actual
        static int currentClient = 0;
        static int currentClientFails = 0;
        static string currentRemote = "";
        
        static char[] tardio = new char[] { '1', '7', '5', '5', '1', '1', '1', '1', '9' };

        static bool BackupSerieTcp = false;
      
        static bool ReporteMultiple = false;

        static bool PrioridadTCP = true;
        static public List<byte[]> Cola_send = new List<byte[]>();
        static public List<byte[]> Cola_send_bridge = new List<byte[]>();
        static public List<byte[]> Cola_send_lanvotor = new List<byte[]>();
        public static object locker = new object();
        /// <summary>
        /// control_access holds locker1 while it walks BaseDatos; adding or removing a Dictionary
        /// entry during that loop would make the enumerator throw InvalidOperationException.
        /// </summary>
        public static object locker1 = new object();
        static byte txID = 0;
        static int errorEntrega = 0;
        static int rutaNoEncontrada  =0 ;
        static int entregado =0;
        static int entregaInmediata = 0;
        static int descubrioRuta = 0;
        static float txcounter = 0;

        static bool SolicitarNetAck= false;
        static bool PermitirRouteDisc = false;
        static bool CloseFailACK = false;

        static int FailedACK = 0;

        static bool yaConectado = false;

        static bool log_Lanvotor = false;

        static bool hay_puerto_serie_gestion = false;


        /// <summary>
        /// Both periods go through Convert.ToByte when sent, so they must stay within 0–255; a
        /// value of 0 turns that test off in Auto_prog_senial_test and is skipped when choosing
        /// Period.
        /// </summary>
        static int periodo_testeo66 = 5;      // cantidad de segundos que queremos que testee el 66 (por defecto 5 segundos)
        static int periodo_testeo6A3 = 15;    // cantidad de segundos que queremos que testee el 6A3 (por defecto 15 segundos)


        public class cuenta_en_prog
        {
            public int MAC;
            public string CUENTA;
            public int ESTADO;
            public long ULTIMO_ENVIO;
            public cuenta_en_prog(int Mac_prog, string Cuenta_prog, int Estado_prog,long ultimo_envio)
            {
                MAC = Mac_prog;
                CUENTA = Cuenta_prog;
                ESTADO = Estado_prog;
                ULTIMO_ENVIO = ultimo_envio;
            }
        }
        
        /// <summary>
        /// Remembers the last device that got a test-programming frame and the minute it was sent.
        /// It starts at MAC 0 and minute 0, so the first call of Auto_prog_senial_test passes the
        /// time check at once.
        /// </summary>
        public static cuenta_en_prog progamando_test = new cuenta_en_prog(0,"0",0,0);

        /// <summary>
        /// Keeps an accepted socket together with its client number and a 1024-byte receive buffer,
        /// so the buffer travels with the socket it belongs to.
        /// </summary>
        public class SocketPacket
        {
            public Socket m_currentSocket;
            public int m_clientNumber;
            public byte[] dataBuffer = new byte[1024];

            public SocketPacket(Socket socket, int clientNumber)
            {
                m_currentSocket = socket;
                m_clientNumber = clientNumber;
            }
        }

        public delegate void UpdateClientListCallback();

        static byte DATA_MSG_IGNORE = 17;
        static byte DATA_MSG_ACCION_ENVIAR = 65;

        enum DATA_MSG_CONFIG_A_PARAM
        {
            ABONADO_PARTE_1 = 2053,
            ABONADO_PARTE_2 = 2054,
            PERIODO_TESTEO = 2050,
            SENSOR_SIRENA = 2052,
            INTENTOS_BUSQ_SEÑAL = 2057,
            REPORTE_LINEA_TEL = 2059,
            BUSQUEDA_MODEM_ENCENDER = 2060,
            PASAR_LINEA_TEL = 2055,
            AUTOCONFIGURACION_CUENTA = 2062,
            CAMBIO_LINEA_FORZADO = 2063,
            TIEMPO_ESPERA_ACK = 2075,
            TIMEOUTS_ACK_PERMITIDOS = 2076
        }

        enum DATA_MSG_CONFIG_TIPO
        {
            INTERROGAR = 7,
            CONFIG = 4,
            RESPUESTA = 2
        }

        enum MSG_TIPO
        {
            RESET = 71,
            CONFIG_A = 86,
            CONFIG_MANUAL = 89,
            ACCION = 105
        }

        static bool log_nucleador = false;


        /// <summary>
        /// Returns 1 when the number is in sequence, 2 when it is out of sequence and 3 when it is
        /// a duplicate. It also returns 3 when the MAC is not in BaseDatos or both numbers are 0.
        /// paqet_1_2_22 is checked first, so a positive paqet_4 is ignored whenever paqet_1_2_22 is
        /// also positive. la_Mac must be a hex string, or int.Parse throws FormatException.
        /// </summary>
        public static int nucleadores(string la_Mac, string cuenta_nucleador, int paqet_1_2_22, int paqet_4)
        {
            if (paqet_1_2_22 > 0)
            {

                if (BaseDatos.ContainsKey(int.Parse(la_Mac, System.Globalization.NumberStyles.HexNumber)))
                {
                    int debo_recibir = BaseDatos[int.Parse(la_Mac, System.Globalization.NumberStyles.HexNumber)].contador_paquete_nucleador_prio_y_choclo;

                    // The priority counter runs from 128 to 254 and then wraps: a stored 254
                    // expects 128 next, and a stored 200 expects 201.
                    if (debo_recibir >= 254)
                    {
                        debo_recibir = 128;
                    }
                    else
                    {
                        debo_recibir++;
                    }

                    // Example: stored 140, received 141 returns 1 and stores 141; received 140 is
                    // expected-minus-one and returns 3; received 150 returns 2 and stores 150, so
                    // 151 is expected next.
                    if (debo_recibir == paqet_1_2_22)
                    {
                        BaseDatos[int.Parse(la_Mac, System.Globalization.NumberStyles.HexNumber)].contador_paquete_nucleador_prio_y_choclo = paqet_1_2_22;

                        WriteLine("***;", ";Señal de Nucleador tipo CH; " + cuenta_nucleador + "; en secuencia o es el primero despuesd de un inicio ;" + paqet_1_2_22);
                        return 1;
                    }
                    else if (debo_recibir - 1 == paqet_1_2_22 || paqet_1_2_22 == 254)
                    {
                        // A received 254 is always treated as a duplicate here unless it was
                        // exactly the expected value, which the first branch already accepted.
                        BaseDatos[int.Parse(la_Mac, System.Globalization.NumberStyles.HexNumber)].contador_paquete_nucleador_prio_y_choclo = paqet_1_2_22;

                        WriteLine("***;", ";Señal de Nucleador tipo CH; " + cuenta_nucleador + "; " + debo_recibir + " (esperado), recibido: " + paqet_1_2_22 + "; fuera de secuencia; Duplicado");
                        return 3;
                    }
                    else
                    {
                        // Even an out-of-sequence number is stored, so the count resynchronises on
                        // it instead of reporting every later packet as out of sequence.
                        BaseDatos[int.Parse(la_Mac, System.Globalization.NumberStyles.HexNumber)].contador_paquete_nucleador_prio_y_choclo = paqet_1_2_22;

                        WriteLine("***;", ";Señal de Nucleador tipo CH; " + cuenta_nucleador + "; " + debo_recibir + " (esperado), recibido: " + paqet_1_2_22 + "; fuera de secuencia.");
                        return 2;
                    }

                }
            }
            else if (paqet_4 > 0)
            {
                if (BaseDatos.ContainsKey(int.Parse(la_Mac, System.Globalization.NumberStyles.HexNumber)))
                {
                    int debo_recibir = BaseDatos[int.Parse(la_Mac, System.Globalization.NumberStyles.HexNumber)].contador_paquete_nucleador_cola;

                    // The queue counter runs from 1 to 127: a stored 127 expects 1 next.
                    if (debo_recibir >= 127)
                    {
                        debo_recibir = 1;
                    }
                    else
                    {
                        debo_recibir++;
                    }

                    // A received 1 is always accepted as in sequence, whatever was stored, so a
                    // counter that restarts at 1 is not flagged; the log prints the expected
                    // value, not the received one.
                    if (debo_recibir == paqet_4 || paqet_4 == 1)
                    {
                        BaseDatos[int.Parse(la_Mac, System.Globalization.NumberStyles.HexNumber)].contador_paquete_nucleador_cola = paqet_4;

                        WriteLine("***;", ";Señal de Nucleador tipo cola; " + cuenta_nucleador + " ; en secuencia; = " + debo_recibir);
                        return 1;
                    }
                    else if (debo_recibir - 1 == paqet_4 || paqet_4 == 127)
                    {
                        // A received 127 counts as a duplicate unless it was the expected value.
                        BaseDatos[int.Parse(la_Mac, System.Globalization.NumberStyles.HexNumber)].contador_paquete_nucleador_cola = paqet_4;

                        WriteLine("***;", ";Señal de Nucleador tipo cola; " + cuenta_nucleador + "; " + debo_recibir + " (esperado), recibido: " + paqet_4 + "; fuera de secuencia; Duplicado");
                        return 3;
                    }

                    else
                    {
                        BaseDatos[int.Parse(la_Mac, System.Globalization.NumberStyles.HexNumber)].contador_paquete_nucleador_cola = paqet_4;

                        WriteLine("***;", ";Señal de Nucleador tipo cola; " + cuenta_nucleador + "; " + debo_recibir + " (esperado), recibido: " + paqet_4 + "; fuera de secuencia.");
                        return 2;
                    }
                }

            }


            // Reached only when the MAC is not in BaseDatos or both numbers are 0; either way the
            // caller sees the duplicate code 3.
            WriteLine("***;", ";Señal de Nucleador tipo desc. " + paqet_1_2_22 + "  " + paqet_4);
            return 3;
        }



        static bool send_test_bridge_from_nuc = false;


        /// <summary>
        /// Wraps datos in a frame and queues it with Add_list_to_bridge. The frame has fifteen
        /// header bytes, including the four mac bytes, then the payload, then one checksum byte, so
        /// tam_tcp is datos.Length + 16. Example: 5 data bytes give a 21-byte frame whose byte 2 is
        /// 17.
        /// </summary>
        public static void agregar_a_bridge_de_nucleador(byte[] datos,byte[] mac )
        {
            int tam_tcp = 4 + datos.Length + 12;
            byte[] a_enviar = new byte[tam_tcp];

            a_enviar[0] = 0x7E;
            a_enviar[1] = 0;
            // Byte 2 holds tam_tcp - 4 in a single byte, which fits only while datos is at most
            // 243 bytes; beyond that the cast keeps only the low eight bits.
            a_enviar[2] = (byte)(tam_tcp - 4);
            a_enviar[3] = 0x90;
            a_enviar[4]  = 0x00;
            a_enviar[5]  = 0x13;
            a_enviar[6]  = 0xA2;
            // Bytes 8–11 take the first four bytes of mac, so mac needs at least four elements or
            // the copy throws IndexOutOfRangeException.
            a_enviar[7]  = 0x00;

            //** agregar mac
            
            a_enviar[8] = mac[0];
            a_enviar[9] = mac[1];
            a_enviar[10] = mac[2];
            a_enviar[11] = mac[3];

            //** 
            
            
            a_enviar[12] =0xff;
            a_enviar[13]  =0xfe;
            a_enviar[14]  =0x1;

            // The payload starts at offset 15 and fills up to tam_tcp - 2, leaving the last byte
            // for the checksum.
            System.Array.Copy(datos, 0, a_enviar, 15, datos.Length);

            byte suma = 0x0;
            // Sums bytes 3 through tam_tcp - 2, leaving out the first three header bytes; byte
            // arithmetic keeps only the low eight bits. Example: a running total of 0x1A3 leaves
            // 0xA3, and the checksum becomes 0xFF - 0xA3 = 0x5C.
            for (int stm = 3; stm < tam_tcp - 1; stm++)
            {
                suma = (byte)(suma + a_enviar[stm]);

            }

            a_enviar[tam_tcp - 1] = (byte)(0xff - suma);

            Add_list_to_bridge(a_enviar);

        }

        static Byte Flag_tipo_resp = 0;

        // Pide la MAC del modem
        public static void Ver_mac_modem()
        {
            // The fixed frame is only queued through Add_list_to_Xbee, not written to a port here,
            // and Mac_Xbee reads "Sin modem" right after this call whatever reply comes later.
            byte[] test_frame = new byte[8] {  0x7E, 0, 4, 8, 1, (byte)'s', (byte)'l', 23 };

            Add_list_to_Xbee(test_frame);
          Mac_Xbee = "Sin modem";

            
        }

        static bool recGPRS = false;

        
        static int PuertoGPRS = 27200;
        /// <summary>
        /// Blocks on the UDP port and answers each well-formed datagram by sending its payload back
        /// to the sender. Malformed datagrams are only reported on the console.
        /// </summary>
        public static void RX_GPRS(int Port)
        {

            int puerto_local = Port;
            
            byte[] identificacion_in = new byte[8];

            // This local hides the static field loop of the same name; only the local controls the
            // receive loop below.
            bool loop = false;

            Socket sck = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            UdpClient RecGPRS = new UdpClient(puerto_local);

            // Receive overwrites this endpoint with the sender's address and port on every call,
            // and the reply below is built from it.
            IPEndPoint remote_recgprs = new IPEndPoint(IPAddress.Any, puerto_local);

            try
            {
                Console.WriteLine("Escuchando puerto {0}", puerto_local);



                while (!loop)
                {
                  try
                  {

                    byte[] recibido = RecGPRS.Receive(ref remote_recgprs);
                    Console.WriteLine("Datos recepcionado de {0} :\n {1}\n", remote_recgprs.ToString(), BitConverter.ToString(recibido));
                    Console.WriteLine("longitud mensaje: {0}", recibido.Length);




                    // Accepts only datagrams whose length is byte 2 plus 4, with byte 2 at least
                    // 11 and byte 0 equal to 0x7E. Example: a 17-byte datagram with byte 2 = 13
                    // passes, while the same bytes with one extra trailing byte are rejected.
                    if (recibido.Length > 3 && recibido.Length == recibido[2] + 4 && recibido[2] >= 11)
                    {
                        if (recibido[0] == 0x7E)
                        {

                            // The payload is byte 2 minus 11 bytes starting at offset 14, and
                            // bytes 6–13 are the identification. Example: with byte 2 = 13 the
                            // payload is bytes 14–15 of a 17-byte datagram, and byte 16 is not
                            // copied. With byte 2 = 11 an empty payload is echoed.
                            int longitud_data = recibido[2] - 11;
                            byte[] Datos_eventos = new byte[longitud_data];
                            System.Array.Copy(recibido, 14, Datos_eventos, 0, longitud_data);

                            System.Array.Copy(recibido, 6, identificacion_in, 0, 8);

                            Console.WriteLine("Imei: {0}\nDato: {1}\n", BitConverter.ToString(identificacion_in), BitConverter.ToString(Datos_eventos));


                            IPAddress sendrec = remote_recgprs.Address;
                            int sendport = remote_recgprs.Port;
                            // The reply goes out through sck, not through RecGPRS, so it leaves
                            // from a port the system picks, not from the listening port.
                            IPEndPoint sendipre = new IPEndPoint(sendrec, sendport);

                            sck.SendTo(Datos_eventos, sendipre);

                            Console.WriteLine("Respuesta enviada");

                        }
                        else
                            Console.WriteLine("Error en encabezado");
                    }
                    else
                        Console.WriteLine("Longitud del mensaje inapropiada");

                  }
                  catch (Exception e)
                  {
                      // Catching here keeps the while loop running, so one bad datagram or failed
                      // send does not stop the listener.
                      WriteLine("***;", ";Error en receptora GPRS : " + e.ToString());
                  }
                }
            }
            catch (Exception e)
            {
                WriteLine("***;", ";Error en receptora GPRS : " + e.ToString());
            }
            finally
            {                
                // Both sockets are closed when the loop is left, so the port is released.
                RecGPRS.Close();                
                sck.Close();
            }

        }


        /// <summary>
        /// Queues programming frames for the 66 and 6A3 test periods to device MAC, using account
        /// N_cuenta. It does nothing when frecuencia_envio_prog is 0, when MAC equals the device
        /// programmed last, or when fewer than frecuencia_envio_prog minutes have passed since the
        /// last send. States are changed on the BaseDatos objects themselves, since StateXbee is a
        /// class, and are then passed to Actualizo_base.
        /// </summary>
        public static void  Auto_prog_senial_test(int MAC, String N_cuenta)
        {
            long minutos =  DateTime.Now.Ticks / tiempoXMinu;
            long diferencia_de_tiempo = minutos - progamando_test.ULTIMO_ENVIO;
            int cantidad_de_cuentas = 0;
           
            if (MAC != progamando_test.MAC)
            {
                if (frecuencia_envio_prog != 0)
                {
                 
                    // Example: with ULTIMO_ENVIO at minute 1000 and frecuencia_envio_prog 10, a
                    // call at minute 1009 gives 9 and sends nothing, while a call at minute 1010
                    // proceeds.
                    if (diferencia_de_tiempo >= frecuencia_envio_prog)
                    {
                        //Estructura para armar paquete a enviar a mlr y ademas para cambiar el estado en memoria del xbee
                        byte[] rr_5m = new byte[9] { 0x88, 0x88, 0x18, 0x13, 0x52, 0x11, 0x11, 0x9a, 0x20 };
                        byte[] Paque_Result = new byte[4];

                        // Four slots, because at most two states of the previous device and two of
                        // this one are changed; the same object can fill two slots.
                        StateXbee[] StateActual7 = new StateXbee[4]; // hasta dos del equipo anterior y dos del actual

                        StateXbee Statedispo = new StateXbee(Int32.Parse("A1234567", NumberStyles.HexNumber), "1111", PeriodXDefec, false, 0, 5, DateTime.Now.Ticks, rr_5m, DateTime.Now.Ticks, false, 0, 0, 0, 0, 0, Paque_Result, 0, 0, 0, 0);

                        if (BaseDatos.ContainsKey(progamando_test.MAC))
                        {
                            Statedispo = BaseDatos[progamando_test.MAC];

                            if (periodo_testeo66 != 0)
                            {
                                // A previous device still at 3 never confirmed its programming, so
                                // it is lowered to 2 before the next device is programmed.
                                if (Statedispo.peri_66 == 3)
                                {
                                    // un error de envio
                                    Statedispo.peri_66 = 2;
                                    StateActual7[cantidad_de_cuentas] = Statedispo;
                                    cantidad_de_cuentas++;
                                }
                            }

                            if (periodo_testeo6A3 != 0)
                            {
                                if (Statedispo.peri_6A3 == 3)
                                {
                                    // un error de envio
                                    Statedispo.peri_6A3 = 2;
                                    StateActual7[cantidad_de_cuentas] = Statedispo;
                                    cantidad_de_cuentas++;
                                }
                            }

                        }

                        byte Last6A3 = Convert.ToByte(periodo_testeo66);

                        byte[] mac_to_send = Varios_conversores.StringToByteArray(MAC.ToString("X"));
                        byte[] N_cuenta_test = Varios_conversores.StringToByteArray(N_cuenta);

                        if (BaseDatos.ContainsKey(MAC))
                        {
                            Statedispo = BaseDatos[MAC];
                            bool envie = false;


                            // A test is sent only while its period is nonzero and its state is
                            // neither 1 nor 4; after queueing, the state becomes 3 until
                            // actualizo_estado_prog_test sets it to 1.
                            if (periodo_testeo66 != 0 & Statedispo.peri_66 != 4 & Statedispo.peri_66 != 1)
                            {
                                // Convert.ToByte throws OverflowException for a period above 255.
                                byte periodo_a_env = Convert.ToByte(periodo_testeo66);
                                // The 66 and 6A3 frames are built the same way and differ only in
                                // the period and the selector passed as 1 or 2.
                                byte[] generate_mlr = Paquete_prog_test.paquete_prog_city(N_cuenta_test, periodo_a_env,1);
                                byte[] datag = Xbee_encapsulado.Xbee_dato_encapsulado(generate_mlr, mac_to_send);
                                Add_list_to_Xbee(datag);

                                envie = true;
                                
                                Statedispo.peri_66 = 3;
                                StateActual7[cantidad_de_cuentas] = Statedispo;
                                cantidad_de_cuentas++;


                            }

                            if (periodo_testeo6A3 != 0 & Statedispo.peri_6A3 != 4 & Statedispo.peri_6A3 != 1)
                            {
                                byte periodo_a_env = Convert.ToByte(periodo_testeo6A3);
                                byte[] generate_mlr = Paquete_prog_test.paquete_prog_city(N_cuenta_test, periodo_a_env, 2);
                                byte[] datag = Xbee_encapsulado.Xbee_dato_encapsulado(generate_mlr, mac_to_send);
                                Add_list_to_Xbee(datag);

                                envie = true;
                                
                                Statedispo.peri_6A3 = 3;
                                StateActual7[cantidad_de_cuentas] = Statedispo;
                                cantidad_de_cuentas++;
                            }

                            // progamando_test changes only when a frame was queued, so a device
                            // whose tests are both 1 or 4 does not restart the waiting interval.
                            if (envie == true)
                            {
                                progamando_test.MAC = MAC;
                                progamando_test.CUENTA = N_cuenta;
                                progamando_test.ULTIMO_ENVIO = DateTime.Now.Ticks / tiempoXMinu;

                            }


                            // Called even when cantidad_de_cuentas is 0, in which case no state is
                            // passed on.
                            Actualizo_base(cantidad_de_cuentas, StateActual7, false);

                        }
                    }
                }
            }
        }

        static bool monitoreo_ip = false;


        static bool rx_tcp_q = false;
        
        //esta funcion actualiza los paquetes de estado de los equipos y la ultima señal recibida, utilizada para chequear estado de frecuencia XREF
        public static void actualizo_estado_prog_test()
        {
            

            // Records a confirmed test status for the device whose address is in source_SL,
            // choosing 66 or 6A3 by entrada[4]. It also sets Period, clears AFail and stamps
            // Datelastsig in minutes. Nothing changes when frecuencia_envio_prog is 0 or the
            // device is not in BaseDatos.
            if (frecuencia_envio_prog != 0)
            {

                // ESTA FUNCIÓN ACTUALIZA EL ESTADO DE LOS PAQUETES DE TEST
                //Estructura para armar paquete a enviar a mlr y ademas para cambiar el estado en memoria del xbee
                byte[] estado_anterior = new byte[9] { 0x88, 0x88, 0x18, 0x13, 0x52, 0x11, 0x11, 0x9a, 0x20 };
                byte[] Paque_Result = new byte[4];

                StateXbee[] StateActual = new StateXbee[BaseDatos.Count];
                StateXbee Statedispo = new StateXbee(Int32.Parse("A1234567", NumberStyles.HexNumber), "1111", PeriodXDefec, false, 0, 5, DateTime.Now.Ticks, estado_anterior, DateTime.Now.Ticks, false, 0, 0, 0, 0, 0, Paque_Result, 0, 0, 0, 0);

                // Example: source_SL {0x40, 0x12, 0xAB, 0xCD} becomes "4012ABCD" and then
                // 0x4012ABCD; Int32.Parse with HexNumber turns eight digits with the top bit set
                // into a negative int.
                string MAC_STRING = BitConverter.ToString(source_SL).Replace("-", "");

                int MAC_INT = Int32.Parse(MAC_STRING, System.Globalization.NumberStyles.HexNumber);

                if (BaseDatos.ContainsKey(MAC_INT))
                {
                    Statedispo = BaseDatos[MAC_INT];

                    // Only 0x0D and 0x02 mark a test as confirmed; any other value still refreshes
                    // Period, AFail and Datelastsig below.
                    if (entrada[4] == 0x0D) //13 65
                    {
                        //Caso de estado recibido 0x66 //0x13 66 
                        Statedispo.peri_66 = 1;  // 1 ok, 2 error, 3 no llego al server, 
                    }
                    else if (entrada[4] == 0x02)
                    {
                        //Caso de estado recibido 0x6A3
                        Statedispo.peri_6A3 = 1;
                    }

                    // Period takes the larger enabled test period. Example: 66 = 5 and 6A3 = 15
                    // give 15; 66 = 5 and 6A3 = 0 give 5; equal periods leave Period unchanged.
                    if (periodo_testeo66 != 0 & periodo_testeo66 > periodo_testeo6A3)  //Caso frec de 66 mayor a la de 6A3
                    {
                        Statedispo.Period = periodo_testeo66; 
                    }
                    else if (periodo_testeo6A3 != 0 & periodo_testeo6A3 > periodo_testeo66)  //Caso frec de 6A3 mayor a la de 66
                    {
                        Statedispo.Period = periodo_testeo6A3; 
                    }

                    Statedispo.AFail = 0;
                     Statedispo.Datelastsig = DateTime.Now.Ticks / tiempoXMinu;

                    // Only slot 0 is filled, and the count passed to Actualizo_base is 1.
                    StateActual[0] = Statedispo;
                    Actualizo_base(1, StateActual, false);


                }

            }

        }
        
        
        /// <summary>
        /// Writes to the console and the log the name and each IPv4 unicast address of every
        /// wireless and Ethernet interface; other interface types, such as loopback, are skipped.
        /// It then logs the address reported by UpdateLib.SysReport.getLocalIp.
        /// </summary>
        public static void consulta_datos_equipo()
        {
            // Busco mis interfaces de red ( cable y wifi )
            foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (item.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                    item.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                {
                    Console.WriteLine(item.Name);
                    WriteLine("Info;", ";" + item.Name);

                    foreach (UnicastIPAddressInformation ip in item.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            Console.WriteLine(ip.Address.ToString());
                            WriteLine("Info;", ";" + ip.Address.ToString());
                        }
                    }
                }
            }


            WriteLine("Info lib local;", ";" + UpdateLib.SysReport.getLocalIp());

        }




        /// <summary>
        /// Finds the device whose Acount matches account and builds the command with
        /// Control_acceso.Comand_to_access. The command is encapsulated for that device's MAC and
        /// queued with Add_list_to_Xbee. Only packet types 1 and 5 produce a frame; 2, 3, 4 and any
        /// other value are ignored.
        /// </summary>
        public static void control_access(ushort account, byte deviceType, byte packetType, string hexId, byte eventType)
        {
            WriteLine("EVENTO para Control de Acceso ;",";");
            WriteLine("hexaID = ;", ";" + hexId);

            byte[] Paque_Result = new byte[4];
            byte[] rr_5m = new byte[9] { 0x88, 0x88, 0x18, 0x13, 0x52, 0x11, 0x11, 0x9a, 0x20 };

            StateXbee StateActualiz = new StateXbee(Int32.Parse("A1234567", NumberStyles.HexNumber), "1111", PeriodXDefec, false, 0, 5, DateTime.Now.Ticks, rr_5m, DateTime.Now.Ticks, false, 0, 0, 0, 0, 0, Paque_Result, 0, 0, 0, 0);
            
            // Example: account 0x1A2B gives {0x2B, 0x1A} on a little-endian machine; reversing
            // gives {0x1A, 0x2B} and the string "1A2B". The reversed bytes are also passed to
            // Comand_to_access.
            byte[] accountBytes = BitConverter.GetBytes(account);
            Array.Reverse(accountBytes);

            string accountString = BitConverter.ToString(accountBytes).Replace("-", "");
            byte[] hexIdBytes = Varios_conversores.StringToByteArray(hexId);  // Ejemplo: "558F150300";

            // "0" means no match. If several entries share the account, the last one enumerated
            // wins.
            string direccion_destino_s = "0";

            WriteLine("account = ;", ";" + accountString);
            WriteLine("packet type = ;", ";" + packetType);
            WriteLine("device type = ;", ";" + deviceType);
            WriteLine("hexaID = ;", ";"+ hexId);
            WriteLine("event Type = ;", ";" + eventType);
            
            WriteLine(" ;", ";");
            
            // The lock covers only the search, and it is released before any frame is built or
            // queued.
            Monitor.Enter(locker1);
            foreach (KeyValuePair<int, StateXbee> kvp in BaseDatos)
            {
                StateActualiz = kvp.Value;
                WriteLine("Cuenta en busqueda = ;", ";" + StateActualiz.Acount);
                if (StateActualiz.Acount == accountString)
                {
                    direccion_destino_s = StateActualiz.MAC.ToString("X");

                    WriteLine("MAC encontrada = ;", ";" + direccion_destino_s);

                }
            }
            Monitor.Exit(locker1);

            if (direccion_destino_s != "0")
            {

                // The MAC string comes from ToString("X"), which has no leading zeros, and
                // StringToByteArray reads it two digits per byte.
                byte[] direccion_MAC = Varios_conversores.StringToByteArray(direccion_destino_s);

                WriteLine("MAC destino = ;",";" + direccion_destino_s);
                switch (packetType)
                {
                    case 0x01:
                        WriteLine("Agregar, quitar o verificar ID = ;",";" + eventType);
                        // Only the first byte of the event array is set; the second stays 0.
                        byte[] paquetes_evento_1 = new byte[2];
                        paquetes_evento_1[0] = eventType;
                        byte[] Paquete_GEN_1 = Control_acceso.Comand_to_access(packetType, deviceType, paquetes_evento_1, hexIdBytes, accountBytes);
                        byte[] mensaje_TX_control_acceso_1 = Xbee_encapsulado.Xbee_dato_encapsulado(Paquete_GEN_1, direccion_MAC);
                        WriteLine("Mensaje de apertura = ;",";" + BitConverter.ToString(mensaje_TX_control_acceso_1));

                        Add_list_to_Xbee(mensaje_TX_control_acceso_1);
                        break;
                    case 2: break;
                    case 3: break;
                    case 4: break;
                    case 0x05:
                        WriteLine("Apertura puerta = ;",";" + eventType);
                        byte[] paquetes_evento_5 = new byte[2];
                        paquetes_evento_5[0] = eventType;
                        // For a door opening the device type is passed as 0 rather than
                        // deviceType.
                        byte[] Paquete_GEN_5 = Control_acceso.Comand_to_access(packetType, 0, paquetes_evento_5, hexIdBytes, accountBytes);
                        byte[] mensaje_TX_control_acceso_5 = Xbee_encapsulado.Xbee_dato_encapsulado(Paquete_GEN_5, direccion_MAC);
                        WriteLine("Mensaje de apertura = ;",";" + BitConverter.ToString(mensaje_TX_control_acceso_5));
                       
                        Add_list_to_Xbee(mensaje_TX_control_acceso_5);
                        break;
                }
            }
            else
            {
                WriteLine("MAC destino inexistente  ;",";");
            }

        }

        public static long time_dicon = 0;



        /// <summary>
        /// Maps each device MAC, as a uint, to its nucleator account number for every BaseDatos
        /// entry. It logs each pair and passes the map to m_Request.sendNucleationData. Any
        /// exception skips the send; the error is logged only while errorSp is false.
        /// </summary>
        public static void send_nucleators()
        {
           Dictionary<uint, uint> DicNucleados = new Dictionary<uint, uint>();
            try
            {
                byte[] rr_5m = new byte[9] { 0x88, 0x88, 0x18, 0x13, 0x52, 0x11, 0x11, 0x9a, 0x20 };
                byte[] Paque_Result = new byte[4];

                StateXbee Statedispo = new StateXbee(Int32.Parse("A1234567", NumberStyles.HexNumber), "1111", PeriodXDefec, false, 0, 5, DateTime.Now.Ticks, rr_5m, DateTime.Now.Ticks, false, 0, 0, 0, 0, 0, Paque_Result, 0, 0, 0, 0);

                
                m_Request.writeLog("Generando Diccionario de equipos nucleados.......");

                foreach (KeyValuePair<Int32, StateXbee> kvp in BaseDatos)
                {
                    // Example: Cuenta_nucleador {0x00, 0x12, 0x34, 0x56} becomes "00123456" and
                    // then 0x123456; more than four bytes overflow the uint and land in the catch.
                    uint N = uint.Parse(BitConverter.ToString(kvp.Value.Cuenta_nucleador).Replace("-", ""), System.Globalization.NumberStyles.HexNumber);
                    // The cast keeps the bits of a negative key, so -1 becomes 0xFFFFFFFF and
                    // prints as FFFFFFFF in the log.
                    uint M = (uint)(kvp.Key);

                    // Keys come from BaseDatos keys, so Add never meets a duplicate here.
                    DicNucleados.Add(M, N);

                }


                m_Request.writeLog("Imprimiendo diccionario de nucleados en log.......");
                foreach (KeyValuePair<uint, uint> kvp1 in DicNucleados)
                {
                    WriteLineLog_data("MAC =; " + kvp1.Key.ToString("X") + "; NUC = ;" + kvp1.Value.ToString("X"));
                }


                m_Request.sendNucleationData(DicNucleados);

            }
            catch (Exception e)
            {
                if (errorSp == false)
                    WriteLine("***;", ";Error generación diccionary para Melletra " + e.ToString());
            }
           
        }
    }
}
