/*
 * Entry point and message callbacks of a receiver that links a radio modem to the `m_Request`
 * service client. `Main` runs in a fixed order: it opens the append logs and detects the board. It
 * sets up GPIO outputs, calls `LeerConfig`, then registers the callbacks with `m_Request`. After
 * that it polls `elLoop` and the front-panel button until `exit` becomes nonzero. Callbacks from
 * `m_Request` turn commands into modem frames and queue them through `Add_list_to_Xbee`. The
 * opposite callbacks turn received modem frames into timestamped byte frames attached to
 * `m_Request`. Device state lives in the shared `BaseDatos` dictionary keyed by the address parsed
 * as hex into an int, which `actualiza_estado` creates and updates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Collections;
using System.Linq;
using System.Net.NetworkInformation;
using UpdateLib;
using Receptora;
using GpioUtils;


using System.Threading;

using System.Diagnostics;
using MelletraRequest;

namespace Enviode1000
{
    public partial class Program
    {

        #region EvenHanders/callbacks de la clase


        /// <summary>
        /// Turns a config command from `m_Request` into an AT-command modem frame and queues it.
        /// The 32-bit `mac` and 16-bit `cmd` are split big-endian, so 0x12AB34CD becomes 12 AB 34
        /// CD. Any exception, such as a short `frame_data`, is only logged and nothing is queued.
        /// </summary>
        public static void Melletra_a_Lorsavo_CfgCmdMsgCb(uint mac, byte state_type, byte mode, short cmd, byte data_count, string frame_data)
        {
            try
            {
                // The length here is not kept, because the variable is replaced by the result of
                // `Xbee_Comando_AT_2`.
                byte[] tramaxbee = new byte[1 + 12 + 2 + 4+ data_count];
                byte[] macarray = new byte[4];
                byte[] cmdarray = new byte[2];
                byte[] framedata = new byte[data_count];
                macarray[0] = (byte)(mac >> 24 & 0xff);
                macarray[1] = (byte)(mac >> 16 & 0xff);
                macarray[2] = (byte)(mac >> 8 & 0xff);
                macarray[3] = (byte)(mac >> 0 & 0xff);
                cmdarray[0] = (byte)(cmd >> 8 & 0xff);
                cmdarray[1] = (byte)(cmd >> 0 & 0xff);
                // `frame_data` is read as hex text, two characters per byte: "0A1F" with
                // `data_count` 2 gives 0x0A, 0x1F. It must hold at least 2 × `data_count`
                // characters, or indexing throws into the catch below.
                for (int pos = 0; pos < data_count; pos++)
                {
                    framedata[pos] = byte.Parse("" + frame_data[2 * pos] + frame_data[2 * pos + 1], System.Globalization.NumberStyles.HexNumber);
                }
                // The frame id cycles 1 to 99: after 99 the next value is 1, so this step never
                // yields 0.
                txID++; if (txID > 99) txID = 1;
                // Mode 3 is sent to the modem as mode 2; other modes pass through unchanged.
                if (mode == 3) mode = 2;
                tramaxbee = Receptora.Xbee_encapsulado.Xbee_Comando_AT_2(cmdarray, framedata, macarray, txID, mode);
                WriteLine("TX AMcfg;", ";" + BitConverter.ToString(tramaxbee).Replace('-', ';'));
                Add_list_to_Xbee(tramaxbee);
            }
            catch (System.Exception ex)
            {
                WriteLine("***;", ";error en Melletra_a_Lorsavo_CfgCmdMsgCb " + ex.ToString());
            }
        }

        /// <summary>
        /// Repacks a config reply received from the modem into the frame passed to
        /// `attachLorsavoCfgFrame`. Byte 2 of the received frame is taken as a length. The data
        /// count is that length minus 15, and the output is 13 bytes plus that count. Example:
        /// length 18 gives `tipo` 2, a 16-byte output, and received bytes 18 to 20 copied to output
        /// bytes 13 to 15. A length under 15 gives a negative array size, which throws into the
        /// catch.
        /// </summary>
        public static void Lorsavo_a_Melletra_CfgCmdMsgCb(byte[] tramaxbee_rx)
        {
            try
            {
                // Seconds since the Unix epoch in UTC, stored big-endian in output bytes 0 to 3.
                int segundosUnix = (int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;           
                byte tipo = 0x01;     //tipo 01 si es 15 de extendido sino es 02 con datos cuando es mayor a 15      
                if (tramaxbee_rx[2] > 15) tipo = 0x02;
                byte[] tramadomo = new byte[13 + tramaxbee_rx[2] - 15];
                tramadomo[0] = (byte)(segundosUnix >> 24 & 0xff);
                tramadomo[1] = (byte)(segundosUnix >> 16 & 0xff);
                tramadomo[2] = (byte)(segundosUnix >> 8 & 0xff);
                tramadomo[3] = (byte)(segundosUnix >> 0 & 0xff);  
                // Output bytes 4 to 7 take received bytes 9 to 12. Byte 8 takes received byte 17,
                // byte 9 takes `tipo`, bytes 10 to 11 take received bytes 15 to 16, and byte 12
                // holds the data count.
                tramadomo[4] = tramaxbee_rx[9];
                tramadomo[5] = tramaxbee_rx[10];
                tramadomo[6] = tramaxbee_rx[11];
                tramadomo[7] = tramaxbee_rx[12];
                tramadomo[8] = tramaxbee_rx[17];
                tramadomo[9] = tipo;
                tramadomo[10] = tramaxbee_rx[15];
                tramadomo[11] = tramaxbee_rx[16];
                tramadomo[12] = (byte)(tramaxbee_rx[2] - 15); 
                // Data starts at received byte 18, one past byte 17, which already went to output
                // byte 8.
                for (int posare = 1; posare <= tramadomo[12]; posare++)
                {
                    tramadomo[12 + posare] = tramaxbee_rx[17 + posare];
                }
                m_Request.attachLorsavoCfgFrame(tramadomo);
            }
            catch (System.Exception ex)
            {
                WriteLine("***;", ";error en Lorsavo_a_Melletra_CfgCmdMsgCb " + ex.ToString());
            }
        }

       
        /// <summary>
        /// Builds an 8-byte config frame for a device and sends it to every `BaseDatos` entry whose
        /// account matches `code`. Layout: `code` big-endian in bytes 0 to 1, then `msg_type`. Byte
        /// 3 holds `mode` in the high nibble OR-ed with the high byte of `cmd`, followed by the low
        /// byte of `cmd`, `val`, `msg_type_val` and a checksum from `genParCI`. Example: `mode` 2
        /// and `cmd` 0x0123 give bytes 0x21, 0x23.
        /// </summary>
        public static void Melletra_a_LanvoTor_CfgCmdMsgCb(uint mac, ushort code, byte msg_type, byte mode, short cmd, byte val, byte msg_type_val, byte force, byte checksum)
        {
           
            try
            {


                byte[] tramaxbee = new byte[8];//nucleada se pasa a 12 bytes
                byte[] macarray = new byte[] { (byte)(mac >> 24 & 0xff), (byte)(mac >> 16 & 0xff), 
                (byte)(mac >> 8 & 0xff), (byte)(mac >> 0 & 0xff) };
                tramaxbee[0] = (byte)(code >> 8 & 0xff);
                tramaxbee[1] = (byte)(code >> 0 & 0xff);
                tramaxbee[2] = msg_type;
                tramaxbee[3] = (byte)(mode << 4 & 0xff | cmd >> 8 & 0xff);
                tramaxbee[4] = (byte)(cmd & 0xff);
                tramaxbee[5] = val;
                tramaxbee[6] = msg_type_val;
                tramaxbee[7] = 17;          //checksum
                // The checksum is computed over the frame assembled above and written to the last
                // byte.
                tramaxbee[7] = genParCI(tramaxbee);

                //estructura temporal para analisis de acount--mac
                byte[] MACARRAY = new byte[4];
                // The initial `par_evento` is overwritten by each dictionary value in the loop
                // below.
                byte[] SENSI = new byte[] { 136, 136, 24, 19, 82, 17, 17, 154, 32 };
                StateXbee par_evento = new StateXbee(
                int.Parse("A1234567", System.Globalization.NumberStyles.HexNumber),
                            "1111", PeriodXDefec, false, 0, 5,
                            DateTime.Now.Ticks, SENSI, DateTime.Now.Ticks,
                            false, 0, 0, 0, 0, 0, MACARRAY,0,0,0,0);

                // The first two frame bytes, which are `code`, become an uppercase hex account
                // string: `code` 0x1234 gives "1234", matching the format `analisis_xbee` stores
                // in `Acount`.
                byte[] dataAdat = new byte[2];


                /* =======================================================================
               busco el dispositivo en la base de datos siempre el mismo que envió para buscar el numero de cuenta y la MAC correspondiente
               ======================================================================= */


                //analizo si existe el dispositivo buscando por la cuenta

                System.Array.Copy(tramaxbee, 0, dataAdat, 0, 2);

                string cSend = BitConverter.ToString(dataAdat).Replace("-", "");

                //cuando encuentro la mac y el dispositivo envio el evento a melletra y actualizo el estado
                System.Threading.Monitor.Enter(locker1);
                // The dictionary is walked while holding `locker1`, and the finally releases it
                // even when a send throws. Every entry with a matching account gets a frame, not
                // just the first.
                try
                {
                foreach (KeyValuePair<int, StateXbee> pair in BaseDatos)
                {
                    par_evento = pair.Value;
                    if (par_evento.Acount == cSend)
                    {
                        // The destination address comes from the stored `MAC` int written as hex
                        // text and converted back to bytes.
                        byte[] mac_destino = Varios_conversores.StringToByteArray(par_evento.MAC.ToString("X"));

                        // A nonzero first byte of `Cuenta_nucleador` means the device is reached
                        // through another node. A 4-byte vector is one node address. The frame is
                        // then wrapped by `encapsulado_nucleador` with code 02 00 and the device
                        // address, and sent to that node. Longer vectors send nothing.
                        if (par_evento.Cuenta_nucleador[0] != 0x00)
                        { //Cuenta_nucleador on

                            if ((par_evento.Cuenta_nucleador.Length / 4) == 1)
                            {  //el vector de cuentas para el nucleador tiene solo una cuenta en el vector
                                byte[] codigo_nucle = new byte[2] { 0x02, 0x00 };
                                byte[] nucleado = Xbee_encapsulado.encapsulado_nucleador(codigo_nucle, tramaxbee, mac_destino);
                                byte[] array_rs = Xbee_encapsulado.Xbee_dato_encapsulado(nucleado, par_evento.Cuenta_nucleador);
                                Add_list_to_Xbee(array_rs);
                                WriteLine("TX CTcfg nucleado;", ";" + BitConverter.ToString(array_rs).Replace("-", ";"));
                            }
                            else
                            {  //el vector de cuentas para el nucleador tiene mas de una cuenta en el vector
                            }
                        }
                        else
                        {  //Cuenta_nucleador off
                            // Direct device: the bare 8-byte frame is encapsulated straight to the
                            // device address.
                            byte[] array_send = Xbee_encapsulado.Xbee_dato_encapsulado(tramaxbee, mac_destino);
                            Add_list_to_Xbee(array_send);
                            WriteLine("TX CTcfg sin nucleo;", ";" + BitConverter.ToString(array_send).Replace("-", ";"));
                        }
                     }
                }
                }
                finally
                {
                System.Threading.Monitor.Exit(locker1);
                }
            }
            catch (System.Exception ex)
            {
                WriteLine("***;", ";error en Melletra_a_LanvoTor_CfgCmdMsgCb " + ex.ToString());
            }
        }

        /// <summary>
        /// Builds the 16-byte frame for `attachLanvoTorCfgFrame`: UTC Unix seconds big-endian in
        /// bytes 0 to 3, the first 4 bytes of `DL` in 4 to 7, and the first 8 bytes of `entrada5b`
        /// in 8 to 15. Shorter input arrays throw into the catch and nothing is attached.
        /// </summary>
        public static void LanvoTor_a_Melletra_CfgCmdMsgCb(byte[] entrada5b, byte[] DL)
        {
            try
            {
                int segundosUnix = (int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
                byte[] tramadomo = new byte[4 + 4 + 8];

                tramadomo[0] = (byte)(segundosUnix >> 24 & 0xff);
                tramadomo[1] = (byte)(segundosUnix >> 16 & 0xff);
                tramadomo[2] = (byte)(segundosUnix >> 8 & 0xff);
                tramadomo[3] = (byte)(segundosUnix >> 0 & 0xff);

                tramadomo[4] = DL[0];
                tramadomo[5] = DL[1];
                tramadomo[6] = DL[2];
                tramadomo[7] = DL[3];

                tramadomo[8] = entrada5b[0];
                tramadomo[9] = entrada5b[1];
                tramadomo[10] = entrada5b[2];
                tramadomo[11] = entrada5b[3];
                tramadomo[12] = entrada5b[4];
                tramadomo[13] = entrada5b[5];
                tramadomo[14] = entrada5b[6];
                tramadomo[15] = entrada5b[7];

                m_Request.attachLanvoTorCfgFrame(tramadomo);
            }
            catch (System.Exception exg)
            {
                WriteLine("***;", ";error en LanvoTor_a_Melletra_CfgCmdMsgCb " + exg.ToString());
            }
        }

        /// <summary>
        /// Forwards generic messages from `m_Request`. Each Hashtable must hold a boxed UInt32
        /// under "mac" and a byte array under "msg". These casts sit outside the try, so a wrong
        /// type ends the whole method. A failure while sending one message is logged and the loop
        /// moves on to the next.
        /// </summary>
        private static void genericMsgCallback(List<Hashtable> msgs)
        {
            foreach (Hashtable v in msgs)
            {
                UInt32 mac = (UInt32)v["mac"];
                string xType = (string)v["hgm_msg"];
                byte[] msg = (byte[])v["msg"];

                try
                {
                    // A nonzero `mac` is split big-endian and the message is encapsulated to that
                    // address. A zero `mac` queues the raw bytes unchanged.
                    if (mac != 0)
                    {   //nucleado
                        byte[] macarray = new byte[] { (byte)(mac >> 24 & 0xff), (byte)(mac >> 16 & 0xff), 
                        (byte)(mac >> 8 & 0xff), (byte)(mac >> 0 & 0xff) };
                        byte[] array_rs = Xbee_encapsulado.Xbee_dato_encapsulado(msg, macarray);
                        Add_list_to_Xbee(array_rs);
                        WriteLine("TX Generic;", ";" + BitConverter.ToString(array_rs).Replace("-", ";"));
                    }
                    else
                    {
                        Add_list_to_Xbee(msg);        // siendo mac 0 es broadcast                    
                        WriteLine("TX Gcrudo;", ";" + BitConverter.ToString(msg).Replace("-", ";"));
                    }
                }
                catch (System.Exception ex)
                {
                    WriteLine("***;", ";error en genericMsgCallback " + ex.ToString());
                }
            }
        }

        #endregion

        #region MÉTODOS
        /// <summary>
        /// metodo principal
        /// </summary>
        /// <param name="args">Argumentos que recibe la aplicacion</param>

        [MTAThread]
        static void Main(string[] args)
        {
            // The board string is read first, because the later platform log lines compare it with
            // "White" and "Black".
            beagle = GpioUtils.gpio.isbeagle();
            // Spanish culture governs number and date formatting in text output on this thread,
            // such as the timestamp written by `log`.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("es-ES");
            try
            {
                // Only one instance may run; a second one logs and returns before opening any
                // file.
                if (Utils.IsApplicationRunning(""))
                {

                    WriteLine("***;", ";ERROR: Instance of MelletraReceptora already running");
                    return;
                }
                // Both files are opened in append mode, so earlier content is kept. If this
                // throws, `writer` stays unassigned and the final `Flush` lands in its own catch.
                stream = new FileStream(UpdateLib.Folders.getInstallationFolder() + "as.dat", FileMode.Append);
                streamCuentas = new FileStream(UpdateLib.Folders.getInstallationFolder() + "cuentas.ini", FileMode.Append);
                writer = new StreamWriter(stream);

                // `m_Request` must exist before anything below, because the error paths call
                // `sendReport` on it whenever it is non-null.
                m_Request = new MelletraRequest.MelletraRequest();//solo para log
                writerCuentas = new StreamWriter(streamCuentas);

                System.Diagnostics.Process.GetCurrentProcess().PriorityClass =  ProcessPriorityClass.High;

                // This branch runs when `isBeagleB` is false. `COMPACT` with `/C /S:log /I` asks
                // Windows to compress the log folder and its subfolders, continuing past errors. A
                // failure to start it is only logged.
                if (!isBeagleB())
                {
                    if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                    {
                        WriteLine("***;", ";Conexion LAN ok");
                    }
                    //lo primero que hago es comprimir todo log
                    try
                    {
                        System.Diagnostics.Process.Start("COMPACT", "/C /S:log /I");
                    }
                    catch (System.Exception ex)
                    {
                        WriteLine("***;", ";error al comprimir archivos de log " + ex.ToString());
                    }
                }
                else
                {
                    try
                    {
                        WriteLine("***;", ";Mono detectado");

                        try
                        {
                            // The kernel counts as above 3.7 when the major is 3 and the minor is
                            // over 7, or the major is over 3. Example: "3.8" and "4.1" pass, while
                            // "3.2" does not. A non-numeric part throws into the catch below, and
                            // the pins are still set up afterwards.
                            string[] splitsys = GpioUtils.gpio.Version_linux();
                            if ((Convert.ToInt32(splitsys[0]) == 3) && (Convert.ToInt32(splitsys[1]) > 7) ||
                            (Convert.ToInt32(splitsys[0]) > 3))
                            {
                                WriteLine("***;", ";Kernel linux > 3.7 detectado");
                            }
                            else
                            {
                                WriteLine("***;", ";Kernel linux < 3.7 detectado");
                            }
                            if (beagle == "Black")
                            {
                                WriteLine("***;", ";Black detectada");
                            }
                            if (beagle == "White")
                            {
                                WriteLine("***;", ";White detectada");
                            }
                        }
                        catch (System.Exception exb)
                        {
                            WriteLine("***;", ";Error detectando plataforma" + exb.ToString());
                        }

                        // Pin setup must precede every `gpio.Write` below. A failure here is
                        // logged, and the LED writes are still attempted in their own try.
                        GpioUtils.gpio.InitPins();
                        WriteLine("***;", ";Puertos configurados");
                    }
                    catch (System.Exception ex)
                    {
                        WriteLine("***;", ";error al configurar los puertos GPIO " + ex.ToString());
                    }                   
                      

                    try
                    {
                        if (isBeagleB())
                        {
                            // Per the code's own notes, `true` switches the LEDs off here, while
                            // `true` switches the buzzer on. The LAN LED is driven low only when a
                            // network is available.
                            GpioUtils.gpio.Write(GpioUtils.OPINS.BUZZER, false);    //apago por las dudas
                            GpioUtils.gpio.Write(GpioUtils.OPINS.ACK_ERROR, true);    //apago led por las dudas

                            GpioUtils.gpio.Write(GpioUtils.OPINS.LAN, true);  //apago led por las dudas
                            GpioUtils.gpio.Write(GpioUtils.OPINS.INTERNET, true); //apago led por las dudas
                            GpioUtils.gpio.Write(GpioUtils.OPINS.CONEXION_MELLETRA, true); //prendo conexion melletra
                            if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                            {
                                GpioUtils.gpio.Write(GpioUtils.OPINS.LAN, false);
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        WriteLine("***;", ";error al configurar los puertos GPIO 2" + ex.ToString());
                    }
                }

                try
                {
                    // Configuration is loaded before `monitoreo_ip`, `melletra_conectado` and
                    // `Mac_Xbee` are checked below.
                    LeerConfig();//configura desde archivo puertos, timeout de xbee y... 30 seg maximo si no tenemos melletra entonces no hago nada
                    #region configuracion puertos IP

                    if (monitoreo_ip)
                    {
                        StartListen();
                        WriteLine("***;", ";Software de Monitoreo via IP");
                    }
                    else WriteLine("***;", ";Software de Monitoreo via RS-232");

                    #endregion
                    #region Configuracion MELLETRA
                    /*listo para ser un dispositivo melletra :D */

                    if (melletra_conectado)
                    {
                        // The saved queue is loaded before automatic sending starts, and all
                        // callbacks are registered before the service is announced as enabled.
                        // Each delegate is also stored in a static field.
                        m_Request.loadQueue(); 
                        m_Request.autoSendFrames(true);
                        m_Request.autoQueryActions(queryActionsCallback = new MelletraRequest.MelletraRequest.ReceiveActions(recibirAcciones), true);
                        m_Request.setLorsavoSendConfigCommandCb(lorsavoConfigCallback = new MelletraRequest.LorsavoFramesManager.SendCfgCmdMsgCb(Melletra_a_Lorsavo_CfgCmdMsgCb));
                        m_Request.setLanvoTorSendConfigCommandCb(lanvoTorConfigCallback = new MelletraRequest.LanvoTorFramesManager.SendCfgCmdMsgCb(Melletra_a_LanvoTor_CfgCmdMsgCb));
                        m_Request.setRfidConfigCommandCb(rfidConfigCallback = new MelletraRequest.RfidFramesManager.SendCfgCmdMsgCb(control_access));
                        m_Request.setGenericMsgcallback(genericMsgHandler = new MelletraRequest.MelletraRequest.ReceiveGenericMsg(genericMsgCallback));
                        WriteLine("***;", ";Melletra habilitado");

                        // When the modem reported no module, a report is sent at once.
                        if (Mac_Xbee == "Sin modem")
                        {
                            m_Request.sendReport();//error de aranque restart
                        }
                    }
                       
                    #endregion

                    #region lazo principal


                    // The watchdog time, stopwatch and `startLoop` are set just before the loop so
                    // their elapsed times start from here.
                    watchdog = System.DateTime.Now;
                    stopwatch.Start();//empiezo cuentas

                    loop = true; //arranco loop
                    startLoop = System.DateTime.Now;//para establecer un tiempo de salida del loop para centrarlo en la recepción de los datos

                    int cuenta_pulsador_salida=0;
                    // One pass sleeps 5 ms, then runs `elLoop`. `elLoop` repeats while more than 5
                    // bytes are waiting on `ModemPort`, so a backlog is drained before the next
                    // sleep. The loop ends when the button menu or other code sets `exit` to
                    // nonzero.
                    while (exit == 0)
                    {
                        Thread.Sleep(5);
                        cuenta_pulsador_salida++;
                        // Every 101 passes, about half a second plus loop time, the button input
                        // is read from sysfs, and "0" means pressed. This only happens when
                        // `isBeagleB` is true.
                        if (isBeagleB() && cuenta_pulsador_salida>100)  //estudio pulsador externo
                        {
                            cuenta_pulsador_salida = 0;


                            if (File.ReadAllText("/sys/class/gpio/gpio87/value").Contains("0")) BotonActivarApretado();
                            
                        }

                        elLoop();
                        while (ModemPort.BytesToRead > 5)
                        {
                             elLoop();
                        }
                    }
                    #endregion
                    // `exit` 2 means the button path has already run `hacerExit`, so it is not run
                    // a second time; any other value gets the normal shutdown here.
                    if (exit != 2)
                    {
                        hacerExit();
                    }

                }

                catch (System.Exception ex)
                {
                    // A failure in configuration or in the loop is logged to the console log and
                    // to the critical log, and reported through `m_Request`. It is signalled with
                    // a short PC beep, or with the buzzer on the board.
                    WriteLine("***;", ";" + ex.ToString());
                    WriteLine("***;", ";" + ex.StackTrace); 
                    log("CRITICO", "Error crítico en la receptora: " + ex.ToString());
                    log("STACKTRACE", ex.StackTrace);

                    if (m_Request != null)
                    {
                        m_Request.sendReport();//error de aranque restart
                    }

                    if (!isBeagleB()) Console.Beep(2500, 5); else {
                        SonarBuzzer();
                    }
                }//termino catch


                WriteLine("***;", ";Melletra Closed");

            }

            catch (System.Exception ex)
            {
               
                // This catch covers failures before configuration, such as opening the log files.
                WriteLine("***;", ";Error 627 " + ex.ToString());
                log("CRITICO", "Error crítico en la receptora: " + ex.ToString());
                log("STACKTRACE", ex.StackTrace);
                if (m_Request != null)
                {
                    m_Request.sendReport();//error de aranque restart
                }

            }//termino trycatch


            try
            {
                // Whatever path ended `Main`, the log writer is flushed last.
                writer.Flush();
            }
            catch (System.Exception ex)
            {
                WriteLine("***;", ";Error Main" + ex.ToString());
            }
            finally
            {
            }

        }



        /// <summary>
        /// que hago antes de finalizar
        /// </summary>
        static void hacerExit()
        {
            // Shutdown order: `ini_thread(false)`, then a 4-second wait, then `serializo` and
            // `colaToDisk`. The ports are closed after that, and automatic sending and querying
            // are switched off last.
            ini_thread(false);
            System.Console.WriteLine();
            System.Console.WriteLine("Cerrando Threads ...");
            System.Threading.Thread.Sleep(4000);                
            serializo();
            WriteLine(rx_name + "*** ;", " ; exit");
            writer.Flush();
            colaToDisk();

            ModemPort.Close();
            // The management port is closed only when it was configured and `isBeagleB` is false.
            // The backup serial port is closed when monitoring is not IP-only or when
            // `BackupSerieTcp` is set.
            if (hay_puerto_serie_gestion && !isBeagleB()) managementPort.Close();

            if (!monitoreo_ip || BackupSerieTcp)
            {
                backupSerialPort.Close();
            }


            if (melletra_conectado)
            {                     //desconecto de melletra
                m_Request.autoSendFrames(false);
                m_Request.autoQueryActions(receiveActionsExtra = new MelletraRequest.MelletraRequest.ReceiveActions(recibirAcciones), false);
            }
        }
        /// <summary>
        /// Sounds only when `Buzzer` is set and `isBeagleB` is true. Each pulse waits `time_off`
        /// ms, then drives the buzzer on for `time_on` ms and back off. Example: (3, 100, 100)
        /// gives three 100 ms beeps over about 600 ms; the defaults give one 50 ms beep.
        /// </summary>
        static void SonarBuzzer(int cantidad=1,int time_on=50,int time_off=1)
        {
            if (Buzzer && isBeagleB())
                {
                    for (int hh = 0; hh < cantidad; hh++)
                    {
                        
                        Thread.Sleep(time_off); 
                        GpioUtils.gpio.Write(GpioUtils.OPINS.BUZZER,true);
                        Thread.Sleep(time_on); 
                        GpioUtils.gpio.Write(GpioUtils.OPINS.BUZZER,false);    //apago por las dudas
                    }
                }
        }
        /// <summary>
        /// Offers one menu choice. After a short beep it polls the button 60 times at 50 ms, about
        /// 3 seconds. A press confirms with three beeps and returns true. Without a press it
        /// returns false so the caller moves on to the next option.
        /// </summary>
        static bool SeleccionoConBoton()
        {
            SonarBuzzer(1, 100, 100);          
            for (int i=0;i<60;i++)
            {
                Thread.Sleep(50);
                if (File.ReadAllText("/sys/class/gpio/gpio87/value").Contains("0"))
                {
                    SonarBuzzer(3, 100, 100);
                    return true;
                }
            
            }
            return false;
        }
        /// <summary>
        /// The `Leds*` methods each write a fixed pattern to the same seven outputs, marking the
        /// current menu step. This pattern differs from `LedsServicio` only in `HEART_BEAT`.
        /// </summary>
        static void LedsSeleccion()
        {
            GpioUtils.gpio.Write(GpioUtils.OPINS.CONEXION_MELLETRA, false);
            GpioUtils.gpio.Write(GpioUtils.OPINS.ACK_ERROR, true);
            GpioUtils.gpio.Write(GpioUtils.OPINS.WATCHDOG, false);
            GpioUtils.gpio.Write(GpioUtils.OPINS.INTERNET, true);
            GpioUtils.gpio.Write(GpioUtils.OPINS.LAN, true);
            GpioUtils.gpio.Write(GpioUtils.OPINS.HEART_BEAT, false);
            GpioUtils.gpio.Write(GpioUtils.OPINS.DEMORA_ACK, true);
        }

        static void LedsServicio()
        {
            GpioUtils.gpio.Write(GpioUtils.OPINS.CONEXION_MELLETRA, false);
            GpioUtils.gpio.Write(GpioUtils.OPINS.ACK_ERROR, true);
            GpioUtils.gpio.Write(GpioUtils.OPINS.WATCHDOG, false);
            GpioUtils.gpio.Write(GpioUtils.OPINS.INTERNET, true);
            GpioUtils.gpio.Write(GpioUtils.OPINS.LAN, true);
            GpioUtils.gpio.Write(GpioUtils.OPINS.HEART_BEAT, true);
            GpioUtils.gpio.Write(GpioUtils.OPINS.DEMORA_ACK, true);
        }

        /// <summary>
        /// Same as `LedsSeleccion` except that `DEMORA_ACK` is driven false.
        /// </summary>
        static void LedsApagar()
        {
            GpioUtils.gpio.Write(GpioUtils.OPINS.CONEXION_MELLETRA, false);
            GpioUtils.gpio.Write(GpioUtils.OPINS.ACK_ERROR, true);
            GpioUtils.gpio.Write(GpioUtils.OPINS.WATCHDOG, false);
            GpioUtils.gpio.Write(GpioUtils.OPINS.INTERNET, true);
            GpioUtils.gpio.Write(GpioUtils.OPINS.LAN, true);
            GpioUtils.gpio.Write(GpioUtils.OPINS.HEART_BEAT, false);
            GpioUtils.gpio.Write(GpioUtils.OPINS.DEMORA_ACK, false);
        }

        /// <summary>
        /// Differs from `LedsSeleccion` only in `ACK_ERROR`, driven false.
        /// </summary>
        static void LedsExit()
        {
            GpioUtils.gpio.Write(GpioUtils.OPINS.CONEXION_MELLETRA, false);
            GpioUtils.gpio.Write(GpioUtils.OPINS.ACK_ERROR, false);
            GpioUtils.gpio.Write(GpioUtils.OPINS.WATCHDOG, false);
            GpioUtils.gpio.Write(GpioUtils.OPINS.INTERNET, true);
            GpioUtils.gpio.Write(GpioUtils.OPINS.LAN, true);
            GpioUtils.gpio.Write(GpioUtils.OPINS.HEART_BEAT, false);
            GpioUtils.gpio.Write(GpioUtils.OPINS.DEMORA_ACK, true);
        }

        /// <summary>
        /// Differs from `LedsSeleccion` only in `WATCHDOG`, driven true.
        /// </summary>
        static void LedsActivaModem()
        {
            GpioUtils.gpio.Write(GpioUtils.OPINS.CONEXION_MELLETRA, false);
            GpioUtils.gpio.Write(GpioUtils.OPINS.ACK_ERROR, true);
            GpioUtils.gpio.Write(GpioUtils.OPINS.WATCHDOG, true);
            GpioUtils.gpio.Write(GpioUtils.OPINS.INTERNET, true);
            GpioUtils.gpio.Write(GpioUtils.OPINS.LAN, true);
            GpioUtils.gpio.Write(GpioUtils.OPINS.HEART_BEAT, false);
            GpioUtils.gpio.Write(GpioUtils.OPINS.DEMORA_ACK, true);
        }
        /// <summary>
        /// The only pattern with `CONEXION_MELLETRA` true and `INTERNET` false.
        /// </summary>
        static void LedsConfig()
        {
            GpioUtils.gpio.Write(GpioUtils.OPINS.CONEXION_MELLETRA, true);
            GpioUtils.gpio.Write(GpioUtils.OPINS.ACK_ERROR, true);
            GpioUtils.gpio.Write(GpioUtils.OPINS.WATCHDOG, false);
            GpioUtils.gpio.Write(GpioUtils.OPINS.INTERNET, false);
            GpioUtils.gpio.Write(GpioUtils.OPINS.LAN, true);
            GpioUtils.gpio.Write(GpioUtils.OPINS.HEART_BEAT, true);
            GpioUtils.gpio.Write(GpioUtils.OPINS.DEMORA_ACK, true);
        }
        /// <summary>
        /// Button menu run from the main loop. After a 50 ms settle, two beeps and the selection
        /// LEDs, it waits 500 ms. A button still held then aborts the menu. Otherwise the options
        /// are offered in turn, each with its own LED pattern and a 3-second window from
        /// `SeleccionoConBoton`: toggle service mode, shut down, end the program, activate the
        /// modem, and apply the config. The first pressed option runs, and the remaining ones are
        /// skipped.
        /// </summary>
        static void BotonActivarApretado()
        {
            Thread.Sleep(50);
            SonarBuzzer(2, 100, 100);
            LedsSeleccion();                       
            Thread.Sleep(500);
            if (File.ReadAllText("/sys/class/gpio/gpio87/value").Contains("0")) return;
            LedsServicio(); 
            if (SeleccionoConBoton())
            {
                // Toggles service mode; starting it also records the start time in ticks.
                if (modoServicio)
                {
                    WriteLine("***;", ";MODO SERVICIO DETENIDO: ;");
                    modoServicio = false;
                }
                else
                {
                    WriteLine("***;", ";MODO SERVICIO INICIADO: ;");
                    modoServicio = true;
                    modoServicioInicio=(System.DateTime.Now.Ticks);
                }
            
            }else{
            LedsApagar();
            // Shutdown closes everything through `hacerExit`, then sets `exit` to 2 before
            // starting the system shutdown script.
            if (SeleccionoConBoton()){
                WriteLine("***;", ";Apagando por Boton ;");
                hacerExit();
                exit = 2; // ya cerrado: el loop principal termina sin volver a cerrar
                System.Diagnostics.Process.Start("/usr/local/bin/belnenix-shutdown.sh");
            }
            else
            {
                LedsExit();
                if (SeleccionoConBoton())
                {
                    WriteLine("***;", ";Restart del Programa por Boton ;");
                    // Setting `exit` to 1 ends the main loop, and `Main` then runs `hacerExit`.
                    exit = 1;
                }else{
                LedsActivaModem();
                if(SeleccionoConBoton())
                {
                    // This choice only writes a log line.
                    WriteLine("***;", ";Activar Modem por Boton ;");
                }else{
                LedsConfig();    
                if (SeleccionoConBoton()){
                    WriteLine("***;", ";Aplicar Config por Boton ;");
                    try
                    {
                        // The last of the four mount points holding ip.txt wins. The path is used
                        // only to decide between the pendrive script and the DHCP script. A
                        // failure to start either one is logged.
                        string pendrive = "";
                        if (File.Exists("/media/pendrive-sda1/ip.txt")) pendrive = "'/media/pendrive-sda1/'";
                        if (File.Exists("/media/pendrive-sdb1/ip.txt")) pendrive = "'/media/pendrive-sdb1/'";
                        if (File.Exists("/media/pendrive-sdc1/ip.txt")) pendrive = "'/media/pendrive-sdc1/'";
                        if (File.Exists("/media/pendrive-sdd1/ip.txt")) pendrive = "'/media/pendrive-sdd1/'";
                        if (pendrive != "")
                        {
                            WriteLine("***;", ";Pendrive detectado ;");
                            System.Diagnostics.Process.Start("/usr/local/bin/belnenix-read-pendrives.sh");
                        }
                        else
                        { 
                            System.Diagnostics.Process.Start("/usr/local/bin/belnenix-todhcp.sh");
                        }
                    }
                    catch (System.Exception exx)
                    {
                        WriteLine("***;", ";Aplicar Config por Boton" + exx.ToString());
                    }
                }
                // A one-second beep follows the config window whether or not it was chosen. It
                // does not follow a modem choice.
                SonarBuzzer(1,1000);
                }
                }}
        
        }
            
        }

        /// <summary>
        /// Loggeo de errores críticos
        /// </summary>
        /// <param name="type">tipo de error</param>
        /// <param name="msg">mensaje</param>
        static void log(string type, string msg)
        {
            try
            {
                // Each call opens the critical log in the process folder, appends one "date | type
                // | msg" line and closes it again. A failure here goes to the console log rather
                // than being thrown.
                StreamWriter w = File.AppendText(Utils.GetProcessPath() + Path.DirectorySeparatorChar + Folders.LOG_RECEIVER_CRITICAL);
                w.WriteLine("{0} | {1} | {2}", DateTime.Now.ToString(), type, msg);
                w.Close();
            }
            catch (System.Exception ex)
            {
                WriteLine("***;", ";log file error;" + ex.ToString());
            }
        }
        /// <summary>
        /// indica si la plataforma tiene buzzer 
        /// </summary>
        /// <returns></returns>
        public static bool isBeagleB()
        {
            // Returns the flag set by `actualization`; the buzzer and GPIO paths in this class
            // depend on it.
            return beagleBoardDetected;
        }
        public static string isbeagleString()
        {
            return beagle;
        }
        /// <summary>
        /// Only "White" or "Black" set the flag true; any other value, including null, clears it.
        /// </summary>
        public static void actualization(string placa)
        {
            if (placa == "White" || placa == "Black")
            {
                beagleBoardDetected = true;
            }
            else
            {
                beagleBoardDetected = false;
            }
        }

        #region PRUEBAS PARA REALIZAR
        /// <summary>
        /// Manual test: loads the saved database, prints it, and moves one fixed device's
        /// `Last_time` back 300,000,000 ticks, which is 30 seconds. It then prints what
        /// `Evento_duplicado` answers. A missing key throws `KeyNotFound`.
        /// </summary>
        static public void pruebas_control_caidos()
        {
            Console.WriteLine("Iniciado pruebas ... ");


            deserializo(); Imprimir();
            BaseDatos[int.Parse("4091D525", System.Globalization.NumberStyles.HexNumber)].Last_time = (System.DateTime.Now.Ticks - 300000000);
            string respuesta = Evento_duplicado(BaseDatos[int.Parse("4091D525", System.Globalization.NumberStyles.HexNumber)].Last_Data, "0", "4091D525");
            Console.WriteLine(" Respuesta = " + respuesta);
            Console.WriteLine("Finalizando pruebas ... ");
            Console.WriteLine();


        }
        #endregion

        #region control de Xbee
        /// <summary>
        /// Decodes a received modem frame. Bytes 8 to 11 become the device address as hex text, for
        /// example 12 AB 34 CD gives "12AB34CD". Bytes 15 to 16 are the account, and bytes 15 to 23
        /// are the 9-byte event passed to `actualiza_estado`. The node vector passed along is all
        /// zero, so the device is marked as directly reachable.
        /// </summary>
        static public void analisis_xbee(byte[] dato_rx)
        {
            try
            {

                byte[] SENSOR = new byte[4];
                byte[] CUENTA = new byte[2];
                byte[] EVENTO = new byte[9];
                byte[] NUCLEADOR = new byte[4];
                #region extracto datos e imprimo resultados
                System.Array.Copy(dato_rx, 8, SENSOR, 0, 4);
                string eMac = BitConverter.ToString(SENSOR).Replace("-", "");

                System.Array.Copy(dato_rx, 15, CUENTA, 0, 2);
                string eCuenta = BitConverter.ToString(CUENTA).Replace("-", "");

                System.Array.Copy(dato_rx, 15, EVENTO, 0, 9);
                actualiza_estado(eMac, eCuenta, EVENTO, NUCLEADOR);

                // When the length byte is over 29, a second event starts at byte 24. It is
                // processed only if its account bytes equal the first event's. Frames too short
                // for these offsets throw into the catch and are logged.
                if (dato_rx[2] > 29)
                {
                    if ((dato_rx[24] == dato_rx[15]) && (dato_rx[25] == dato_rx[16]))
                    {
                        System.Array.Copy(dato_rx, 24, CUENTA, 0, 2);
                        eCuenta = BitConverter.ToString(CUENTA).Replace("-", "");

                        System.Array.Copy(dato_rx, 24, EVENTO, 0, 9);

                        actualiza_estado(eMac, eCuenta, EVENTO, NUCLEADOR);
                    }
                }
                #endregion
            }
            catch (System.Exception ex)
            {
                WriteLine("***;", ";Error Analisis_XBEE " + ex.ToString());
            }
        }

        /// <summary>
        /// Writes a header through `m_Request` and then one line per `BaseDatos` entry. Each line
        /// shows the account, the address in hex and the node vector bytes.
        /// </summary>
        static public void Imprimir()
        {

            //conformo el dato e imprimo en el log
            byte[] SENSI = new byte[] { 136, 136, 24, 19, 82, 17, 17, 154, 32 };

            byte[] MACARRAY = new byte[4];
            StateXbee par_evento = new StateXbee(
           int.Parse("A1234567", System.Globalization.NumberStyles.HexNumber),
                       "1111", PeriodXDefec, false, 0, 5,
                       DateTime.Now.Ticks, SENSI, DateTime.Now.Ticks,
                       false, 0, 0, 0, 0, 0, MACARRAY, 0, 0, 0, 0);
            m_Request.writeLog("Generando Base de datos en Log .......");
            foreach (KeyValuePair<int, StateXbee> pair in BaseDatos)
            {
                par_evento = pair.Value;
                WriteLineLog_data("Cuenta = ; " + par_evento.Acount + " ;  MAC= ;  " + par_evento.MAC.ToString("X")
                    + " ; nucleado en = ; " + BitConverter.ToString(par_evento.Cuenta_nucleador) + " ; ");
            }

        }
        #endregion

        #region control y comunicación con melletra
        /// <summary>
        /// Records one event for a device. A known address updates its entry and passes it to
        /// `Actualizo_base`. An unknown address creates a new entry, adds it and persists the
        /// dictionary with `serializo`. The hex address is parsed as an int, so addresses of
        /// 0x80000000 and above become negative keys. The stored times are ticks divided by
        /// `tiempoXMinu`.
        /// </summary>
        static public void actualiza_estado(string la_Mac, string la_Cuenta, byte[] evento_dato, byte[] nucle)
        {
            try
            {
                bool estabaCaido = true;
                StateXbee[] par_enviar = new StateXbee[BaseDatos.Count];

                //comienzo fabriacando un estado nuevo
                StateXbee par_evento = new StateXbee(
                int.Parse("A1234567", System.Globalization.NumberStyles.HexNumber),
                            "1111", PeriodXDefec, false, 0, 5,
                            DateTime.Now.Ticks, evento_dato, DateTime.Now.Ticks,
                            false, 0, 0, 0, 0, 0, nucle,0,0,0,0);


                // An existing entry takes the new account, a higher `AmensPerTotal` and the new
                // node vector. `Cuenta_nucleador` must be at least as long as `nucle` for the
                // copy.
                if (BaseDatos.ContainsKey(int.Parse(la_Mac, System.Globalization.NumberStyles.HexNumber)))
                {
                    par_evento = BaseDatos[int.Parse(la_Mac, System.Globalization.NumberStyles.HexNumber)];
                    par_evento.Acount = la_Cuenta;
                    par_evento.AmensPerTotal = par_evento.AmensPerTotal + 1;
                    System.Array.Copy(nucle, 0, par_evento.Cuenta_nucleador, 0, nucle.Length);

                    //Barrido de supervision para modo de prueba 
                    
                    if (evento_dato[2] == 0x018 || evento_dato[2] == 0x098 )
                    {

                        byte sensor = (byte)(evento_dato[3] & 0xf);
                        byte[] cReason = new byte[] { sensor, evento_dato[4] };
                        string codigoe = BitConverter.ToString(cReason).Replace("-", "").Remove(0, 1);

                        // Codes "552" and "6A3" only refresh `Datelastsig`. "6A3" also sends the
                        // test-signal setup when `peri_6A3` is 0 or 2, and records `Date6A3`. Both
                        // skip the duplicate check.
                        if (codigoe == "552" || codigoe =="6A3")//CODIGO 0552
                        {
                            par_evento.Datelastsig = System.DateTime.Now.Ticks / tiempoXMinu;

                            if (codigoe == "6A3")
                            {
                                if (par_evento.peri_6A3 == 0 || par_evento.peri_6A3 == 2)
                                {
                                    Auto_prog_senial_test(par_evento.MAC, par_evento.Acount);
                                }
                                par_evento.Date6A3 = System.DateTime.Now.Ticks /tiempoXMinu;
                            }
                        }
                        else
                        {//chequacontrol de eventos duplicados
                            // `Evento_duplicado` is called before `Last_Data` is replaced, so it
                            // compares the new event with the previous one. An answer of "D" sets
                            // `repeated` to 1.
                            string respuesta = Evento_duplicado(evento_dato, "0", la_Mac);
                            par_evento.repeated = (respuesta == "D") ? 1 : 0;
                            par_evento.Last_time = DateTime.Now.Ticks /tiempoXMinu;
                            par_evento.Last_Data = evento_dato;

                        }

                    }
                    else
                    {
                        string respuesta = Evento_duplicado(evento_dato, "0", la_Mac);
                        par_evento.repeated = (respuesta == "D") ? 1 : 0;
                        //chequacontrol de eventos duplicados
                        par_evento.Last_time = DateTime.Now.Ticks /tiempoXMinu;
                        par_evento.Last_Data = evento_dato;

                    }


                    //senial de panico
                    if (evento_dato[2] == 0x066)//CODIGO 0066
                    {
                        par_evento.Datelastsig = System.DateTime.Now.Ticks / tiempoXMinu;

                        if (par_evento.peri_66 == 0 || par_evento.peri_66 == 2){
                            Auto_prog_senial_test(par_evento.MAC, par_evento.Acount);
                        }
                        par_evento.Date66 = System.DateTime.Now.Ticks /tiempoXMinu;

                        par_evento.AmensPer = par_evento.AmensPer +1;
                    }


                    //termino de guardar los datos y los comparo si son caidos los escribo si no env hearbit a melletra
                    if (par_evento.AFail > 0)
                    {
                        FalTRees('R', par_evento.Acount);
                        par_evento.AFail = 0;
                    }
                    if (par_evento.Fail)
                    {
                        par_evento.Fail = false;
                        par_evento.AFail = 0;
                        FalTRees('R', par_evento.Acount);
                        estabaCaido = false;
                    }
                    // Only slot 0 of `par_enviar` is filled, and the count passed is 1.
                    par_enviar[0] = par_evento;
                    Actualizo_base(1, par_enviar, estabaCaido);
                }
                else
                {
                    // New device: both times start at now, the event is stored as `Last_Data`, and
                    // the entry is added under its parsed address. Adding after a failed
                    // `ContainsKey` avoids the duplicate-key exception in this path.
                    StateXbee par_enviar2 = new StateXbee(int.Parse(la_Mac, System.Globalization.NumberStyles.HexNumber), 
                        la_Cuenta, PeriodXDefec, false, 0, 5, DateTime.Now.Ticks / tiempoXMinu, evento_dato, DateTime.Now.Ticks / tiempoXMinu,
                        false, 0, 0, 0, 0, 0, nucle,0,0,0,0);
                    //y lo agrego al vector dictionary
                    WriteLine("***;", ";Cargando nueva MAC = ;" + la_Mac + "; en Dictionary con numero de cuenta ;" + la_Cuenta);
                    BaseDatos.Add(par_enviar2.MAC, par_enviar2);
                    serializo();//y lo guardo
                }
            }
            catch (System.Exception ex)
            {
                WriteLine("***;", ";Error actualiza_estado " + ex.ToString());
            }
        }
        #endregion

        #endregion
    }
}
