namespace Enviode1000
{
    using System;

    public partial class Program
    {
        // Entrada de los frames de nucleadores. Los directos se analizan tal cual (respuesta directa).
        // Los que llegaron por una ruta (tipo 5) traen, como los de tipo 6 que arma analisis_nucleador:
        // [15..16] id, [17] 5, [20] saltos, [23..] las MAC de los saltos despues del primero (la ultima es el
        // nucleador) y luego el mensaje del nucleador; se rearma ese mensaje como frame 0x90 del nucleador y se
        // analiza con la ruta (primer salto = quien lo entrego al modem) para responder por ella.
        public static void Pre_analisis_nucleador(byte[] rx)
        {
            // A frame shorter than its header and hop count claim makes the copies below throw,
            // and the frame is then only logged.
            try
            {
                if (rx[17] != 5)
                {
                    Flag_tipo_resp = 0;
                    analisis_nucleador(rx, new byte[4]);
                    return;
                }

                int saltos = rx[20];
                // ruta is the 4-byte sender address from rx[8..11] followed by 4 bytes per hop.
                // With saltos = 2 it is 12 bytes, and the last 4 are the nucleador.
                byte[] ruta = new byte[4 + 4 * saltos];
                Array.Copy(rx, 8, ruta, 0, 4);
                Array.Copy(rx, 23, ruta, 4, 4 * saltos);

                int inicio = 23 + 4 * saltos;
                // The trailing checksum of rx is left out. With 40 bytes and saltos = 2, inicio is
                // 31 and largo is 8.
                int largo = rx.Length - 1 - inicio;
                // The frame is 15 header bytes, the payload and a new checksum. The length byte
                // counts everything except the start byte, the two length bytes and the checksum.
                byte[] mensaje = new byte[15 + largo + 1];
                mensaje[0] = 0x7E;
                mensaje[1] = 0;
                mensaje[2] = (byte)(mensaje.Length - 4);
                mensaje[3] = 0x90;
                mensaje[5] = 0x13;
                mensaje[6] = 0xA2;
                Array.Copy(ruta, ruta.Length - 4, mensaje, 8, 4);
                mensaje[12] = 0xFF;
                mensaje[13] = 0xFE;
                mensaje[14] = rx[14];
                Array.Copy(rx, inicio, mensaje, 15, largo);
                mensaje[mensaje.Length - 1] = Receptora.Xbee_encapsulado.Xbee_CHK_valor(mensaje);

                WriteLine("Nucleador por ruta;", ";" + BitConverter.ToString(ruta) + ";" + BitConverter.ToString(mensaje).Replace("-", ";"));
                Flag_tipo_resp = 2;
                analisis_nucleador(mensaje, ruta);
            }
            catch (Exception ex)
            {
                WriteLine("***;", ";Error Pre_analisis_nucleador : " + ex.ToString());
            }
        }
    }
}
