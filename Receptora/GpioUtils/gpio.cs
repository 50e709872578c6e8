/*
 * Drives the board's GPIO lines through the Linux sysfs interface. isbeagle reads the on-board
 * EEPROM to tell a Black board from a White one and reports the result to Program. GetPINCode and
 * GetPINCodeI then turn logical pins into kernel GPIO numbers according to Program.isbeagleString.
 * InitPins must run once before Write: it exports each pin, sets its direction and keeps an open
 * writer on every output value file in pins_files, which Write looks up by pin number. On a board
 * not reported as Black it also sets pin multiplexing; on a Black one it loads device-tree
 * overlays.
 */
using System; 
using System.Collections.Generic; 
using System.IO; 
using Enviode1000;

namespace GpioUtils
{
    public class gpio
    {
         /// <summary>
         /// Keyed by kernel GPIO number. Filled by prepareLinux and read by Write; a pin whose
         /// setup failed has no entry.
         /// </summary>
         private static Dictionary<int, StreamWriter> pins_files = new Dictionary<int, StreamWriter>();

        public gpio() //constructor
        {
        }

        /// <summary>
        /// The table is chosen by the board string, which is re-read on each call. For a board
        /// reported as neither "Black" nor "White", and for any unlisted pin, the result is 0; that
        /// number has no entry in pins_files, so Write ignores it. MENSAJE_ERRONEO, ACK_ERROR,
        /// HEART_BEAT and WATCHDOG map to the same numbers on both boards.
        /// </summary>
        public static Int32 GetPINCode(OPINS pin)
        {
            if(Program.isbeagleString()=="Black"){
            switch (pin)
            {
                case OPINS.CONEXION_MELLETRA:
                    return 80;
                case OPINS.INTERNET:
                    return 11;
                case OPINS.LAN:
                    return 10;
                case OPINS.MENSAJE_ERRONEO:
                    return 61;
                case OPINS.ACK_ERROR:
                    return 89;
                case OPINS.HEART_BEAT:
                    return 88;

                case OPINS.DEMORA_ACK:
                    return 48;
                case OPINS.WATCHDOG:
                    return 86;
                case OPINS.BUZZER:
                    return 81;


                default:
                    return 0;
            }
                }else if(Program.isbeagleString()=="White"){
                switch (pin)
            {
                case OPINS.CONEXION_MELLETRA:
                    return 33;
                case OPINS.INTERNET:
                    return 37;
                case OPINS.LAN:
                    return 62;
                case OPINS.MENSAJE_ERRONEO:
                    return 61;
                case OPINS.ACK_ERROR:
                    return 89;
                case OPINS.HEART_BEAT:
                    return 88;

                case OPINS.DEMORA_ACK:
                    return 32;
                case OPINS.WATCHDOG:
                    return 86;
                case OPINS.BUZZER:
                    return 36;


                default:
                    return 0;
            }
                
            }
            return 0;
        }


        /// <summary>
        /// Only ACTIVAR is mapped, to 87 on both boards; other pins or an unknown board give 0.
        /// </summary>
        public static Int32 GetPINCodeI(IPINS pin)
        {
             if(Program.isbeagleString()=="Black"){
            switch (pin)
            {


                case IPINS.ACTIVAR:
                    return 87;
                
                default:
                    return 0;
            }
                }else if(Program.isbeagleString()=="White"){
                switch (pin)
            {


                case IPINS.ACTIVAR:
                    return 87;
                
                default:
                    return 0;
            }
                
            }
            return 0;
        }

        /// <summary>
        /// Takes the third space-separated word of /proc/version, cuts it at the first '-' and
        /// splits the rest on '.'. For a release word of 3.2.0-4-amd64 the result is {"3", "2",
        /// "0"}. A version text with fewer than three words throws IndexOutOfRangeException.
        /// </summary>
        public static string[] Version_linux()
        {
            string[] texto;

            // /proc/version Linux version 3.2.0-4-amd64 (debian-kernel@lists.debian.org) (gcc version 4.6.3 (Debian 4.6.3-14) ) #1 SMP Debian 3.2.41-2
            string[] texto1;
            texto1=File.ReadAllText("/proc/version").Split(' ');
            texto=texto1[2].Split('-');
            texto1=texto[0].Split('.');
            return texto1;
        }
        
