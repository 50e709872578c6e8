/*
 * Decodes one received radio frame from a hub device and acts on it according to the message type
 * byte at index 17. It reads the sender's low four address bytes at 8..11, a two-byte account at
 * 15..16 and a payload from index 23. Most handled types build nine-byte event records, record
 * them through actualiza_estado, and pass each one on by loading the shared entrada and source_SL
 * buffers and then calling interpretar_modem, which takes no arguments. When that hand-off leaves
 * LastQueueResult at 1, several types queue an acknowledgement with Add_list_to_Xbee, sent
 * straight back to the sender (Flag_tipo_resp 0) or along the hops in ruta_rx (Flag_tipo_resp 2).
 * Any exception is caught and logged, so a malformed frame stops processing part way without
 * reaching the caller.
 */
namespace Enviode1000
{
    using System;

    public partial class Program
    {
        /// <summary>
        /// dato_rx is read with the offsets of an XBee API receive frame, so dato_rx[2] is the low
        /// length byte and dato_rx[4..11] the sender's 64-bit address. ruta_rx is a run of 4-byte
        /// addresses whose first entry is the next hop. When Flag_tipo_resp is 2 it needs at least
        /// 4 bytes, because the route copies drop its last 4 and a shorter array makes the
        /// allocation throw. Its length should also be a multiple of 4 for the hop count L/4 - 1 to
        /// be exact.
        /// </summary>
        public static void analisis_nucleador(byte[] dato_rx, byte[] ruta_rx)
        {
            // Indexes past the end of a short frame, an Array.Copy longer than its target, or a
            // ruta_rx under 4 bytes all throw. The catch below logs them, but records made and
            // frames queued before the throw stay in effect.
            try
            {
                // dato_rx[17] follows the two account bytes and selects the message type; types 3
                // and 153 and all unlisted values are ignored.
                switch (dato_rx[17])
                {
                    // Type 1: the hub reports itself plus a list of 6-byte node entries. The hub
                    // gets one event and, when under the limit, every listed node gets two events
                    // handed off.
                    case 1:
                    {
                        // Decided once from the hub and applied to every node entry in the loop
                        // below, so nodes are either all handled or all skipped.
                        bool withinLimit = false;
                        // hubAddress keeps the sender's four address bytes for the whole case;
                        // nodes later use it as their route when Flag_tipo_resp isn't 2.
                        byte[] hubAddress = new byte[4];
                        byte[] accountBytes = new byte[2];
                        byte[] nodeAddress = new byte[4];
                        // Event layout used throughout: bytes 0..1 the account, 2..6 event code
                        // bytes, 7 a value from genParCI, 8 the constant 32. The same array is
                        // reused for the hub and every node event, so each rebuild sets all nine
                        // bytes.
                        byte[] eventData = new byte[9];
                        eventData[0] = dato_rx[15];
                        eventData[1] = dato_rx[16];
                        eventData[2] = 68;
                        eventData[3] = 77;
                        eventData[4] = 82;
                        eventData[5] = 136;
                        eventData[6] = 17;
                        eventData[7] = 0;
                        eventData[8] = 32;
                        // genParCI is given the whole array with index 7 cleared and its result is
                        // stored back into index 7, so it has to be the last byte filled.
                        eventData[7] = genParCI(eventData);
                        // Bytes 8..11 become dash-free hex that keys the hub in nucleadores and
                        // actualiza_estado; for example 0x41,0x0B,0x2C,0x7F gives "410B2C7F".
                        Array.Copy(dato_rx, 8, hubAddress, 0, 4);
                        string addressHex = BitConverter.ToString(hubAddress).Replace("-", "");
                        // Account as hex text, e.g. 0x12,0x34 gives "1234".
                        Array.Copy(dato_rx, 15, accountBytes, 0, 2);
                        string accountHex = BitConverter.ToString(accountBytes).Replace("-", "");
                        // nucleadores gets the hub's address, account and dato_rx[18] as its third
                        // argument; a return below 3 enables the node handling.
                        if (nucleadores(addressHex, accountHex, dato_rx[18], 0) < 3)
                        {
                            withinLimit = true;
                        }
                        // With Flag_tipo_resp 2 the hub is recorded with ruta_rx minus its last 4
                        // bytes, e.g. 12 route bytes give an 8-byte route; otherwise it gets a
                        // 4-byte all-zero route.
                        if (Flag_tipo_resp == 2)
                        {
                            byte[] route = new byte[ruta_rx.Length - 4];
                            Array.Copy(ruta_rx, 0, route, 0, ruta_rx.Length - 4);
                            actualiza_estado(addressHex, accountHex, eventData, route);
                            WriteLine("Nucleador Nucleado;", ";ruta : " + BitConverter.ToString(route));
                        }
                        else
                        {
                            byte[] noRoute = new byte[4];
                            actualiza_estado(addressHex, accountHex, eventData, noRoute);
                            WriteLine("Nucleador NO Nucleado;", "; a un salto del modem  ");
                        }
                        // Node entries follow 20 bytes of fixed fields, 6 bytes each (4 address, 2
                        // account) from index 23, and only the low length byte is used. Example:
                        // dato_rx[2] = 32 gives (32-20)/6 = 2 entries at 23 and 29. A length that
                        // leaves a partial entry skips the list; a length under 20 that passes the
                        // test gives a count of 0 or less, so the loop doesn't run.
                        if ((dato_rx[2] - 20) % 6 == 0)
                        {
                            int nodeCount = (dato_rx[2] - 20) / 6;
                            // Entries are walked from last to first.
                            for (int i = nodeCount - 1; i >= 0; i--)
                            {
                                // Cleared for every entry, including entries that withinLimit then
                                // skips.
                                errorapi = false;
                                Array.Copy(dato_rx, 23 + i * 6, nodeAddress, 0, 4);
                                addressHex = BitConverter.ToString(nodeAddress).Replace("-", "");
                                Array.Copy(dato_rx, 27 + i * 6, accountBytes, 0, 2);
                                accountHex = BitConverter.ToString(accountBytes).Replace("-", "");
                                if (withinLimit)
                                {
                                    // First event for the node: its own account, with code bytes
                                    // starting at 102 instead of the hub's 68.
                                    eventData[0] = dato_rx[27 + i * 6];
                                    eventData[1] = dato_rx[28 + i * 6];
                                    eventData[2] = 102;
                                    eventData[3] = 77;
                                    eventData[4] = 82;
                                    eventData[5] = 136;
                                    eventData[6] = 17;
                                    // Resetting to 0 matters here: eventData still holds the
                                    // genParCI result from the hub or the previous node, which
                                    // genParCI would otherwise read.
                                    eventData[7] = 0;
                                    eventData[8] = 32;
                                    eventData[7] = genParCI(eventData);
                                    // Under Flag 2 nodes are recorded with the full ruta_rx, not
                                    // trimmed as for the hub; otherwise the hub's address is their
                                    // route.
                                    if (Flag_tipo_resp == 2)
                                    {
                                        actualiza_estado(addressHex, accountHex, eventData, ruta_rx);
                                        WriteLine("lanvotor Nucleado;", ";ruta : " + BitConverter.ToString(ruta_rx));
                                    }
                                    else
                                    {
                                        actualiza_estado(addressHex, accountHex, eventData, hubAddress);
                                        WriteLine("Lanvotor Nucleado;", ";en : " + BitConverter.ToString(hubAddress));
                                    }
                                    // send_test_bridge_from_nuc gates forwarding the node's event
                                    // and address to agregar_a_bridge_de_nucleador, and is read
                                    // again for every node.
                                    if (send_test_bridge_from_nuc)
                                    {
                                        agregar_a_bridge_de_nucleador(eventData, nodeAddress);
                                    }
                                    // interpretar_modem takes no arguments and works from entrada
                                    // and source_SL, so both are loaded right before each call;
                                    // the second event below reloads them.
                                    Array.Copy(eventData, 0, entrada, 0, 9);
                                    Array.Copy(nodeAddress, 0, source_SL, 0, 4);
                                    interpretar_modem();
                                    // Second event for the same node, with code bytes
                                    // 24,22,163,17,25; type 57 below skips its acknowledgement for
                                    // payloads starting with these same five bytes.
                                    eventData[0] = dato_rx[27 + i * 6];
                                    eventData[1] = dato_rx[28 + i * 6];
                                    eventData[2] = 24;
                                    eventData[3] = 22;
                                    eventData[4] = 163;
                                    eventData[5] = 17;
                                    eventData[6] = 25;
                                    eventData[7] = 160;
                                    eventData[8] = 32;
                                    // As above, genParCI's result replaces index 7, but in this
                                    // event that slot holds 160 rather than 0 while genParCI reads
                                    // the array.
                                    eventData[7] = genParCI(eventData);
                                    Array.Copy(eventData, 0, entrada, 0, 9);
                                    Array.Copy(nodeAddress, 0, source_SL, 0, 4);
                                    interpretar_modem();
                                }
                            }
                        }
                        break;
                    }
                    // Type 2: the hub plus exactly one node, whose address is at 23..26 and whose
                    // 9-byte event arrives ready-made at 27..35. An acknowledgement echoes that
                    // node and event back.
                    case 2:
                    {
                        bool withinLimit = false;
                        byte[] hubAddress = new byte[4];
                        byte[] accountBytes = new byte[2];
                        byte[] eventData = new byte[9];
                        Array.Copy(dato_rx, 8, hubAddress, 0, 4);
                        string addressHex = BitConverter.ToString(hubAddress).Replace("-", "");
                        Array.Copy(dato_rx, 15, accountBytes, 0, 2);
                        string accountHex = BitConverter.ToString(accountBytes).Replace("-", "");
                        eventData[0] = dato_rx[15];
                        eventData[1] = dato_rx[16];
                        eventData[2] = 68;
                        eventData[3] = 77;
                        eventData[4] = 82;
                        eventData[5] = 136;
                        eventData[6] = 17;
                        eventData[7] = 0;
                        eventData[8] = 32;
                        eventData[7] = genParCI(eventData);
                        // There is no node count here; withinLimit alone decides whether the node
                        // at index 23 is handled.
                        if (nucleadores(addressHex, accountHex, dato_rx[18], 0) < 3)
                        {
                            withinLimit = true;
                        }
                        if (Flag_tipo_resp == 2)
                        {
                            byte[] route = new byte[ruta_rx.Length - 4];
                            Array.Copy(ruta_rx, 0, route, 0, ruta_rx.Length - 4);
                            actualiza_estado(addressHex, accountHex, eventData, route);
                            WriteLine("Nucleador Nucleado;", ";ruta : " + BitConverter.ToString(route));
                        }
                        else
                        {
                            byte[] noRoute = new byte[4];
                            actualiza_estado(addressHex, accountHex, eventData, noRoute);
                            WriteLine("Nucleador NO Nucleado;", "; a un salto del modem  ");
                        }
                        if (withinLimit)
                        {
                            // The node address goes straight into the shared source_SL, and
                            // entrada takes the node's event unchanged from the frame; the frame
                            // needs at least 36 bytes or this copy throws.
                            Array.Copy(dato_rx, 23, source_SL, 0, 4);
                            addressHex = BitConverter.ToString(source_SL).Replace("-", "");
                            Array.Copy(dato_rx, 27, accountBytes, 0, 2);
                            accountHex = BitConverter.ToString(accountBytes).Replace("-", "");
                            Array.Copy(dato_rx, 27, entrada, 0, 9);
                            // The node's record uses the hub's eventData, not the event just
                            // copied into entrada.
                            if (Flag_tipo_resp == 2)
                            {
                                actualiza_estado(addressHex, accountHex, eventData, ruta_rx);
                                WriteLine("lanvotor Nucleado;", ";ruta : " + BitConverter.ToString(ruta_rx));
                            }
                            else
                            {
                                actualiza_estado(addressHex, accountHex, eventData, hubAddress);
                                WriteLine("Lanvotor Nucleado;", ";en : " + BitConverter.ToString(hubAddress));
                            }
                            // LastQueueResult as left by this call decides whether an
                            // acknowledgement is queued.
                            interpretar_modem();
                            if (LastQueueResult == 1)
                            {
                                // Flag 0 replies directly to the sender, using its full 64-bit
                                // address from dato_rx[4..11].
                                if (Flag_tipo_resp == 0)
                                {
                                    // Transmit request layout: 0x7E start, two length bytes, type
                                    // 16, frame id, 8-byte destination, the fixed 255,254 16-bit
                                    // address field, radius 0, options 0, then data from index 17.
                                    // Length 34 covers indexes 3..36, and the checksum goes at 37.
                                    byte[] response = new byte[39];
                                    // Incremented before use so each queued frame carries a new
                                    // frame id.
                                    txID++;
                                    response[0] = 126;
                                    response[1] = 0;
                                    response[2] = 34;
                                    response[3] = 16;
                                    response[4] = txID;
                                    response[5] = dato_rx[4];
                                    response[6] = dato_rx[5];
                                    response[7] = dato_rx[6];
                                    response[8] = dato_rx[7];
                                    response[9] = dato_rx[8];
                                    response[10] = dato_rx[9];
                                    response[11] = dato_rx[10];
                                    response[12] = dato_rx[11];
                                    response[13] = 255;
                                    response[14] = 254;
                                    response[15] = 0;
                                    response[16] = 0;
                                    // Data: modem id, message type 2, dato_rx[18] echoed, four
                                    // zeros, the node address from source_SL, then entrada[0..7].
                                    response[17] = ID_modem_H;
                                    response[18] = ID_modem_L;
                                    response[19] = 2;
                                    response[20] = dato_rx[18];
                                    response[21] = 0;
                                    response[22] = 0;
                                    response[23] = 0;
                                    response[24] = 0;
                                    response[25] = source_SL[0];
                                    response[26] = source_SL[1];
                                    response[27] = source_SL[2];
                                    response[28] = source_SL[3];
                                    response[29] = entrada[0];
                                    response[30] = entrada[1];
                                    response[31] = entrada[2];
                                    response[32] = entrada[3];
                                    response[33] = entrada[4];
                                    response[34] = entrada[5];
                                    response[35] = entrada[6];
                                    response[36] = entrada[7];
                                    // The checksum is 255 minus the low byte of the sum of bytes
                                    // 3..36, and byte addition wraps mod 256. Example: a running
                                    // total of 0x1F3 keeps 0xF3, giving 0x0C.
                                    byte checksum = 0;
                                    for (int k = 3; k < 37; k++)
                                    {
                                        checksum += response[k];
                                    }
                                    response[37] = (byte)(255 - checksum);
                                    Add_list_to_Xbee(response);
                                    // Counts frames queued for sending.
                                    txcounter++;
                                }
                                else if (Flag_tipo_resp == 2)
                                {
                                    // Flag 2 sends to the first hop ruta_rx[0..3] and wraps an
                                    // inner message after the remaining hops. With L =
                                    // ruta_rx.Length the array has L+43 bytes, the length byte is
                                    // L+38 and the checksum sits at L+41. For L = 8 that is 51
                                    // bytes, length 46, checksum at 49.
                                    byte[] response = new byte[22 + (ruta_rx.Length - 4) + 25];
                                    txID++;
                                    response[0] = 126;
                                    response[1] = 0;
                                    // Only the low length byte is set, so L+38 must stay below 256
                                    // to be stored exactly.
                                    response[2] = (byte)(22 + (ruta_rx.Length - 4) + 20);
                                    response[3] = 16;
                                    response[4] = txID;
                                    // The upper four destination bytes are fixed constants and the
                                    // lower four are the first route entry.
                                    response[5] = 0;
                                    response[6] = 19;
                                    response[7] = 162;
                                    response[8] = 0;
                                    response[9] = ruta_rx[0];
                                    response[10] = ruta_rx[1];
                                    response[11] = ruta_rx[2];
                                    response[12] = ruta_rx[3];
                                    response[13] = 255;
                                    response[14] = 254;
                                    response[15] = 0;
                                    response[16] = 0;
                                    response[17] = ID_modem_H;
                                    response[18] = ID_modem_L;
                                    // Inner header: type 6, then at index 22 the count of
                                    // remaining hops, L/4 - 1 (12 route bytes give 2), and from
                                    // index 25 those hops.
                                    response[19] = 6;
                                    response[20] = 0;
                                    response[21] = 0;
                                    response[22] = (byte)(ruta_rx.Length / 4 - 1);
                                    response[23] = 0;
                                    response[24] = 0;
                                    Array.Copy(ruta_rx, 4, response, 25, ruta_rx.Length - 4);
                                    // 1+(L-4)+24 equals 25+(L-4), the first byte after the copied
                                    // hops. The inner message repeats the direct reply's data,
                                    // with 0 in place of dato_rx[18] and all nine entrada bytes.
                                    response[1 + (ruta_rx.Length - 4) + 24] = ID_modem_H;
                                    response[2 + (ruta_rx.Length - 4) + 24] = ID_modem_L;
                                    response[3 + (ruta_rx.Length - 4) + 24] = 2;
                                    response[4 + (ruta_rx.Length - 4) + 24] = 0;
                                    response[5 + (ruta_rx.Length - 4) + 24] = 0;
                                    response[6 + (ruta_rx.Length - 4) + 24] = 0;
                                    response[7 + (ruta_rx.Length - 4) + 24] = 0;
                                    response[8 + (ruta_rx.Length - 4) + 24] = 0;
                                    response[9 + (ruta_rx.Length - 4) + 24] = source_SL[0];
                                    response[10 + (ruta_rx.Length - 4) + 24] = source_SL[1];
                                    response[11 + (ruta_rx.Length - 4) + 24] = source_SL[2];
                                    response[12 + (ruta_rx.Length - 4) + 24] = source_SL[3];
                                    response[13 + (ruta_rx.Length - 4) + 24] = entrada[0];
                                    response[14 + (ruta_rx.Length - 4) + 24] = entrada[1];
                                    response[15 + (ruta_rx.Length - 4) + 24] = entrada[2];
                                    response[16 + (ruta_rx.Length - 4) + 24] = entrada[3];
                                    response[17 + (ruta_rx.Length - 4) + 24] = entrada[4];
                                    response[18 + (ruta_rx.Length - 4) + 24] = entrada[5];
                                    response[19 + (ruta_rx.Length - 4) + 24] = entrada[6];
                                    response[20 + (ruta_rx.Length - 4) + 24] = entrada[7];
                                    response[21 + (ruta_rx.Length - 4) + 24] = entrada[8];
                                    // The sum runs from index 3 up to, but not including, the
                                    // checksum slot at L+41.
                                    byte checksum = 0;
                                    for (int k = 3; k < 22 + (ruta_rx.Length - 4) + 23; k++)
                                    {
                                        checksum += response[k];
                                    }
                                    response[22 + (ruta_rx.Length - 4) + 23] = (byte)(255 - checksum);
                                    Add_list_to_Xbee(response);
                                    txcounter++;
                                }
                            }
                        }
                        break;
                    }
                    case 3:
                        break;
                    // Type 4 works like type 1 with three differences: 14-byte entries that each
                    // carry a 4-byte address and a ready-made 9-byte event, one acknowledgement
                    // covering all entries, and dato_rx[18] passed to nucleadores as the fourth
                    // argument.
                    case 4:
                    {
                        bool withinLimit = false;
                        byte[] hubAddress = new byte[4];
                        byte[] accountBytes = new byte[2];
                        byte[] eventData = new byte[9];
                        Array.Copy(dato_rx, 8, hubAddress, 0, 4);
                        string addressHex = BitConverter.ToString(hubAddress).Replace("-", "");
                        Array.Copy(dato_rx, 15, accountBytes, 0, 2);
                        string accountHex = BitConverter.ToString(accountBytes).Replace("-", "");
                        eventData[0] = dato_rx[15];
                        eventData[1] = dato_rx[16];
                        eventData[2] = 68;
                        eventData[3] = 77;
                        eventData[4] = 82;
                        eventData[5] = 136;
                        eventData[6] = 17;
                        eventData[7] = 0;
                        eventData[8] = 32;
                        eventData[7] = genParCI(eventData);
                        // dato_rx[18] goes in the fourth argument with 0 in the third, the reverse
                        // of types 1, 2 and 34.
                        if (nucleadores(addressHex, accountHex, 0, dato_rx[18]) < 3)
                        {
                            withinLimit = true;
                        }
                        if (Flag_tipo_resp == 2)
                        {
                            byte[] route = new byte[ruta_rx.Length - 4];
                            Array.Copy(ruta_rx, 0, route, 0, ruta_rx.Length - 4);
                            actualiza_estado(addressHex, accountHex, eventData, route);
                            WriteLine("Nucleador Nucleado;", ";ruta : " + BitConverter.ToString(route));
                        }
                        else
                        {
                            byte[] noRoute = new byte[4];
                            actualiza_estado(addressHex, accountHex, eventData, noRoute);
                            WriteLine("Nucleador NO Nucleado;", "; a un salto del modem  ");
                        }
                        // Example: dato_rx[2] = 48 gives (48-20)/14 = 2 entries at 23 and 37; the
                        // 14th byte of each entry is not read.
                        if ((dato_rx[2] - 20) % 14 == 0)
                        {
                            int nodeCount = (dato_rx[2] - 20) / 14;
                            // Entries run first to last, unlike type 1.
                            for (int i = 0; i < nodeCount; i++)
                            {
                                errorapi = false;
                                // source_SL and entrada are loaded at the top of each entry, even
                                // when withinLimit skips it, and the account hex is read back from
                                // entrada's first two bytes.
                                Array.Copy(dato_rx, 23 + i * 14, source_SL, 0, 4);
                                addressHex = BitConverter.ToString(source_SL).Replace("-", "");
                                Array.Copy(dato_rx, 27 + i * 14, entrada, 0, 9);
                                Array.Copy(entrada, 0, accountBytes, 0, 2);
                                accountHex = BitConverter.ToString(accountBytes).Replace("-", "");
                                if (withinLimit)
                                {
                                    // As in type 2, the node's record is made with the hub's
                                    // eventData.
                                    if (Flag_tipo_resp == 2)
                                    {
                                        actualiza_estado(addressHex, accountHex, eventData, ruta_rx);
                                        WriteLine("lanvotor Nucleado;", ";ruta : " + BitConverter.ToString(ruta_rx));
                                    }
                                    else
                                    {
                                        actualiza_estado(addressHex, accountHex, eventData, hubAddress);
                                        WriteLine("Lanvotor Nucleado;", ";en : " + BitConverter.ToString(hubAddress));
                                    }
                                    if (send_test_bridge_from_nuc)
                                    {
                                        agregar_a_bridge_de_nucleador(eventData, source_SL);
                                    }
                                    // A fresh 25-byte frame shaped like a received packet (type
                                    // byte 144, data at index 15 as in dato_rx) is built per
                                    // entry. Its nine placeholder data bytes are overwritten with
                                    // the entry's event; all other bytes, including the last, stay
                                    // as in the template.
                                    byte[] meshFrame = new byte[] { 126, 0, 21, 144, 255, 255, 255, 255, 255, 255, 255, 255, 255, 254, 1, 0, 1, 2, 3, 4, 5, 6, 7, 8, 85 };
                                    Array.Copy(entrada, 0, meshFrame, 15, 9);
                                    Add_list_to_lanvotor(meshFrame);
                                    // Reads the source_SL and entrada loaded at the top of this
                                    // entry.
                                    interpretar_modem();
                                    // A failed hand-off ends the loop: 255 exceeds any possible
                                    // nodeCount, which is at most (255-20)/14 = 16, so the
                                    // remaining entries are not processed.
                                    if (LastQueueResult != 1)
                                    {
                                        i = 255;
                                    }
                                }
                            }
                            // Tested after the loop, this sees the value from the last
                            // interpretar_modem call; if withinLimit was false, no call ran here
                            // and the earlier value decides.
                            if (LastQueueResult == 1)
                            {
                                if (Flag_tipo_resp == 0)
                                {
                                    // Length 23 covers indexes 3..25 and the checksum is at 26.
                                    // Data is the modem id, type 4, dato_rx[18], four zeros and
                                    // the entry count.
                                    byte[] response = new byte[27];
                                    txID++;
                                    response[0] = 126;
                                    response[1] = 0;
                                    response[2] = 23;
                                    response[3] = 16;
                                    response[4] = txID;
                                    response[5] = dato_rx[4];
                                    response[6] = dato_rx[5];
                                    response[7] = dato_rx[6];
                                    response[8] = dato_rx[7];
                                    response[9] = dato_rx[8];
                                    response[10] = dato_rx[9];
                                    response[11] = dato_rx[10];
                                    response[12] = dato_rx[11];
                                    response[13] = 255;
                                    response[14] = 254;
                                    response[15] = 0;
                                    response[16] = 0;
                                    response[17] = ID_modem_H;
                                    response[18] = ID_modem_L;
                                    response[19] = 4;
                                    response[20] = dato_rx[18];
                                    response[21] = 0;
                                    response[22] = 0;
                                    response[23] = 0;
                                    response[24] = 0;
                                    // This is the count derived from the length byte, even when
                                    // the loop stopped early on a failed hand-off.
                                    response[25] = (byte)nodeCount;
                                    byte checksum = 0;
                                    for (int k = 3; k < 26; k++)
                                    {
                                        checksum += response[k];
                                    }
                                    response[26] = (byte)(255 - checksum);
                                    Console.WriteLine("Dato respuesta Nucleador TM 4 = {0} ", ";" + BitConverter.ToString(response));
                                    Add_list_to_Xbee(response);
                                    txcounter++;
                                }
                                else if (Flag_tipo_resp == 2)
                                {
                                    // With L = ruta_rx.Length: L+31 bytes, length byte L+27,
                                    // checksum at L+30; L = 8 gives 39 bytes, length 35, checksum
                                    // at 38. The inner message after the hops matches the direct
                                    // reply's data exactly.
                                    byte[] response = new byte[10 + (ruta_rx.Length - 4) + 25];
                                    txID++;
                                    response[0] = 126;
                                    response[1] = 0;
                                    response[2] = (byte)(10 + (ruta_rx.Length - 4) + 21);
                                    response[3] = 16;
                                    response[4] = txID;
                                    response[5] = 0;
                                    response[6] = 19;
                                    response[7] = 162;
                                    response[8] = 0;
                                    response[9] = ruta_rx[0];
                                    response[10] = ruta_rx[1];
                                    response[11] = ruta_rx[2];
                                    response[12] = ruta_rx[3];
                                    response[13] = 255;
                                    response[14] = 254;
                                    response[15] = 0;
                                    response[16] = 0;
                                    response[17] = ID_modem_H;
                                    response[18] = ID_modem_L;
                                    response[19] = 6;
                                    response[20] = 0;
                                    response[21] = 0;
                                    response[22] = (byte)(ruta_rx.Length / 4 - 1);
                                    response[23] = 0;
                                    response[24] = 0;
                                    Array.Copy(ruta_rx, 4, response, 25, ruta_rx.Length - 4);
                                    response[1 + (ruta_rx.Length - 4) + 24] = ID_modem_H;
                                    response[2 + (ruta_rx.Length - 4) + 24] = ID_modem_L;
                                    response[3 + (ruta_rx.Length - 4) + 24] = 4;
                                    response[4 + (ruta_rx.Length - 4) + 24] = dato_rx[18];
                                    response[5 + (ruta_rx.Length - 4) + 24] = 0;
                                    response[6 + (ruta_rx.Length - 4) + 24] = 0;
                                    response[7 + (ruta_rx.Length - 4) + 24] = 0;
                                    response[8 + (ruta_rx.Length - 4) + 24] = 0;
                                    response[9 + (ruta_rx.Length - 4) + 24] = (byte)nodeCount;
                                    byte checksum = 0;
                                    for (int k = 3; k < 10 + (ruta_rx.Length - 4) + 24; k++)
                                    {
                                        checksum += response[k];
                                    }
                                    response[10 + (ruta_rx.Length - 4) + 24] = (byte)(255 - checksum);
                                    Console.WriteLine("Dato respuesta Nucleador TM 4 por salto = {0} ", ";" + BitConverter.ToString(response));
                                    Add_list_to_Xbee(response);
                                    txcounter++;
                                }
                            }
                        }
                        break;
                    }
                    // Type 7 carries an RFID reading: device type at 23, ID length at 24, ID bytes
                    // from 25, and a state byte. It goes to m_Request.attachRfidEvent, not through
                    // actualiza_estado or interpretar_modem.
                    case 7:
                    {
                        byte[] tagId = new byte[4];
                        byte[] accountBytes = new byte[2];
                        // dato_rx[24] sets how many ID bytes are copied. Above 4 the copy throws
                        // and is caught below; below 4 the rest of tagId stays zero.
                        Array.Copy(dato_rx, 25, tagId, 0, dato_rx[24]);
                        Array.Copy(dato_rx, 15, accountBytes, 0, 2);
                        byte deviceType = dato_rx[23];
                        byte idLength = dato_rx[24];
                        byte state;
                        // The state is read at 29, just past a 4-byte ID, except for device type
                        // 133, where it is read at 26, just past a 1-byte ID.
                        if (deviceType != 133)
                        {
                            state = dato_rx[29];
                        }
                        else
                        {
                            state = dato_rx[26];
                        }
                        WriteLine("RFID:", ";cuenta = " + BitConverter.ToString(accountBytes));
                        WriteLine("RFID:", ";Tipo disp = " + deviceType);
                        WriteLine("RFID:", ";long = " + idLength);
                        WriteLine("RFID:", ";ID = " + BitConverter.ToString(tagId));
                        WriteLine("RFID:", ";estado = " + state);
                        // The logs above show frame order. Reversing puts dato_rx[16] first, so on
                        // a little-endian machine ToUInt16 reads dato_rx[15] as the high byte:
                        // 0x12,0x34 gives 0x1234 (4660).
                        Array.Reverse(accountBytes);
                        // The second argument is the constant 1, and tagId is passed zero-padded
                        // to 4 bytes.
                        m_Request.attachRfidEvent(BitConverter.ToUInt16(accountBytes, 0), 1, deviceType, tagId, state);
                        break;
                    }
                    // Type 34 is split by dato_rx[23]: 102 is the report logged as a test and
                    // status signal, and 24 is an event whose bytes 24..25 pick a kind. Other
                    // values do nothing.
                    case 34:
                    {
                        if (dato_rx[23] == 102)
                        {
                            byte[] hubAddress = new byte[4];
                            byte[] accountBytes = new byte[2];
                            byte[] eventData = new byte[9];
                            Array.Copy(dato_rx, 8, hubAddress, 0, 4);
                            string addressHex = BitConverter.ToString(hubAddress).Replace("-", "");
                            Array.Copy(dato_rx, 15, accountBytes, 0, 2);
                            string accountHex = BitConverter.ToString(accountBytes).Replace("-", "");
                            eventData[0] = dato_rx[15];
                            eventData[1] = dato_rx[16];
                            // Code bytes start at 103 here, and the event is always forwarded to
                            // agregar_a_bridge_de_nucleador, without the send_test_bridge_from_nuc
                            // check used in types 1 and 4.
                            eventData[2] = 103;
                            eventData[3] = 77;
                            eventData[4] = 82;
                            eventData[5] = 136;
                            eventData[6] = 17;
                            eventData[7] = 0;
                            eventData[8] = 32;
                            eventData[7] = genParCI(eventData);
                            agregar_a_bridge_de_nucleador(eventData, hubAddress);
                            // The hub is recorded whatever nucleadores returns; the limit only
                            // gates the two hand-offs below.
                            if (Flag_tipo_resp == 2)
                            {
                                byte[] route = new byte[ruta_rx.Length - 4];
                                Array.Copy(ruta_rx, 0, route, 0, ruta_rx.Length - 4);
                                actualiza_estado(addressHex, accountHex, eventData, route);
                                WriteLine("Nucleador Nucleado;", ";ruta : " + BitConverter.ToString(route));
                            }
                            else
                            {
                                byte[] noRoute = new byte[4];
                                actualiza_estado(addressHex, accountHex, eventData, noRoute);
                                WriteLine("Nucleador NO Nucleado;", "; a un salto del modem  ");
                            }
                            if (nucleadores(addressHex, accountHex, dato_rx[18], 0) < 3)
                            {
                                Array.Copy(eventData, 0, entrada, 0, 9);
                                Array.Copy(hubAddress, 0, source_SL, 0, 4);
                                WriteLine("***;", ";Señal de testeo y status de Nucleador " + accountHex + " " + addressHex);
                                interpretar_modem();
                                // Second hand-off, with the same 24,22,163,17,25 code bytes as
                                // type 1's second node event.
                                eventData[0] = dato_rx[15];
                                eventData[1] = dato_rx[16];
                                eventData[2] = 24;
                                eventData[3] = 22;
                                eventData[4] = 163;
                                eventData[5] = 17;
                                eventData[6] = 25;
                                eventData[7] = 160;
                                eventData[8] = 32;
                                eventData[7] = genParCI(eventData);
                                Array.Copy(eventData, 0, entrada, 0, 9);
                                Array.Copy(hubAddress, 0, source_SL, 0, 4);
                                interpretar_modem();
                            }
                        }
                        // Tested independently of the 102 branch; dato_rx[23] can match at most
                        // one of them.
                        if (dato_rx[23] == 24)
                        {
                            byte[] hubAddress = new byte[4];
                            byte[] accountBytes = new byte[2];
                            byte[] eventData = new byte[9];
                            Array.Copy(dato_rx, 8, hubAddress, 0, 4);
                            string addressHex = BitConverter.ToString(hubAddress).Replace("-", "");
                            Array.Copy(dato_rx, 15, accountBytes, 0, 2);
                            string accountHex = BitConverter.ToString(accountBytes).Replace("-", "");
                            // Bytes 24..25 choose the kind: 21,82 carries a value in dato_rx[26]
                            // that is mapped first, while 51,161 and 19,161 are logged as AC
                            // restore and AC failure.
                            if (dato_rx[24] == 21 && dato_rx[25] == 82)
                            {
                                // The mapped value is written back into dato_rx, so the caller's
                                // buffer changes. For example 8 becomes 48, 130 becomes 16, and
                                // unlisted values stay as they are.
                                switch (dato_rx[26])
                                {
                                    case 2:
                                        dato_rx[26] = 16;
                                        break;
                                    case 8:
                                        dato_rx[26] = 48;
                                        break;
                                    case 16:
                                        dato_rx[26] = 64;
                                        break;
                                    case 32:
                                        dato_rx[26] = 80;
                                        break;
                                    case 64:
                                        dato_rx[26] = 96;
                                        break;
                                    case 128:
                                        dato_rx[26] = 112;
                                        break;
                                    case 130:
                                        dato_rx[26] = 16;
                                        break;
                                    default:
                                        break;
                                }
                                eventData[0] = dato_rx[15];
                                eventData[1] = dato_rx[16];
                                // Event bytes 2..4 are dato_rx[23..25] (24, 21, 82 on this path),
                                // followed by 1 and 0.
                                Array.Copy(dato_rx, 23, eventData, 2, 3);
                                eventData[5] = 1;
                                eventData[6] = 0;
                                // The mapped value sits in index 7 only while genParCI reads the
                                // array; the next line replaces it with genParCI's result.
                                eventData[7] = dato_rx[26];
                                eventData[8] = 32;
                                eventData[7] = genParCI(eventData);
                                // On this path both the record and the hand-off depend on the
                                // limit, unlike types 1, 2, 4, 57 and the 102 report, which always
                                // record the hub.
                                if (nucleadores(addressHex, accountHex, dato_rx[18], 0) < 3)
                                {
                                    if (Flag_tipo_resp == 2)
                                    {
                                        byte[] route = new byte[ruta_rx.Length - 4];
                                        Array.Copy(ruta_rx, 0, route, 0, ruta_rx.Length - 4);
                                        actualiza_estado(addressHex, accountHex, eventData, route);
                                        WriteLine("Nucleador Nucleado;", ";ruta : " + BitConverter.ToString(route));
                                    }
                                    else
                                    {
                                        byte[] noRoute = new byte[4];
                                        actualiza_estado(addressHex, accountHex, eventData, noRoute);
                                        WriteLine("Nucleador NO Nucleado;", "; a un salto del modem  ");
                                    }
                                    Array.Copy(eventData, 0, entrada, 0, 9);
                                    Array.Copy(hubAddress, 0, source_SL, 0, 4);
                                    interpretar_modem();
                                }
                            }
                            else
                            {
                                // Both AC paths build the same event with 0 in index 7 before
                                // genParCI. They are never passed to actualiza_estado and are
                                // handed off only under the limit.
                                if (dato_rx[24] == 51 && dato_rx[25] == 161)
                                {
                                    WriteLine("***;", ";nucleador reestablecimiento AC ");
                                    eventData[0] = dato_rx[15];
                                    eventData[1] = dato_rx[16];
                                    Array.Copy(dato_rx, 23, eventData, 2, 3);
                                    eventData[5] = 1;
                                    eventData[6] = 0;
                                    eventData[7] = 0;
                                    eventData[8] = 32;
                                    eventData[7] = genParCI(eventData);
                                    if (nucleadores(addressHex, accountHex, dato_rx[18], 0) < 3)
                                    {
                                        Array.Copy(eventData, 0, entrada, 0, 9);
                                        Array.Copy(hubAddress, 0, source_SL, 0, 4);
                                        interpretar_modem();
                                    }
                                }
                                if (dato_rx[24] == 19 && dato_rx[25] == 161)
                                {
                                    WriteLine("***;", ";nucleador falla en AC ");
                                    eventData[0] = dato_rx[15];
                                    eventData[1] = dato_rx[16];
                                    Array.Copy(dato_rx, 23, eventData, 2, 3);
                                    eventData[5] = 1;
                                    eventData[6] = 0;
                                    eventData[7] = 0;
                                    eventData[8] = 32;
                                    eventData[7] = genParCI(eventData);
                                    if (nucleadores(addressHex, accountHex, dato_rx[18], 0) < 3)
                                    {
                                        Array.Copy(eventData, 0, entrada, 0, 9);
                                        Array.Copy(hubAddress, 0, source_SL, 0, 4);
                                        interpretar_modem();
                                    }
                                }
                            }
                        }
                        break;
                    }
                    // Type 57 carries a ready-made event: the account from 15..16 and seven bytes
                    // from 23..29. It is recorded with an all-zero route and handed off without
                    // any nucleadores check.
                    case 57:
                    {
                        byte[] hubAddress = new byte[4];
                        byte[] noRoute = new byte[4];
                        byte[] accountBytes = new byte[2];
                        byte[] eventData = new byte[9];
                        Array.Copy(dato_rx, 8, hubAddress, 0, 4);
                        string addressHex = BitConverter.ToString(hubAddress).Replace("-", "");
                        Array.Copy(dato_rx, 15, accountBytes, 0, 2);
                        string accountHex = BitConverter.ToString(accountBytes).Replace("-", "");
                        Array.Copy(dato_rx, 15, eventData, 0, 2);
                        // dato_rx[28] lands in index 7 and is what genParCI sees there before its
                        // result replaces it.
                        Array.Copy(dato_rx, 23, eventData, 2, 7);
                        eventData[7] = genParCI(eventData);
                        Array.Copy(eventData, 0, entrada, 0, 9);
                        noRoute[0] = 0;
                        noRoute[1] = 0;
                        noRoute[2] = 0;
                        noRoute[3] = 0;
                        actualiza_estado(addressHex, accountHex, eventData, noRoute);
                        interpretar_modem();
                        // No acknowledgement is sent for payloads starting 24,22,163,17,25, the
                        // code bytes of the second hand-off in types 1 and 34. Otherwise one goes
                        // when LastQueueResult is 1, always straight back to dato_rx[4..11]
                        // whatever Flag_tipo_resp is.
                        if (dato_rx[23] != 24 || dato_rx[24] != 22 || dato_rx[25] != 163 || dato_rx[26] != 17 || dato_rx[27] != 25)
                        {
                            if (LastQueueResult == 1)
                            {
                                // Length 22 covers indexes 3..24 and the checksum is at 25. Data
                                // is the modem id, type 57, dato_rx[18] and four zeros.
                                byte[] response = new byte[26];
                                txID++;
                                response[0] = 126;
                                response[1] = 0;
                                response[2] = 22;
                                response[3] = 16;
                                response[4] = txID;
                                response[5] = dato_rx[4];
                                response[6] = dato_rx[5];
                                response[7] = dato_rx[6];
                                response[8] = dato_rx[7];
                                response[9] = dato_rx[8];
                                response[10] = dato_rx[9];
                                response[11] = dato_rx[10];
                                response[12] = dato_rx[11];
                                response[13] = 255;
                                response[14] = 254;
                                response[15] = 0;
                                response[16] = 0;
                                response[17] = ID_modem_H;
                                response[18] = ID_modem_L;
                                response[19] = 57;
                                response[20] = dato_rx[18];
                                response[21] = 0;
                                response[22] = 0;
                                response[23] = 0;
                                response[24] = 0;
                                byte checksum = 0;
                                for (int k = 3; k < 24; k++)
                                {
                                    checksum += response[k];
                                }
                                response[25] = (byte)(255 - checksum);
                                Add_list_to_Xbee(response);
                                txcounter++;
                            }
                        }
                        break;
                    }
                    case 153:
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // The full exception text, stack trace included, goes to the log and nothing is
                // rethrown.
                WriteLine("***;", ";Error Analisis nucleador : " + ex.ToString());
            }
        }
    }
}
