using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using UpdateLib;

namespace Enviode1000
{
    public partial class Program
    {
        static string archivo_base_datos = "BaseDatos.bin";

        // Guarda la base de equipos en la carpeta de instalacion
        static void serializo()
        {
            try
            {
                lock (locker1)
                {
                    // FileMode.Create truncates the file. locker1 is held so the dictionary cannot
                    // change while BinaryFormatter walks it.
                    using (FileStream archivo = new FileStream(Folders.getInstallationFolder() + archivo_base_datos, FileMode.Create))
                    {
                        new BinaryFormatter().Serialize(archivo, BaseDatos);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLine("***;", ";Error serializo " + ex.ToString());
            }
        }

        // Carga la base de equipos guardada
        static void deserializo()
        {
            try
            {
                if (!File.Exists(Folders.getInstallationFolder() + archivo_base_datos))
                {
                    WriteLine("***;", ";Sin base de equipos guardada");
                    return;
                }
                lock (locker1)
                {
                    using (FileStream archivo = new FileStream(Folders.getInstallationFolder() + archivo_base_datos, FileMode.Open))
                    {
                        // This replaces the whole base. If the file cannot be read, the error is
                        // logged and the current base is kept.
                        BaseDatos = (Dictionary<int, StateXbee>)new BinaryFormatter().Deserialize(archivo);
                    }
                }
                WriteLine("***;", ";Base de equipos cargada: " + BaseDatos.Count + " equipos");
            }
            catch (Exception ex)
            {
                WriteLine("***;", ";Error deserializo " + ex.ToString());
            }
        }

        // Los primeros cantidad estados pasan a la base, por MAC
        static void Actualizo_base(int cantidad, StateXbee[] estados, bool estabaCaido)
        {
            lock (locker1)
            {
                for (int i = 0; i < cantidad; i++)
                {
                    // A MAC that appears twice keeps the later entry. cantidad must not exceed
                    // estados.Length.
                    BaseDatos[estados[i].MAC] = estados[i];
                }
            }
        }

        // "D" si el ultimo evento guardado del equipo es el mismo y llego hace DeltaT segundos o menos; si no, respuesta.
        // Para entrada, el mensaje que contesta interpretar_modem (ya guardado por actualiza_estado), el veredicto de antes de guardarlo
        static string Evento_duplicado(byte[] evento, string respuesta, string la_Mac)
        {
            StateXbee equipo;
            lock (locker1)
            {
                // la_Mac is parsed as hex, e.g. "1A2B" gives 6699. Text that is not hex throws out
                // of this method.
                if (!BaseDatos.TryGetValue(int.Parse(la_Mac, System.Globalization.NumberStyles.HexNumber), out equipo) || equipo.Last_Data == null)
                {
                    return respuesta;
                }
            }
            // Last_time and the current time are both in minutes, so the gap in seconds is always
            // a multiple of 60. With DeltaT 90, a gap of 0 or 1 minute (0 s or 60 s) counts as a
            // duplicate and 2 minutes (120 s) does not. A negative gap never counts.
            long segundos = (DateTime.Now.Ticks / tiempoXMinu - equipo.Last_time) * 60;   // Last_time en minutos
            // Only the first 9 bytes are compared. If either array is shorter than 9 bytes, the
            // event is never a duplicate.
            for (int i = 0; i < 9; i++)
            {
                if (i >= evento.Length || i >= equipo.Last_Data.Length || evento[i] != equipo.Last_Data[i])
                {
                    return respuesta;
                }
            }
            // This compares references. When the event is the entrada buffer itself, it has
            // already been stored, so the repeated flag decides instead of the time.
            if (evento == entrada)
            {
                return (equipo.repeated == 1) ? "D" : respuesta;
            }
            return (segundos >= 0 && segundos <= DeltaT) ? "D" : respuesta;
        }

        // Cada periodo ms: el equipo sin señal de test hace mas de su Period (minutos) se avisa caido al soft de
        // monitoreo (AFail avisos), hasta MaxFail veces; entonces queda Fail y no se avisa mas
        static void ControlFT(int periodo)
        {
            while (true)
            {
                Thread.Sleep(periodo);
                try
                {
                    long ahora = DateTime.Now.Ticks / tiempoXMinu;
                    List<string> caidos = new List<string>();
                    lock (locker1)
                    {
                        foreach (StateXbee equipo in BaseDatos.Values)
                        {
                            // ahora is in minutes, the same unit as Datelastsig and Period. With
                            // MaxFail 3, a silent unit is reported three times, once per check,
                            // then marked Fail.
                            if (!equipo.Fail && ahora - equipo.Datelastsig > equipo.Period)
                            {
                                equipo.AFail++;
                                caidos.Add(equipo.Acount);
                                if (equipo.AFail >= MaxFail)
                                {
                                    equipo.Fail = true;
                                    equipo.AFail = 0;
                                }
                            }
                        }
                    }
                    // The alarms are sent after locker1 is released, so queueing does not hold up
                    // the other users of the base.
                    foreach (string cuenta_caida in caidos)
                    {
                        FalTRees('E', cuenta_caida);
                    }
                }
                catch (Exception ex)
                {
                    WriteLine("***;", ";Error ControlFT " + ex.ToString());
                }
            }
        }

        // Mensaje de equipo caido (calificador 'E') o de su restauracion ('R') para el soft de monitoreo
        static void FalTRees(char calificador, string cuenta_equipo)
        {
            try
            {
                // Every "A" becomes "0", e.g. "A123" gives "0123".
                string cs = cuenta_equipo.Replace("A", "0");
                char c = (calificador == 'R') ? '3' : '1';  // digito 4 del mensaje: 1 abre, 3 cierra
                if (reemplazar_q)
                {
                    // With reemplazar_q the qualifier letter 'E' or 'R' itself replaces the digit.
                    c = calificador;
                }
                LastQueueResult = agregarAColaMonitoreo("5" + nro_receptora + " 18" + cs + c + msj_caido);
                WriteLine("TX Interno;", ";" + cuenta_equipo + ";" + (calificador == 'R' ? "Equipo restaurado" : "Equipo caido") + ";" + cs + ";");
            }
            catch (Exception ex)
            {
                WriteLine("***;", ";Error FalTRees " + ex.ToString());
            }
        }
    }
}
