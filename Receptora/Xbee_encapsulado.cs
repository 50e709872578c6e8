using System;
using System.Text;
using System.Runtime.Serialization.Json;

namespace Receptora
{
    class Xbee_encapsulado
    {

        public Xbee_encapsulado()
        {

        }

        /// <summary>
        /// nucleador de mensaje// carga con bytes de direccion y longitud
        /// </summary>
        /// <param name="TM">tipo de mensaje recibido</param>
        /// <param name="mensaje">cuerpo del mensaje</param>
        /// <param name="Mac_destino">Mac destinataria </param>
        /// <returns></returns>
        public static byte[] encapsulado_nucleador(byte[] TM, byte[] mensaje, byte[] Mac_destino)
        {
            // Fixed 12-byte header: the first byte of TM at index 2 and four bytes of Mac_destino
            // from index 8. An empty mensaje yields just the header.
            byte[] aux = new byte[12 + mensaje.Length];

            aux[0] = 0x00;
            aux[1] = 0x00;
            aux[2] = TM[0];
            aux[3] = 0x00;
            aux[4] = 0x00;
            aux[5] = 0x00;
            aux[6] = 0x00;
            aux[7] = 0x00;
            Array.Copy(Mac_destino, 0, aux, 8, 4);
            Array.Copy(mensaje, 0, aux, 12, mensaje.Length);
            return aux;  /*RETORNA EL PAQUETE NUCLEADOR */
        }

        /// <summary>
        /// encapsulado bytes por xbee
        /// </summary>
        /// <param name="dato"></param>
        /// <param name="destino"></param>
        /// <returns></returns>
        public static byte[] Xbee_dato_encapsulado(byte[] dato, byte[] destino) //envía los paquetes de datos
        {
            byte[] aux = new byte[dato.Length + 18];

            aux[0] = 0x7E; /* Delimitador del inicio de trama */
            aux[1] = 0x00; /*16 bits MSB de la longitud de trama*/
            // Length excludes the delimiter, both length bytes and the checksum: a 10-byte dato
            // gives 28 in total and 24 here. Only the low byte is set, so dato must stay at or
            // below 241 bytes.
            aux[2] = (byte)((dato.Length + 18) - 4); /*8 bits LSB de la longitud de trama*/
            aux[3] = 0x10; /*Tipo de trama*/
            aux[4] = 0x01; /*ID de trama */
            aux[5] = 0x00; /*32 bits MSB de la dirección de 64 bits del destino*/
            // The upper four address bytes are fixed; destino supplies only the low four and must
            // hold at least four bytes.
            aux[6] = 0x13;
            aux[7] = 0xA2;
            aux[8] = 0x00;
            Array.Copy(destino, 0, aux, 9, 4);
            // 0xFFFE marks the 16-bit address as unknown, so delivery relies on the 64-bit
            // address.
            aux[13] = 0xFF; /*16 bits de la dirección de 16 bits del dispositivo destino*/
            aux[14] = 0xFE;
            aux[15] = 0x00; /*Nro de saltos en la transmisión (0 = máximo)*/
            aux[16] = 0x00; /*Opciones de transmisión*/
            Array.Copy(dato, 0, aux, 17, dato.Length);
            // Must run last, once every other byte of the frame is in place.
            aux[dato.Length + 17] = Xbee_CHK_valor(aux); /*Unico para cada trama y depende del resto de datos contenidos en la trama*/
            return aux;
        }

        /// <summary>
        /// Comando AT y datos
        /// </summary>
        /// <param name="comando_AT"></param>
        /// <param name="dato"></param>
        /// <param name="destino"></param>
        /// <returns></returns>
        public static byte[] Xbee_Comando_AT(string comando_AT, byte[] dato, byte[] destino)
        {
            byte[] aux = new byte[2 + dato.Length + 17];
            byte[] byte_comAT;
            byte_comAT = Encoding.ASCII.GetBytes(comando_AT);
            aux[0] = 0x7E; /* Delimitador del inicio de trama */
            aux[1] = 0x00; /*16 bits MSB de la longitud de trama*/
            // The frame totals 19 plus dato bytes, so this length is dato plus 15; dato must stay
            // at or below 240 bytes.
            aux[2] = (byte)((2 + dato.Length + 17) - 4); /*8 bits LSB de la longitud de trama*/
            aux[3] = 0x17; /*Tipo de trama*/
            aux[4] = 0x01; /*ID de trama */
            aux[5] = 0x00; /*32 bits MSB de la dirección de 64 bits del destino*/
            aux[6] = 0x13;
            aux[7] = 0xA2;
            aux[8] = 0x00;
            Array.Copy(destino, 0, aux, 9, 4);
            aux[13] = 0xFF; /*16 bits de la dirección de 16 bits del dispositivo destino*/
            aux[14] = 0xFE;
            aux[15] = 0x02;
            // Only the first two ASCII bytes of comando_AT are sent; a shorter string makes
            // Array.Copy throw.
            Array.Copy(byte_comAT, 0, aux, 16, 2);
            Array.Copy(dato, 0, aux, 18, dato.Length);
            aux[(2 + dato.Length + 17) - 1] = Xbee_CHK_valor(aux); /*Unico para cada trama y depende del resto de datos contenidos en la trama*/
            return aux;
        }

        public static byte[] Xbee_Comando_AT_2(byte[] bytes_comando_AT, byte[] dato, byte[] destino, byte contador, byte modo)
        {
            byte[] aux = new byte[2 + dato.Length + 17];
            aux[0] = 0x7E; /* Delimitador del inicio de trama */
            aux[1] = 0x00; /*16 bits MSB de la longitud de trama*/
            aux[2] = (byte)((2 + dato.Length + 17) - 4); /*8 bits LSB de la longitud de trama*/
            aux[3] = 0x17; /*Tipo de trama*/
            // contador lets the caller match replies to requests through the frame ID.
            aux[4] = contador; /*ID de trama */
            aux[5] = 0x00; /*32 bits MSB de la dirección de 64 bits del destino*/
            aux[6] = 0x13;
            aux[7] = 0xA2;
            aux[8] = 0x00;
            Array.Copy(destino, 0, aux, 9, 4);
            aux[13] = 0xFF; /*16 bits de la dirección de 16 bits del dispositivo destino*/
            aux[14] = 0xFE;
            aux[15] = modo;
            Array.Copy(bytes_comando_AT, 0, aux, 16, 2);
            Array.Copy(dato, 0, aux, 18, dato.Length);
            aux[(2 + dato.Length + 17) - 1] = Xbee_CHK_valor(aux); /*Unico para cada trama y depende del resto de datos contenidos en la trama*/
            return aux;
        }

        /// <summary>
        /// calcular Checksum (restar 255 a la suma de todos los valores de frame)
        /// </summary>
        /// <param name="paquete"></param>
        /// <returns></returns>
        public static byte Xbee_CHK_valor(byte[] paquete)
        {
            byte aux = 0;
            // Summing skips the delimiter and both length bytes. Byte addition wraps modulo 256,
            // so a sum of 0x1234 keeps 0x34 and yields 0xCB. The checksum slot is still zero here,
            // so it adds nothing.
            for (int i = 3; i < paquete.Length; i++)
            {
                aux += paquete[i];
            }
            aux = (byte)(0xFF - aux);
            return aux;
        }
    }
}
