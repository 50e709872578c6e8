/*
 * Loads the receiver's startup settings, opens its serial ports and log file, and keeps a
 * disk-backed queue of monitoring messages. LeerConfig reloads the 65536-character account mask
 * from cuentas.ini and reads config.ini as a fixed sequence of label/value line pairs into shared
 * static fields. It then restores the persisted queue from queueMonitoreo.bin, configures and
 * opens the modem, management and backup serial ports, and switches logging to a dated file.
 * colaToDisk writes the same static colaMonitoreo list back to queueMonitoreo.bin.
 * agregarAColaMonitoreo appends to that list, checking it against the colaTamano and colaTimeoutS
 * limits that LeerConfig last read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Security.Authentication;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Net.Cache;
using System.Web.Script.Serialization; // references System.web.extensions
using System.Net.NetworkInformation;
using System.Runtime.Serialization;



namespace Enviode1000
{
    public partial class Program
    {
        /// <summary>
        /// Exceptions raised before the try block leave this method: a missing file, a missing
        /// line, a bad number or a failed modem port open. Failures inside the try block are only
        /// logged, and startup continues.
        /// </summary>
        private static void LeerConfig()
        {
            //toma test de equipos de arhcivo de cuentas a supervisar
            writerCuentas.Flush();
            streamCuentas.Close();

            FileStream aFileCuentas = new FileStream(UpdateLib.Folders.getInstallationFolder()+"cuentas.ini", FileMode.Open);
            StreamReader srCuentas = new StreamReader(aFileCuentas);
            string cuentasAsupervisar = srCuentas.ReadToEnd();
            // The mask is accepted only when the whole file is exactly 65536 characters, one for
            // each account number 0 to 65535. Any other length, including an empty file, leaves
            // test_gestion untouched.
            if (cuentasAsupervisar.Length == 65536)
            {
            for (int nroCuenta = 0; nroCuenta < 65536; nroCuenta++)
            {
                // Only a '1' at position n sets test_gestion[n] to 1000, so a mask starting "0110"
                // marks accounts 1 and 2. Other characters leave their entry as it was; no entry
                // is cleared here.
                if (cuentasAsupervisar[nroCuenta] == '1')
                    test_gestion[nroCuenta] = 1000;
            }
                WriteLine("***;", ";Cuentas a Supervisar Cargadas");
            }
            else
            {
                WriteLine("***;", ";Sin informacion de Cuentas a Supervisar");
            }
            
            // Closing the FileStream releases cuentas.ini so it can be reopened in append mode
            // just below.
            aFileCuentas.Close();



            // Reopens cuentas.ini in append mode, replacing the stream/writer pair closed above,
            // so later writes through writerCuentas go to the end of the file.
            streamCuentas = new FileStream(UpdateLib.Folders.getInstallationFolder()+"cuentas.ini", FileMode.Append);
            writerCuentas = new StreamWriter(streamCuentas);

            // config.ini is read strictly by position: each setting is a label line followed by a
            // value line. Inserting, removing or reordering a pair shifts every later setting onto
            // the wrong value.
            FileStream aFile = new FileStream(UpdateLib.Folders.getInstallationFolder()+"config.ini", FileMode.Open);
            StreamReader sr = new StreamReader(aFile);

            // Settings up to the send-test flag are read outside the try block. A missing line or
            // a non-numeric value in this section therefore throws out of LeerConfig instead of
            // being logged.
            leido = sr.ReadLine();				//fast forward
            rx_name = sr.ReadLine();				//guarda nombre de empresa
            Console.WriteLine("Nombre de empresa = {0}", rx_name);

            leido = sr.ReadLine();					//fast forward
            sp_name1 = sr.ReadLine();				//guarda nombre de puerto serie del modem
            System.Console.WriteLine("Nombre Puerto del modem = {0}", sp_name1);

            leido = sr.ReadLine();					//fast forward
            leido = sr.ReadLine();				//guarda velocidad de puerto serie 
            // Convert.ToInt32 throws FormatException on non-numeric text and OverflowException on
            // values outside Int32. A null string, from a line past the end of the file, converts
            // to 0 instead.
            sp_rate1 = Convert.ToInt32(leido);
            System.Console.WriteLine("Velocidad del puerto del modem = {0}", sp_rate1);

            leido = sr.ReadLine();					//fast forward
            sp_name2 = sr.ReadLine();				//guarda nombre de puerto serie del soft de gestion
            System.Console.WriteLine("Nombre Puerto de gestion = {0}", sp_name2);

            leido = sr.ReadLine();					//fast forward
            leido = sr.ReadLine();				//guarda velocidad de puerto serie del soft de gestion 
            sp_rate2 = Convert.ToInt32(leido);
            System.Console.WriteLine("Velocidad del puerto de gestion = {0}", sp_rate2);

            leido = sr.ReadLine();					//fast forward
            sp_name3 = sr.ReadLine();				//guarda nombre de puerto serie del soft de monitoreo
            System.Console.WriteLine("Nombre Puerto del soft de monitoreo = {0}", sp_name3);

            leido = sr.ReadLine();					//fast forward
            leido = sr.ReadLine();				//guarda velocidad de puerto serie del soft de monitoreo
            sp_rate3 = Convert.ToInt32(leido);
            System.Console.WriteLine("Velocidad del puerto del soft de monitoreo = {0}", sp_rate3);

            leido = sr.ReadLine();					//fast forward
            leido = sr.ReadLine();				//guarda timeout de puertos serie
            sp_timeout = Convert.ToInt32(leido);
            System.Console.WriteLine("Time out de puertos = {0} ms.", sp_timeout);

            leido = sr.ReadLine();					//fast forward
            leido = sr.ReadLine();				//guarda time out de envio - respuesta del soft de monitoreo
            espera_06 = Convert.ToInt32(leido);
            System.Console.WriteLine("Time out de Sof de monitoreo = {0} X5 ms.", espera_06);

            leido = sr.ReadLine();					//fast forward
            leido = sr.ReadLine();				//guarda cantidad de respuesta de ACK
            ack_intentos = Convert.ToInt32(leido);
            System.Console.WriteLine("Numero de respuesta ACK = {0} ", ack_intentos);

            leido = sr.ReadLine();					//fast forward
            leido = sr.ReadLine();				//guarda tiempo entre cada respuesta de ACK
            ack_intervalo = Convert.ToInt32(leido);
            System.Console.WriteLine("Espera entre ACK = {0} ms.", ack_intervalo);

            leido = sr.ReadLine();					//fast forward
            leido = sr.ReadLine();				//guarda tiempo entre cada supervision
            supervision_intervalo = Convert.ToInt32(leido);
            System.Console.WriteLine("Periodo supervision receptora = {0} s.", supervision_intervalo);

            leido = sr.ReadLine();					//fast forward
            leido = sr.ReadLine();				//guarda final del mensaje Espartano
            final_msj = Convert.ToInt32(leido);
            System.Console.WriteLine("Final de mensaje (en decimal) = {0} .", final_msj);

            leido = sr.ReadLine();					//fast forward
            leido = sr.ReadLine();				//guarda paridad del puerto del soft de monitoreo
            // Only the first character of the uppercased value is kept, so "even" becomes 'E'. An
            // empty line throws IndexOutOfRangeException here, outside the try block.
            leido = leido.ToUpper();
            paridad = System.Convert.ToChar(leido[0]);
            System.Console.WriteLine("Paridad puerto serie de soft de monitoreo = {0}.", paridad);

            leido = sr.ReadLine();					//fast forward
            leido = sr.ReadLine();				//guarda data bits del puerto del soft de monitoreo
            databits = Convert.ToInt32(leido);
            System.Console.WriteLine("Data bits del soft de monitoreo = {0} ", databits);

            leido = sr.ReadLine();					//fast forward
            leido = sr.ReadLine();				//guarda periodo de chequeo de equipos
            PeriodXDefec = Convert.ToInt32(leido);
            System.Console.WriteLine("Periodo test de equipos = {0} minutos.", PeriodXDefec);

            leido = sr.ReadLine();					//fast forward
            leido = sr.ReadLine();				//guarda mensaje Central caida
            msj_caido = leido;
            System.Console.WriteLine("Mensaje de central caida = {0}.", msj_caido);

            leido = sr.ReadLine();					//fast forward
            leido = sr.ReadLine();				//guarda comando de descarte de test de radio
            descartar_rf_test = leido;
            System.Console.WriteLine("Descartar mensajes de test de radio = {0}.", descartar_rf_test);

            leido = sr.ReadLine();					//fast forward
            leido = sr.ReadLine();				//guarda modo de conversion
            // Only a value equal to "S" in any case enables the conversion. "SI" or "yes" leave
            // reemplazar_q false, because it is reset just before the test.
            reemplazar_q_s = leido.ToUpper();
            reemplazar_q = false;
            if (reemplazar_q_s == "S")
            {
                reemplazar_q = true;
            }
            System.Console.WriteLine("Convertir para CID Q en E,R,P = {0}.", reemplazar_q_s);

            leido = sr.ReadLine();					//fast forward
            leido = sr.ReadLine();				//guarda modo de conversion
            modo4por2 = leido;
            System.Console.WriteLine("Modo simulacion 4 por 2 (1,2) = {0}.", modo4por2);


            leido = sr.ReadLine();					//fast forward
            leido = sr.ReadLine();				//guarda id melletra
            System.Console.WriteLine("ID Melletra = {0}.", leido);
            // The first four characters are parsed as two decimal bytes of two digits each, so
            // "1234" gives melletra_id {12, 34}. Fewer than four characters, or non-digits, throw
            // outside the try block.
            melletra_id[0] = System.Convert.ToByte("" + leido[0] + leido[1]);
            melletra_id[1] = System.Convert.ToByte("" + leido[2] + leido[3]);

            leido = sr.ReadLine();					//fast forward
            leido = sr.ReadLine();				//guarda mesaje de clonado
            msj_clonado = leido;
            System.Console.WriteLine("Mensaje de usuario clonado = {0}.", msj_clonado);

            leido = sr.ReadLine();					//fast forward
            leido = sr.ReadLine();				//guarda preventivo
            System.Console.WriteLine("Kissoff adelantado = {0}.", leido);
            // kissoff_preventivo is reset before the check, so calling LeerConfig again with N
            // turns it off.
            kissoff_preventivo = false;
            if (leido.ToUpper() == "S")
            {
                kissoff_preventivo = true;
            }

            leido = sr.ReadLine();					//fast forward
            leido = sr.ReadLine();				//guarda pausa de envio de mensayes tras no recibir mas falta
            MaxFail = Convert.ToInt32(leido);
            // Values above 620 are clamped to 620, so 1000 becomes 620. Smaller values, negatives
            // included, are kept as read.
            if (MaxFail > 620)
            {
                MaxFail = 620;
            }
            System.Console.WriteLine("Numero de repeticiones de mensaje de equipo caido = {0}.", MaxFail);

            leido = sr.ReadLine();					//fast forward
            leido = sr.ReadLine();				//guarda flag de envio de rf test cuando sale del servicio
            // enviar_rf_test_melletra is only ever set to true here. Any value other than S keeps
            // whatever it already held.
            if (leido.ToUpper() == "S")
            {
                enviar_rf_test_melletra = true;
            }

            leido = sr.ReadLine();					//fast forward
            leido = sr.ReadLine();				//guarda flag envio de test a soft de gestión
            System.Console.WriteLine("Descartar mensajes de test de radio: = {0}.", leido);
            // The send-test flag also sets the initial connection state: S starts
            // melletra_conectado as true, and anything else as false.
            melletra_conectado = false;				//comienza desconectado
            if (leido.ToUpper() == "S")			//si intentara enviar test
            {
                melletra_conectado = true;			//comienza conectado
            }
            // Any exception from here to FIN is caught below and only logged: a null line, a bad
            // number, a bad IP, the wrong marker or a missing FIN. Settings read before the
            // failure keep their new values, and later ones keep their previous values.
            try
            {
                leido = sr.ReadLine();					//fast forward
                leido = sr.ReadLine();				//guarda el Nro de receptora
                // ReadLine returns null at end of file, so each null check detects a config.ini
                // that ends before this setting.
                if (leido != null)
                {
                    nro_receptora = leido;
                    System.Console.WriteLine("Numero de receptora = {0}", leido);
                }
                else { throw new System.ArgumentException("Parameter cannot be null", "nro_receptora"); }

                leido = sr.ReadLine();					//fast forward
                leido = sr.ReadLine();				//guarda Ignorar AckError
                // The boolean flags in this block are only set to true on S and never reset to
                // false. With N they keep the value they held before this call.
                if (leido != null) { if (leido.ToUpper() == "S") { ignore_ackError = true; System.Console.WriteLine("Ignorar error de ack = {0}", leido); } }
                else { throw new System.ArgumentException("Parameter cannot be null", "ignore_ackError"); }

                leido = sr.ReadLine();					//fast forward
                leido = sr.ReadLine();				//guarda CTS monitoreo
                if (leido != null) { if (leido.ToUpper() == "S") { cts_monitoreo = true; System.Console.WriteLine("Usar CTS monitoreo = {0}", leido); } }
                else { throw new System.ArgumentException("Parameter cannot be null", "cts_monitoreo"); }

                leido = sr.ReadLine();					//fast forward
                leido = sr.ReadLine();				//guarda monitoreo_ip
                if (leido != null) { if (leido.ToUpper() == "S") { monitoreo_ip = true; System.Console.WriteLine("Monitoreo IP = {0}", leido); } }
                else { throw new System.ArgumentException("Parameter cannot be null", "monitoreo_ip"); }

                leido = sr.ReadLine();					//read portstr
                leido = sr.ReadLine();				//portstr
                // portStr is kept as the raw string; it is not parsed or range-checked here.
                if (leido != null) { portStr = leido; System.Console.WriteLine("Puerto TCP = {0}", leido); }
                else { throw new System.ArgumentException("Parameter cannot be null", "portstr"); }

                leido = sr.ReadLine();					//read flag de puente de gestion
                leido = sr.ReadLine();				//flag de puente de gestion
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "puente"); }
                System.Console.WriteLine("Puente gestion = {0}", leido);
                if (leido.ToUpper() == "S")
                { 
                    puente = true;
                }

                leido = sr.ReadLine();					//read Tamanio de cola de monitoreo
                leido = sr.ReadLine();				//Tamanio de cola de monitoreo
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "colaTamano"); }
                // colaTamano sizes the queue allocated after this block. It is also the length
                // limit that agregarAColaMonitoreo enforces.
                colaTamano = System.Convert.ToInt32(leido);
                System.Console.WriteLine("Tamanio de cola = {0}", leido);
       
                leido = sr.ReadLine();					//read colaTimeoutS
                leido = sr.ReadLine();				//colaTimeoutS
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "colaTimeoutS"); }
                // colaTimeoutS is the age in seconds that the first queued message may reach
                // before agregarAColaMonitoreo refuses new ones.
                colaTimeoutS = System.Convert.ToInt32(leido);
                System.Console.WriteLine("Timeout de cola = {0}", leido);
                
                leido = sr.ReadLine();					//read mensajeTimeoutS
                leido = sr.ReadLine();				//mensajeTimeoutS
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "mensajeTimeoutS"); }
                mensajeTimeoutS = System.Convert.ToInt32(leido);
                System.Console.WriteLine("Timeout de mensaje = {0}", leido);                

                leido = sr.ReadLine();					//read servicioTimeoutM
                leido = sr.ReadLine();				//servicioTimeoutM
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "servicioTimeoutM"); }
                servicioTimeoutM = System.Convert.ToInt32(leido);
                System.Console.WriteLine("Timeout de servicio (m) = {0}", leido); 

                leido = sr.ReadLine();					//read encriptarTCP
                leido = sr.ReadLine();				//encriptarTCP
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "encriptarTCP"); }
                if (leido.ToUpper() == "S")
                {
                    encriptarTCP = true;
                }
                System.Console.WriteLine("Encriptar tcp = {0}", leido);

                // From here the null check is applied to the label line, and the value is taken
                // directly from the next line. A file ending right after this label leaves
                // passwordTCP null without throwing.
                leido = sr.ReadLine();					//read passwordTCP
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "passwordTCP"); }
                passwordTCP = sr.ReadLine();						//passwordTCP
                System.Console.WriteLine("Password TCP = {0}", leido);

                leido = sr.ReadLine();					//read TCPmlr
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "TCPmlr"); }
                leido = sr.ReadLine();				//TCPmlr
                if (leido.ToUpper() == "S") { TCPmlr = true; }
                // "3" selects mlr3 and also turns on TCPmlr, while "S" turns on TCPmlr alone. Any
                // other value leaves both unchanged.
                if (leido.ToUpper() == "3") { mlr3 = true; TCPmlr = true; }

                System.Console.WriteLine("mlr  = {0}", leido);

                leido = sr.ReadLine();					//read zona4por2
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "zona4por2"); }
                zona4por2 = sr.ReadLine();						//zona4por2
                System.Console.WriteLine("Zona 4 por 2 = {0}", zona4por2);

                leido = sr.ReadLine();					//read ReporteMultiple
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "ReporteMultiple"); }
                leido = sr.ReadLine();				//ReporteMultiple
                if (leido.ToUpper() == "S") { ReporteMultiple = true; }

                System.Console.WriteLine("Reporte a multiples receptoras = {0}", leido);

                leido = sr.ReadLine();					//read BackupSerieTcp
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "BackupSerieTcp"); }
                leido = sr.ReadLine();				//BackupSerieTcp
                if (leido.ToUpper() == "S") { BackupSerieTcp = true; }

                System.Console.WriteLine("Backup Serie del TCP = {0}", leido);

                leido = sr.ReadLine();					//read PermitirRouteDisc
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "PermitirRouteDisc"); }
                leido = sr.ReadLine();				//PermitirRouteDisc
                if (leido.ToUpper() == "S") { PermitirRouteDisc = true; }

                System.Console.WriteLine("Permitir Route discovery = {0}", leido);

                leido = sr.ReadLine();					//read SolicitarNetAck
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "SolicitarNetAck"); }
                leido = sr.ReadLine();				//SolicitarNetAck
                if (leido.ToUpper() == "S") { SolicitarNetAck = true; }

                System.Console.WriteLine("Solicitar NetAck = {0}", leido);

                leido = sr.ReadLine();					//read IP principal
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "IP principal"); }
                leido = sr.ReadLine();				//IP principal
                // IPAddress.Parse throws FormatException on text that is not an IPv4 or IPv6
                // literal, and ArgumentNullException on a missing line. Either one ends the block
                // through the catch.
                ipPrincipal = System.Net.IPAddress.Parse(leido);

                System.Console.WriteLine("IP principal = {0}", leido);

                leido = sr.ReadLine();					//read Mensaje de tardio
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "mensajeTardio"); }
                // The label must equal "Mensaje de Tardio:" exactly, which anchors the position in
                // the file. If an earlier pair was added or dropped, reading stops here instead of
                // taking the wrong line as the message.
                if (leido != "Mensaje de Tardio:") { throw new System.ArgumentException("Parameter cannot be null", "mensajeTardio"); }
                leido = sr.ReadLine();				//Mensaje de tardio
                Console.WriteLine("Mensaje de tardio = {0}", leido);
                // Copies the first nine characters into tardio and ignores the rest. A value
                // shorter than nine characters throws IndexOutOfRangeException, leaving tardio
                // partly overwritten and skipping every later setting.
                for (int n = 0; n < 9; n++)
                    tardio[n] = leido[n];

                leido = sr.ReadLine();					//read CloseFailACK 
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "Cerrar por fallos ACK"); }
                leido = sr.ReadLine();				//CloseFailACK
                if (leido.ToUpper() == "S") { CloseFailACK = true; }

                System.Console.WriteLine("Cerrar si no se reciben acks de monitoreo = {0}", leido);

                leido = sr.ReadLine();					//read Buzzer
                leido = sr.ReadLine();				//Buzzer
                // Buzzer is only ever switched off here. A missing line raises
                // NullReferenceException, which the catch handles like the checked cases.
                if (leido.ToUpper() == "N") { Buzzer = false; }
                System.Console.WriteLine("Buzzer habilitado = {0}", leido);

                leido = sr.ReadLine();					//read clientfailmax
                leido = sr.ReadLine();				//clientfailmax
                // Only values greater than 3 replace clientfailmax: 5 is taken, but 2 or 3 keep
                // the existing value.
                if (Convert.ToInt32(leido) > 3) { clientfailmax = System.Convert.ToInt32(leido); }
                System.Console.WriteLine("Fallas TCP antes de serie = {0}", leido);

                leido = sr.ReadLine();					//read delay para en cambio en puerto serie
                leido = sr.ReadLine();				//delay para en cambio en puerto serie
                // delayBkpSerie is written to the event log as well as to the console.
                delayBkpSerie = System.Convert.ToInt32(leido);
                WriteLine("***;", ";Demora a serial = " +delayBkpSerie);
                System.Console.WriteLine("Delay para pasar a puerto Serie = {0}", leido);

                leido = sr.ReadLine();					//read Puerto_CT_TCP
                leido = sr.ReadLine();				//puerto client tcp
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "Puerto_CT_TCP"); }
                Puerto_CT_TCP = System.Convert.ToInt32(leido);
                System.Console.WriteLine("puerto TCP CT = {0}", leido);

                leido = sr.ReadLine();					//read timeout_CT_TCP
                leido = sr.ReadLine();				//timeout CT_TCP
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "Timeout_BT_TCP"); }
                timeout_CT_TCP = System.Convert.ToInt32(leido);
                System.Console.WriteLine("timeout CT_TCP = {0}", leido);

                leido = sr.ReadLine();					//read Puerto_BT_TCP
                leido = sr.ReadLine();				// puerto tcp del bridge
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "Puerto_BT_TCP"); }
                Puerto_BT_TCP = System.Convert.ToInt32(leido);
                System.Console.WriteLine("Puerto TCP bridge = {0}", leido);

                leido = sr.ReadLine();					//read Timeout_BT_TCP
                leido = sr.ReadLine();				//timeout tcp del bridge
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "Timeout_BT_TCP"); }
                timeout_BT_TCP = System.Convert.ToInt32(leido);
                System.Console.WriteLine("timeout TCP bridge = {0}", leido);

                leido = sr.ReadLine();					//read DeltaT
                leido = sr.ReadLine();				//DeltaT
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "Delta T"); }
                DeltaT = System.Convert.ToInt32(leido);
                System.Console.WriteLine("Tiempo para considerar msj repetido (s) = {0}", leido);

                leido = sr.ReadLine();					//read broadcast_duplicados
                leido = sr.ReadLine();				//broadcast_duplicados
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "Brodcast"); }
                // This value is compared without ToUpper, so only an uppercase S enables the flag;
                // any other value, lowercase s included, sets it false. The flags below use the
                // same exact-case comparison.
                if (leido == "S") { broadcast_duplicados = true; } else { broadcast_duplicados = false; }
                System.Console.WriteLine("Contestar duplicados como Broadcast = {0}", leido);

                leido = sr.ReadLine();					//read tamanio maximo de logs
                leido = sr.ReadLine();				//tamanio maximo de logs
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "Tam_logs"); }
                tam_logs = System.Convert.ToInt32(leido);
                System.Console.WriteLine("tamanio maximo de logs (MB) = {0}", leido);

                leido = sr.ReadLine();					//read periodo chequeo faltas de test
                leido = sr.ReadLine();				//periodo chequeo faltas de test
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "CFT_periodo"); }
                CFT_periodo = System.Convert.ToInt32(leido);
                System.Console.WriteLine("Chequear faltas de testeo cada (ms) = {0}", leido);

                leido = sr.ReadLine();					//read enviar 66 a melletra
                leido = sr.ReadLine();				//enviar 66 a melletra
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "melletra66envio"); }
                // melletra66envio is only cleared on an exact uppercase N; any other value leaves
                // it as it was.
                if (leido == "N") { melletra66envio = false;}
                System.Console.WriteLine("Enviar 66 a melletra = {0}", leido);

                leido = sr.ReadLine();					//read convertir 6a3 como 66 a melletra
                leido = sr.ReadLine();				//convertir 6a3 como 66 a melletra
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "melletra6a3as66"); }
                if (leido == "S") { melletra6a3as66 = true; }
                System.Console.WriteLine("enviar 6A3 como 66 a melletra = {0}", leido);

                leido = sr.ReadLine();					//read Enviar 66 a monitoreo como 6A3
                leido = sr.ReadLine();				//Enviar 66 a monitoreo como 6A3
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "monitoreo66as6a3"); }
                if (leido == "S") { monitoreo66as6a3 = true; }
                System.Console.WriteLine("enviar 66 a monitoreo como 6A3 = {0}", leido);

                leido = sr.ReadLine();					//read Loguear msjs de nucleadores
                leido = sr.ReadLine();				//Loguear msjs de nucleadores
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "Log_nucleador"); }
                if (leido == "S") { log_nucleador = true; }
                System.Console.WriteLine("Loguear msjs de nucleadores = {0}", leido);

                leido = sr.ReadLine();					//read loguear paquetes de lanvotor
                leido = sr.ReadLine();				//Loguear paquetes lanvotor
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "log_Lanvotor"); }
                if (leido == "S") { log_Lanvotor = true; }
                System.Console.WriteLine("Loguear msjs de lanvotor = {0}", leido);

                leido = sr.ReadLine();					//read send_test_bridge_from_nuc
                leido = sr.ReadLine();				//send_test_bridge_from_nuc
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "test_from_ nuc_to_bridge"); }
                if (leido == "S") { send_test_bridge_from_nuc = true; }
                System.Console.WriteLine("Generar msj 66 a bridge de choclos nucleadores = {0}", leido);

                leido = sr.ReadLine();					//read gprs enabled
                leido = sr.ReadLine();				//gprs enabled
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "recGPRS"); }
                if (leido == "S") { recGPRS = true; }
                System.Console.WriteLine("Receptora gprs habilitada = {0}", leido);

                leido = sr.ReadLine();					//read gprs port
                leido = sr.ReadLine();				//gprs port
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "PuertoGPRS"); }
                PuertoGPRS = System.Convert.ToInt32(leido);
                System.Console.WriteLine("Puerto para gprs = {0}", leido);


                leido = sr.ReadLine();                    //read periodo auto programación 66
                leido = sr.ReadLine();                //periodo auto programación 66
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "período Testeo 66"); }
                periodo_testeo66 = System.Convert.ToInt32(leido);
                System.Console.WriteLine("Auto programación período de testeo 66 = {0} minutos", leido);

                leido = sr.ReadLine();                    //read periodo auto programación 6A3
                leido = sr.ReadLine();                //periodo auto programación 6A3
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "período Testeo 6A3"); }
                periodo_testeo6A3 = System.Convert.ToInt32(leido);
                System.Console.WriteLine("Auto programación período de testeo 6A3 = {0} minutos", leido);

                leido = sr.ReadLine();                    //read frec de envio prog
                leido = sr.ReadLine();                //frec de envio prog
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "Pausa minima de envío de programación testeo"); }
                frecuencia_envio_prog = System.Convert.ToInt32(leido);
                System.Console.WriteLine("Auto programación período envío de programación = {0} minutos", leido);
                
                leido = sr.ReadLine();                    //read periodo de reinicio de receptora
                leido = sr.ReadLine();                //periodo de reinicio de receptora
                if (leido == null) { throw new System.ArgumentException("Parameter cannot be null", "periodo previo a reiniciar receptora ante falta de conexión contra Dommo"); }
                // período_reinicio_receptora is stored without any console output.
                período_reinicio_receptora = System.Convert.ToInt32(leido);

                leido = sr.ReadLine();                    //read FIN
                // The settings must be followed by a line reading exactly FIN. Any other line
                // raises ArgumentException, so "config.ini OK" is logged only after every setting
                // has parsed.
                if (leido != "FIN") { throw new ArgumentException("EOL error", "FIN"); }
                WriteLine("***;", ";config.ini OK");
            } catch (Exception eoferr)
            {
                // Logs the full exception text and continues with whatever settings were loaded up
                // to the failure.
                WriteLine("***;", ";Error en config.ini ;" + eoferr.ToString());
            }
            // Allocates an empty queue from colaTamano, with five spare slots of capacity. A
            // negative colaTamano makes the constructor throw ArgumentOutOfRangeException, outside
            // any handler.
            colaMonitoreo = new List<colaMonitoreoStruct>(colaTamano);
            colaMonitoreo.Capacity = colaTamano + 5;
            try
            {
                // Replaces the empty list with the queue saved by colaToDisk, so messages pending
                // at the last save are present again after a restart.
                using (Stream stream = File.Open(UpdateLib.Folders.getInstallationFolder()+"queueMonitoreo.bin", FileMode.Open))
                {
                    DataContractSerializer serializer = new DataContractSerializer(typeof(List<colaMonitoreoStruct>));
                    colaMonitoreo = (List<colaMonitoreoStruct>)serializer.ReadObject(stream);
                    stream.Close();
                }
            }
            catch (IOException)
            {
                // A missing file raises FileNotFoundException, which is an IOException, so a first
                // start without a saved queue also lands here. File.Delete does not throw for a
                // missing file, and the empty list stays in use.
                WriteLine("***;", ";Error al cargar queueMonitoreo.bin ;");
                File.Delete(UpdateLib.Folders.getInstallationFolder()+"queueMonitoreo.bin");
                WriteLine("***;", ";Borrado queueMonitoreo.bin;");
            }
            catch (SerializationException)
            {
                // A corrupt or incompatible file is deleted so the next start does not fail on it
                // again. colaMonitoreo is assigned only on success, so the queue starts empty.
                WriteLine("***;", ";Error al cargar queueMonitoreo.bin ;");
                File.Delete(UpdateLib.Folders.getInstallationFolder()+"queueMonitoreo.bin");
                WriteLine("***;", ";Borrado queueMonitoreo.bin;");
            }
            WriteLine("***;", ";Largo de la cola de monitoreo: " + colaMonitoreo.Count);
            // config.ini stays open until now because all reads are finished; closing the
            // FileStream releases the file the StreamReader was reading.
            aFile.Close();
            // On the isBeagleB platform the code waits two seconds, then only reports whether the
            // device node /dev/<sp_name1> exists. Startup continues either way.
            if (isBeagleB())
            {
                Thread.Sleep(2000);
                if (File.Exists("/dev/" + sp_name1 ))
                    Console.WriteLine("existe " + sp_name1);
                else
                    Console.WriteLine("no existe " + sp_name1);
            }

            Console.WriteLine("Cargando puerto SP ...");
            // The modem port is configured completely before Open: RTS/CTS hardware handshake, a
            // 30 ms read timeout, a 200 ms write timeout, no parity and one stop bit.
            ModemPort.BaudRate = sp_rate1;														//carga el baudrate del modem
            ModemPort.DtrEnable = true;														//habilita la señal de dte
            ModemPort.RtsEnable = true;        
            ModemPort.PortName = sp_name1;														//carga el nombre del puerto del modem
            ModemPort.ReadTimeout = 30;														//30 mseg de timeout en la recepcion
            ModemPort.Handshake = Handshake.RequestToSend;										//handshake por hardware
            ModemPort.WriteTimeout = 200;														//200 mseg de timeout en la escritura
            ModemPort.Parity = Parity.None;													//carga la paridad sin
            ModemPort.StopBits = StopBits.One;													//carga la cantidad de stop bits 1
            
            // Open is not wrapped in try, so a missing or busy modem port ends LeerConfig with an
            // exception. Both buffers are then discarded so bytes received before start are not
            // processed.
            ModemPort.Open();
            ModemPort.DiscardInBuffer();
            ModemPort.DiscardOutBuffer();
            Ver_mac_modem();

            // The management port is opened only off the isBeagleB platform. A failure sets
            // hay_puerto_serie_gestion to false and startup continues without that port; on
            // isBeagleB the flag is not touched here.
            if (!isBeagleB())
            {
                try
                {
                    System.Console.WriteLine("Cargando puerto SP2 ...");
                    managementPort.BaudRate = sp_rate2;													//carga el baudrate del soft de gestion
                    managementPort.DtrEnable = true;														//habilita la señal de dte
                    managementPort.RtsEnable = true;
                    managementPort.PortName = sp_name2;													//carga el nombre del puerto del soft de gestion
                    managementPort.ReadTimeout = 30;														//30 mseg de timeout en la recepcion
                    managementPort.WriteTimeout = 30;														//30 mseg de timeout en la escritura
                    managementPort.Parity = Parity.None;													//carga la paridad sin
                    managementPort.StopBits = StopBits.One;												//carga la cantidad de stop bits 1
                    managementPort.Open();
                    managementPort.DiscardInBuffer();
                    managementPort.DiscardOutBuffer();
                    hay_puerto_serie_gestion = true;
                }
                catch (Exception)
                {
                    hay_puerto_serie_gestion = false;
                    System.Console.WriteLine("Error al abrir puerto serie de gestion");
                }
            }
            
            System.Console.WriteLine("Cargando puerto SP3 ...");
            backupSerialPort.BaudRate = sp_rate3;													//carga el baudrate del soft de monitoreo
            // Hardware handshake on the backup port is set only when cts_monitoreo is true.
            // Otherwise the port keeps whatever Handshake value it already had.
            if (cts_monitoreo)
                backupSerialPort.Handshake = Handshake.RequestToSend;
            
            backupSerialPort.DtrEnable = true;														//habilita la señal de dte
            backupSerialPort.RtsEnable = true;

            backupSerialPort.PortName = sp_name3;													//carga el nombre del puerto del soft de monitoreo
            backupSerialPort.ReadTimeout = 30;														//30 mseg de timeout en la recepcion
            backupSerialPort.WriteTimeout = 30;														//30 mseg de timeout en la escritura

            // Maps the first letter read from config.ini: E gives even parity, O gives odd, and
            // anything else, such as N, gives none.
            switch (paridad)															//carga el tipo de paridad
            {
                case 'E':
                    backupSerialPort.Parity = Parity.Even;
                    break;
                case 'O':
                    backupSerialPort.Parity = Parity.Odd;
                    break;
                default:
                    backupSerialPort.Parity = Parity.None;
                    break;
            }

            backupSerialPort.StopBits = StopBits.One;												//carga la cantidad de stop bits 1
            // SerialPort rejects DataBits outside 5 to 8 with ArgumentOutOfRangeException, which
            // is not caught here.
            backupSerialPort.DataBits = databits;													//carga la cantidad de datos por caracter (8)
            // The backup port is opened only when monitoring runs over serial (monitoreo_ip false)
            // or when the serial backup of TCP is enabled. Otherwise it is configured but left
            // closed.
            if (monitoreo_ip == false || BackupSerieTcp)
            {
                backupSerialPort.Open();																//abre el puerto del soft de monitoreo
                backupSerialPort.DiscardInBuffer();													//descarta el buffer de entrada del puerto serie del soft de monitoreo;
                backupSerialPort.DiscardOutBuffer();
            }

            //carga el tiempo de la vuelta
            superv = System.DateTime.Now;
            testv = System.DateTime.Now;
            // dift starts at about zero because testv was set just above. difv starts at about 59
            // seconds: Now plus 59 s minus superv, which was also just set.
            dift = System.DateTime.Now - testv;
            difv = System.DateTime.Now.AddSeconds(59) - superv;

            // Pads the month to two digits: for March, monthn becomes "0" and then "03".
            if (System.DateTime.Now.Month < 10)
            {
                monthn = "0";
            }				//mes
            monthn = monthn + System.DateTime.Now.Month;

            // Pads the day the same way: on day 7, dayn becomes "0" and then "07".
            if (System.DateTime.Now.Day < 10)
            {
                dayn = "0";
            }					//dia
            dayn = dayn + System.DateTime.Now.Day;
            
            // The log folder is the installation folder plus "log" and the platform separator
            // character, and it is created on first start.
            string aux = UpdateLib.Folders.getInstallationFolder() + "log" + Path.DirectorySeparatorChar;
            if (!Directory.Exists(aux))
            {
                Directory.CreateDirectory(aux);
            }
            // gzName and filename follow the pattern name-year-month-day.csv. With rx_name "REC",
            // month 3 and day 7, the name is "REC-" + yearn + "-03-07.csv"; yearn is not set in
            // this method.
            string gzName = rx_name + "-" + yearn + "-" + monthn + "-" + dayn + ".csv";
            System.Console.WriteLine("Comprimiendo archivos de carpeta Log y moviendo a comp ...");
            All_comp(aux, aux+"comp",gzName);
            filename=aux+rx_name+"-"+yearn+"-"+monthn+"-"+dayn+".csv";

            // Closing the current writer and stream flushes and releases the previous log file.
            // Reopening today's file in Append mode keeps entries already written today after a
            // restart.
            writer.Close();
            stream.Close();

            stream = new FileStream(filename, FileMode.Append);
            writer = new StreamWriter(stream);


            
            System.Console.WriteLine("Verificando tamaño de carpeta comp ...");
            Tamanio(aux+"comp", rx_name, ".gz", tam_logs, 0);
            ini_thread(true);													//comienza un thread de gestion
            System.Console.WriteLine("Iniciando Thread gestion...");
            // Records the assembly version through the newly opened log writer, then flushes it so
            // the line is on disk immediately.
            WriteLine("***;", ";Receptora LorsaVo " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() + " - Belnenix - ");
            writer.Flush();
            thisDate = System.DateTime.Now;
            WriteLine("***;", ";Iniciado ");
            dt = new DateTime(634425386940000000L);

            mostrar_teclas();
            // final_msj is a decimal character code, so 13 becomes '\r'. Convert.ToChar throws
            // OverflowException for negatives or values above 65535, and this call is outside any
            // handler.
            final_msj_char = Convert.ToChar(final_msj);
            // descartar_rf_test is uppercased here rather than when read. Only "S" sets
            // descartar_rf_test2, which is never set back to false in this method.
            descartar_rf_test = descartar_rf_test.ToUpper();
            cuenta = 0;
            if (descartar_rf_test == "S") { descartar_rf_test2 = true; }
         }

        /// <summary>
        /// Prints the console key menu only; no key is read here.
        /// </summary>
        private static void mostrar_teclas()
        {
            Console.WriteLine("\n\n------------------\nPresione 8, luego 5 y luego:\nPresione X para salir, \n" +
                                                                        " P para ver la cantidad de errores de puerto \n" +
                                                                        " M para ver la cantidad de errores de mensaje \n" +
                                                                        " A para ver la cantidad de errores de ack \n" +
                                                                        " I para ver la cantidad de errores de api \n" +
                                                                        " D para ver la cantidad de errores de conexion a Melletra \n" +
                                                                        " Q para ver el largo de la cola de Melletra \n" +
                                                                        " C para abrir las configuraciones \n" +
                                                                        " R para recargar el archivo de configuracion\n" +
                                                                        " H para abrir el log de eventos de hoy \n" +
                                                                        " S para entrar en modo Servicio \n" +
                                                                        " U para habilitar/deshabilitar el puente de gestion \n" +
                                                                        " G para habilitar/deshabilitar el envio de test de gestion al soft de gestion \n" +
                                                                        " \n Cualquier otra tecla para volver a ver este menu \n\n" +
                                                                        "------------------");
        }

        /// <summary>
        /// Writes the whole colaMonitoreo list to queueMonitoreo.bin with DataContractSerializer,
        /// the format LeerConfig reads back at start. FileMode.Create truncates the earlier file,
        /// so each successful call replaces the previous snapshot, and an empty list is saved too.
        /// Errors are logged rather than thrown, and existequeueMonitoreo is set only after a
        /// successful write.
        /// </summary>
        static void colaToDisk()
        {
            //serializa la cola a disco para tener un resaltado ante desconexion y falla del sistema
            try
            {
                using (Stream stream = File.Open(UpdateLib.Folders.getInstallationFolder() + "queueMonitoreo.bin", FileMode.Create))
                {
                    DataContractSerializer serializer = new DataContractSerializer(typeof(List<colaMonitoreoStruct>));
                    // If serialization fails partway, the file is already truncated and holds a
                    // partial document. LeerConfig would then get SerializationException at the
                    // next start and delete the file.
                    serializer.WriteObject(stream, colaMonitoreo);
                    stream.Close();
                    WriteLine("***;", ";Guardando queueMonitoreo.bin;");
                    existequeueMonitoreo = true;
                }
            }
            catch (Exception e)
            {
                WriteLine("***;", ";Error al guardar queueMonitoreo.bin " + e.ToString());
            }
        }

        /// <summary>
        /// Appends a message with its enqueue time and returns 1. It returns -1 without adding
        /// anything when the queue is over its limits or an exception occurs.
        /// </summary>
        static int agregarAColaMonitoreo(string msj)
        {
            // retorna -1 si entro en overload y 1 en caso contrario
            int retval = -1;
            try
            {
                // && binds tighter than ||, so a message is accepted in three cases: the queue is
                // empty, modoServicio is set, or it holds fewer than colaTamano items with the
                // first one younger than colaTimeoutS seconds. With colaTamano 100 and
                // colaTimeoutS 60, 50 items whose first was queued 30 s ago are accepted. The same
                // 50 items at 70 s, or 100 items at any age, are refused unless modoServicio is
                // set.
                if (colaMonitoreo.Count == 0 || (colaMonitoreo.Count < colaTamano && -colaMonitoreo[0].ticksOrg + (System.DateTime.Now.Ticks / TimeSpan.TicksPerSecond) < colaTimeoutS || modoServicio))
                {
                    colaMonitoreoStruct elem;
                    elem.mensajeEntero = msj;
                    // Ticks divided by TicksPerSecond gives whole seconds since DateTime.MinValue,
                    // so the ages compared above are truncated to seconds.
                    elem.ticksOrg = System.DateTime.Now.Ticks / TimeSpan.TicksPerSecond;
                    colaMonitoreo.Add(elem);
                    retval = 1;
                }
                else
                {
                    retval = -1;
                    // The overload report goes to WriteLine normally and to WriteLineMelletra when
                    // ignore_ackError is set. Both give the length against colaTamano and the
                    // first item's age against colaTimeoutS.
                    if (!ignore_ackError) { WriteLine("***;", ";QUEUE OVERLOAD LARGO: ;" + colaMonitoreo.Count + "/" + colaTamano + "; DELAY: " + (-colaMonitoreo[0].ticksOrg + (System.DateTime.Now.Ticks / TimeSpan.TicksPerSecond)) + "/" + colaTimeoutS + "s"); }
                    else { WriteLineMelletra("***;", ";QUEUE OVERLOAD LARGO: ;" + colaMonitoreo.Count + "/" + colaTamano + "; DELAY: " + (-colaMonitoreo[0].ticksOrg + (System.DateTime.Now.Ticks / TimeSpan.TicksPerSecond)) + "/" + colaTimeoutS + "s"); }
                }
                return retval;
            }
            catch (Exception e)
            {
                // retval starts at -1, so an exception before the Add returns -1; it is 1 only if
                // the failure comes after the item was added.
                WriteLine("***;", ";Error agregarAColaMonitoreo " + e.ToString());
                return retval;
            }            
        }

    }
}
