/*
 * Sends each XML file named on the command line to the platform as one record through
 * Comunicacion_Api.Fn_Conexion and prints each result. At the first result carrying the error
 * prefix it calls BlockAttempts with true, prints the message and stops; a run without one calls
 * BlockAttempts with false.
 */
using Comunicacion_API;
using System;
using System.IO;
using System.Text;

namespace RecurringPayment
{
    static class Program
    {
        //****************************************************************
        //* Inicio: cada archivo XML es un registro enviado a la plataforma
        //****************************************************************
        static void Main(string[] args)
        {
            // No byte order mark, so output starts directly with the record text.
            Console.OutputEncoding = new UTF8Encoding(false);
            if (args.Length < 5)
            {
                Console.WriteLine("Uso: RecurringPayment.exe <nombre certificado> <clave comercio> <clave api> <url> <archivo.xml> [<archivo.xml> ...]");
                return;
            }

            string str_error = string.Empty;
            // Records are numbered from 1 and read args from index 4 on: with six args, records 1
            // and 2 read args[4] and args[5].
            for (int int_registro = 1; int_registro <= args.Length - 4; int_registro++)
            {
                string str_archivo = args[int_registro + 3];
                string str_registro = Path.GetFileNameWithoutExtension(str_archivo);
                string str_resultado = Comunicacion_Api.Fn_Conexion(args[0], args[1], args[2], File.ReadAllText(str_archivo), args[3],
                                                                    int_registro, str_registro);
                Console.WriteLine(str_resultado);
                // The prefix is built from this record's number and file name, so only this
                // record's error result matches.
                if (str_resultado.StartsWith(int_registro + "¥" + str_registro + "¥" + Comunicacion_Api.kstr_pref_error))
                {
                    Comunicacion_Api.BlockAttempts(ref str_error, true);
                    Console.WriteLine(str_error);
                    return;
                }
            }
            // Reached only when no record failed; the tests expect the next lock after such a run
            // to be 1 minute again.
            Comunicacion_Api.BlockAttempts(ref str_error, false);
        }
    }
}