        /// <summary>
        /// Checks the EEPROM on I2C bus 0 first and looks for "BBBK". Bus 1 and its "BB0" marker
        /// are checked only when the bus-0 device directory is missing, so a bus-0 EEPROM without
        /// the marker yields "none". The result is passed to Program.actualization before it is
        /// returned, and a failed EEPROM read throws to the caller.
        /// </summary>
        public static string isbeagle()
        {
            bool x = false;
            string beaglestring = "none";
            x=Folder_exist("/sys/bus/i2c/drivers/at24/0-0050/");
            if (x == true)
            {
                string z=File.ReadAllText("/sys/bus/i2c/drivers/at24/0-0050/eeprom");
                if (z.Contains("BBBK"))
                {
                    beaglestring="Black";
                }
            }
            else
            {
                x=Folder_exist("/sys/bus/i2c/drivers/at24/1-0050/");
                if (x == true)
                {
                    string z2 = File.ReadAllText("/sys/bus/i2c/drivers/at24/1-0050/eeprom");
                    if (z2.Contains("BB0"))
                    {
                        beaglestring="White";
                    }
                }
            }
            Program.actualization(beaglestring);
            return beaglestring;
        }

        /// <summary>
        /// Returns DirectoryInfo.Exists, so a missing path, or a path that names a file, gives
        /// false. An exception raised while checking is logged and also gives false.
        /// </summary>
        public static bool Folder_exist(string directorio1)
        {
            bool existe = false;
            DirectoryInfo Dir = new DirectoryInfo(directorio1); 
            try
            {
                
                if (Dir.Exists)
                {
                     existe=true;
                     return existe; 
                }
                else
                {
                     existe=false;
                     return existe; 
                }
            }
            catch (Exception ex)
            {
                Program.WriteLine("***;", ";Falla en Existe_carpeta: " + ex.ToString());
            }
            return existe;
        }

        /// <summary>
        /// Writes "1" or "0" and flushes at once so the kernel sees the level immediately. Nothing
        /// is written until InitPins has opened the pin's value file.
        /// </summary>
        public static void Write(OPINS pin, bool state)
        {

            int pinCode = gpio.GetPINCode (pin);
            StreamWriter pinFile;
            if (pins_files.TryGetValue(pinCode, out pinFile)) // un pin sin codigo o que no se pudo preparar no se escribe
            {
                pinFile.WriteLine(state ? "1" : "0");
                pinFile.Flush();
            }
        }

        /// <summary>
        /// Must run before any Write. Calling it again makes pins_files.Add throw for every pin
        /// already present; that is logged as a failed pin, and the first writer stays in place.
        /// </summary>
        public static void InitPins() 
        {
            prepareLinux();
        }

      	/// <summary>
      	/// The default list holds the White numbers in the same order as the OPINS cases. Only a
      	/// "Black" board swaps in its own codes, so an unknown board is set up with the White
      	/// numbers.
      	/// </summary>
      	private static int[] GetEnumPinsO()
      	{
            int[] pins = { 33, 37, 62, 61, 89, 88, 32, 86, 36 };
            if(Program.isbeagleString()=="Black"){
                int[] pins1 = { 
                GetPINCode(OPINS.CONEXION_MELLETRA), 
                GetPINCode(OPINS.INTERNET),
                GetPINCode(OPINS.LAN),
                GetPINCode(OPINS.MENSAJE_ERRONEO),
                GetPINCode(OPINS.ACK_ERROR), 
                GetPINCode(OPINS.HEART_BEAT),
                GetPINCode(OPINS.DEMORA_ACK),
                GetPINCode(OPINS.WATCHDOG),
                GetPINCode(OPINS.BUZZER)
                };
                pins=pins1;

            }
       		return pins;
      	}

        /// <summary>
        /// Fixed to 87, the ACTIVAR number on both boards.
        /// </summary>
        private static int[] GetEnumPinsI()
        {
            int[] pins = { 87 };
            return pins;
        }

