/*
 * Acts as a native messaging host. It reads one JSON message with a length prefix from standard
 * input, puts the caller's extension origin in front of it as an "_origen" key, and sends it as
 * one line over a local named pipe. The reply line from the pipe goes back with the same 4-byte
 * prefix through Escribir. The pipe name, the program and its arguments come from a JSON file
 * beside the executable, read with Valor. If the pipe does not connect within 1500 ms, it tries to
 * start the program and answers "abriendo_programa".
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.RegularExpressions;

internal static class FixarrMensajero
{
    /// <summary>
    /// Upper bound on the incoming length: 40 MiB, or 41,943,040 bytes. Larger or non-positive
    /// prefixes are rejected before the data buffer is allocated.
    /// </summary>
    private const int Maximo = 40 * 1024 * 1024;

    private static int Main(string[] args)
    {
        Stream entrada = Console.OpenStandardInput();
        Stream salida = Console.OpenStandardOutput();

        try {
            byte[] cabecera = Leer(entrada, 4);
            if (cabecera == null) return 1;
            // BitConverter reads the prefix in the machine's byte order, which matches the way
            // Escribir writes it.
            int longitud = BitConverter.ToInt32(cabecera, 0);
            if (longitud <= 0 || longitud > Maximo) {
                Escribir(salida, "{\"ok\":false,\"error\":\"demasiado_grande\"}");
                return 1;
            }
            byte[] datos = Leer(entrada, longitud);
            if (datos == null) return 1;

            string origen = "";
            foreach (string arg in args) {
                // Only arguments shaped like an extension origin (32 letters a–p) are kept. The
                // last match wins, and with no match the origin stays empty.
                if (Regex.IsMatch(arg, "^chrome-extension://[a-p]{32}/?$")) origen = arg;
            }

            // Configuracion: tuberia y programa a abrir, junto al ejecutable.
            string ruta = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fixarr-mensajero.json");
            string conf = File.ReadAllText(ruta, Encoding.UTF8);
            string tuberia = Valor(conf, "tuberia");
            string programa = Valor(conf, "programa");
            string argumentos = Valor(conf, "argumentos");

            // Inyectar el origen verificado de Chrome en el pedido.
            string pedido = Encoding.UTF8.GetString(datos).Trim();
            // Rejecting a top-level "_origen" key keeps the sender from supplying a second origin
            // next to the injected one.
            if (!pedido.StartsWith("{") || TieneClave(pedido, "_origen")) {
                Escribir(salida, "{\"ok\":false,\"error\":\"mal_formado\"}");
                return 1;
            }
            // Fuera de las cadenas JSON los saltos de linea son solo espacio; la tuberia usa una linea por pedido.
            pedido = pedido.Replace('\r', ' ').Replace('\n', ' ');
            string cuerpo = pedido.Substring(1).TrimStart();
            // Example with origin O: "{}" gives cuerpo "}" and the result {"_origen":"O"}. {"a":1}
            // gets a comma and becomes {"_origen":"O","a":1}.
            string conOrigen = "{\"_origen\":\"" + origen + "\"" + (cuerpo.StartsWith("}") ? "" : ",") + cuerpo;

            using (NamedPipeClientStream tubo = new NamedPipeClientStream(".", tuberia, PipeDirection.InOut)) {
                try {
                    tubo.Connect(1500);
                } catch {
                    // Fixarr no esta abierto: abrirlo y devolver un error legible.
                    try {
                        if (programa.Length > 0) {
                            System.Diagnostics.ProcessStartInfo psi =
                                new System.Diagnostics.ProcessStartInfo(programa, argumentos);
                            psi.UseShellExecute = true;
                            System.Diagnostics.Process.Start(psi);
                        }
                    } catch { }
                    Escribir(salida, "{\"ok\":false,\"error\":\"abriendo_programa\"}");
                    return 0;
                }
                byte[] linea = Encoding.UTF8.GetBytes(conOrigen + "\n");
                tubo.Write(linea, 0, linea.Length);
                tubo.Flush();
                MemoryStream respuesta = new MemoryStream();
                int c;
                while ((c = tubo.ReadByte()) != -1 && c != 10) respuesta.WriteByte((byte)c);
                string contestacion = Encoding.UTF8.GetString(respuesta.ToArray()).Trim();
                Escribir(salida, contestacion.StartsWith("{") ? contestacion : "{\"ok\":false,\"error\":\"sin_respuesta\"}");
            }
        } catch {
            Escribir(salida, "{\"ok\":false,\"error\":\"fallo\"}");
        }
        return 0;
    }

    /// <summary>
    /// Loops because Read may return fewer bytes than asked for. Returns null if the stream ends
    /// early, so callers treat a short read as failure.
    /// </summary>
    private static byte[] Leer(Stream s, int n)
    {
        byte[] buf = new byte[n];
        int pos = 0;
        while (pos < n) {
            int l = s.Read(buf, pos, n - pos);
            if (l <= 0) return null;
            pos += l;
        }
        return buf;
    }

    private static void Escribir(Stream s, string json)
    {
        byte[] b = Encoding.UTF8.GetBytes(json);
        // The prefix is the UTF-8 byte count, not the character count.
        s.Write(BitConverter.GetBytes(b.Length), 0, 4);
        s.Write(b, 0, b.Length);
        s.Flush();
    }

    private static bool TieneClave(string json, string clave)
    {
        // Tracks nesting depth so that only keys of the outermost object (depth 1) are compared.
        int prof = 0;
        for (int i = 0; i < json.Length; i++) {
            char ch = json[i];
            if (ch == '"') {
                int ini = i + 1;
                // Scans to the closing quote and skips the character after each backslash, so
                // escaped quotes do not end the string.
                for (i = ini; i < json.Length && json[i] != '"'; i++) if (json[i] == '\\') i++;
                if (prof == 1) {
                    int j = i + 1;
                    while (j < json.Length && char.IsWhiteSpace(json[j])) j++;
                    if (j < json.Length && json[j] == ':') {
                        string k = json.Substring(ini, Math.Min(i, json.Length) - ini);
                        // A key that Regex.Unescape cannot decode also counts as a match.
                        try { if (Regex.Unescape(k) == clave) return true; } catch (ArgumentException) { return true; }
                    }
                }
            } else if (ch == '{' || ch == '[') prof++;
            else if (ch == '}' || ch == ']') prof--;
        }
        return false;
    }

    private static string Valor(string json, string clave)
    {
        // Takes the first "clave": "..." pair with a string value anywhere in the text. Returns ""
        // when there is none.
        Match m = Regex.Match(json, "\"" + clave + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
        return m.Success ? Regex.Unescape(m.Groups[1].Value) : "";
    }
}
