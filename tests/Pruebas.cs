/*
 * Tests the built FixarrMensajero host end to end: each test copies the host into its own
 * temporary folder, writes a fixarr-mensajero.json config there, runs it with an origin argument
 * and feeds it a length-prefixed request on standard input. Correr does the run and returns the
 * exit code with the decoded reply. When a reply is wanted, it also serves the configured pipe in
 * place of Fixarr. Each test then checks the exit code, the reply and the line forwarded to the
 * pipe, which Correr leaves in linea.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class Pruebas : IDisposable
{
    private const string Origen = "chrome-extension://abcdefghijklmnopabcdefghijklmnop/";
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, and Dispose
    /// removes it.
    /// </summary>
    private readonly string carpeta = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// A fresh pipe name per instance keeps tests that run in parallel from reaching each other's
    /// server.
    /// </summary>
    private readonly string tuberia = "fixarr-prueba-" + Guid.NewGuid().ToString("N");
    private string linea;

    public void Dispose()
    {
        Directory.Delete(carpeta, true);
    }

    private string Configuracion(string programa)
    {
        // argumentos names a file "abierto" in the test folder, so running touch as the program
        // leaves a mark the tests can look for.
        return "{\"tuberia\":\"" + tuberia + "\",\"programa\":\"" + programa + "\",\"argumentos\":\"" + carpeta + "/abierto\"}";
    }

    // Runs the built host from its own folder as Chrome does, writing the length prefix and the
    // request; when contestacion is given, the test serves the pipe as Fixarr would and keeps
    // the line the host sent in linea.
    private (int, string) Correr(int longitud, string pedido, string conf, string origen = Origen, string contestacion = null)
    {
        foreach (string f in Directory.GetFiles(AppContext.BaseDirectory, "FixarrMensajero*")) {
            File.Copy(f, Path.Combine(carpeta, Path.GetFileName(f)));
        }
        if (conf != null) File.WriteAllText(Path.Combine(carpeta, "fixarr-mensajero.json"), conf);
        Task<string> fixarr = Task.FromResult<string>(null);
        if (contestacion != null) {
            // The server is created before the host starts, so the pipe already exists when the
            // host tries to connect.
            NamedPipeServerStream tubo = new NamedPipeServerStream(tuberia, PipeDirection.InOut);
            fixarr = Task.Run(() => {
                using (tubo) {
                    tubo.WaitForConnection();
                    string recibida = new StreamReader(tubo).ReadLine();
                    byte[] b = Encoding.UTF8.GetBytes(contestacion + "\n");
                    tubo.Write(b, 0, b.Length);
                    return recibida;
                }
            });
        }
        ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(carpeta, "FixarrMensajero"), new[] { origen });
        psi.RedirectStandardInput = true;
        psi.RedirectStandardOutput = true;
        using (Process p = Process.Start(psi)) {
            // The four length bytes use BitConverter's machine byte order and can differ from the
            // real body size on purpose.
            p.StandardInput.BaseStream.Write(BitConverter.GetBytes(longitud), 0, 4);
            p.StandardInput.Write(pedido);
            // Closing the input is how the host sees the end of a request that is shorter than its
            // stated length.
            p.StandardInput.Close();
            MemoryStream salida = new MemoryStream();
            // Standard output is read to its end before WaitForExit, so a host blocked on a full
            // output pipe cannot stall the test.
            p.StandardOutput.BaseStream.CopyTo(salida);
            p.WaitForExit();
            linea = fixarr.Wait(5000) ? fixarr.Result : null;
            byte[] r = salida.ToArray();
            if (r.Length == 0) return (p.ExitCode, null);
            // Each reply must start with its own byte count, for example 11 for {"ok":true}.
            Assert.Equal(r.Length - 4, BitConverter.ToInt32(r, 0));
            return (p.ExitCode, Encoding.UTF8.GetString(r, 4, r.Length - 4));
        }
    }

    [Theory]
    [InlineData("{\"a\":1,\r\n \"b\":{\"_origen\":\"x\"}}", Origen, "{\"ok\":true}",
        "{\"_origen\":\"" + Origen + "\",\"a\":1,   \"b\":{\"_origen\":\"x\"}}", "{\"ok\":true}")]
    [InlineData("{ }", Origen, "{\"ok\":true}", "{\"_origen\":\"" + Origen + "\"}", "{\"ok\":true}")]
    [InlineData("{\"a\":1}", "https://example.com/", "{\"ok\":true}", "{\"_origen\":\"\",\"a\":1}", "{\"ok\":true}")]
    [InlineData("{}", Origen, "hola", "{\"_origen\":\"" + Origen + "\"}", "{\"ok\":false,\"error\":\"sin_respuesta\"}")]
    public void ReenviaElPedidoConSuOrigenYDevuelveLaRespuesta(string pedido, string origen, string contestacion, string esperada, string respuesta)
    {
        // The prefix counts UTF-8 bytes, so the CR and LF in the first case each add one byte.
        int longitud = Encoding.UTF8.GetByteCount(pedido);
        Assert.Equal((0, respuesta), Correr(longitud, pedido, Configuracion(""), origen, contestacion));
        Assert.Equal(esperada, linea);
    }

    [Theory]
    [InlineData("touch", true)]
    [InlineData("", false)]
    public void SinTuberiaAbreElProgramaConfigurado(string programa, bool abierto)
    {
        Assert.Equal((0, "{\"ok\":false,\"error\":\"abriendo_programa\"}"), Correr(2, "{}", Configuracion(programa)));
        string marca = Path.Combine(carpeta, "abierto");
        // Waits at most 50 × 100 ms, about five seconds, for the started program to create the
        // mark.
        for (int i = 0; i < 50 && !File.Exists(marca); i++) Thread.Sleep(100);
        Assert.Equal(abierto, File.Exists(marca));
    }

    [Theory]
    [InlineData(0, "", "demasiado_grande")]
    [InlineData(40 * 1024 * 1024 + 1, "", "demasiado_grande")]
    [InlineData(3, "[1]", "mal_formado")]
    [InlineData(14, "{\"_origen\":\"\"}", "mal_formado")]
    [InlineData(19, "{\"\\u005forigen\":\"\"}", "mal_formado")]
    [InlineData(10, "{}", null)]
    public void RechazaElPedido(int longitud, string cuerpo, string error)
    {
        string respuesta = error == null ? null : "{\"ok\":false,\"error\":\"" + error + "\"}";
        Assert.Equal((1, respuesta), Correr(longitud, cuerpo, Configuracion("")));
    }

    [Fact]
    public void SinConfiguracionFalla()
    {
        // With no config file, the host still exits with 0 and reports fallo.
        Assert.Equal((0, "{\"ok\":false,\"error\":\"fallo\"}"), Correr(2, "{}", null));
    }
}
