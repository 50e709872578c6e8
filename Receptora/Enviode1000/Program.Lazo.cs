/*
 * Runs one pass of the receiver's main loop and provides the logging and frame-building helpers it
 * uses. Each pass of elLoop sends or re-sends the head of colaMonitoreo, waits for its
 * acknowledgement, watches the management and modem serial ports, and fires periodic supervision
 * plus hour and day rollover work. Modem frames are checked and handed to interpretation, and a
 * watchdog output is toggled on Beagle hardware. Messages go out through SendMsg to the Melletra
 * request object and through spwrite as 26-byte XBee API transmit frames queued with
 * Add_list_to_Xbee. Logging fans each line out to the console, the Melletra log and the log file.
 */
using System;
using System.IO;
using System.IO.Ports;
using UpdateLib;
using MelletraRequest;
using System.Net.Sockets;
using System.Net;

using System.Collections.Generic;


namespace Enviode1000
{
	public partial class Program
	{
		#region Variables del Programa
		private static int espera_06;
		private static int ack_intentos;
		private static int ack_intervalo;
		/// <summary>
		/// Seconds between supervision() calls, compared against difv in elLoop.
		/// </summary>
		private static int supervision_intervalo;
		private static int final_msj;
		private static char paridad;
		private static int databits;
		private static int gestion_intervalo;
		private static string msj_caido;
		private static string descartar_rf_test;
		private static string reemplazar_q_s;
		private static string modo4por2;
		private static bool reemplazar_q;
		private static DateTime watchdog;
		private static string msj_clonado;
		/// <summary>
		/// Seconds-since-origin timestamps use a separate local dt inside SendMsg, so this static
		/// field is not read there.
		/// </summary>
		private static DateTime dt;
		private static DateTime superv;
		private static DateTime testv;
		private static TimeSpan dift;
		/// <summary>
		/// Holds the time since superv as measured on the previous pass, because elLoop tests it
		/// before recomputing it.
		/// </summary>
		private static TimeSpan difv;
		private static char final_msj_char;
		private static string SL;
		private static DateTime ackok;
		#endregion Variables del Programa

		#region Variables relacionadas con la comunicacion con el Servidor TCP COMM MELLETRA PRO
        public static AsyncCallback pfnWorkerCallBack;
        private static Socket m_mainSocket;
        private static int Client_Number;
        private static string MsgTcp;
        private static DateTime startLoop;
        private static IPAddress ipPrincipal;
        private static int frecuencia_envio_prog;
        private static string testeo;

        public static int Puerto_CT_TCP;
        public static int Puerto_BT_TCP;
        public static int timeout_CT_TCP;
        public static int timeout_BT_TCP;
        public static int CFT_periodo;
        
        // Cantidad máxima de datos almacenados en el Log
        public static long tam_logs;

        // Lista de mensajes que faltan confirmar hacia el MelletraV5.i dueño de permiso
        public static List<colaMonitoreoStruct> colaMonitoreo;
        #endregion Variables relacionadas con la comunicacion con el Servidor TCP COMM MELLETRA PRO

		#region Variables comunicacion con el API
		static MelletraRequest.MelletraRequest.ReceiveActions queryActionsCallback;
		static MelletraRequest.LorsavoFramesManager.SendCfgCmdMsgCb lorsavoConfigCallback;
		static MelletraRequest.LanvoTorFramesManager.SendCfgCmdMsgCb lanvoTorConfigCallback;
		static MelletraRequest.RfidFramesManager.SendCfgCmdMsgCb rfidConfigCallback;
		static MelletraRequest.MelletraRequest.ReceiveGenericMsg genericMsgHandler;
		static MelletraRequest.MelletraRequest.ReceiveActions receiveActionsExtra;
		#endregion Variables comunicacion con el API
		
        /// <summary>
        /// Last status printed by elLoop, so a status line is written only when the status changes.
        /// </summary>
        private static MelletraRequestStatus MelletraRequestStatus_anterior;

