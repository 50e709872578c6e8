/*
 * Builds the byte frame for an access-control command: the value of TM picks a fixed layout into
 * which the account, device type, four-byte device ID and first message byte are copied.
 */
using GpioUtils;
using UpdateLib;

namespace Receptora
{
    class Control_acceso
    {

        public Control_acceso()
        {
        }
        /// <summary>
        /// Cases 1 and 5 read cuenta[0..1], ID_disp[0..3] and mensaje[0], so shorter arrays throw
        /// IndexOutOfRangeException. Any other TM returns an all-zero array of 14 plus the message
        /// length, and a null mensaje then throws.
        /// </summary>
        public static byte[] Comand_to_access(byte TM, byte Type_disp, byte[] mensaje, byte[] ID_disp, byte[] cuenta)
        {
            byte[] L2;
            switch (TM)
            {
                case 1:
                    byte[] L1 = new byte[16];
                    L1[0] = cuenta[0];
                    L1[1] = cuenta[1];
                    L1[2] = 0x08;//largo
                    L1[3] = 0x00;
                    L1[4] = 0x00;
                    L1[5] = 0x00;
                    L1[6] = 0x00;
                    L1[7] = 0x00;
                    L1[8] = TM;
                    L1[9] = Type_disp;
                    L1[10] = 0x04;//largo
                    L1[11] = ID_disp[0];
                    L1[12] = ID_disp[1];
                    L1[13] = ID_disp[2];
                    L1[14] = ID_disp[3];
                    L1[15] = mensaje[0];
                    return L1;
                case 5:
                    // Same layout as case 1 without the Type_disp byte, so the 0x04 length and the
                    // ID move down one index and the frame is 15 bytes.
                    L2 = new byte[15];
                    L2[0] = cuenta[0];
                    L2[1] = cuenta[1];
                    L2[2] = 0x08;//largo
                    L2[3] = 0x00;
                    L2[4] = 0x00;
                    L2[5] = 0x00;
                    L2[6] = 0x00;
                    L2[7] = 0x00;
                    L2[8] = TM;
                    L2[9] = 0x04;//largo
                    L2[10] = ID_disp[0];
                    L2[11] = ID_disp[1];
                    L2[12] = ID_disp[2];
                    L2[13] = ID_disp[3];
                    L2[14] = mensaje[0];
                    return L2;


                default:
                    byte[] L3 = new byte[14 + mensaje.Length];
                    return L3;

            }

        }
        
    }
}
