/*
 * Builds the 8-byte programming/test packet: account, fixed type and command bytes, a test code,
 * the period, a fixed byte and a trailing check nibble that makes all nibbles add up to a multiple
 * of 15.
 */
using System;

namespace Receptora
{
    class Paquete_prog_test
    {
        public Paquete_prog_test()
        {
        }
        public static byte[] paquete_prog_city(byte[] cuenta, byte periodo, Int32 test)
        {
            byte[] sendPacket=new byte[8];
            byte[] cod = { 0x56, 0x00 };
            byte[] CD = { 0x48, 0x00 };
            byte[] CJ = new byte[2];
            // Test 1 gives 0x0D, test 2 gives 0x02, and any other value leaves 0.
            if (test == 1)
            {
                CJ[0] = 0x0D;
            }
            if (test == 2)
            {
                CJ[0] = 0x02;
            }
            byte[] KL = { periodo, 0x00 };
            byte[] no_comp = { 0x11, 0x00 };


            sendPacket = Encapsula(cuenta, cod, CD, CJ, KL, no_comp);



            return sendPacket;
        }
        public static byte[] Encapsula(byte[] cuenta, byte[] tipo, byte[] GH, byte[] IJ, byte[] KL, byte[] OP)
        {

            byte[] CI = new byte[8];

            CI[0] = cuenta[0];
            CI[1] = cuenta[1];
            CI[2] = tipo[0];
            CI[3] = GH[0];
            CI[4] = IJ[0];
            CI[5] = KL[0];
            // Fixed, whatever the caller passes.
            CI[6] = 0x11;
            CI[7] = OP[0];//ULTIMO
            CI[7] = genParCI(CI);
          



            return CI;
        }
        /// <summary>
        /// Clears CI[7]'s low nibble in place, sums all 16 nibbles, and returns the high nibble
        /// ORed with the gap to the next multiple of 15 above the sum, which is always 1 to 15. A
        /// sum of 54 gives 60 - 54 = 6, and a sum of 45 gives 15, not 0.
        /// </summary>
        private static byte genParCI(byte[] CI)
        {

            Int32 cuenta = 0;
            CI[7] = System.Convert.ToByte(CI[7] & 240);//4 ultimos en cero nada mas
            for (Int32 p = 0; p < 8; p++)
            {

                cuenta += (CI[p] & 15) + (CI[p] >> 4 & 15);
                // contador para determinar bit de CI

            }
            return System.Convert.ToByte( CI[7] | (((cuenta / 15) + 1) * 15) - cuenta);
        }
    }
}