		/// <summary>
		/// Any exception thrown by the steps in the try block is handled in the catch below.
		/// ultimo_puerto_usado tells the catch which stage failed: 2 while handling the management
		/// port and supervision, 1 from the modem step onward.
		/// </summary>
		private static void elLoop()
		{
			// status giros
            if (m_Request.getStatus() != MelletraRequestStatus_anterior)
            {
                MelletraRequestStatus_anterior = m_Request.getStatus();

                Console.WriteLine(m_Request.getStatus() + " /// " + m_Request.getStatusDebugInfo());
            }

			// The persisted queue file is removed only once the in-memory queue has drained. If
			// the delete fails, the flag stays set and the delete is retried on the next pass.
			if (existequeueMonitoreo && colaMonitoreo.Count == 0)
			{
				try
				{
					File.Delete(UpdateLib.Folders.getInstallationFolder() + "queueMonitoreo.bin");
					WriteLine("***;", ";Borrado queueMonitoreo.bin;");
					existequeueMonitoreo = false;
				}
				catch (Exception exc)
				{
					WriteLine("***;", ";Error Borrando queueMonitoreo.bin;" + exc.ToString());
				}
			}
			try
			{
				// Only the head of the queue is ever sent, and nothing new is sent while an
				// acknowledgement is pending.
				if (esperando06 == false && colaMonitoreo.Count > 0)
				{
					enviar_monitoreo(colaMonitoreo[0].mensajeEntero);
				}
				if (esperando06 == true)
				{
					// The reply window is espera_06 * 5 ms. For example, espera_06 = 400 gives
					// 2000 ms before the send counts as failed.
					if (	(stopwatch2.ElapsedMilliseconds < espera_06 * 5)) // la espera se ajusta para buda 2 seg + buffer hdd/htable
					{
						leer_monitoreo();
					}
					else
					{
						currentClientFails++;
						// The non-short-circuit & evaluates both sides. A client is dropped only
						// once its failures exceed clientfailmax and currentClient is above 0, and
						// clientfail_ticks keeps the minute of the first such drop.
						if (currentClientFails > clientfailmax & currentClient > 0)
						{
							disconnectClient(currentClient);
							if (clientfail_ticks == 0)
							{
								clientfail_ticks = System.DateTime.Now.Ticks / TimeSpan.TicksPerMinute;
							}
						}
						if (!ignore_ackError)
						{
							WriteLine("ACK error;", ";" +stopwatch2.ElapsedMilliseconds + ";ms;" + currentRemote);
						}
						else WriteLineMelletra("Sin Soft de monitoreo;",";");
						stopwatch2.Reset();
						esperando06 = false;
						// Leftover input is dropped so a late reply is not taken as the
						// acknowledgement for the re-sent message.
						if (monitoreo_ip == true) rx_tcp_q = false; else backupSerialPort.DiscardInBuffer();
						if (isBeagleB())
						{
							GpioUtils.gpio.Write(GpioUtils.OPINS.ACK_ERROR, true);
							SonarBuzzer(1, 10, 1);
						}
						else System.Console.Beep(2500, 5);
						
						// The head is re-sent right after a timeout and stays in the queue, so a
						// message is retried until it is acknowledged or removed elsewhere.
						enviar_monitoreo(colaMonitoreo[0].mensajeEntero);
					}
				}

				// Service mode ends once more whole minutes than servicioTimeoutM have passed
				// since modoServicioInicio.
				if (modoServicio) if ((System.DateTime.Now.Ticks - modoServicioInicio) / TimeSpan.TicksPerMinute > servicioTimeoutM)
					{
						WriteLine("***;", ";MODO SERVICIO FINALIZADO");
						modoServicio = false;
					}

				// The stopwatch is restarted every pass, so this measures the time between passes
				// and logs any that exceed 150 ms.
				if (stopwatch.ElapsedMilliseconds > 150) WriteLine("***;", ";CPU OVERLOAD ms: ;" + stopwatch.ElapsedMilliseconds);
				stopwatch.Reset();
				stopwatch.Start();

				if (Console.KeyAvailable)
				{
					leer_key();
				}
				counter_espera_IP --;
				dift = DateTime.Now - testv;
				ultimo_puerto_usado = 2;
				if (hay_puerto_serie_gestion)
					if (!isBeagleB())
						if (managementPort.BytesToRead > 8)
						{
							leer_gestion();
						}

				sup_red();
				// Uses difv from the previous pass. superv is not changed here, so the next call
				// depends on supervision() resetting it.
				if (difv.TotalSeconds > supervision_intervalo)
				{
					supervision();
				}
				difv = DateTime.Now - superv;
				if (DateTime.Now.Hour != Convert.ToInt32(hourn))    // Detecta el cambio de hora en el sistema
				{
					cambio_hora();
				}
				if (DateTime.Now.Day != Convert.ToInt32(dayn)) // Detecta el cambio de dia en el log
				{
					cambio_dia();
				}
				// errorapi is set before the modem step and cleared only on the branch that skips
				// reading. After a read it stays true unless leer_modem clears it.
				errorapi = true;
				ultimo_puerto_usado = 1;        // esto es solo para reconocer de que puerto provino el error en el LOG
				
				// A frame queued earlier in cola_modem takes priority. Setting reading_modem stops
				// the serial read below and routes the frame to interpretar_modem.
				if (mensajes_en_cola)
				{
					reading_modem = true;
					cola_modem.CopyTo(entrada, 0);
					mensajes_en_cola = false;
				}
				if (ModemPort.BytesToRead > 5 & !reading_modem)   // mas de 5 para que no lea cuando solo ingresa el frame 0x7E sin haberse recibido nada mas ni enviar respuesta por modem
				{
					leer_modem();     // rutina de apertura de mensaje por modem
				}
				else
				{
					errorapi = false;
					contadorAPI = 0;
				}
				if (errorapi)
				{
					if (isBeagleB())
						GpioUtils.gpio.Write(GpioUtils.OPINS.MENSAJE_ERRONEO, true);
					
					contadorAPI++;
					WriteLine("RX Modem;", ";API Erroneo;" + BitConverter.ToString(source_SL) + " " + contadorAPI);
					error_api++;
				}
				if (reading_modem) interpretar_modem();
				// The counter reaches 4, drives the output low and jumps to -128, then drives it
				// high when it passes 0. This gives a long high phase and a short low phase on the
				// watchdog pin.
				watchdogled ++;
				if (isBeagleB())
				{
					if (watchdogled>3) {
						GpioUtils.gpio.Write(GpioUtils.OPINS.WATCHDOG, false);
						watchdogled = -128;
					}
					if (watchdogled == 0)
						GpioUtils.gpio.Write(GpioUtils.OPINS.WATCHDOG, true);
				}
			}
			catch (Exception exc)
			{
				string servelog = "";
				
				switch (ultimo_puerto_usado)
				{
					case 1:
						servelog = " Verificar conexiones del modem LorsaVo - LanvoTor";
						// The modem port is closed and reopened only if its name is still among
						// the system's serial ports.
						string[] serialports = SerialPort.GetPortNames();
						foreach (string s in serialports)
						{
							if (s == sp_name1) {
								// con la placa 0.30 se tilda el modem y hay que
								// cerrar y abrir el puerto
								ModemPort.Close();
								ModemPort.Open();
							}
						}
						break;
					case 2:
						servelog = " Verificar que el Software de Gestion este abierto";
						break;
					case 3:
						servelog = " Verificar el Software de Monitoreo";
						if (monitoreo_ip == false || BackupSerieTcp == true)
						{
							// *=* asi funciona con la placa 0.31-B
							backupSerialPort.Close();
							backupSerialPort.Open();
						}
						break;
					default:
						servelog = " Error no especificado";
						break;
				}
				
				WriteLine("*** ;", ";ERROR;" + exc.ToString() + servelog);
				if (isBeagleB()) SonarBuzzer(1, 50, 1);
				else System.Console.Beep(2500, 5);
				ultimo_error = exc.ToString() + servelog;
				// Only modem-stage and monitoring-stage failures (1 or 3) add to the error
				// counters.
				if (ultimo_puerto_usado == 1 | ultimo_puerto_usado == 3)
				{
					errors++;
					errors_acum++;
				}
			}
		}

