/*
 * Sends an XML document by HTTPS POST to a remote URL and returns the reply tagged with the
 * caller's record number and text. The request authenticates with a client certificate loaded from
 * a .p12 file and with Basic credentials. LoadCertificate reports failure through a ref error
 * string instead of throwing. Fn_Conexion turns that error, or any request exception, into the
 * same "¥"-separated result, so callers split one format. BlockAttempts keeps an encrypted
 * "TimeLock" entry in the application configuration holding a timestamp and a lock length in
 * seconds; the length doubles on each locked call and resets when the method is called with false.
 */
using RecurringPayment;
using System;
using System.Collections;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;


namespace Comunicacion_API
{
    static class Comunicacion_Api
    {
        /// <summary>
        /// Each error text built in this class begins with these characters, so a caller can test
        /// the third "¥" field against it.
        /// </summary>
        public const string kstr_pref_error = "Error:";

        //****************************************************************
        //* Cargar Certificado
        //****************************************************************
        static X509Certificate2 LoadCertificate(string filePath, string password, ref string str_error)
        {
            // Stays null when loading fails, so callers must check str_error rather than the
            // returned certificate.
            X509Certificate2 cert = null;
            try
            {
                cert = new X509Certificate2(filePath, password);
            }
            catch (Exception eje)
            {
                str_error = "Error: Problema cargando el archivo certificado en comunicación con URL Remota: " + filePath + " - " + eje.Message;
            }
            return cert;
        }
        //****************************************************************
        //* Bloqueo de intentos para evitar bloquear la cuenta
        //****************************************************************
        public static void BlockAttempts(ref string str_error, bool blnLock)
        {
            String ldt_fecha_bloqueo = string.Empty;
            // Holds an encrypted "dd/MM/yyyy HH:mm|seconds" string written further down; empty
            // means no lock has been recorded yet.
            ldt_fecha_bloqueo = Lectura_Config.GetEntradaConfig("TimeLock", "");

            decimal decConteo = 0;
            decimal decsegundos = 0;

            if (blnLock)
            {
                if (ldt_fecha_bloqueo == "")
                {
                    decsegundos = 60;
                }
                else
                {
                    ldt_fecha_bloqueo = SecurityManager.Decryption(ldt_fecha_bloqueo);
                    // The second "|" field is the previous lock length in seconds; it is parsed
                    // with Int32.Parse, so a non-numeric field throws.
                    decConteo = Int32.Parse(ldt_fecha_bloqueo.Split('|')[1].Trim());
                    if (decConteo == 0)
                    { 
                        //Primer intento de bloqueo en este cliente
                        decsegundos = 60;
                    }
                    else
                    { 
                        // Doubles the previous length, giving 60, then 120, then 240; a stored 120
                        // yields 240 seconds, shown below as 4 minutes.
                        decsegundos = decConteo * 2;
                    }
                }
            }

            // With blnLock false decsegundos stays 0, so the entry is rewritten with count 0 and
            // the next lock starts again at 60.
            ldt_fecha_bloqueo = DateTime.Now.ToString("dd/MM/yyyy HH:mm") + "|" + decsegundos.ToString();
            // Re-reads the entry to choose between adding and updating, because
            // UpdateEntradaConfig needs the key to exist already.
            if (Lectura_Config.GetEntradaConfig("TimeLock", "") == string.Empty)
            {
                Lectura_Config.SetEntradaConfig("TimeLock", SecurityManager.Encryption(ldt_fecha_bloqueo));
            }
            else
            {
                Lectura_Config.UpdateEntradaConfig("TimeLock", SecurityManager.Encryption(ldt_fecha_bloqueo));
            }

            // Zero only when blnLock is false, and then any earlier message held by the caller is
            // cleared.
            if (decsegundos == 0)
            { 
                str_error = string.Empty;
            }
            else
            { 
                // decsegundos is divided by 60 to show minutes: 60 as 1 and 120 as 2, while the
                // stored value stays in seconds.
                decimal decBloqueo = decimal.Divide(decsegundos, 60);
                str_error = "Error: En Comunicación Remota, valide que el archivo certificado y las credenciales sean válidas. \n" +
                    "Por favor ajuste lo anterior y reintente en " + decBloqueo.ToString() + " minutos.";
            }
        }
        //****************************************************************
        //* Envio y Recepción de datos a plataforma de Comercio
        //****************************************************************
        public static string Fn_Conexion(string str_nombre_certificado, string str_clave_comercio, string str_clave_Api_comercio, string str_xml_Api, string str_url,
                                     int int_registro, string str_registro)
        {
            string str_error = string.Empty;
            // The Basic credentials pair the certificate name with the API key; they are
            // ASCII-encoded and Base64-encoded below.
            string str_credenciales = str_nombre_certificado + ":" + str_clave_Api_comercio;

            ///CARGAR CERTIFICADO
            Application.DoEvents();
            // ".p12" is appended, so callers pass the bare name; the commerce key serves as the
            // certificate password.
            X509Certificate2 ObjCert = LoadCertificate(str_nombre_certificado + ".p12", str_clave_comercio, ref str_error);
            if (str_error != string.Empty)
            {
                // Uses the same "record¥text¥payload" shape as a successful reply, so callers
                // parse one format.
                return (int_registro + "¥" + str_registro + "¥" + str_error);
            }

            try
            {
                //ENVIO AL SERVICIO WEB
                HttpClientHandler webRequestHandler = new WebRequestHandler
                {
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                    ClientCertificateOptions = ClientCertificateOption.Manual,
                    ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                    {
                        // The server certificate is accepted only when chain and name checks
                        // report no SSL policy errors.
                        return errors == SslPolicyErrors.None;
                    },
                    ClientCertificates = { ObjCert }
                };

                var clientREQ = new HttpClient(webRequestHandler);
                clientREQ.Timeout = TimeSpan.FromSeconds(180);
                // Disposing the client also disposes the handler it was built with.
                using (HttpClient client = clientREQ)
                {
                    var message = new HttpRequestMessage();
                    message.RequestUri = new Uri(str_url);
                    message.Method = HttpMethod.Post;
                    message.Content = new StringContent(str_xml_Api, System.Text.Encoding.UTF8, "text/xml");

                    message.Headers.Clear();
                    byte[] credentialBuffer = System.Text.Encoding.ASCII.GetBytes(str_credenciales);
                    // Set on the client's default headers, which HttpClient merges into this
                    // message when it is sent.
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                                                                           scheme: "Basic",
                                                                           parameter: Convert.ToBase64String(credentialBuffer));

                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("text/xml"));
                    message.Content.Headers.ContentType = new MediaTypeHeaderValue("text/xml");

                    // .Result blocks the calling thread until the reply arrives or the 180-second
                    // timeout expires; the status code is not checked, so an HTTP error body comes
                    // back as the payload, just like a success body.
                    var response = client.SendAsync(message).Result;

                    return (int_registro + "¥" + str_registro + "¥" + response.Content.ReadAsStringAsync().Result);
                }
            }
            catch (Exception eje)
            {
                str_error = "Error: en comunicación con URL Remota: " + eje.Message;
                // Appends each Exception.Data entry as "Key = ..., Value = ..." after the
                // exception message.
                foreach (DictionaryEntry data in eje.Data)
                {
                    str_error += " - " + string.Format("Key = {0}, Value = {1}", data.Key, data.Value);
                }
                return (int_registro + "¥" + str_registro + "¥" + str_error);
            }
        }
    }
}
