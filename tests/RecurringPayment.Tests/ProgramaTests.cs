/*
 * Runs the compiled RecurringPayment.exe under mono as a separate process in a fresh temporary
 * folder and checks its standard output. Programa builds each folder with copies of the
 * executable, its config and two small XML files, a.xml and b.xml. BloqueoTests runs without a
 * certificate to drive the lock. EnvioTests shares one Plataforma fixture, a Python stub serving
 * HTTPS on a free loopback port with certificates made by a shell script, and checks successful
 * and failing sends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace RecurringPayment.Tests
{
    //****************************************************************
    //* Ejecuta el programa compilado como lo haría un usuario
    //****************************************************************
    static class Programa
    {
        /// <summary>
        /// Test output folder; the executable copies and the stubs/ scripts are resolved relative
        /// to it.
        /// </summary>
        public static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;

        // Carpeta nueva con una copia del .exe y su .exe.config: cada prueba empieza sin TimeLock.
        public static string NuevaCarpeta(string str_certificados = null)
        {
            // A unique folder per call keeps runs independent, while runs sharing a folder share
            // its config copy, where the tests read TimeLock.
            string carpeta = Path.Combine(Path.GetTempPath(), "rp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(carpeta);
            foreach (string archivo in new[] { "RecurringPayment.exe", "RecurringPayment.exe.config" })
                File.Copy(Path.Combine(Base, archivo), Path.Combine(carpeta, archivo));
            // Without a certificate the program fails on the first record while loading it, which
            // BloqueoTests relies on.
            if (str_certificados != null)
                File.Copy(Path.Combine(str_certificados, "comercio.p12"), Path.Combine(carpeta, "comercio.p12"));
            File.WriteAllText(Path.Combine(carpeta, "a.xml"), "<pago id=\"a\"/>");
            File.WriteAllText(Path.Combine(carpeta, "b.xml"), "<pago id=\"b\"/>");
            return carpeta;
        }

        public static string Ejecutar(string carpeta, string str_api, string str_url)
        {
            // Certificate name, merchant key, API key, URL and two XML files, so each run sends
            // two records.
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
                // Reading all output before waiting for exit keeps a full pipe buffer from
                // stalling the child.
                string salida = proceso.StandardOutput.ReadToEnd();
                proceso.WaitForExit();
                return salida;
            }
        }

        public static int PuertoLibre()
        {
            // Port 0 lets the OS pick a free port; the listener is stopped so the stub can bind
            // it, or, in RutasDeError, so nothing listens there.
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
            // The first failure locks for 1 minute; the next two runs in the same folder show it
            // doubling to 2 and then 4.
            Assert.EndsWith("reintente en 1 minutos.", salida.TrimEnd());
            Assert.DoesNotContain("2¥b¥", salida);

            Assert.Contains("reintente en 2 minutos.", Programa.Ejecutar(carpeta, "api123", "https://localhost:1/pagos"));
            Assert.Contains("reintente en 4 minutos.", Programa.Ejecutar(carpeta, "api123", "https://localhost:1/pagos"));

            string config = File.ReadAllText(Path.Combine(carpeta, "RecurringPayment.exe.config"));
            int inicio = config.IndexOf("key=\"TimeLock\" value=\"");
            Assert.True(inicio > 0);
            // The stored TimeLock value, from the attribute to the tag end, must contain no '|',
            // which the test name takes as a sign that it is encrypted.
            Assert.DoesNotContain("|", config.Substring(inicio, config.IndexOf("/>", inicio) - inicio));
        }
    }

    //****************************************************************
    //* Plataforma de prueba (stubs/) con sus certificados, en un puerto libre
    //****************************************************************
    public class Plataforma : IDisposable
    {
        public readonly string Certificados = Path.Combine(Path.GetTempPath(), "rp-certs-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        readonly Process proceso;

        public Plataforma()
        {
            // Generates the certificates into a unique folder, using the same merchant name and
            // key that Ejecutar sends.
            Programa.Correr(Programa.Base, "bash", "stubs/make-certs.sh " + Certificados + " comercio clave123");
            int puerto = Programa.PuertoLibre();
            proceso = Process.Start(new ProcessStartInfo("python3", "stubs/plataforma.py " + puerto + " " + Certificados + " comercio api123")
            {
                WorkingDirectory = Programa.Base,
                UseShellExecute = false
            });
            Url = "https://localhost:" + puerto + "/pagos";
            // Polls the port up to 100 times at 100 ms, about 10 seconds, until the stub accepts a
            // connection; if it never does, the loop just ends.
            for (int intento = 0; intento < 100; intento++)
            {
                try { new TcpClient("127.0.0.1", puerto).Close(); break; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        public void Dispose()
        {
            // Stops the stub once the fixture is disposed after the class's tests.
            proceso.Kill();
        }
    }

    public class EnvioTests : IClassFixture<Plataforma>
    {
        readonly Plataforma plataforma;

        public EnvioTests(Plataforma plataforma)
        {
            this.plataforma = plataforma;
        }

        [Fact]
        public void CadaArchivoEsUnRegistroConLaRespuestaDeLaPlataforma()
        {
            string salida = Programa.Ejecutar(Programa.NuevaCarpeta(plataforma.Certificados), "api123", plataforma.Url);
            // The stub wraps each posted XML in a respuesta element carrying the merchant name,
            // and each record gets its own result.
            Assert.Contains("1¥a¥<respuesta comercio=\"comercio\"><pago id=\"a\"/></respuesta>", salida);
            Assert.Contains("2¥b¥<respuesta comercio=\"comercio\"><pago id=\"b\"/></respuesta>", salida);
            Assert.DoesNotContain("reintente", salida);
        }

        [Fact]
        public void RutasDeError()
        {
            string carpeta = Programa.NuevaCarpeta(plataforma.Certificados);
            string url_cerrada = "https://localhost:" + Programa.PuertoLibre() + "/pagos";

            // Credenciales rechazadas: el cuerpo del 401 es el resultado y no hay bloqueo.
            string salida = Programa.Ejecutar(carpeta, "otra", plataforma.Url);
            Assert.Contains("1¥a¥<error>", salida);
            Assert.Contains("2¥b¥<error>", salida);
            Assert.DoesNotContain("reintente", salida);

            // Puerto cerrado: error de comunicación, bloqueo y nada más se envía.
            salida = Programa.Ejecutar(carpeta, "api123", url_cerrada);
            // Nothing listens on url_cerrada, so the first record cannot connect and the run stops
            // before b.
            Assert.Contains("1¥a¥Error: en comunicación con URL Remota", salida);
            Assert.Contains("reintente en 1 minutos.", salida);
            Assert.DoesNotContain("2¥b¥", salida);

            // Un envío sin errores reinicia la espera: el siguiente bloqueo vuelve a 1 minuto.
            Programa.Ejecutar(carpeta, "api123", plataforma.Url);
            // Only the clean run above separates this failure from the earlier one, so 1 minute
            // rather than 2 shows the reset.
            Assert.Contains("reintente en 1 minutos.", Programa.Ejecutar(carpeta, "api123", url_cerrada));
        }
    }
}
