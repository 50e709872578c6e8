/*
 * Runs the receiver's periodic and event-driven chores. It sends lines to the monitoring software
 * over a backup serial port, TCP, or both, and reads console keys. It reads framed packets from
 * the modem and 9-byte messages from the management port, and it does the supervision, hourly and
 * daily housekeeping. The methods share static state: supervision clears the key-unlock flags and
 * the once-per-period error flags (errorSp, errorSp2) that leer_key, leer_gestion and leer_modem
 * set, and ultimo_puerto_usado is set before port writes so exception handlers can tell which port
 * failed. Delivery counters gathered in leer_modem are reported and zeroed by cambio_hora, and
 * cambio_dia swaps the log writer that supervision flushes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using MelletraRequest;
using UpdateLib;
using System.Net;
using System.Net.Sockets;

namespace Enviode1000
{
    public partial class Program
    {
        /// <summary>
        /// Sends one line to the monitoring software by the backup serial port, the TCP client(s),
        /// or both. The choice depends on monitoreo_ip, BackupSerieTcp, ReporteMultiple and whether
        /// a TCP client is connected. Before sending it marks port 3 as last used and resets the
        /// ACK state (stopwatch2, esperando06, rx_ack, ack_ok), so the reply is timed from this
        /// send. Errors are caught and logged.
        /// </summary>
        private static void enviar_monitoreo(string msj)
        {
            try
            {
                // When ignore_ackError is set, the outgoing line is sent without being logged.
                if (!ignore_ackError)
                {
                    Program.WriteLine("TX Al soft de monitoreo;", ";" + msj);
                }

                ultimo_puerto_usado = 3;
                esperando06 = true;
                stopwatch2.Reset();
                stopwatch2.Start();
                ultimo_ack = false;
                rx_ack[0] = 0;
                ack_ok = false;

                // The serial backup path is chosen when TCP monitoring is off, when no TCP client
                // is connected and serial backup is enabled, or when backup and multiple reporting
                // are both on.
                if (!monitoreo_ip || (currentClient < 1 && BackupSerieTcp) || (BackupSerieTcp && ReporteMultiple))
                {
                    try
                    {
                        // Even on the backup path, the serial write happens only with no TCP
                        // client connected or with multiple reporting on.
                        if (currentClient <= 0 || ReporteMultiple)
                            if (DateTime.Now.Ticks / TimeSpan.TicksPerMinute - clientfail_ticks >= delayBkpSerie)
                            {
                                backupSerialPort.Write(msj + final_msj_char);
                                // Pending serial input is discarded right after the write, so
                                // bytes received before this send are dropped.
                                backupSerialPort.DiscardInBuffer();
                            }
                    }
                    catch (Exception ex)
                    {

                        // Timeouts are recognised by the exception text and get a shorter log line
                        // without the exception message.
                        if (ex.Message.Contains("timed out"))
                        {
                            WriteLine("***;", " Serial timed out, verifique el Software de monitoreo;");
                        }
                        else
                        {
                            WriteLine("***;", ";Error enviar_monitoreo, Verifique el Software de monitoreo " + ex.Message);
                        }
                    }
                }
                if (monitoreo_ip)
                {
                    // In TCP mode the line goes to SendMsgToClient with m_clientCount, and
                    // rx_tcp_q is cleared once that call returns.
                    SendMsgToClient(msj, m_clientCount);
                    rx_tcp_q = false;
                }
            }
            catch (Exception ex)
            {
                WriteLine("***;", ";Error enviar_monitoreo, Verifique el Software de monitoreo " + ex.ToString());
            }
        }

        /// <summary>
        /// Handles one console key press. Keys are upper-cased, so lower-case letters work too.
        /// Until the unlock sequence is entered, every key except '5' and '8' becomes '0', which
        /// falls to the default branch and shows the key help. Pressing '8' and then '5' sets
        /// teclasHab. supervision clears teclasHab and yaTAB on each run, so the unlock lasts only
        /// until the next supervision pass.
        /// </summary>
        static void leer_key()
        {
            char c = Console.ReadKey().KeyChar;
            string chab = c.ToString().ToUpper();
            c = chab[0];
            if (!teclasHab & c!='5' & c!='8')
                c='0';
            switch (c)
            {
                case '5':
                    if (yaTAB)
                    {
                        teclasHab=true;
                    }
                    break;
                case '8':
                    yaTAB = true;
                    break;
                case 'X': exit = 1;
                    break;
                case 'P': Console.WriteLine();
                    Console.WriteLine("Cantidad de errores de puerto: " + errors_acum);
                    break;
                case 'A': Console.WriteLine();
                    Console.WriteLine("Cantidad de errores de ack: " + errora);                    
                    break;
                case 'M': Console.WriteLine();
                    Console.WriteLine("Cantidad de errores de mensaje: " + error_msj);                    
                    break;
                case 'I': Console.WriteLine();
                    Console.WriteLine("Cantidad de errores de api: " + error_api);
                    break;
                case 'D': Console.WriteLine();
                    Console.WriteLine("Cantidad de errores de conexion a Melletra: " + melletra_error);
                    break;
                case 'T': Console.WriteLine();
                    // Walks every 16-bit account number and prints only those with a non-zero
                    // count in test_gestion, with the account in hex; for example index 4660
                    // prints as 1234.
                    for (int i = 0; i <= 65535; i++)
                    {
                        if (test_gestion[i] != 0)
                        {
                            Console.WriteLine("cuenta: " + i.ToString("X") + " testeos: " + test_gestion[i]);
                        }
                    }
                    break;
                case 'Q': Console.WriteLine();
                    string nok = "Ok";
                    // Only a Faulted_Connection status changes the text from Ok; any other status
                    // prints Ok.
                    if (m_Request.getStatus() == MelletraRequestStatus.Faulted_Connection)
                    {
                        nok = "Problema de conexion a Melletra, verifique conexion a Internet" + m_Request.getStatusDebugInfo();
                    }
                    Console.WriteLine("Largo de la cola de melletra: " + m_Request.getQueueSize() + " " + melletra_conectado+" Estado Melletra: "+nok);
                    break;
                case 'C': Console.WriteLine();
                    try
                    {
                        // Process.Start on the config.ini path asks the OS to open the file with
                        // its associated program; failures are only printed.
                        System.Diagnostics.Process.Start(Folders.getInstallationFolder() + "config.ini");
                    }
                    catch (Exception ec)
                    {
                        Console.WriteLine("error al abrir el config.ini " + ec.ToString());
                    }
                    break;
                // Toggles service mode. Starting it stores the start time in ticks, which
                // supervision uses to show the minutes left.
                case 'S':
                    if (modoServicio)
                    {
                        WriteLine("***;", ";MODO SERVICIO DETENIDO: ;");
                        modoServicio = false;
                    }
                    else
                    {
                        WriteLine("***;", ";MODO SERVICIO INICIADO: ;");
                        modoServicio = true;
                        modoServicioInicio = DateTime.Now.Ticks;
                    }
                    break;
                case 'H':
                    Console.WriteLine();
                    try
                    {
                        // Opens the current daily log, whose path cambio_dia stores in filename.
                        System.Diagnostics.Process.Start(filename);
                    }
                    catch (Exception ec)
                    {
                        Console.WriteLine("error al abrir el log " + ec.ToString());
                    }
                    break;

                case 'G':
                    if (test66aGestion)
                    {
                        WriteLine("***;", ";Deshabilitado el envio de test de gestion al soft de gestion: ;");
                        test66aGestion = false;
                    }
                    else
                    {
                        WriteLine("***;", ";Habilitado el envio de test de gestion al soft de gestion: ;");
                        test66aGestion = true;
                    }
                    break;

                case 'U':
                    if (puente)
                    {
                        WriteLine("***;", ";Deshabilitado el puente de gestion: ;");
                        puente = false;
                    }
                    else
                    {
                        WriteLine("***;", ";Habilitado el puente de gestion: ;");
                        puente = true;
                    }
                    break;
                default: mostrar_teclas();
                    break;
            }
        }
        /// <summary>
        /// Queues a notice for the monitoring software that the current account was cloned, then
        /// logs it. The account is written in hex with every 'A' changed to '0'; for example 0x1A2
        /// gives "1A2" and then "102". The flag character is '1', or 'E' when reemplazar_q is set,
        /// and msj_clonado is appended. clonado is cleared first, so it stays cleared even when
        /// queueing throws.
        /// </summary>
        static void clonado_avisar()
        {
            try
            {
                clonado = false;
                string cs = cuenta.ToString("X");
                cs = cs.Replace("A", "0");
                char c = '1'; //Es el digito 4 del mensaje. si es 1 abre = 3 es cierre y 6 o E es reemplaza
                if (reemplazar_q)
                {
                    c = 'E';
                }
                LastQueueResult = agregarAColaMonitoreo("5"+nro_receptora+" 18" + cs + c + msj_clonado);
                WriteLine("TX Interno;", ";" + cuenta.ToString("X") + ";Usuario Clonado;" + cs + ";");
            }
            catch (Exception ex)
            {
                WriteLine("***;", ";Error clonado_Avisar " + ex.ToString());
            }
        }
        /// <summary>
        /// Drives the network status pins on BeagleB hardware only. When a Melletra connection is
        /// expected but the request status is not OK, it turns on CONEXION_MELLETRA and then
        /// narrows the cause. The LAN pin goes on when no network interface is available; otherwise
        /// the INTERNET pin goes on when a ping to a fixed address fails or throws. In every other
        /// case CONEXION_MELLETRA and INTERNET are turned off, and the LAN pin is changed only on
        /// the fault path.
        /// </summary>
        static void sup_red(){
            if (isBeagleB())
            {
                if (melletra_conectado && m_Request.getStatus() != MelletraRequestStatus.Status_Ok)
                {
                    GpioUtils.gpio.Write(GpioUtils.OPINS.CONEXION_MELLETRA, true);

                    if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                    {
                        GpioUtils.gpio.Write(GpioUtils.OPINS.LAN, false);

                        try
                        {
                            System.Net.NetworkInformation.PingReply reply;
                            using (System.Net.NetworkInformation.Ping pingSender = new System.Net.NetworkInformation.Ping())
                                reply = pingSender.Send(IPAddress.Parse("8.8.8.8"));
                            if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                            {
                                GpioUtils.gpio.Write(GpioUtils.OPINS.INTERNET, false);
                            }
                            else
                            {
                                GpioUtils.gpio.Write(GpioUtils.OPINS.INTERNET, true);
                                WriteLine("***;", ";Sin conexion a Internet");
                            }
                        }
                        catch
                        {
                            GpioUtils.gpio.Write(GpioUtils.OPINS.INTERNET, true);
                            WriteLine("***;", " ;Sin conexion a Internet");
                        }
                    }
                    else
                    {
                        GpioUtils.gpio.Write(GpioUtils.OPINS.LAN, true);
                        WriteLine("***;", ";Sin conexion a LAN");
                    }
                }
                else
                {
                    GpioUtils.gpio.Write(GpioUtils.OPINS.CONEXION_MELLETRA, false);
                    GpioUtils.gpio.Write(GpioUtils.OPINS.INTERNET, false);
                }
            }//isBeagleB
            
        }

        /// <summary>
        /// Periodic supervision pass. It keeps the monitoring queue flushed to disk, clears the
        /// per-period error and key flags, and logs Melletra faults. On BeagleB it also checks
        /// modem activity and the restart rule. It then queues a heartbeat line, counts FailedACK
        /// toward a forced exit, logs the error counters and pulses the HEART_BEAT pin. Any
        /// exception is logged and ends the pass early.
        /// </summary>
        static void supervision()
        {
            try
            {
                ///MONITOREO
                if (colaMonitoreo.Count > 3) colaToDisk();
                // yaConectado mirrors whether at least one TCP client is connected (currentClient
                // of 1 or more).
                if (currentClient < 1) { yaConectado = false; } else { yaConectado = true; }
                // huboCola remembers that the queue held more than one entry; when it later drops
                // below 2, one more colaToDisk runs and the flag clears. Example: a count of 2
                // sets huboCola, and a count of 1 on the next pass writes to disk and clears it.
                if (huboCola && colaMonitoreo.Count < 2 ) { colaToDisk(); huboCola = false; }
                if (colaMonitoreo.Count > 1) huboCola = true;

                // These flags are cleared on every pass: the key unlock expires, and the once-only
                // port error hints in leer_gestion and leer_modem may be logged again in the new
                // period.
                teclasHab = false;
                yaTAB = false;
                errorSp = false;
                errorSp2 = false;
                errorSp3 = false;
                ultimo_error = "";
                ultimo_puerto_usado = 3;

                superv = DateTime.Now;

                if (m_Request.getStatus() != MelletraRequestStatus.Status_Ok && melletra_conectado)
                {
                    WriteLine("***;", ";Error en la conexion con Melletra, verifique conexion a internet, paquetes en cola: " + m_Request.getQueueSize() + " " + m_Request.getStatusDebugInfo());
                    melletra_error++;
                }

                if (isBeagleB())
                {
                    GpioUtils.gpio.Write(GpioUtils.OPINS.MENSAJE_ERRONEO, false);
                    GpioUtils.gpio.Write(GpioUtils.OPINS.DEMORA_ACK, false);
                    check_conexiones++;
                    // Runs once the counted passes times supervision_intervalo exceed 300. With an
                    // interval of 60 this is the 6th pass, since 5 x 60 = 300 is not above it. If
                    // leer_modem saw no modem activity since the last check, the modem port is
                    // closed and reopened; otherwise the activity flag is just cleared for the
                    // next window.
                    if ((check_conexiones * supervision_intervalo) > 300)
                    {
                        if (actividadxbee)
                        {
                            actividadxbee = false;
                        }
                        else
                        {
                            ModemPort.Close();
                            ModemPort.Open();
                            ModemPort.DiscardInBuffer();
                            WriteLine("***;", ";Sin actividad lorsavo, reabriendo puerto del modem");
                        }
                        writer.Flush();
                        check_conexiones = 0;
                        // While Melletra is expected but not OK, each check window counts one
                        // pass. When pasada_reiniciar x 5 reaches período_reinicio_receptora, the
                        // buzzer sounds and exit is set; for example, a period of 20 triggers on
                        // the 4th consecutive faulty window. A healthy window or a zero period
                        // resets the count.
                        if (período_reinicio_receptora != 0 && melletra_conectado && m_Request.getStatus() != MelletraRequestStatus.Status_Ok)
                        {
                            pasada_reiniciar++;
                            if (pasada_reiniciar * 5 >= período_reinicio_receptora)
                            {
                                SonarBuzzer(4, 900, 200);
                                exit = 1;
                            }
                        }
                        else
                        {
                            pasada_reiniciar = 0;
                        }
                    }
                }
                // Heartbeat line for the monitoring software, built from nro_receptora and a fixed
                // padded body.
                LastQueueResult = agregarAColaMonitoreo("1" + nro_receptora+"           @    ");
                if (isBeagleB()) { GpioUtils.gpio.Write(GpioUtils.OPINS.HEART_BEAT, true); }

                // FailedACK goes up by one on every pass. If CloseFailACK is on and the count is
                // above 100, exit is set. The test runs before the increment, so exit is set on
                // the pass after the count reaches 101.
                if (CloseFailACK && FailedACK > 100)
                {
                    exit = 1;
                }
                FailedACK++;

                // The last field is the age of the oldest queued entry: current time in whole
                // seconds minus ticksOrg of entry 0, which is subtracted as a seconds value.
                WriteLine("Heart Beat;", ";AEMIDQCV =;" + errora + ";" + errors_acum + ";" + error_msj + ";" + error_api + ";" + melletra_error + ";" + m_Request.getQueueSize() + ";" + colaMonitoreo.Count+";"+enviados_a_melletra+ ";" + ((-colaMonitoreo[0].ticksOrg + DateTime.Now.Ticks / TimeSpan.TicksPerSecond)));

                //GPIO
                if (isBeagleB()) { GpioUtils.gpio.Write(GpioUtils.OPINS.ACK_ERROR, false); }

                // Minutes left of service mode are servicioTimeoutM minus the whole minutes since
                // it started; started 12 minutes ago with a 30-minute timeout shows 18. This only
                // reports; nothing here ends service mode.
                if (modoServicio) WriteLine("***;", ";MODO SERVICIO ACTIVO restan: ;" + (((DateTime.Now.Ticks - modoServicioInicio) / TimeSpan.TicksPerMinute)*-1 + servicioTimeoutM)  );

                // enviados_a_melletra is logged above and then zeroed, so each heartbeat shows the
                // count since the previous pass.
                enviados_a_melletra = 0;

                // HEART_BEAT was raised after queueing the heartbeat and is lowered here, giving
                // one short pulse per pass.
                if (isBeagleB()) 
                {
                    GpioUtils.gpio.Write(GpioUtils.OPINS.HEART_BEAT, false);
                }
                errors = 0;
            }
            catch (Exception ex)
            {
                WriteLine("***;", ";Error supervision " + ex.ToString());
            }
        }

        /// <summary>
        /// Starts a new daily log. It builds zero-padded month and day strings (month 3 becomes
        /// "03", day 9 becomes "09") and makes sure the log folder exists. It opens
        /// rx_name-year-month-day.csv with FileMode.Create, which empties an existing file of that
        /// name. It then compresses files in the log folder into log/comp, passing the new file's
        /// name, and calls Tamanio on log/comp with tam_logs.
        /// </summary>
        static void cambio_dia()
        {
            try
            {
                monthn = "";
                if (DateTime.Now.Month < 10)
                {
                    monthn = "0";
                }
                monthn = monthn + DateTime.Now.Month;

                dayn = "";
                if (DateTime.Now.Day < 10)
                {
                    dayn = "0";
                }
                dayn = dayn + DateTime.Now.Day;

                yearn = "" + DateTime.Now.Year;

                string newFolder;
                newFolder = Folders.getInstallationFolder() + "log" + Path.DirectorySeparatorChar;
                if (!Directory.Exists(newFolder))
                {
                    Directory.CreateDirectory(newFolder);
                }

                filename = newFolder + rx_name + "-" + yearn + "-" + monthn + "-" + dayn + ".csv";

                // el log del dia anterior se cierra recien con el nuevo abierto
                StreamWriter anterior = writer;
                stream = new FileStream(filename, FileMode.Create);
                writer = new StreamWriter(stream);
                anterior.Close();

                Console.WriteLine("Comprimiendo archivos de carpeta Log y moviendo a comp ...");
                All_comp(Folders.getInstallationFolder() + "log", Folders.getInstallationFolder() + "log/comp", Path.GetFileName(filename));

                Console.WriteLine("Verificando tamaño de carpeta comp ...");

                Tamanio(Folders.getInstallationFolder() + "log/comp", rx_name, ".gz", tam_logs, 0);
            }
            catch (Exception ex)
            {
                WriteLine("***;", ";Error cambio_dia " + ex.ToString());
            }
        }

        //Reseteo txcounter... lo mandamos cada una hora.
        static void cambio_hora(){
            // Logs hourly delivery percentages from the transmit-status counters that leer_modem
            // collects, then zeroes them so each line covers one hour of traffic.
            try
            {
                hourn = "";
                if (DateTime.Now.Hour < 10)
                {
                    hourn = "0";
                }
                hourn = hourn + DateTime.Now.Hour;
                
                // A zero txcounter is raised to 1 before dividing, so an hour with no
                // transmissions logs zero percentages instead of dividing by zero. Example: 200
                // transmissions with 150 entregado gives 100 x 150 / 200 = 75.
                if (txcounter == 0) txcounter = 1;
                WriteLine("TX STAT;", "; txcount;" + txcounter + ";%erEntrega;" + Math.Round(100 * errorEntrega / txcounter, 2) + ";%noRuta;" + Math.Round(100 * rutaNoEncontrada / txcounter, 2) + ";%entregado;" + Math.Round(100 * entregado / txcounter, 2) + ";%entregaInm;" + Math.Round(100 * entregaInmediata / txcounter, 2) + ";%descRuta;" + Math.Round(100 * descubrioRuta / txcounter, 2));

                errorEntrega = 0;
                rutaNoEncontrada = 0;
                entregado = 0;
                entregaInmediata = 0;
                descubrioRuta = 0;
                txcounter = 0;
            }
            catch (Exception ex)
            {
                WriteLine("***;", ";Error cambio_hora " + ex.ToString());
            }
        }

        /// <summary>
        /// Handles data waiting on the management serial port, only on non-BeagleB hardware with
        /// that port present. In bridge mode every waiting byte is passed unchanged to
        /// Add_list_to_Xbee. Otherwise exactly 9 bytes are read and checked, sent to the modem via
        /// spwrite with a destination looked up by account, and echoed back to the management port.
        /// </summary>
        static void leer_gestion()
        {
            try
            {
                if (hay_puerto_serie_gestion && !isBeagleB())
                {
                    if (puente)
                    {
                        try
                        {
                            int bytes = managementPort.BytesToRead;
                            byte[] entrada6 = new byte[bytes];
                            managementPort.Read(entrada6, 0, bytes);
                            Add_list_to_Xbee(entrada6);
                        }
                        catch (Exception ex) { WriteLine("***;", ";Error enviando a puente " + ex.ToString()); }
                    }
                    else
                    {
                        /* Hacer un testeo orientado a conocer si el mensaje recibido es el esperado!*/
                        bool entrada_consis = false;
                        // Validity rule: the 16 nibbles of the first 8 bytes must add up to a
                        // multiple of 15, and the ninth byte is not summed. Example: 0x0F followed
                        // by seven zero bytes sums to 15 and passes; 0x01 with seven zeros sums to
                        // 1 and fails.
                        managementPort.Read(entrada5, 0, 9);
                        int t = 0;
                        for (int k = 0; k <= 7; k++)
                        {
                            t = t + ((entrada5[k] & 0xF0) >> 4) + (entrada5[k] & 0x0F);
                        }
                        entrada_consis = (t % 15 == 0);

                        string sin_efecto_ = BitConverter.ToString(entrada5);

                        if (entrada_consis)
                        {

                            // ultimo_puerto_usado is set to 1 before the modem write and to 2
                            // before the management write, so the catch below can tell which port
                            // threw.
                            ultimo_puerto_usado = 1;
                            byte[] MAC_DEST = new byte[4];
                            // The first two bytes form a 16-bit account index into lista_mac; 0x12
                            // and 0x34 select row 0x1234, whose four bytes become the destination.
                            // A row of all zeros is replaced by the fixed address 00 00 FF FF.
                            MAC_DEST[0] = lista_mac[entrada5[0] << 8 | entrada5[1], 0];
                            MAC_DEST[1] = lista_mac[entrada5[0] << 8 | entrada5[1], 1];
                            MAC_DEST[2] = lista_mac[entrada5[0] << 8 | entrada5[1], 2];
                            MAC_DEST[3] = lista_mac[entrada5[0] << 8 | entrada5[1], 3];
                            if (MAC_DEST[0] == 0 & MAC_DEST[1] == 0 & MAC_DEST[2] == 0 & MAC_DEST[3] == 0)
                            {
                                MAC_DEST = new byte[] { 0x00, 0x00, 0xFF, 0xFF };
                            }
                            spwrite(entrada5, MAC_DEST);

                            ultimo_puerto_usado = 2;
                            managementPort.Write(entrada5, 0, 9);

                            WriteLine("TX Gestion;", ";" + sin_efecto_);
                        }
                        else
                        {
                            // A failing message is logged as erroneous, and both buffers of the
                            // management port are discarded so leftover bytes do not shift the
                            // next 9-byte read.
                            WriteLine("TX Gestion;", ";" + sin_efecto_ + ";Erroneo");
                            managementPort.DiscardInBuffer();
                            managementPort.DiscardOutBuffer();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Port-specific hints are logged once per supervision period, guarded by errorSp2
                // and errorSp; the generic error line is logged every time.
                if (ultimo_puerto_usado == 2 & !errorSp2)
                {
                    WriteLine("***;", ";Error leer_gestion Verifique que el Software de Gestion esté abierto" + ex.ToString());
                    errorSp2 = true;
                }
                if (ultimo_puerto_usado == 1 & !errorSp)
                {
                    WriteLine("***;", ";Error leer_gestion Verifique el Modem" + ex.ToString());
                    errorSp = true;
                }
                WriteLine("***;", ";Error leer_gestion " + ex.ToString());
            }
        }

        /// <summary>
        /// Reads one frame from the modem port. A frame starts with 0x7E, then two length bytes of
        /// which only the low one, bufferl[2], is used, then that many payload bytes and one
        /// checksum byte. Payload and checksum are stored in rx from index 3, so rx[3] is the first
        /// payload byte and selects how the frame is handled. Any other start byte is logged and
        /// dropped.
        /// </summary>
        static void leer_modem()
        {
           try
            {
                byte[] bufferl = new byte[3];

                ModemPort.Read(bufferl, 0, 1);
                // no_responder is cleared on every read and set again only for nucleator frames.
                no_responder = false;

                if (bufferl[0] == 0x7E)
                {
                    ModemPort.Read(bufferl, 1, 2);
                    bool consistente = false;
                    DateTime ahora = DateTime.Now;
                    TimeSpan t = DateTime.Now - ahora;
                    // Waits until more than the payload length is buffered (payload plus
                    // checksum), or until about 2 + 3 x length milliseconds have passed. For
                    // length 20 it stops once (62 - 2) / 20 reaches 3. Math.Max keeps a zero
                    // length from dividing by zero.
                    int largo_espera = Math.Max((int)bufferl[2], 1);
                    while ((t.Milliseconds - 2) / largo_espera < 3 && !consistente)
                    {
                        t = DateTime.Now - ahora;
                        consistente = (ModemPort.BytesToRead > bufferl[2]);
                    }

                    // actividadxbee is set as soon as a frame start arrives, even if the rest
                    // times out; supervision uses it to decide whether to reopen the port.
                    actividadxbee = true;
                    if (ModemPort.BytesToRead > bufferl[2])
                    {
                        // errorapi starts true and is cleared for frames other than 0x90, for
                        // nucleator frames, and after a full-length 0x90 frame is parsed. It is
                        // set again when a second message does not match the first.
                        errorapi = true;
                        byte[] rx = new byte[bufferl[2] + 4];
                        rx[0] = bufferl[0];
                        rx[1] = bufferl[1];
                        rx[2] = bufferl[2];
                        ModemPort.Read(rx, 3, bufferl[2] + 1);
                        byte checks = new byte();
                        // Checksum rule: the byte sum of payload and checksum, wrapping past 0xFF,
                        // must equal 0xFF. Example: payload 90 6F with checksum 00 sums to FF.
                        for (int i = 3; i < bufferl[2] + 4; i++)
                        {
                            checks += rx[i];
                        }
                        if (rx[3] != 0x90) errorapi = false;
                        WriteLine("RX MOD Crudo;", ";" + BitConverter.ToString(rx).Replace("-", ";"));
                        // In bridge mode, frames with a valid checksum are copied whole, start
                        // byte included, to the management port.
                        if (checks == 0xff && puente && hay_puerto_serie_gestion && !isBeagleB())
                        {
                            try
                            {
                                managementPort.Write(rx, 0, rx.Length);
                            }
                            catch (Exception ex2)
                            {
                                if (!errorSp2)
                                {
                                    WriteLine("***;", ";Error en el puerto de gestion, Verifique que el Soft de Gestion este abierto " + ex2.ToString());
                                    errorSp2 = true;
                                }
                                else
                                {
                                    WriteLine("***;", ";Error en el puerto de gestion, Verifique que el Soft de Gestion este abierto " + ex2.ToString());
                                }

                            }
                        }

                        //CFG_CMD_MSG_CB - RESPONSE
                        if (rx[3] == 0x97) { Lorsavo_a_Melletra_CfgCmdMsgCb(rx); }

                        if (rx[3] == 0x88 && rx.Length > 11 && rx[5] == 0x73 && rx[6] == 0x6C) // si el ATSL viene bien, es que leí el SN del modem.
                        {
                            // Bytes 8 to 11 of the reply become the modem MAC as an upper-case hex
                            // string without dashes, so 01 02 0A 0B gives "01020A0B", which is
                            // also passed to m_Request.
                            byte[] tmp = new byte[4];
                            tmp[0] = rx[8]; tmp[1] = rx[9]; tmp[2] = rx[10]; tmp[3] = rx[11];
                            Mac_Xbee = BitConverter.ToString(tmp).Replace("-", "");
                            WriteLine("MAC_Modem;", ";" + Mac_Xbee);
                            m_Request.setModemMAC(Mac_Xbee);
                        }

                        // 0x90 frames whose byte 17 is one of the listed values take the nucleator
                        // path: they go to the bridge list and Pre_analisis_nucleador, set
                        // no_responder and skip analisis_xbee. All other frames go to both the
                        // bridge and the Lanvotor lists.
                        if (rx[3] == 0x90 && rx.Length > 17
                            && (rx[17] == 1 || rx[17] == 2 || rx[17] == 3 || rx[17] == 4
                                || rx[17] == 5 || rx[17] == 7 || rx[17] == 0x22 || rx[17] == 0x39
                                || rx[17] == 0x99))
                        {
                            no_responder = true;
                            errorapi = false;

                            if ( log_nucleador)
                            {
                                WriteLine("RX Modem from nucleator;", ";" + BitConverter.ToString(rx).Replace("-", ";"));
                            }
                            Add_list_to_bridge(rx);
                            Pre_analisis_nucleador(rx);
                        }
                        else
                        {
                            Add_list_to_bridge(rx);
                            Add_list_to_lanvotor(rx);
                            if (log_Lanvotor)
                            {
                                WriteLine("RX Modem from Lanvotor;", ";" + BitConverter.ToString(rx).Replace("-", ";"));
                            }
                            // Full 0x90 frames with a valid checksum and at least 24 bytes carry a
                            // 9-byte message at rx[15..23], copied to entrada, and the sender
                            // address at rx[8..11], copied to source_SL.
                            if (checks == 0xff && rx[3] == 0x90 && rx.Length > 23)
                            {
                                analisis_xbee(rx);

                                entrada[0] = rx[15];
                                entrada[1] = rx[16];
                                entrada[2] = rx[17];
                                entrada[3] = rx[18];
                                entrada[4] = rx[19];
                                entrada[5] = rx[20];
                                entrada[6] = rx[21];
                                entrada[7] = rx[22];
                                entrada[8] = rx[23];

                                source_SL[0] = rx[8];
                                source_SL[1] = rx[9];
                                source_SL[2] = rx[10];
                                source_SL[3] = rx[11];
                                era_broadcast = false;

                                // rx[14] equal to 2 marks the frame as broadcast; the log line
                                // shows the account bytes and the sender address in hex.
                                if (rx[14] == 2) { era_broadcast = true; WriteLine("Mensaje Interno;", ";" + string.Format("{0:X}", rx[15]) + string.Format("{0:X}", rx[16]) + " / " + string.Format("{0:X}", rx[8]) + string.Format("{0:X}", rx[9]) + string.Format("{0:X}", rx[10]) + string.Format("{0:X}", rx[11]) + "; esta en modo Broadcast "); }

                                reading_modem = true;
                                errorapi = false;
                                actividadxbee = true;

                                // A payload longer than 29 bytes carries a second 9-byte message
                                // at rx[24..32]. It is kept in cola_modem only when its first two
                                // bytes repeat the first message's account bytes; otherwise
                                // errorapi is set. With length 30, rx has 34 bytes, so index 32 is
                                // in range.
                                if (bufferl[2] > 29)
                                {
                                    if (rx[24] == rx[15] && rx[25] == rx[16])
                                    {
                                        mensajes_en_cola = true;
                                        cola_modem[0] = rx[24];
                                        cola_modem[1] = rx[25];
                                        cola_modem[2] = rx[26];
                                        cola_modem[3] = rx[27];
                                        cola_modem[4] = rx[28];
                                        cola_modem[5] = rx[29];
                                        cola_modem[6] = rx[30];
                                        cola_modem[7] = rx[31];
                                        cola_modem[8] = rx[32];
                                    }
                                    else errorapi = true;
                                }
                            }
                            else
                            {
                                // 0x8B frames of at least 10 bytes update the delivery counters
                                // from rx[8] and rx[9], which cambio_hora reports as percentages.
                                // rx[9] equal to 0x02 counts toward descubrioRuta whatever rx[8]
                                // is.
                                if (rx[3] == 0x8B && rx.Length > 9)
                                {
                                    WriteLine("TX Status;", ";" + BitConverter.ToString(rx).Replace("-", ";"));
                                    if (rx[8] == 0x01 || rx[8] == 0x15 || rx[8] == 0x21) { errorEntrega++; }
                                    if (rx[8] == 0x25) rutaNoEncontrada++;
                                    if (rx[8] == 0x00) { entregado++; if (rx[9] == 0x00) entregaInmediata++; }
                                    if (rx[9] == 0x02) descubrioRuta++;
                                }
                                else
                                {
                                    WriteLine("RX MOD;", ";" + BitConverter.ToString(rx).Replace("-", ";"));
                                }
                            }
                        }
                    }
                    else
                    {
                        // The frame did not arrive within the wait, so only the three header bytes
                        // are logged and the remaining bytes stay in the port buffer.
                        WriteLine("RX Modem;", ";API timeout; " + BitConverter.ToString(bufferl).Replace("-", ";"));
                    }
                }
                else
                {
                    WriteLine("RX Modem;", ";API Start erroneo; " + BitConverter.ToString(bufferl).Replace("-", ";"));
                }
            }
            catch (Exception ex)
            {
                // Any read error calls m_Request.sendReport when m_Request exists. The hint line
                // is logged once per supervision period and the full error every time.
                if (m_Request != null)
                {
                    m_Request.sendReport();
                }
                if (!errorSp)
                {
                    WriteLine("***;", ";Error leer modem, verifique el modem " + ex.ToString());
                    errorSp = true;
                }
                WriteLine("***;", ";Error leer modem, verifique el modem " + ex.ToString());
            }
        }
    }
}