		/// <summary>
		/// Each sink catches its own errors, so a failure in one does not stop the others from
		/// writing.
		/// </summary>
		public static void WriteLine(String text1, String text2)
		{
			try
			{
				WriteLineConsole(text1, text2);
				WriteLineMelletra(text1, text2);
				WriteLineLog(text1, text2);
			}
			catch
			{
				
			}
		}
		public static void WriteLineConsole(String text1, String text2)
		{
			try
			{
				// Semicolons are turned into spaces for the console, while the file log keeps them
				// as field separators.
				Console.WriteLine(text1.Replace(";", " ") + DateTime.Now + text2.Replace(";", " ") + " " + Mac_Xbee);
			}
			catch (Exception exc)
			{
				try
				{
					// A console failure is reported to the other two sinks inside a try that
					// swallows any further error.
					WriteLineLog("***;", ";Error de writelineConsole = " + exc.ToString());
					WriteLineMelletra("***;", ";Error de writelineConsole = " + exc.ToString());
				}
				catch
				{
					
				}
			}
		}

		public static void WriteLineLog(String text1, String text2)
		{
			// The flush runs before the write, so each line reaches the file when the next log
			// call is made.
			writer.Flush();
			try //se cierra la aplicacion cuando la cambian de lugar par que muere el proceso(se detectoun error en backup:no call to close()) tengo puesta la opcion de que la carpeta cfg pueda cambiar pero no cierre
			{ 
				writer.WriteLine(rx_name + ";" + text1 + DateTime.Now + text2 +";"+ Mac_Xbee);
			}
			catch (Exception exc)
			{
				try
				{
					WriteLineConsole("***;", ";Error de writelineLog = " + exc.ToString());
					WriteLineMelletra("***;", ";Error de writelineLog = " + exc.ToString());
				}
				catch
				{
					
				}
			}
		}
		
