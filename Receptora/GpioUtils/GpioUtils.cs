namespace GpioUtils
{
    /// <summary>
    /// Constantes empleadas para seleccionar las entradas digitales de la placa de expansión.
    ///
    /// </summary>
    public enum IPINS
    {
        ACTIVAR = 0// No utilizado
    };

    /// <summary>
    /// salidas digitales
    /// </summary>
    public enum OPINS // Constantes empleadas para seleccionar las salidas digitales de la placa de expansión.
    {
        /// <summary>
        /// Values 0 to 8 select the board's digital outputs; where a trailing comment names a LED,
        /// it may differ from the member name.
        /// </summary>
        CONEXION_MELLETRA = 0,// Led de Conexión a la Domótica. 
        INTERNET = 1,
        LAN = 2,
        MENSAJE_ERRONEO = 3, // LED_ERROR
        ACK_ERROR = 4,//LED_TX
        HEART_BEAT = 5,//LED_RX
        DEMORA_ACK = 6,// No utilizado
        WATCHDOG = 7,// No utilizado
        BUZZER = 8,// Emite un pitido cada vez que se recibe o transmite un paquete.   
    }
}