        /// <summary>
        /// Outputs are handled first, then inputs, then board-specific setup. Each pin has its own
        /// try, so one failing pin does not stop the others.
        /// </summary>
        private static void prepareLinux()
        {
            System.Collections.Generic.List<int> pinsExportados = new System.Collections.Generic.List<int>();
   
            foreach (Int32 pin in gpio.GetEnumPinsO())
            {
                try
                {
                   // A pin that is already exported keeps its current direction and only gets its
                   // value file opened.
                   if (!Folder_exist("/sys/class/gpio/gpio" + pin.ToString()))
                    {
                        // An export failure is logged, but the direction write is still attempted.
                        // If that also fails, the outer catch skips opening the writer, so the pin
                        // gets no entry in pins_files.
                        try
                        {
                        File.WriteAllText("/sys/class/gpio/export", pin.ToString());
                        }
                        catch
                        {
                            Program.WriteLine("***;", ";Pin export: " + pin.ToString() + " failed!");
                        } 
                   
                        File.WriteAllText("/sys/class/gpio/gpio" + pin.ToString() + "/direction", "out");
                        Program.WriteLine("***;", ";Se cargo gpio" + pin.ToString());
                  
                    }
                    var pinFile = new StreamWriter("/sys/class/gpio/gpio" + pin.ToString() + "/value");
                    pins_files.Add(pin, pinFile);
                    // Recorded so the input loop does not export the same number again.
                    pinsExportados.Add(pin);
    
                }
                catch
                {
                    Program.WriteLine("***;", ";Pin: " + pin.ToString() + " failed!");
                }
            }
            foreach (Int32 pin in gpio.GetEnumPinsI())
            {
                try
                {
                   if (!Folder_exist("/sys/class/gpio/gpio" + pin.ToString()))
                    {
                       // Export is skipped for a number already handled as an output; its
                       // direction is still set to "in".
                       if (!pinsExportados.Contains(pin)){
                        try
                        {
                            File.WriteAllText("/sys/class/gpio/export", pin.ToString());
                        }
                        catch
                        {
                            Program.WriteLine("***;", ";Pin export: " + pin.ToString()+ " failed!");
                        } 
                       }
                        // Inputs get no writer, and this class does not read their values.
                        File.WriteAllText("/sys/class/gpio/gpio" + pin.ToString() + "/direction", "in");
                     
                        
                    }
                    
                }
                catch
                {
                    Program.WriteLine("***;", ";Pin: " + pin.ToString() + " failed!");
                }
            }
            // Any board not reported as "Black", including "none", takes the omap_mux branch.
            if(Program.isbeagleString()!="Black"){
            // All mux writes share one try, so the first failing write skips every later one.
            try
            {
                File.WriteAllText("/sys/kernel/debug/omap_mux/gpmc_ad1", "7");
                File.WriteAllText("/sys/kernel/debug/omap_mux/gpmc_wait0", "26");
                File.WriteAllText("/sys/kernel/debug/omap_mux/gpmc_wpn", "6");
                File.WriteAllText("/sys/kernel/debug/omap_mux/lcd_data13", "6");
                File.WriteAllText("/sys/kernel/debug/omap_mux/lcd_data15", "6");
                File.WriteAllText("/sys/kernel/debug/omap_mux/lcd_data8", "6");
                File.WriteAllText("/sys/kernel/debug/omap_mux/lcd_data9", "26");

                File.WriteAllText("/sys/kernel/debug/omap_mux/spi0_d0", "1");
                File.WriteAllText("/sys/kernel/debug/omap_mux/spi0_sclk", "31"); 

                 File.WriteAllText("/sys/kernel/debug/omap_mux/gpmc_ad0", "7");
                 File.WriteAllText("/sys/kernel/debug/omap_mux/gpmc_csn1", "7");
                 File.WriteAllText("/sys/kernel/debug/omap_mux/gpmc_ad4", "7");
                 File.WriteAllText("/sys/kernel/debug/omap_mux/gpmc_ad5", "7");
                 File.WriteAllText("/sys/kernel/debug/omap_mux/gpmc_ad1", "7");
                 File.WriteAllText("/sys/kernel/debug/omap_mux/gpmc_csn0", "7");
                 File.WriteAllText("/sys/kernel/debug/omap_mux/lcd_vsync", "7");
                 File.WriteAllText("/sys/kernel/debug/omap_mux/lcd_pclk", "7");
                 File.WriteAllText("/sys/kernel/debug/omap_mux/lcd_hsync", "37");
                 File.WriteAllText("/sys/kernel/debug/omap_mux/lcd_ac_bias_en", "7");
            }
            catch (System.Exception ex)
            {
                Program.WriteLine("***;", ";Failed writing text: " + ex.Message);
            }}else{//black
                try
                {
                    // The cape manager may sit under bone_capemgr.8 or bone_capemgr.9, and each
                    // directory that exists is handled on its own.
                    if (Folder_exist("/sys/devices/bone_capemgr.8"))
                    {
                        // The slots list is read once before loading, so each overlay name is
                        // written only if it was absent from that first reading.
                        string slotsinfo = File.ReadAllText("/sys/devices/bone_capemgr.8/slots");
                        Program.WriteLine("***;", ";cargando capa 8");
                        if (!slotsinfo.Contains("BB-XBEE")){
                             File.WriteAllText("/sys/devices/bone_capemgr.8/slots", "BB-XBEE");
                             Program.WriteLine("***;", ";se cargo capa BB-XBEE ");
                        }else{
                            Program.WriteLine("***;", ";capa BB-XBEE ya cargada " );
                        }
                        if (!slotsinfo.Contains("BB-RS232MON")){
                             File.WriteAllText("/sys/devices/bone_capemgr.8/slots", "BB-RS232MON");
                             Program.WriteLine("***;", ";se cargo capa BB-RS232MON");
                        }else{
                            Program.WriteLine("***;", ";capa BB-RS232MON ya cargada " );
                        }
                        if (!slotsinfo.Contains("BB-GPIOS")){
                            File.WriteAllText("/sys/devices/bone_capemgr.8/slots", "BB-GPIOS");
                            Program.WriteLine("***;", ";se cargo capa BB-GPIOS");
                        }else{
                            Program.WriteLine("***;", ";capa BB-GPIOS ya cargada " );
                        }
                        
                        Program.WriteLine("***;", ";finalizo carga capa 8");
                    }
                    // Loads the same three overlays as for bone_capemgr.8; if both directories
                    // exist, both are loaded.
                    if (Folder_exist("/sys/devices/bone_capemgr.9"))
                    {
                        string slotsinfo = File.ReadAllText("/sys/devices/bone_capemgr.9/slots");
                        Program.WriteLine("***;", ";cargando capa 9");
                        if (!slotsinfo.Contains("BB-XBEE")){
                             File.WriteAllText("/sys/devices/bone_capemgr.9/slots", "BB-XBEE");
                             Program.WriteLine("***;", ";se cargo capa BB-XBEE ");
                        }else{
                            Program.WriteLine("***;", ";capa BB-XBEE ya cargada " );
                        }
                        if (!slotsinfo.Contains("BB-RS232MON")){
                             File.WriteAllText("/sys/devices/bone_capemgr.9/slots", "BB-RS232MON");
                             Program.WriteLine("***;", ";se cargo capa BB-RS232MON");
                        }else{
                            Program.WriteLine("***;", ";capa BB-RS232MON ya cargada " );
                        }
                        if (!slotsinfo.Contains("BB-GPIOS")){
                            File.WriteAllText("/sys/devices/bone_capemgr.9/slots", "BB-GPIOS");
                            Program.WriteLine("***;", ";se cargo capa BB-GPIOS");
                        }else{
                            Program.WriteLine("***;", ";capa BB-GPIOS ya cargada " );
                        }
                        Program.WriteLine("***;", ";finalizo carga capa 9");
                    }
                }
                
                catch (Exception ex)
                {
                    Program.WriteLine("***;", ";Error cargando capa " + ex.ToString());
                }
            }
        }

    }
}