		public static void WriteLineLog_data(String text1)
		{
			writer.Flush();
			try
			{ 
				writer.WriteLine(text1);
			}
			catch (Exception)
			{
				try
				{
				}
				catch
				{
					
				}
			}
		}
		public static void WriteLineMelletra(string text1, string text2)
		{
			try
			{
				// Semicolons are replaced because the receiving software does not handle them in
				// log text.
				m_Request.writeLog(text1.Replace(";", " ") + text2.Replace(";", " ") + "| " + Mac_Xbee); //x que el soft no interpreta ; ':'
			}
			catch (Exception exc)
			{
				try
				{
					WriteLineConsole("***;", ";Error de writelineMelletra = " + exc.ToString());
					WriteLineLog("***;", ";Error de writelineMelletra = " + exc.ToString());
				}
				catch
				{
					
				}
			}
		}
		
		#region IsRunningOnMono
		
		/// <summary>
		/// The platform check runs once and is then served from the cached flag.
		/// </summary>
		public static bool IsRunningOnMono()
		{
			if (!isRunningOnInitialized)
			{
				isRunningOnMono = Utils.IsUnix();
				isRunningOnInitialized = true;
			}
			return isRunningOnMono;
		}
		#endregion IsRunningOnMono


		/// <summary>
		/// Skips any value whose bits 12–15 or bits 4–7 are zero. For example, 0x1FFF increments to
		/// 0x2000, which has a high nibble of 2 but zero bits 4–7, so it becomes 0x2010.
		/// </summary>
		private static void idCount_inc()
		{
			idCount ++;
			if ((idCount >> 8 & 0xF0) == 0) idCount = Convert.ToInt16(idCount + 0x1000);
			if ((idCount & 0xF0) == 0) idCount = Convert.ToInt16(idCount + 0x0010);
		}
		
		// arma el frame de 26 bytes para enviar al api de melletra pro
		private static void SendMsg(byte[] entradab, byte[] source_SLb) {
			try
			{
				
				// Layout: type 1, two id bytes, 8 data bytes, 4 source bytes, 4 time bytes, 2
				// counter bytes, four 0xFF bytes and a checksum. entradab needs at least 8 bytes
				// and source_SLb at least 4.
				byte[] FCmdPacket = new byte[26];
				FCmdPacket[0] = 1;
				FCmdPacket[1] = melletra_id[0];
				FCmdPacket[2] = melletra_id[1];
				FCmdPacket[3] = entradab[0];
				FCmdPacket[4] = entradab[1];
				FCmdPacket[5] = entradab[2];
				FCmdPacket[6] = entradab[3];
				FCmdPacket[7] = entradab[4];
				FCmdPacket[8] = entradab[5];
				FCmdPacket[9] = entradab[6];
				FCmdPacket[10] = entradab[7];
				FCmdPacket[11] = source_SLb[0];
				FCmdPacket[12] = source_SLb[1];
				FCmdPacket[13] = source_SLb[2];
				FCmdPacket[14] = source_SLb[3];
				
				DateTime dt=DateTime.UtcNow;
				// Whole seconds since a fixed tick origin, written big-endian into bytes 15–18.
				int segundosG = (int)((dt.Ticks - 630822816000000000) / TimeSpan.TicksPerSecond);
				FCmdPacket[15] = Convert.ToByte(segundosG >> 24 & 0xFF);
				FCmdPacket[16] = Convert.ToByte(segundosG >> 16 & 0xFF);
				FCmdPacket[17] = Convert.ToByte(segundosG >> 8 & 0xFF);
				FCmdPacket[18] = Convert.ToByte(segundosG & 0xFF);
				
				idCount_inc();
				FCmdPacket[19] = Convert.ToByte(idCount>>8 & 0xFF);
				FCmdPacket[20] = Convert.ToByte(idCount & 0xFF);
				FCmdPacket[21] = 0xFF;
				FCmdPacket[22] = 0xFF;
				FCmdPacket[23] = 0xFF;
				FCmdPacket[24] = 0xFF;
				int checksum = 0;
				
				for (int index = 0; index < 25; index++)
				{
					checksum += FCmdPacket[index];
				}

				// The checksum is the low byte of the plain sum of bytes 0–24.
				FCmdPacket[25] = Convert.ToByte(checksum & 0xFF);
				// When not connected, the frame is built and then discarded, but idCount has still
				// advanced.
				if (melletra_conectado) {
					m_Request.attachFrame(FCmdPacket);			//crea el mensaje para Soft de Gestion MELLETRA PRO (rs232 o ip)
					enviados_a_melletra++;
				}
								
			}
			catch (Exception exceptione)
			{
				WriteLine("***;",";SendMsg melletra error" + exceptione.ToString());
			}
		}
		
