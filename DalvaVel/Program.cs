/*
 * Sends remote command frames to a list of DL addresses over a TCP link and logs which ones
 * answer. Main loads settings from the exe config, opens three append-mode logs, starts the
 * connection thread and makes the first send. A 10 ms timer then runs monitoreo_Tick, which ends
 * pauses, resends after each expired wait, gives up after the set attempts and handles received
 * frames. enviar builds frames that Add_list_TX queues on Cola_send for Connect to write, and
 * Connect queues received frames on Cola_bridge, both under locker. In TxWhenRx mode a DL is sent
 * to only after a frame from it is heard.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;
using System.Net.Sockets;
using System.IO.Ports;
using System.Configuration;
using System.Globalization;

namespace DalvaVel
{
    /// <summary>
    /// Keeps the whole run as static state shared by the timer callbacks and the connection thread;
    /// the fields named textBox..., checkBox... and label... are plain values filled from the exe
    /// config in Main.
    /// </summary>
    class Program
    {
        // datos de conexión :
        public static SerialPort sp = new SerialPort();
        /// <summary>
        /// Set by boton_abrir so that a later call to boton_Enviar does not start the timer again.
        /// </summary>
        public static bool portopen = false;


        // streamwriter para Log
        static StreamWriter writer = null;
        public static FileStream stream = null;

        // streamwriter para Log
        static StreamWriter writer2 = null;
        public static FileStream stream2 = null;

        // streamwriter para Log
        static StreamWriter writer3 = null;
        public static FileStream stream3 = null;

        // streamreader para leer configs
        static StreamReader reader4 = null;
        public static FileStream stream4 = null;

        static int itt=0; //followes dls (i.e itt=0 DL14: itt=9 DL15: itt=18 DL16)

        // comm 
        static short intentos = 0; // puntero para TX de los USR
        /// <summary>
        /// Polling timer. Its handler monitoreo_Tick stops it on entry and restarts it on exit
        /// unless the run is Finalizado, so no new tick is scheduled while one is running.
        /// </summary>
        public static System.Timers.Timer monitoreo = new System.Timers.Timer();//timers   
                

        static string filename = ""; // log name
        /// <summary>
        /// Holds the last frame built by enviar as bytes. The receive path compares a response's
        /// address and command bytes with it, and Add_list_TX copies only its first length+4 bytes.
        /// </summary>
        static byte[] trama = new byte[100]; //command
        

        /// <summary>
        /// atwrSent and cmdOk are set together when the final WR command is sent. While cmdOk is
        /// true, a matching OK response completes the DL through txok instead of moving to the next
        /// parameter. enviar clears cmdOk on each send unless atwrSent is set.
        /// </summary>
        static bool atwrSent = false;
        static bool cmdOk = false;
        static string cmd = ""; // pasa mensaje de la variable en el textbox a la variable a enviar. 
        static bool inicia = true; // control inicio reg en csv
        static bool enintervalo = false; // control ingreso a intervalo = true

        // control de tiempos
        static bool txtrue = false;//control de envio

        static long ticksMon = 0; //calibra inicio de reintentos
        static long ticksInt = 0;//cuenta el tiempo de USR

        /// <summary>
        /// Snapshot of checkBoxAplicar taken on the first send. txok, the no-response path and the
        /// error path restore checkBoxAplicar from it after a WR send has forced it to true.
        /// </summary>
        static bool aplic = false;

        //maneja todos los extracted parameters del archivo .qxdm
        static int  parametrosCantidad=0;
        /// <summary>
        /// parametros holds the commands read by leerConfiguracion, starting at index 0.
        /// parametrosCantidad is the index of the last one, not the count, and parametroActual is
        /// the one being sent to the current DL.
        /// </summary>
        static int parametroActual=0;
        static string[] parametros = new string[150];

        //carga config para reboot
        static System.Configuration.Configuration config =
            System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

        /// <summary>
        /// Indexed by the lower 24 bits of a DL, the six hex digits after its first two characters.
        /// Column 1 marks the DLs in the list and is set by DLtoList; column 0 marks DLs already
        /// done in TxWhenRx mode.
        /// </summary>
        static bool[, ] DLs = new bool[16777215, 2]; // array con estados de los DLs a comandear / respuestas obtenida
        static int cantidadOK = 0; //controla cantidad de envios definitivos
        /// <summary>
        /// Cleared when enviar takes the next DL from the list, or when a heard frame selects a DL
        /// in TxWhenRx mode.
        /// </summary>
        static bool yaok = false; // tx ok solo 1 vez / response rx
        static bool conf_leida=false;//control de lectura archivo de configuracion config.cfg
        /// <summary>
        /// True while TxWhenRx mode is serving a DL it heard from. Only then does enviar transmit
        /// and does the tick run its wait and retry countdown.
        /// </summary>
        static bool recibidoTxwhenRx = false;
        /// <summary>
        /// Number of DLs given up on without a response. cantidades adds it to cantidadOK to decide
        /// the end when textBoxReintentos is 1 or less.
        /// </summary>
        static int sinrespCount=0;
        /// <summary>
        /// Keeps a second heard frame from starting a new DL in TxWhenRx mode until txok or the
        /// no-response path clears it.
        /// </summary>
        static bool enviando = false;
        /// <summary>
        /// Set each time a wait expires without an answer. txok then uses IntervalotextBox instead
        /// of IntervaloOktextBox for the pause, and hacer_intervalo clears it.
        /// </summary>
        public static bool huboReintento = false;

        //txt file name
        static string labelArchivo = "";
        //DL del txt
        public static string textBoxDL = "";

        static bool TxWhenRx_checkBox = false;

        static string IntervaloOktextBox = "";

        static string IntervalotextBox = "";

        //textbox De puerto serie
        static string textBoxPuerto = "";

        static string textBoxDH = "";

        //LOS DLs que estan en el TXT. son editables
        static string textBoxDLs = "";

        // el COmando TEMPERATURE DATA REQUEST
        static string textBoxCmdData = "";


        public static string labelEstado = "";

        static bool checkBoxAplicar = false;

        static bool checkBoxWR = false;

        static string textBoxIntentos = "";

        // Tabla API frames ID
        static string comboBoxCmdID = "";

        //frame ID
        static string textBoxFrameID = "";

        //tiempo de reinteno
        static string textBoxEspera = "";

        static string openFileDialog1FileName = "";

        static string textBoxReintentos = "";

        //tiempo de espera maximo antes de cerrar el programa cuando hay timeout
        static string time1 = "";
        public static long time = 10; //default

        /// <summary>
        /// Limits enviar to one transmission per timer tick. monitoreo_Tick clears it at the start
        /// of each tick.
        /// </summary>
        static bool yatx = false;

        /// <summary>
        /// Runs Connect on its own thread. The lambda reads Puerto_BT_TCP and destino_BT_TCP when
        /// the thread starts, after Main has loaded them. The thread is not marked background, so
        /// it keeps the process alive after Main returns.
        /// </summary>
        public static Thread connect_TCP = new Thread(() =>
        {  
            Connect(Puerto_BT_TCP, destino_BT_TCP);
        });

        // Declarations
        public static List<byte[]> Cola_send = new List<byte[]>();
        /// <summary>
        /// Received frames wait here for monitoreo_Tick, and Cola_send holds frames waiting for
        /// Connect to write. List is not thread safe, so adds and removals go through locker.
        /// </summary>
        public static List<byte[]> Cola_bridge = new List<byte[]>();
        public static object locker = new object();

        public static string destino_BT_TCP;
        /// <summary>
        /// Port and host of the TCP link, loaded in Main from the PortName and PortBaudRate
        /// settings respectively.
        /// </summary>
        public static int Puerto_BT_TCP;
        // Connection and declarations
        // TCP CLIENT



        public static int rxcount = 0;
        public static int txcount = 0;
        private static string mensaje;
        /// <summary>
        /// Seconds to wait for a response before counting a failed attempt. enviar reloads it from
        /// textBoxEspera after each send.
        /// </summary>
        private static int monitoreo_count ;
        /// <summary>
        /// Pause length in seconds after a DL ends. txok picks its value and monitoreo_Tick counts
        /// it down.
        /// </summary>
        private static int Intervalo;
        /// <summary>
        /// ASCII bytes of the last command sent. Its first two bytes are compared with the command
        /// characters in a response.
        /// </summary>
        private static byte[] asciiBytes;

        // watchdog de TCP BT
        public static long Timeout = 0;


        /// <summary>
        /// Completes the current DL after its final OK response. It counts the DL once (yaok), logs
        /// it to log.csv and tx_ok.txt, checks for the end of the run, and starts the pause. The
        /// pause uses IntervaloOktextBox if the DL answered on the first attempt and
        /// IntervalotextBox if a retry was needed. It then resets the command and apply flag to
        /// their first-send values and arms the next send. In TxWhenRx mode it also marks the DL
        /// done.
        /// </summary>
        static void txok()
        {
            if (yaok == false)
            {
                cantidadOK++;
                yaok = true;

                WriteLine("TX OK;" + System.DateTime.Now + ";" + textBoxDL + ";" + cmd + "; ");
                writer3.Write(textBoxDL + ",");
                cantidades();

                //entra a procedimiento intervalo. 
                if (!huboReintento) Intervalo = Convert.ToInt32(IntervaloOktextBox);
                else Intervalo = Convert.ToInt32(IntervalotextBox);
                hacer_intervalo();

                intentos = 0;
                textBoxCmdData = cmd;
                checkBoxAplicar = aplic;
                cmdOk = false;
                atwrSent = false;
                // Characters 2 to 7 of the DL parse to the 24-bit index used by DLs, e.g. 475349
                // from 40475349.
                string dl = textBoxDL.Substring(2, 6);
                int dlOK = Int32.Parse(dl, System.Globalization.NumberStyles.HexNumber);
                if (TxWhenRx_checkBox == true)
                {
                    txtrue = true;
                    DLs[dlOK, 0] = true;
                    recibidoTxwhenRx = false;
                }
                else if (itt < textBoxDLs.Length+1)
                {
                    // itt grows by 9 per DL taken, so three DLs with separators (27 characters)
                    // give itt=18 after two sends and 18 < 28 arms the third. The tick sends it
                    // once the pause ends.
                    txtrue = true;}
                enviando = false;
            }
        }


        /// <summary>
        /// Counts one DL per 9 characters (8 hex digits plus a separator), so 27 characters count
        /// as 3. With textBoxReintentos above 1 only OK DLs count toward the end; otherwise DLs
        /// given up on count too. Reaching the total stops the timer and sets Finalizado, which
        /// also keeps monitoreo_Tick from restarting it.
        /// </summary>
        private static void cantidades()
        {
            int cantidadDLs = textBoxDLs.Length / 9;
            if (Convert.ToInt32(textBoxReintentos) > 1)
            {
                if (cantidadOK == cantidadDLs)
                {
                    labelEstado = "Finalizado";
                    monitoreo.Stop();
                    WriteLine("Finalizado;" + System.DateTime.Now);
                }
            }
            else
            {
                if (cantidadOK + sinrespCount == cantidadDLs)
                {
                    labelEstado = "Finalizado";
                    monitoreo.Stop();
                    WriteLine("Finalizado;" + System.DateTime.Now);
                }
            }
            
        }
        

        /// <summary>
        /// Main loop, run in this order: key check, end of pause, pending list-mode send, wait and
        /// retry countdown, then one received frame. The pause must be cleared before the send
        /// checks read enintervalo, and yatx is cleared first so this tick may transmit.
        /// </summary>
        public static void monitoreo_Tick(Object source, EventArgs e)
        {
             monitoreo.Stop();
             yatx = false;

            if (Console.KeyAvailable == true)
            {
                leer_key();
            }
            if (enintervalo == true)
            {
                // Remaining seconds come from integer division of ticks. With Intervalo 30 started
                // 10.4 s ago, this shows 19.
                labelEstado = "En intervalo, faltan (s): " + (ticksInt + Intervalo * TimeSpan.TicksPerSecond - DateTime.Now.Ticks) / TimeSpan.TicksPerSecond + "de " + Intervalo;
                if (DateTime.Now.Ticks > ticksInt + Intervalo * TimeSpan.TicksPerSecond)
                    {
                        ticksInt = 0;
                        enintervalo = false;

                        WriteLine("Termina Intervalo;" + DateTime.Now);

                        labelEstado = "Esperando RX";

                        // Restores the retry pause length as the default; txok overrides it for
                        // the next pause.
                        Intervalo = Convert.ToInt32(IntervalotextBox);
                    }
                
            }
            
            // List mode: txtrue, set by txok, sends the next DL once the pause is over.
            if (txtrue && enintervalo == false && TxWhenRx_checkBox == false)
            {
                enviar();
                txtrue = false;
            }

            // The countdown runs in list mode always, in TxWhenRx mode only while a heard DL is
            // being served, and never during a pause. Each expiry resets ticksMon, uses up one
            // attempt and marks a retry. With textBoxIntentos 3 and textBoxEspera 12, a silent DL
            // is sent at 0 s, resent at 12 s and 24 s, and given up on at 36 s when intentos
            // reaches 0.
            if(TxWhenRx_checkBox == false || (TxWhenRx_checkBox == true && recibidoTxwhenRx == true))
                if (DateTime.Now.Ticks > ticksMon + (monitoreo_count * TimeSpan.TicksPerSecond) && enintervalo == false)
                {
                 ticksMon = DateTime.Now.Ticks;
                 intentos--;
                 huboReintento = true;
                 if (intentos == 0)
                 {
                     // Logs the DL as unanswered in log.csv and no_response.txt. The pause started
                     // below sets enintervalo, so neither enviar call in this block runs in this
                     // tick.
                     WriteLine("SS;SIN RESP;" + System.DateTime.Now + ";" + textBoxDL + ";" + cmd + ";");
                     recibidoTxwhenRx = false;
                     writer2.Write(textBoxDL + ",");

                     intentos = 0;

                     //entra a procedimiento intervalo. 
                     hacer_intervalo();

                     //el codigo se pone aca para hacer el procedimiento de intervalo aunque no tengas respuesta.
                     cmdOk = false;
                     atwrSent = false;
                    string dl = textBoxDL.Substring(2, 6);
                    int dlOK = Int32.Parse(dl, System.Globalization.NumberStyles.HexNumber);
                    // In TxWhenRx mode with textBoxReintentos above 1, the DL is marked done so a
                    // later frame from it does not start it again. Otherwise it is counted in
                    // sinrespCount.
                    if (TxWhenRx_checkBox == true)
                    {
                        if (Convert.ToInt32(textBoxReintentos) > 1) DLs[dlOK, 0] = true;
                        else
                        {
                            sinrespCount++;
                        }
                        recibidoTxwhenRx = false;
                    }
                    else
                    {
                        sinrespCount++;
                        if (enintervalo == false && intentos == 0 & itt < textBoxDLs.Length)
                        {
                            enviar();
                        }
                     }
                        //cambia parametros para proximo continua
                        cantidades();
                        checkBoxAplicar = aplic;
                        textBoxCmdData = cmd;
                        enviando = false;
                 }

                  // After a give-up, intentos is 0, so the next expired wait after the pause makes
                  // it -1 rather than 0. This call then finds intentos <= 0 in enviar, reloads the
                  // attempts and, in list mode, takes the next DL. In other cases intentos is
                  // still positive and the same DL gets the frame again.
                  if (enintervalo == false) enviar();

         }
             
            if (Cola_bridge.Count > 0)
            {
                Console.WriteLine("*** " + System.DateTime.Now + ":" + System.DateTime.Now.Millisecond + " RX from Receptor : " + BitConverter.ToString(Cola_bridge[0]));
                byte[] RX = Cola_bridge[0];//ok

                byte checksum = 0;
                // Sums the frame data and checksum byte (indices 3 to length+3) in a byte, so the
                // sum wraps; a valid frame totals 0xFF. For a length byte of 0x0F this covers
                // indices 3 to 18 of a 19-byte frame.
                for (int i = 3; i < RX[2] + 4; i++)
                {
                    checksum += RX[i];
                }


                int dlOK = 0;
                // For frame type 0x90, bytes 9 to 11 are the lower 24 bits of the sender's
                // address, the same index DLs uses.
                if (checksum == 255 && RX[3] == 0x90) //enviado a ppal
                {
                    rxcount++;
                        dlOK = RX[9];
                        dlOK <<= 8;
                        dlOK += RX[10];
                        dlOK <<= 8;
                        dlOK += RX[11];
                    // Starts a DL only if no DL is in progress, the DL is listed and not done, a
                    // send is armed, no pause is running and TxWhenRx mode is on. textBoxDL is
                    // rebuilt with 40 as its first two characters.
                    if (enviando == false && DLs[dlOK, 1] == true && DLs[dlOK, 0] == false && txtrue == true && enintervalo == false && TxWhenRx_checkBox == true)
                    {
                        enviando = true;

                        WriteLine("RX | from Seeked " + System.DateTime.Now + " | 40" + dlOK.ToString("X6"));
                        txtrue = false;
                        textBoxDL = "40" + dlOK.ToString("X6");
                        yaok = false;
                        recibidoTxwhenRx = true;
                        enviar();
                    }
                }
                // Covers any other checksum-valid frame except 0x8B with at least 13 bytes. For
                // type 151 (0x97), bytes 15 and 16 hold the command characters and byte 17 the
                // status, and the whole frame is logged as OK when the status is 0.
                if (checksum == 255 && RX[3] != 0x90 && RX[3] != 0x8b && RX.Length > 12)
                {
                    dlOK = RX[10];
                    dlOK <<= 8;
                    dlOK += RX[11];
                    dlOK <<= 8;
                    dlOK += RX[12];
                    rxcount++;
                    if (RX[3] == 151)
                    {
                        char[] val = System.Text.Encoding.ASCII.GetChars(RX, 15, 2);

                        string ENVIADO = "; ERROR ;";
                        if (RX[17] == 00)
                            ENVIADO = "; OK ;";
                            string rxframe = BitConverter.ToString(RX).Replace("-", ";") + ";" + val[0] + val[1] + ENVIADO + checkBoxAplicar + ";" + System.DateTime.Now + ";" + textBoxCmdData + ";" + DateTime.Now.Ticks;
                            WriteLine(rxframe);
                    }
                }
                // RX frame ID = TX frame ID, DL and DH = Originating DL ,DH, command index = Command, status = 0.
                if (RX[3] != 0x8b && checksum == 255 && RX[3] == 151 && RX[9] == trama[9] && RX[10] == trama[10] && RX[11] == trama[11] && RX[12] == trama[12] && RX[15] == trama[16] && RX[16] == trama[17])
                {
                    // A correct answer for the current DL has status 0, the command bytes just
                    // sent, and arrives outside a pause. If more parameters remain, the next one
                    // goes to the same DL. After the last one, a WR with the apply option is sent
                    // when checkBoxWR is set. The OK to that WR, or to the last parameter without
                    // WR, goes to txok.
                    if (enintervalo == false && RX[17] == 0 && asciiBytes[0] == RX[15] && asciiBytes[1] == RX[16])
                    {
                        if (cmdOk == false)
                        {
                            parametroActual++;
                            // parametrosCantidad is the last index. With two parameters, the first
                            // OK makes parametroActual=1 < 2 and sends parametros[1]; after the
                            // second, 2 < 2 fails.
                            if (parametroActual < parametrosCantidad + 1)
                            {
                                textBoxCmdData = parametros[parametroActual];
                                intentos = 0;
                                // intentos=0 makes enviar reload the attempts and read a DL at itt
                                // again, so stepping itt back by 9 selects the same DL instead of
                                // the next.
                                itt -= 9;
                                enviar();
                            }
                            else if (checkBoxWR == true)
                            {
                                cmdOk = true;
                                atwrSent = true;
                                textBoxCmdData = "WR";
                                checkBoxAplicar = true;
                                intentos = 0;
                                itt -= 9;
                                enviar();
                            }
                            else
                                txok();
                        }
                        else
                        {
                        txok();
                        }
                    }
                    else
                    {

                        // Reached for a non-zero status, a command mismatch, or an answer during a
                        // pause. It is only logged, and the command and apply flag return to their
                        // first-send values.
                        WriteLine("RX | ERROR " + System.DateTime.Now + " | " + textBoxDL + ";" + cmd + " " + labelArchivo);
                        textBoxCmdData = cmd;
                        checkBoxAplicar = aplic;
                    }

                }
                // Only the head frame is handled per tick; the others wait for later ticks.
                lock (locker)
                    Cola_bridge.RemoveAt(0);

            }
            // After Finalizado the timer stays stopped, so queued frames are no longer read.
            if (labelEstado != "Finalizado")
                monitoreo.Start();
            }

        public void sp_datareceived(Object source, EventArgs e)
        {
        }


        /// <summary>
        /// Starts the pause after a DL ends, whether it answered or not. Flushing the three logs
        /// here puts each DL's result on disk before the wait. Resetting parametroActual makes the
        /// next DL start from the first parameter, and ticksInt is the point monitoreo_Tick
        /// measures the pause from.
        /// </summary>
        static void hacer_intervalo()
        {
            writer.Flush();
            writer2.Flush();
            writer3.Flush();

            enintervalo = true;
            huboReintento = false;

            parametroActual = 0;
            ticksInt = DateTime.Now.Ticks;
            if (labelEstado != "Finalizado")
                WriteLine("Empieza Intervalo;" + DateTime.Now);
        }

        /// <summary>
        /// Starts the polling timer; portopen keeps boton_Enviar from doing it twice.
        /// </summary>
        static void boton_abrir()
        {
            portopen = true;
            monitoreo.Start();
            
        }
        /// <summary>
        /// Builds and queues one remote command frame for textBoxDL with textBoxCmdData. When
        /// intentos is 0 or less it starts a new attempt cycle: it reloads the attempts and, in
        /// list mode, takes the next DL at itt. A positive intentos means the same DL is sent to
        /// again.
        /// </summary>
        static void enviar()
        {
            if (yatx == false)
            {
                yatx = true;

                Intervalo = Convert.ToInt32(IntervalotextBox);
                if (intentos <= 0)
                {
                    intentos = Convert.ToInt16(textBoxIntentos);


                    if (TxWhenRx_checkBox == false)
                    {
                        // The 8 characters at itt form the DL, and itt then steps over them and
                        // one separator. For 40475349,40475350 the second DL is read at itt=9.
                        textBoxDL = textBoxDLs[itt] + "" + textBoxDLs[itt+1] + "" + textBoxDLs[itt+2] + "" + textBoxDLs[itt+3] + "" + textBoxDLs[itt+4] + "" + textBoxDLs[itt+5] + "" + textBoxDLs[itt+6] + "" + textBoxDLs[itt+7];
                        itt = itt + 9;
                        yaok = false;
                    }
                    
                    // Only on the very first send: fixes cmd and aplic as the values restored
                    // after each DL, and writes a start header to all three logs. When a parameter
                    // file was read, the header lists every slot of parametros joined by |, so
                    // unused slots appear as empty fields.
                    if (inicia == true)
                    {
                        string cmdToWrite = textBoxCmdData;
                        if (conf_leida == true)
                        {
                            cmdToWrite = "";
                            foreach (string comando in parametros)
                            {
                                cmdToWrite += comando + "|";
                            }
                        }
                        
                        cmd = textBoxCmdData;
                        aplic = checkBoxAplicar;
                        inicia = false;
                        Intervalo = Convert.ToInt32(IntervalotextBox);
                        ticksMon = DateTime.Now.Ticks;
                        writer2.WriteLine();
                        writer2.WriteLine("" + System.DateTime.Now + " INICIADO " + cmd + " " + labelArchivo + " " + cmdToWrite);
                        writer3.WriteLine();
                        writer3.WriteLine("" + System.DateTime.Now + " INICIADO " + cmd + " " + labelArchivo + " " + cmdToWrite);
                        WriteLine("" + System.DateTime.Now + " INICIADO " + cmd + " " + labelArchivo + " " + cmdToWrite);
                    }
                    // In TxWhenRx mode this arms the wait for a heard DL; the frame itself is
                    // built below only once a received frame has set recibidoTxwhenRx.
                    if (TxWhenRx_checkBox == true) txtrue = true;
                }
                if(TxWhenRx_checkBox == false || (TxWhenRx_checkBox == true && recibidoTxwhenRx == true))
                {
                    int checksum = 0;


                    // The first two characters of comboBoxCmdID are the frame type in hex: 17 for
                    // the default.
                    string cmdID = Convert.ToString(comboBoxCmdID);
                    string opciones;

                    // The value 02 sets the apply option in the frame; 00 leaves it off.
                    if(checkBoxAplicar == true) opciones = "02";
                    else opciones = "00";

                    string comandoAT =  textBoxCmdData;
                    // The first two command characters are sent as their ASCII codes and the rest
                    // is copied as hex digits. DV becomes 4456, and a parameter file entry D105
                    // becomes 443105.
                    asciiBytes = System.Text.Encoding.ASCII.GetBytes(comandoAT);

                    comandoAT = comandoAT.Substring(2, comandoAT.Length - 2);
                    string comandoATHex = "" + Convert.ToString(asciiBytes[0], 16) + Convert.ToString(asciiBytes[1], 16) + comandoAT;


                    // LISTO 08026131 FFFE 02 44 = accion:AT DV
                    mensaje = "" + cmdID[0] + cmdID[1] + textBoxFrameID + textBoxDH + textBoxDL + "FFFE" + opciones + comandoATHex;
                    // mensaje holds hex digit pairs, and each pair is one byte added to the
                    // checksum. Its length must be even; the padding in leerConfiguracion provides
                    // this for parameters.
                    for (int i = 0; i < mensaje.Length; i++)
                    {
                        string sub= Convert.ToString(mensaje[i])+Convert.ToString(mensaje[i+1]);
                        i++;
                        int valor= Int32.Parse(sub, System.Globalization.NumberStyles.HexNumber);
                        checksum += valor;
                    }
                    // Example: type 17, frame ID 01, DH 0013A200, DL 40475349, FFFE, option 00 and
                    // DV give 30 hex digits, so l=15, written as 000F after 7E. The bytes sum to
                    // 1159, 1159 & 255 = 135, and 255 - 135 = 120 gives checksum 78. Lengths and
                    // checksums under 16 get a leading 0 so each stays two digits.
                    int l = mensaje.Length >> 1;
                    string cabecera = "7E00";
                    if (l < 16)
                    {
                        cabecera = cabecera + "0";
                    }
                    string checksumHex = String.Format("{0:X}", 255 - (checksum & 255));
                    if (255 - (checksum & 255) < 16)
                    {
                        checksumHex = "0" + checksumHex;
                    }
                    mensaje = cabecera + String.Format("{0:X}", l) + mensaje + checksumHex;
                    int length = mensaje.Length;
                    // Writes the whole frame into trama; 15 data bytes make 19 bytes. Bytes past
                    // the end keep older values, so Add_list_TX copies only length+4 bytes.
                    for (int i = 0; i < (length >> 1); i++)
                    {
                        trama[i] = byte.Parse("" + mensaje[2 * i] + mensaje[2 * i + 1], System.Globalization.NumberStyles.HexNumber);
                    }
                    if (atwrSent == false)
                    {
                        cmdOk = false;
                    }
                    Add_list_TX(trama);
                    // Each send restarts the response wait from now, using the current
                    // textBoxEspera seconds.
                    ticksMon = DateTime.Now.Ticks;
                    monitoreo_count = Convert.ToInt32(textBoxEspera);
                    txcount++;

                }
                labelEstado = "Esperando respuesta de " + textBoxDL;
            }
        }


        /// <summary>
        /// Writes the current settings back to the exe config under the keys Main reads, so the
        /// next run starts with them. Boolean options are stored as SI or NO. Each key must already
        /// exist: the indexer returns null for a missing one, and .Value then throws.
        /// </summary>
        static void guardarLast()
        {
            config.AppSettings.Settings["PortName"].Value = textBoxPuerto;
            config.AppSettings.Settings["PortBaudRate"].Value = destino_BT_TCP;
            config.AppSettings.Settings["Timeout"].Value = time1;
            config.AppSettings.Settings["LastDL"].Value = textBoxDLs;
            config.AppSettings.Settings["Lastcmd"].Value = textBoxCmdData;
            config.AppSettings.Settings["textBoxIntentos"].Value = textBoxIntentos;
            config.AppSettings.Settings["textEspera"].Value = textBoxEspera;
            config.AppSettings.Settings["IntervaloOktext"].Value = IntervaloOktextBox;
            config.AppSettings.Settings["IntervalotextBox"].Value = IntervalotextBox;
            config.AppSettings.Settings["WR"].Value = "NO";
            config.AppSettings.Settings["Aplicar"].Value = "NO";
            config.AppSettings.Settings["TxWhenRx"].Value = "NO";
            if (checkBoxWR == true)
                config.AppSettings.Settings["WR"].Value = "SI";
            if (checkBoxAplicar == true)
                config.AppSettings.Settings["Aplicar"].Value = "SI";
            config.AppSettings.Settings["Archivo"].Value = openFileDialog1FileName;
            if (TxWhenRx_checkBox == true) config.AppSettings.Settings["TxWhenRx"].Value = "SI";
            config.AppSettings.Settings["textBoxReintentos"].Value = textBoxReintentos;


            ConfigurationManager.RefreshSection("appSettings");
            config.Save(ConfigurationSaveMode.Full);
        }

        static void buttonAbrir_Click(Object sender, EventArgs e)
        {

        }
        private static void botonEnviar_Click_1(object sender, EventArgs e)
        {
            boton_Enviar();
        }

        /// <summary>
        /// Reads the parameter file named by labelArchivo (from the Archivo setting), saves the
        /// settings, starts the timer once and makes the first send. If the file read fails, only
        /// its message is printed and sending goes on with the Lastcmd command. In TxWhenRx mode
        /// the DL list must parse first; otherwise only an error is printed and nothing is sent.
        /// </summary>
        static void boton_Enviar()
        {
            leerConfiguracion(labelArchivo);
                guardarLast();
            if (portopen == false)
            {
                boton_abrir();
            }
            if (TxWhenRx_checkBox == true)
            {
                if (DLtoList() == true) enviar();
                else Console.WriteLine("Error en el formato ingresado de DL, TxWhenRx");
            }
            else
            enviar();
        }


        /// <summary>
        /// Marks each listed DL in column 1 of DLs, reading 9-character entries whose characters 2
        /// to 7 are hex. The list length modulo 9 may be at most 2. So 40475349,40475350, (18
        /// characters) passes, while a single entry with no separator (8 characters, remainder 8)
        /// fails. Any parse or index error returns false, but DLs already marked stay marked.
        /// </summary>
        private static Boolean DLtoList()
        {
            Boolean ok = false;
            try
            {
                if ((textBoxDLs.Length % 9) > 2) return false;

                for (int i = 0; i < textBoxDLs.Length;)
                {
                    string dl = textBoxDLs[i + 2] + "" + textBoxDLs[i + 3] + "" + textBoxDLs[i + 4] + "" + textBoxDLs[i + 5] + "" + textBoxDLs[i + 6] + "" + textBoxDLs[i + 7];
                    int dlOK = Int32.Parse(dl, System.Globalization.NumberStyles.HexNumber);
                    DLs[dlOK, 1] = true;
                    i += 9;
                }
                ok = true;
            }
            catch
            { }
            return ok;
        }



        private void checkBoxAplicar_CheckedChanged(Object sender, EventArgs e)
        {

        }



        // Lee el archivo config.cfg
        static Boolean leerConfiguracion(string archivo)
        {
            // Parses the parameter file. Each section starting with [A] contributes the first line
            // after it, with every = removed, unless that line contains a space; text before the
            // first [A] is skipped. Odd-length entries get a 0 inserted after the two command
            // characters. For example, [A]=D15 and [A]=DV on separate CRLF lines become D105 and
            // DV, with parametrosCantidad=1. On any exception it prints the message and returns
            // false.
            try
            {
                stream4 = new FileStream(archivo, FileMode.Open);
                reader4 = new StreamReader(stream4);
                labelArchivo = archivo;
                string s = reader4.ReadToEnd();
                // Closing the reader also closes stream4.
                reader4.Close();
                s = s.Replace("[A]", "*");
                s = s.Replace("\r\n", "&");
                s = s.Replace("=", "");
                string[] comandos = s.Split('*');
                string[] parametro = new string[100];
                int i = -1;
                int j = 0;
                foreach (string token in comandos)
                {
                    parametro = token.Split('&');
                    if (i >= 0)
                    {
                        if (!parametro[0].Contains(" "))
                        {
                            parametros[j] = parametro[0];
                            if (parametros[j].Length % 2 != 0)
                                parametros[j] = parametros[j].Insert(2, "0");
                            j++;
                        }
                    }
                    i++;
                }
                // This is the index of the last entry, not the count, and is -1 if no entry was
                // kept.
                parametrosCantidad = j - 1;
                textBoxCmdData = parametros[0];
                labelArchivo = archivo;
                conf_leida = true;
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return false;
            }
        }



        private void label12_Click(object sender, EventArgs e)
        {

        }




        private void IntervalotextBox_TextChanged(object sender, EventArgs e)
        {
        }

        

        /// <summary>
        /// Writes to both log.csv and the console. The file text is buffered until hacer_intervalo
        /// or chau flush the writer, or until the buffer fills.
        /// </summary>
        static void WriteLine(string print)
        {
            writer.WriteLine(print);
            Console.WriteLine(print);
        }

        /// <summary>
        /// The defaults assigned first are replaced by the exe config values read below, and every
        /// key read must exist.
        /// </summary>
        static void Main(string[] args)
        {
            //default commport1
            textBoxPuerto = "1";

            textBoxDH = "0013A200";

            textBoxDLs = "40475349";

            textBoxFrameID = "01";

            textBoxIntentos = "3";

            textBoxEspera = "12";

            comboBoxCmdID = "17 - Remote Command Request";

            // Polls every 10 ms. ticksMon starts 1000 s (10^10 ticks) ahead, so no wait expires
            // before the first send resets it.
            monitoreo.Interval = 10;
            ticksMon = DateTime.Now.Ticks + 10000000000;
            monitoreo.Elapsed += monitoreo_Tick;

            filename = "log.csv";

            // All three logs are appended to, so results from earlier runs stay in the files.
            stream = new FileStream(filename, FileMode.Append);
            writer = new StreamWriter(stream);

            //******** NO RESPONSE
            stream2 = new FileStream("no_response.txt", FileMode.Append);
            writer2 = new StreamWriter(stream2);

            stream3 = new FileStream("tx_ok.txt", FileMode.Append);
            writer3 = new StreamWriter(stream3);

            WriteLine("Iniciado;" + System.DateTime.Now);


            /* LECTURA DE CONFIG ***/
            textBoxPuerto = config.AppSettings.Settings["PortName"].Value;
            // PortName holds the TCP port number and PortBaudRate the host name. Convert.ToInt16
            // throws OverflowException for a port above 32767.
            Puerto_BT_TCP = Convert.ToInt16(textBoxPuerto);

            destino_BT_TCP = config.AppSettings.Settings["PortBaudRate"].Value;

            time1 = config.AppSettings.Settings["Timeout"].Value;
            // The Timeout setting is in minutes. Add_list_TX ends the run once that many minutes
            // have passed since Timeout was stamped.
            time = Convert.ToInt16(time1);

            textBoxDLs = config.AppSettings.Settings["LastDL"].Value;

            textBoxCmdData = config.AppSettings.Settings["Lastcmd"].Value;

            textBoxIntentos = config.AppSettings.Settings["textBoxIntentos"].Value;

            textBoxEspera = config.AppSettings.Settings["textEspera"].Value;
            monitoreo_count = Convert.ToInt32(textBoxEspera); // the timer runs before the first send sets it

            IntervalotextBox = config.AppSettings.Settings["IntervalotextBox"].Value;

            IntervaloOktextBox = config.AppSettings.Settings["IntervaloOktext"].Value;

            checkBoxWR = false;
            if (config.AppSettings.Settings["WR"].Value == "SI") checkBoxWR = true;
            
            checkBoxAplicar = false;
            if (config.AppSettings.Settings["Aplicar"].Value == "SI") checkBoxAplicar = true;
            openFileDialog1FileName = config.AppSettings.Settings["Archivo"].Value;
            labelArchivo = openFileDialog1FileName;
            TxWhenRx_checkBox = false;
            if (config.AppSettings.Settings["TxWhenRx"].Value == "SI") TxWhenRx_checkBox = true;
            textBoxReintentos = config.AppSettings.Settings["textBoxReintentos"].Value;


            Timeout = (DateTime.Now.Ticks / TimeSpan.TicksPerMinute); // the first send reads it, maybe before the connection thread sets it
            connect_TCP.Start();

            Console.WriteLine("presione cualquier tecla para continuar... ");

            // Makes the first send directly. Main then returns, and the timer and connection
            // thread carry on.
            boton_Enviar();
        }
            

        
        /// <summary>
        /// Only X, in either case, ends the run through chau; other keys are read and ignored.
        /// </summary>
        static void leer_key()
        {
            char key = Console.ReadKey().KeyChar;
            string str = key.ToString().ToUpper();
            key = str[0];
            if (key == 'X')
            {

                chau();
            }

        }

        /// <summary>
        /// Ends the run. It appends to no_response.txt every DL marked by DLtoList but never
        /// completed, flushes the logs and aborts the connection thread. It scans all 16,777,215
        /// indices of DLs. Column 1 is set only in TxWhenRx mode, so in list mode this writes just
        /// an empty line.
        /// </summary>
        static void chau()
        {
            writer2.WriteLine();
            for (int i = 0; i < 16777215; i++)
            {
                if (DLs[i, 1] == true && DLs[i, 0] == false) writer2.Write("40" + i.ToString("X6") + ",");
            }
            writer.Flush();
            writer2.Flush();
            writer3.Flush();

            connect_TCP.Abort();
        }

        /// <summary>
        /// Opens the TCP link and loops every 10 ms: if bytes are waiting it reads one frame,
        /// otherwise it writes out the queued frames. If the connection cannot be opened, it prints
        /// a message and returns. The loop has no normal exit; a read or write error ends it
        /// through the catch, and the client is then closed.
        /// </summary>
        public static void Connect(int puerto = 7002, String server = "localhost")
        {
            Console.WriteLine("Iniciando .....");
            // Restarts, in whole minutes, the run-time limit checked by Add_list_TX.
            Timeout = (DateTime.Now.Ticks / TimeSpan.TicksPerMinute);

            TcpClient tcpClient;
            try
            {
                tcpClient = new TcpClient(server, puerto);
                Console.WriteLine("Conectado a {1} por puerto {0}", puerto, server);
            }
            catch
            {
                Console.WriteLine("No se pudo conectar a {0}:{1}", server, puerto);
                return;
            }

            NetworkStream stream = tcpClient.GetStream();
            try
            {
                Byte[] data = new Byte[8192];
                Boolean pressed = true;
                while (pressed == true)
                {

                    if (stream.DataAvailable == true)
                        {
                        stream.Read(data, 0, 1);

                        if (data[0] == 0x7E)
                        {
                            LeerTodo(stream, data, 1, 2);
                            // The buffer size is the low length byte data[2] plus 4 (start byte,
                            // two length bytes, checksum). Length 0x0F gives 19 bytes, of which 16
                            // remain to be read at offset 3.
                            byte[] recibido = new byte[data[2]+4];
                            recibido[0] = data[0];
                        recibido[1] = data[1];
                        recibido[2] = data[2];
                            LeerTodo(stream, recibido, 3, data[2] + 1);

                            Add_list_RX(recibido);
                        }
                        else
                        {
                            // Any other byte is logged as an error and dropped, one log line per
                            // stray byte, until the next 0x7E.
                            WriteLine("RX | ERROR not 7E " + System.DateTime.Now);
                        }

                    }
                    else
                    {
                        if (Cola_send.Count > 0)
                        {

                            // Sends every queued frame before reading again; each one is written
                            // and removed while holding locker.
                            while (Cola_send.Count > 0)
                            {
                                lock (locker)
                                {

                                Console.WriteLine("*** " + System.DateTime.Now+":"+System.DateTime.Now.Millisecond + " TX to Receptor : " + System.BitConverter.ToString(Cola_send[0]));



                                stream.Write(Cola_send[0], 0, Cola_send[0].Length);
                                Cola_send.RemoveAt(0);

                                }

                            }
                        }


                    }

                    Thread.Sleep(10);
                }
                stream.Close();
            }
            catch
            {
                Console.WriteLine("Falla de conexion con el servidor TCP");
            }
            finally
            {
                tcpClient.Close();
            }
        }

        // Lee count bytes: una trama puede llegar en varios segmentos TCP
        static void LeerTodo(NetworkStream stream, byte[] buffer, int offset, int count)
        {
            // Read returns 0 only when the peer has closed, so that case becomes an IOException.
            // Connect's catch then reports it and the client is closed.
            while (count > 0)
            {
                int leidos = stream.Read(buffer, offset, count);
                if (leidos == 0)
                    throw new IOException("Conexion cerrada");
                offset += leidos;
                count -= leidos;
            }
        }
        

        /// <summary>
        /// Called from the connection thread. The frame is appended to Cola_bridge under locker,
        /// and monitoreo_Tick takes it from the head.
        /// </summary>
        public static void Add_list_RX(byte[] datos)
        {
            Monitor.Enter(locker);
                Cola_bridge.Add(datos);
            Console.WriteLine("*** " + System.DateTime.Now + ":" + System.DateTime.Now.Millisecond + " ADD from Receptor : " + BitConverter.ToString(datos));

            Monitor.Exit(locker);
        }

        /// <summary>
        /// Checks the run-time limit before queuing: with the Timeout setting at 10, a send 10 or
        /// more whole minutes after Timeout was stamped calls chau. The frame is copied into a new
        /// array of length byte + 4 bytes, so later rebuilds of trama do not change what is queued.
        /// Nothing is queued once the run is Finalizado.
        /// </summary>
        public static void Add_list_TX(byte[] datos)
        {
            Console.WriteLine("time = " + DateTime.Now.Ticks / TimeSpan.TicksPerMinute);
            Console.WriteLine("timeout = " + Timeout );
            Console.WriteLine("timeout config = " + time);
            Console.WriteLine("Diferencia = " + ((DateTime.Now.Ticks / TimeSpan.TicksPerMinute) - (Timeout)));
            if ((DateTime.Now.Ticks / TimeSpan.TicksPerMinute) - (Timeout) >= time) 
            {
                Console.WriteLine("Finalizando programa por Timeout");
                chau();
            }

                if (labelEstado != "Finalizado")
                {
                int length = Convert.ToInt16(datos[2]) + 4;

                        byte[] variable = new byte[length];
                        for (int i = 0; i <= length - 1; i++)
                        {
                            variable[i] = datos[i];
                        }

                        Monitor.Enter(locker);
                            Cola_send.Add(variable);
                            Console.WriteLine("*** " + System.DateTime.Now + ":" + System.DateTime.Now.Millisecond + " ADD to Receptor : " + BitConverter.ToString(variable));

                            Monitor.Exit(locker);                        
                }
        }
    }
}
