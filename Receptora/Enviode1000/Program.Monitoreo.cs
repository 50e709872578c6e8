using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Timers;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Globalization;
using System.ServiceProcess;

using UpdateLib;

#if !ANDROID
using System.Windows.Forms;
using System.IO.Ports;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Net.Security;
#endif

namespace Enviode1000
{
    public partial class Program
    {
        private static void interpretar_modem()
        {
            try
            {
                int cs = 0;
                bool rt = false;
                reading_modem = false;
                for (int i = 0; i <= 7; i++)
                {
                    cs += (entrada[i] & 0xF0) >> 4;
                    cs += (entrada[i] & 0x0F);
                }
                int temporal = (cs - (entrada[7] & 0x0F));
                if (temporal > 0x8E)
                {
                    if (Convert.ToByte((((-(temporal - 0x0F)) & 0x0F))) == (entrada[7] & 0x0F)) { cs = 0x0F; }

                }
                rt = (cs % 0x0F == 0);
                clonado = false;
                if (rt)
                {
                    string ch= System.BitConverter.ToString(entrada);
                    string temp = ch.Replace("-", ";");
                    WriteLine("RX Modem;", ";" + temp + ";" + System.BitConverter.ToString(source_SL));
                    if ((entrada[2] == 'V') && (entrada[3] == 40)) { actualizo_estado_prog_test(); }
                    if ((entrada[2] == 'i') | (entrada[2] == 'V') | (entrada[2] == 'Y') | (entrada[2] == 'G') | ((entrada[2] == 0x18) & (entrada[3] == 0x35) & (entrada[4] == 0x52)))
                    {
                        LanvoTor_a_Melletra_CfgCmdMsgCb(entrada, source_SL);
                    }
                    cuenta = entrada[0];
                    cuenta <<= 8;
                    cuenta += entrada[1];
                    if (lista_mac[cuenta, 0] == 0 && lista_mac[cuenta, 1] == 0 && lista_mac[cuenta, 2] == 0 && lista_mac[cuenta, 3] == 0)
                    { lista_mac[cuenta, 0] = source_SL[0]; lista_mac[cuenta, 1] = source_SL[1]; lista_mac[cuenta, 2] = source_SL[2]; lista_mac[cuenta, 3] = source_SL[3]; }
                    else
                    {
                        if (lista_mac[cuenta, 0] != source_SL[0] || lista_mac[cuenta, 1] != source_SL[1] || lista_mac[cuenta, 2] != source_SL[2] || lista_mac[cuenta, 3] != source_SL[3])
                        {
                          clonado = true;
                          lista_mac[cuenta, 0] = source_SL[0];
                          lista_mac[cuenta, 1] = source_SL[1];
                          lista_mac[cuenta, 2] = source_SL[2];
                          lista_mac[cuenta, 3] = source_SL[3];
                        }
                    }
                    if ((entrada[2] == 0x18) | (entrada[2] == 0x98) | (entrada[2] == '\''))
                    {
                        bool descartar_2 = false;
                        if ((entrada[3] == 22) & (entrada[4] == 163))
                        {
                            if ((entrada[7] & 0xF0) != 0x10)
                            {
                                if (enviar_rf_test_melletra) { SendMsg(entrada, source_SL); }
                                if (melletra6a3as66 || (!test_gestion2[cuenta] && rx_name.Contains("NkTdl")))
                                {
                                    byte[] connectPDUConTest = new byte[9];
                                    entrada.CopyTo(connectPDUConTest, 0);
                                    connectPDUConTest[2] = (byte)'f';
                                    SendMsg(connectPDUConTest, source_SL);
                                }
                                if (descartar_rf_test2) { descartar_2 = true; test_gestion[cuenta]++; }
                                if (!(((entrada[7] >> 4) == 0x0a) | ((entrada[7] >> 4) == 1) | ((entrada[7] >> 4) == 2)))
                                { entrada[6] = 25; entrada[7] = 0xA1; }
                            }
                            else
                            {
                                if (!era_broadcast)
                                {
                                    if (!no_responder && (LastQueueResult != -1) | ignore_ackError)
                                    {
                                        spwrite(entrada, source_SL);
                                    }
                                }
                                SendMsg(entrada, source_SL);
                                if (descartar_rf_test2) { descartar_2 = true; }
                            }
                        }
                        else { SendMsg(entrada, source_SL); }
                        int[] tempInt = new int[16];
                        for (int i = 0; i <= 7; i++)
                        {
                            tempInt[(2 * i)] = (entrada[i] >> 4) & 0x0F;
                            tempInt[(2 * i) + 1] = (entrada[i] & 0x0F);
                        }
                        string tempStr = "";
                        for (int i = 0; i <= 15; i++)
                        {
                            switch (tempInt[i])
                            {
                                case 10: tempStr += "0"; break;
                                case 11: tempStr += "B"; break;
                                case 12: tempStr += "C"; break;
                                case 13: tempStr += "D"; break;
                                case 14: tempStr += "E"; break;
                                case 15: tempStr += "F"; break;
                                default: tempStr += Convert.ToString(tempInt[i]); break;
                            }
                        }
                        ultimo_puerto_usado = 3;
                        if (!descartar_2)
                        {
                            if (entrada[2] == '\'')
                            {
                                if (modo4por2 == "1")
                                {
                                    String mensaje = ("1" + nro_receptora + "      " + tempStr[0] + tempStr[1] + tempStr[2] + tempStr[3] + " " + tempStr[6] + tempStr[7] + zona4por2);
                                    LastQueueResult = agregarAColaMonitoreo(mensaje);
                                }
                                if (modo4por2 == "2")
                                {
                                    char lastDigit = ' ';
                                    switch (tempInt[6])
                                    {
                                        //A
                                        case 1: { lastDigit = 'A'; break; }
                                        case 2: { lastDigit = 'A'; break; }
                                        case 3: { lastDigit = 'A'; break; }
                                        case 4: { lastDigit = 'A'; break; }
                                        case 5: { lastDigit = 'A'; break; }
                                        case 6: { lastDigit = 'A'; break; }
                                        case 7: { lastDigit = 'A'; break; }
                                        case 8: { lastDigit = 'A'; break; }
                                        //R
                                        case 9: { lastDigit = 'R'; break; }
                                        //T
                                        case 0: { lastDigit = 'T'; break; }
                                        case 10: { lastDigit = 'T'; break; }
                                        //O
                                        case 11: { lastDigit = 'O'; break; }
                                        //C
                                        case 12: { lastDigit = 'C'; break; }
                                        case 13: { lastDigit = '/'; break; }
                                        case 14: { lastDigit = 'R'; break; }
                                        case 15: { lastDigit = 'T'; break; }
                                    }
                                    String mensaje = ("1" + nro_receptora + "      " + tempStr[0] + tempStr[1] + tempStr[2] + tempStr[3] + " " + lastDigit + tempStr[7] + zona4por2);
                                    LastQueueResult = agregarAColaMonitoreo(mensaje);
                                }
                                if (modo4por2 == "3")
                                {
                                    char lastDigit = ' ';
                                    switch (tempInt[6])
                                    {
                                        //A
                                        case 1: { lastDigit = 'A'; break; }
                                        case 2: { lastDigit = 'A'; break; }
                                        case 3: { lastDigit = 'A'; break; }
                                        case 4: { lastDigit = 'A'; break; }
                                        case 5: { lastDigit = 'A'; break; }
                                        case 6: { lastDigit = 'A'; break; }
                                        case 7: { lastDigit = 'A'; break; }
                                        case 8: { lastDigit = 'A'; break; }
                                        //R
                                        case 9: { lastDigit = 'R'; break; }
                                        //T
                                        case 0: { lastDigit = 'T'; break; }
                                        case 10: { lastDigit = 'T'; break; }
                                        //O
                                        case 11: { lastDigit = 'O'; break; }
                                        //C
                                        case 12: { lastDigit = 'C'; break; }
                                        case 13: { lastDigit = '/'; break; }
                                        case 14: { lastDigit = 'R'; break; }
                                        case 15: { lastDigit = 'T'; break; }
                                    }
                                    String mensaje = ("1" + nro_receptora + "      " + tempStr[0] + tempStr[1] + tempStr[2] + tempStr[3] + " " + lastDigit + " " + tempStr[6] + tempStr[7]);
                                    LastQueueResult = agregarAColaMonitoreo(mensaje);
                                }
                            }
                            else
                            {
                                char cqd = tempStr[6];
                                if (reemplazar_q)
                                {
                                    switch (tempStr[6])
                                    {
                                        case '1': { cqd = 'E'; break; }
                                        case '3': { cqd = 'R'; break; }
                                        case '6': { cqd = 'P'; break; }
                                    }
                                }
                                String mensaje = ("5" + nro_receptora + " 18" + tempStr[0] + tempStr[1] + tempStr[2] + tempStr[3] + cqd + tempStr[7] + tempStr[8] + tempStr[9] + tempStr[10] + tempStr[11] + tempStr[12] + tempStr[13] + tempStr[14]);
                                LastQueueResult = agregarAColaMonitoreo(mensaje);
                            }
                            if (LastQueueResult != -1 || ignore_ackError)
                            {
                                ultimo_ack = true;
                                if (!((entrada[3] == 22) & (entrada[4] == 163) & (entrada[6] == 25) & (((entrada[7] >> 4) == 10) | ((entrada[7] >> 4) == 2))))
                                {
                                    for (int i = 1; i <= ack_intentos; i++)
                                    {
                                        ultimo_puerto_usado = 1;
                                        string tempSL = BitConverter.ToString(source_SL).Replace("-", "");
                                        if (Evento_duplicado(entrada, "0", tempSL) == "D" && broadcast_duplicados)
                                        {
                                            if (!no_responder) { spwrite(entrada, new byte[] { 0, 0, 0xFF, 0xFF }); }
                                        }
                                        else
                                        {
                                            if (!no_responder) { spwrite(entrada, source_SL); }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                ultimo_ack = false;
                            }
                        }
                    }
                    else
                    {
                        ultimo_puerto_usado = 2;
                        if (entrada[2] == 137) if ((entrada[3] != 22) || (entrada[4] != 163) || (entrada[5] != 17) || (entrada[6] != 17))
                            {
                                char cqd='1';
                                if (reemplazar_q)
                                { cqd = 'E'; }
                                string fs = "5" + nro_receptora + " 189999" + cqd + "12111190";
                                agregarAColaMonitoreo(fs);
                                if (!no_responder)
                                {
                                    spwrite(entrada, source_SL);
                                }
                            }
                        if ((entrada[2] == 'f') || (entrada[2] == 'g'))
                        {
                            if (melletra66envio) SendMsg(entrada, source_SL);
                            cuenta = entrada[0];
                            cuenta <<= 8;
                            cuenta += entrada[1];
                            test_gestion[cuenta] ++;
                            test_gestion2[cuenta] = true;
                            if ((hay_puerto_serie_gestion) && (!puente) && (!isBeagleB()) && test66aGestion) { try { managementPort.Write(entrada, 0, 9); } catch { } }
                            if (monitoreo66as6a3 || rx_name.Contains("vnt1")) 
                            {
                                char cqd = '1';
                                if (reemplazar_q)
                                { cqd = 'E'; }
                                String msg = System.BitConverter.ToString(entrada);
                                msg = msg.Replace("-", "");
                                string fs = "5" + nro_receptora + " 18" + msg[0] + msg[1] + msg[2] + msg[3] + cqd + "60311190";
                                agregarAColaMonitoreo(fs); 
                            }
                        }
                        else
                        {
                            SendMsg(entrada, source_SL);
                            if ((hay_puerto_serie_gestion) && (!puente) && (!isBeagleB())) { try { managementPort.Write(entrada, 0, 9); } catch { } }
                        }
                    }
                }
                else
                {
                    WriteLine("RX Modem;", ";Mensaje Erroneo;" + System.BitConverter.ToString(source_SL));
                    if (isBeagleB())
                    {
                        GpioUtils.gpio.Write(GpioUtils.OPINS.MENSAJE_ERRONEO, true);
                    }
                    error_msj++;
                }
                if (clonado) { clonado_avisar(); }
            }
            catch (Exception e)
            {
                if (!errorSp)
                {
                    WriteLine("***;", ";Error interpretar modem, verifique el modem " + e.ToString());
                    errorSp = true;
                }
                WriteLine("***;", ";Error interpretar modem, verifique el modem " + e.ToString());
            }
        }



        static void enviarPaquete(Hashtable data, byte tipo, byte b3, byte b4, byte b5, byte b6)
        {
            byte[] msg = new byte[8];
            byte[] reciver = new byte[4];
            UInt16 lid = (UInt16)data["hw_code"];
            msg[0] = (byte)(lid >> 8);
            msg[1] = (byte)(lid & 0xFF);
            msg[2] = tipo;
            msg[3] = b3;
            msg[4] = b4;
            msg[5] = b5;
            msg[6] = b6;
            msg[7] = 0;
            UInt32 iProdSerial = 0;
            try
            {
                iProdSerial = (UInt32)data["hw_serial"];
            }
            catch {
                iProdSerial = 0;
            }
            if (iProdSerial != 0)
            {
                reciver[3] = (byte)(iProdSerial & 0xFF);
                reciver[2] = (byte)((iProdSerial >> 8) & 0xFF);
                reciver[1] = (byte)((iProdSerial >> 16) & 0xFF);
                reciver[0] = (byte)((iProdSerial >> 24) & 0xFF);
            }
            else
            {
                reciver[3] = lista_mac[lid, 3];
                reciver[2] = lista_mac[lid, 2];
                reciver[1] = lista_mac[lid, 1];
                reciver[0] = lista_mac[lid, 0];
            }
            if (reciver[3] != 0 || reciver[2] != 0 || reciver[1] != 0 || reciver[0] != 0)
            {
                msg[7] = genParCI(msg);
                spwrite(msg, reciver);
                string temp = BitConverter.ToString(msg);
                string temp2 = temp.Replace("-", ";");
                WriteLine("TX Melletra;", ";" + temp2);
            }
            else
            {
                reciver = new byte[] { 0, 0, 0xFF, 0xFF };
                msg[7] = genParCI(msg);
                spwrite(msg, reciver);
                string temp = BitConverter.ToString(msg);
                string temp2 = temp.Replace("-", ";");
                WriteLine("TX Melletra Broadcast;", ";" + temp2);
            }
        }

        static void gestionEnviarConfigRaw(Hashtable data, byte tipo, byte b_cfg_tipo, UInt16 wconfig, byte valor)
        {
            byte b3 = (byte)(((b_cfg_tipo) << 4) | (wconfig >> 8));
            byte b4 = (byte)(wconfig & 0xFF);
            enviarPaquete(data, tipo, b3, b4, valor, DATA_MSG_IGNORE);
        }
        static void gestionEnviarConfigManual(Hashtable data, MSG_TIPO tipo, DATA_MSG_CONFIG_TIPO config_tipo, UInt16 config_param, byte valor)
        {
            gestionEnviarConfigRaw(data, (byte)tipo, (byte)config_tipo, config_param, valor);
        }
        static void gestionEnviarConfigA(Hashtable data, DATA_MSG_CONFIG_TIPO config_tipo, DATA_MSG_CONFIG_A_PARAM config_param, byte valor)
        {
            gestionEnviarConfigManual(data, MSG_TIPO.CONFIG_A, config_tipo, (UInt16)config_param, valor);
        }

        static void gestionEnviarReset(Hashtable data)
        {
            enviarPaquete(data, (byte)MSG_TIPO.RESET, DATA_MSG_IGNORE, DATA_MSG_IGNORE, DATA_MSG_IGNORE, DATA_MSG_IGNORE);
        }

        static void recibirAcciones(List<Hashtable> actionList)
        {
            foreach (Hashtable action in actionList)
            {
                if ((string)action["action_type"] == "DOMOTIC_ACTION")
                {
                    enviarPaquete(action, (byte)MSG_TIPO.ACCION, DATA_MSG_ACCION_ENVIAR, DATA_MSG_IGNORE, (byte)action["io_states"], (byte)action["io_conf"]);
                }
                else if ((string)action["action_type"] == "RESET")
                {
                    gestionEnviarReset(action);
                }
                else if ((string)action["action_type"] == "CONFIG_A")
                {
                    DATA_MSG_CONFIG_TIPO config_tipo = (DATA_MSG_CONFIG_TIPO)(byte)action["data_msg_config_type"];
                    DATA_MSG_CONFIG_A_PARAM config_param = (DATA_MSG_CONFIG_A_PARAM)(UInt16)action["data_msg_config_param"];
                    gestionEnviarConfigA(action, config_tipo, config_param, (byte)action["config_value"]);
                }
                else if ((string)action["action_type"] == "CONFIG_MANUAL")
                {
                    MSG_TIPO msg_type = (MSG_TIPO)(byte)action["msg_type"];
                    DATA_MSG_CONFIG_TIPO config_tipo = (DATA_MSG_CONFIG_TIPO)(byte)action["data_msg_config_type"];
                    UInt16 config_param = (UInt16)action["data_msg_config_param"];
                    gestionEnviarConfigManual(action, msg_type, config_tipo, config_param, (byte)action["config_value"]);
                }
            }
        }


        static void StartListen()
        {
            try
            {
                WriteLine("***;", ";iniciando servidor TCP/IP");
                int portTCP = Convert.ToInt32(portStr);
                m_mainSocket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, ProtocolType.Tcp);
                IPEndPoint ipLocal = new IPEndPoint(IPAddress.Any, portTCP);
                m_mainSocket.Bind(ipLocal);
                m_mainSocket.Listen(4);
                m_mainSocket.BeginAccept(new System.AsyncCallback(OnClientConnect), null);
                if (rx_name != "sege") m_mainSocket.NoDelay = true;
                if (rx_name != "sege") m_mainSocket.SendTimeout = 10000;
                if (rx_name != "sege") m_mainSocket.ReceiveTimeout = 10000;
                WriteLine("***;", ";TCP/IP OK");
            }
            catch (SocketException se)
            {
                WriteLine("***;", ";Error al iniciar el servidor TCP " + se);
            }
        }

        public static void disconnectClient(int clientN)
        {
            bool remove = false;
            long ticksMs = DateTime.Now.Ticks / TimeSpan.TicksPerSecond;
            try
            {
                if ((ticksMs - time_dicon) >= 20)
                {
                    time_dicon = ticksMs;
                    if (clientN > 0 && (clientN - 1) < m_workerSocketList.Count)
                    {
                        if (m_workerSocketList[clientN - 1] != null)
                        {
                            remove = true;
                            Socket s = (Socket)m_workerSocketList[clientN - 1];
                            WriteLine("***;", ";Cerrando conexion TCP " + clientN + " " + s.RemoteEndPoint.ToString() + " ");
                            if (rx_name != "sege") s.Shutdown(SocketShutdown.Both);
                            if (rx_name != "sege") s.Close();
                        }
                        else
                        {
                            // Ya fue cerrada
                        }
                    }
                    else
                    {
                        WriteLine("***;", ";Indice " + (clientN - 1) + " supera tamaño del Listado");
                    }
                }
            }
            catch (Exception e)
            {
                WriteLine("***;", ";Error al cerrar conexion TCP " + clientN + " " + e.ToString());
            }
            finally
            {
                if (clientN == currentClient)
                {
                    yaConectado = false;
                    currentClientFails = 0;
                    currentClient = 0;
                    WriteLine("***;", ";Esperando monitoreo para activar ACKs, fallo:" + currentRemote);
                    currentRemote = "";
                }
                if (remove)
                {
                    m_workerSocketList[clientN - 1] = null;
                }
            }
        }

        public static void OnClientConnect(IAsyncResult asyn)
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("es-ES");
            string dirIP = "";
            try
            {
                Socket workerSocket = m_mainSocket.EndAccept(asyn);
                dirIP = " " + workerSocket.RemoteEndPoint.ToString() + " ";
                Socket tcpOld = null;
                if (currentClient > 0)
                {
                    tcpOld = (Socket)m_workerSocketList[currentClient-1];
                }
                if (ReporteMultiple || !yaConectado || tcpOld == null || (!tcpOld.RemoteEndPoint.ToString().Contains(ipPrincipal.ToString()) && workerSocket.RemoteEndPoint.ToString().Contains(ipPrincipal.ToString())))
                {
                    if (currentClient > 0 && !ReporteMultiple)
                    {
                        disconnectClient(currentClient);
                    }
                    yaConectado = true;
                    Interlocked.Increment(ref m_clientCount);
                    dirIP += ("#" + m_clientCount);
                    if (workerSocket.RemoteEndPoint.ToString().Contains(ipPrincipal.ToString()))
                    {
                        currentClientFails = 0;
                        currentClient = m_clientCount;
                        clientfail_ticks = 0;
                        WriteLine("***;", ";Activada IP de monitoreo Principal:" + dirIP);
                        currentRemote = dirIP;
                    }
                    m_workerSocketList.Add(workerSocket);
                    WriteLine("***;", ";Client Connected" + dirIP);
                    WaitForData(workerSocket, m_clientCount);
                    if (BackupSerieTcp && currentClient == -1 || (currentClient == 0))
                    {
                        currentRemote = workerSocket.RemoteEndPoint.ToString() + " #" + m_clientCount;
                        currentClient = m_clientCount;
                        currentClientFails = 0;
                        clientfail_ticks = 0;
                        WriteLine("***;", ";Monitoreo activado:" + currentRemote);
                    }
                }
                else
                {
                    WriteLine("***;", ";Client Rejected " + dirIP);
                    if (rx_name != "sege") workerSocket.Shutdown(SocketShutdown.Both);
                    if (rx_name != "sege") workerSocket.Close();
                }
            }
            catch (ObjectDisposedException)
            {
                WriteLine("***;", ";OnClientConnection: Socket has been closed " + dirIP);
            }
            catch (SocketException se)
            {
                WriteLine("***;", ";error al conectar cliente TCP " + dirIP + se);
            }
            catch (Exception e)
            {
                WriteLine("***;", ";error al conectar cliente TCP " + dirIP + e);
            }
            finally
            {
                m_mainSocket.BeginAccept(new AsyncCallback(OnClientConnect), null);
            }

        }

        ///<summary>Start waiting for data from the client</summary>
        public static void WaitForData(Socket soc, int clientNumber)
        {
            string dirIP = "";
            try
            {
                if (pfnWorkerCallBack == null)
                {
                    pfnWorkerCallBack = new AsyncCallback(OnDataReceived);
                }
                Program.SocketPacket theSocPkt = new Program.SocketPacket(soc, clientNumber);
                soc.BeginReceive(theSocPkt.dataBuffer, 0, theSocPkt.dataBuffer.Length, SocketFlags.None, pfnWorkerCallBack, theSocPkt);
                dirIP = " " + clientNumber + " " + soc.RemoteEndPoint.ToString() + " ";
            }
            catch (SocketException se)
            {
                WriteLine("***;", ";error al esperar datos de TCP" + dirIP + se);
            }
        }

        public static void OnDataReceived(IAsyncResult asyn)
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("es-ES");
            Program.SocketPacket theSockId = (Program.SocketPacket)asyn.AsyncState;
            string dirIP = "";
            try
            {
                dirIP = " " + theSockId.m_clientNumber + " " + theSockId.m_currentSocket.RemoteEndPoint.ToString() + " ";
                int iRx = theSockId.m_currentSocket.EndReceive(asyn);
                if (iRx == 0)
                {
                    // el cliente cerro la conexion
                    WriteLine("***;", ";Client" + dirIP + " closed the connection");
                    disconnectClient(theSockId.m_clientNumber);
                    return;
                }
                char[] chars = new char[iRx + 1];
                System.Text.Decoder d = System.Text.Encoding.UTF8.GetDecoder();
                d.GetChars(theSockId.dataBuffer, 0, iRx, chars, 0);
                System.String szData = new System.String(chars);
                if (BackupSerieTcp && currentClient == -1 || (currentClient == 0))
                    if ((szData[0] == (char)ACK) && m_workerSocketList[theSockId.m_clientNumber - 1] != null)
                    {
                        currentRemote = dirIP + " #" + theSockId.m_clientNumber;
                        currentClient = theSockId.m_clientNumber;
                        currentClientFails = 0;
                        clientfail_ticks = 0;
                        WriteLine("***;", ";Monitoreo activado:" + dirIP);
                    }
                if (m_workerSocketList[theSockId.m_clientNumber - 1] != null)
                {
                    WaitForData(theSockId.m_currentSocket, theSockId.m_clientNumber);
                    rx_tcp(theSockId.m_clientNumber, szData, dirIP);
                }
            }
            catch (ObjectDisposedException)
            {
                WriteLine("***;", ";OnDataReceived: Socket has been closed" + dirIP);
                m_workerSocketList[theSockId.m_clientNumber - 1] = null;
            }
            catch (SocketException se)
            {
                if (se.ErrorCode == 10054 || se.ErrorCode == 10057)
                {
                    string msg = ";Client" + dirIP + " Connection reset by peer";
                    WriteLine("***;", ";" + msg);
                    try
                    {
                        disconnectClient(theSockId.m_clientNumber);
                    }
                    catch (Exception e2)
                    {
                        WriteLine("***;", ";Error Cerrando el Socket" + e2.ToString());
                    }
                }
                else
                {
                    WriteLine("***;", ";error al recibir datos TCP" + dirIP + " " + se + " " + se.ErrorCode);
                }
            }
        }

