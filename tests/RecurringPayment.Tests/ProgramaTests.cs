using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace RecurringPayment.Tests
{
    //****************************************************************
    //* Ejecuta el programa compilado como lo haría un usuario
    //****************************************************************
    static class Programa
    {
        public static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;

        // Carpeta nueva con una copia del .exe y su .exe.config: cada prueba empieza sin TimeLock.
        public static string NuevaCarpeta(string str_certificados = null)
        {
            string carpeta = Path.Combine(Path.GetTempPath(), "rp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(carpeta);
            foreach (string archivo in new[] { "RecurringPayment.exe", "RecurringPayment.exe.config" })
                File.Copy(Path.Combine(Base, archivo), Path.Combine(carpeta, archivo));
            if (str_certificados != null)
                File.Copy(Path.Combine(str_certificados, "comercio.p12"), Path.Combine(carpeta, "comercio.p12"));
            File.WriteAllText(Path.Combine(carpeta, "a.xml"), "<pago id=\"a\"/>");
            File.WriteAllText(Path.Combine(carpeta, "b.xml"), "<pago id=\"b\"/>");
            return carpeta;
        }

        public static string Ejecutar(string carpeta, string str_api, string str_url)
        {
            return Correr(carpeta, "mono", "RecurringPayment.exe comercio clave123 " + str_api + " " + str_url + " a.xml b.xml");
        }

        public static string Correr(string carpeta, string programa, string argumentos)
        {
            var info = new ProcessStartInfo(programa, argumentos)
            {
                WorkingDirectory = carpeta,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            using (Process proceso = Process.Start(info))
            {
                string salida = proceso.StandardOutput.ReadToEnd();
                proceso.WaitForExit();
                return salida;
            }
        }

        public static int PuertoLibre()
        {
            var escucha = new TcpListener(IPAddress.Loopback, 0);
            escucha.Start();
            int puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
            escucha.Stop();
            return puerto;
        }
    }

    public class BloqueoTests
    {
        [Fact]
        public void CadaFalloBloqueaElDobleDeMinutosYGuardaTimeLockCifrado()
        {
            string carpeta = Programa.NuevaCarpeta();

            string salida = Programa.Ejecutar(carpeta, "api123", "https://localhost:1/pagos");
            Assert.Contains("1¥a¥Error: Problema cargando el archivo certificado", salida);
            Assert.EndsWith("reintente en 1 minutos.", salida.TrimEnd());
            Assert.DoesNotContain("2¥b¥", salida);

            Assert.Contains("reintente en 2 minutos.", Programa.Ejecutar(carpeta, "api123", "https://localhost:1/pagos"));
            Assert.Contains("reintente en 4 minutos.", Programa.Ejecutar(carpeta, "api123", "https://localhost:1/pagos"));

            string config = File.ReadAllText(Path.Combine(carpeta, "RecurringPayment.exe.config"));
            int inicio = config.IndexOf("key=\"TimeLock\" value=\"");
            Assert.True(inicio > 0);
            Assert.DoesNotContain("|", config.Substring(inicio, config.IndexOf("/>", inicio) - inicio));
        }
    }
}