		/// <summary>
		/// Clears the low nibble of CI[7] in place, then fills it so the sum of all 16 nibbles
		/// becomes the next multiple of 15. For example, a sum of 40 gives 45 - 40 = 5. A sum of 30
		/// gives 0xF, so the nibble is never 0.
		/// </summary>
		private static byte genParCI(byte[] CI) {
			int i;
			int sum = 0;
			CI[7] = Convert.ToByte(CI[7] & 0xF0);
			for (i = 0; i < 8; i++)
			{
				sum = sum + (CI[i] & 0x0F) + (((CI[i] >> 4) & 0x0F ) );
			}
			return Convert.ToByte(CI[7] | (((sum/15)+1)*15-sum));
		}
		
		private static void spwrite(byte[] entrada5b, byte[] DL) {  // este es el mensaje por via xbee api
			
			try
			{
				txID++;
				// txID cycles through 1–99, so it is never 0.
				if (txID>99) txID=1;
				byte[] buf = new byte[26];
				buf[0] = 0x7E;
				buf[1] = 0;
				// Length 22 counts bytes 3–24, which run from the frame type to the last data
				// byte.
				buf[2] = 22;
				buf[3] = 0x10;
				buf[4] = txID;
				
				buf[9] = DL[0];
				buf[10] = DL[1];
				buf[11] = DL[2];	// mac address destino
				buf[12] = DL[3];
				buf[13] = 0xFF;
				buf[14] = 0xFE;
				
				buf[15] = 0;		// radio de broadcast en xbee siempre 0
				buf[16] = 3;
				// 3 becomes 2 here, and becomes 0 if route discovery is permitted, because that
				// clears bit 1 as well.
				buf[16] &= 0xFE;		// ack enable
				if (PermitirRouteDisc) buf[16] &= 0xFD;		// permision route discovery
				buf[17] = entrada5b[0];                      // Data 0-7
				buf[18] = entrada5b[1];
				buf[19] = entrada5b[2];
				buf[20] = entrada5b[3];
				buf[21] = entrada5b[4];
				buf[22] = entrada5b[5];
				buf[23] = entrada5b[6];
				buf[24] = entrada5b[7];                      

				// For the 00 00 FF FF destination, the upper four address bytes are left at zero.
				// Any other destination gets the fixed 00 13 A2 00 prefix.
				if (DL[0]==0 & DL[1] == 0 & DL[2] == 0xFF & DL[3] == 0xFF) {
					buf[5] = 0;
					buf[6] = 0;
					buf[7] = 0;
					buf[8] = 0;
					
				}
				else
				{
					buf[5] = 0;                               
					buf[6] = 0x13;
					buf[7] = 0xA2;
					buf[8] = 0;
				}

				byte checksum = 0;
				for (int index = 3; index < 25; index++)
				{
					checksum += buf[index];
				}

				// Per the XBee API, the checksum is 0xFF minus the low byte of the sum of bytes
				// 3–24.
				buf[25] = (byte) (0xFF - checksum);
				
				Add_list_to_Xbee(buf);
				
				txcounter ++;
				
			}
			catch (Exception exceptione)
			{
				// Both branches log the same message and set errorSp, so every failure is logged.
				if (!errorSp)
				{
					WriteLine("***;", ";Error spwrite Revisar el Modem" + exceptione.ToString());
					errorSp = true;
				}
				else
				{
					WriteLine("***;", ";Error spwrite Revisar el Modem" + exceptione.ToString());
				}
			}
		}
	}
}