        private static void SendMsgToClient(string msg, int clientNumber)
        {
            string dirIP = "";
            try
            {
                index_tcp++;
                if (index_tcp > 99) index_tcp = 10;
                string indice = Convert.ToString(index_tcp);
                if (mlr3)
                {
                    if (msg[0] == '5')
                    {
                        msg=msg.Insert(3, "00");
                    }
                    if (msg[0] == '1')
                    {
                        msg = "101000           @    " + final_msj_char;
                    }
                }
                if (TCPmlr) { msg = msg + final_msj_char; }
                else { msg = "%" + indice + "#" + msg + "*"; }
                byte[] byData = System.Text.Encoding.ASCII.GetBytes(msg);
                if (ReporteMultiple || currentClient == 0 || BackupSerieTcp && currentClient == -1)
                {
                    for (int i = 0; i < m_workerSocketList.Count; i++)
                    {
                        Socket workerSocket = (Socket)m_workerSocketList[i];
                        if (workerSocket != null)
                        {
                            try
                            {
                                dirIP = "  " + workerSocket.RemoteEndPoint.ToString();
                                if (dirIP.Length > 8) workerSocket.Send(byData);
                            }
                            catch (Exception e)
                            {
                                WriteLine("***;", ";error al enviar datos TCP " + dirIP + e.ToString());
                                try
                                {
                                    disconnectClient(i + 1);
                                }
                                catch (Exception e2)
                                {
                                    WriteLine("***;", ";Error Cerrando el Socket" + e2.ToString());
                                }
                            }
                        }
                    }
                }
                else
                {
                    try
                    {
                        if ((Socket)m_workerSocketList[currentClient - 1] != null)
                        {
                            Socket workerSocket = (Socket)m_workerSocketList[currentClient - 1];
                            dirIP = " " + currentClient + " " + workerSocket.RemoteEndPoint.ToString();
                            workerSocket.Send(byData);
                        }
                        else
                        {
                            disconnectClient(currentClient);
                        }
                    }
                    catch (Exception e)
                    {
                        WriteLine("***;", ";error al enviar datos TCP " + dirIP + e.ToString());
                        try
                        {
                            disconnectClient(currentClient);
                        }
                        catch (Exception e2)
                        {
                            WriteLine("***;", ";Error Cerrando el Socket" + e2.ToString());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                WriteLine("***;", ";error en SendMsgToClient " + e.ToString());
            }
        }

        private static void rx_tcp(int m_client_number, string Data, string Source)
        {
            if (m_client_number != currentClient)
            {
                WriteLine("***;", ";rx de IP no activa:" + Source + "/" + Data);
                if (TCPmlr && Data[0] != ACK) disconnectClient(m_client_number);
            }
            else
            {
                WriteLine("***;", ";rx de IP Activa:" + Source + "/" + Data + " | " + Convert.ToInt32(Data[0]));
                if (TCPmlr && Data[0] != ACK) disconnectClient(m_client_number);
                Client_Number = m_client_number;
                MsgTcp = Data;
                rx_tcp_q = true;
            }
        }

        public static void leer_monitoreo()
        {
            try
            {
                char[] account = new char[] { '0', '0', '0', '0' };
                rx_ack[0] = 0;
                if ((((!monitoreo_ip || currentClient < 1 && BackupSerieTcp) && (backupSerialPort.BytesToRead > 0)) || (monitoreo_ip && rx_tcp_q)))
                {
                    if (!monitoreo_ip || currentClient < 1 && BackupSerieTcp)
                    {
                        backupSerialPort.Read(rx_ack, 0, 1);
                        if (currentClient == 0)
                            if ((DateTime.Now.Ticks / TimeSpan.TicksPerMinute - clientfail_ticks) >= delayBkpSerie)
                            {
                                SonarBuzzer(2, 200, 100);
                                yaConectado = false;
                                currentRemote = "Puerto Serie";
                                currentClient = -1;
                                currentClientFails = 0;
                                WriteLine("***;", ";Monitoreo activado: Puerto Serie");
                            }
                    }
                    else
                    {
                        rx_tcp_q = false;
                        if (((!TCPmlr && (("" + MsgTcp[0] + MsgTcp[1]) == Convert.ToString(index_tcp)))) || (TCPmlr && (MsgTcp[0] == ACK)))
                        {
                            rx_ack[0] = ACK;
                        }
                    }
                    if (rx_ack[0] == ACK)
                    {
                        ultimo_ack = true;
                        ack_ok = true;
                        ackok = DateTime.Now;
                        esperando06 = false;
                        currentClientFails = 0;
                        FailedACK = 0;
                        WriteLine("ACK OK;", (";" + stopwatch2.ElapsedMilliseconds + ";ms;" + currentRemote));
                        if (isBeagleB() && (stopwatch2.ElapsedMilliseconds > 120)) //A: Si demoro más de 120ms, prendo Luz
                        {
                            GpioUtils.gpio.Write(GpioUtils.OPINS.DEMORA_ACK, true);
                        }
                        stopwatch2.Stop();
                        if (falloComGenerado || colaMonitoreo[0].mensajeEntero.Contains("@") || ((-colaMonitoreo[0].ticksOrg + (DateTime.Now.Ticks / TimeSpan.TicksPerSecond)) < mensajeTimeoutS))
                        {
                            colaMonitoreo.RemoveAt(0);
                            falloComGenerado = false;
                        }
                        else
                        {
                            if (colaMonitoreo[0].mensajeEntero[0] == '5')
                            {
                                char[] temp = new char[colaMonitoreo[0].mensajeEntero.Length];
                                colaMonitoreo[0].mensajeEntero.CopyTo(0, temp, 0, colaMonitoreo[0].mensajeEntero.Length);
                                temp[11] = tardio[0];
                                temp[12] = tardio[1];
                                temp[13] = tardio[2];
                                temp[14] = tardio[3];
                                temp[15] = tardio[4];
                                temp[16] = tardio[5];
                                temp[17] = tardio[6];
                                temp[18] = tardio[7];
                                temp[19] = tardio[8];
                                for (int i = 7; i < 11; i++)
                                {
                                    account[i - 7] = colaMonitoreo[0].mensajeEntero[i];
                                }
                                generaMsjTardio(temp, account);
                            }
                            else if (colaMonitoreo[0].mensajeEntero[0] == '1')
                            {
                                if (modo4por2 == "1")
                                {
                                    char[] temp = new char[colaMonitoreo[0].mensajeEntero.Length];
                                    colaMonitoreo[0].mensajeEntero.CopyTo(0, temp, 0, colaMonitoreo[0].mensajeEntero.Length);
                                    temp[15] = '5';
                                    temp[16] = '5';
                                    for (int i = 10; i < 14; i++)
                                    {
                                        account[i - 10] = colaMonitoreo[0].mensajeEntero[i];
                                    }
                                    generaMsjTardio(temp, account);
                                }
                                else
                                {
                                    char[] temp = new char[colaMonitoreo[0].mensajeEntero.Length];
                                    colaMonitoreo[0].mensajeEntero.CopyTo(0, temp, 0, colaMonitoreo[0].mensajeEntero.Length);
                                    temp[15] = 'T';
                                    temp[16] = '5';
                                    for (int i = 10; i < 14; i++)
                                    {
                                        account[i - 10] = colaMonitoreo[0].mensajeEntero[i];
                                    }
                                    generaMsjTardio(temp, account);
                                }
                            }
                            else
                            {
                                colaMonitoreo.RemoveAt(0);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (!errorSp3)
                {
                    WriteLine("***;", ";Error leerMonitoreo, verifique el Soft de monitoreo " + e.ToString());
                    errorSp3 = true;
                }
            }
        }

        private static void generaMsjTardio(char[] temp,char[] account)
        {
            colaMonitoreoStruct mensaje;
            mensaje.ticksOrg = colaMonitoreo[0].ticksOrg;
            colaMonitoreo.RemoveAt(0);
            mensaje.mensajeEntero = new string(temp);
            falloComGenerado = true;
            colaMonitoreo.Insert(0, mensaje);
            string cuentaTardio = new string(account);
            WriteLine("***;", ";Generado mensaje de tardio para cuenta " + cuentaTardio);
        }
    }
}
