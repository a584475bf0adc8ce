// Stand-in for the Fixarr desktop program, which these machines do not have. It serves the
// named pipe "fixarr" until it is ended, and answers each one-line request with one line,
// {"ok":true,"pedido":<the line it received>}, so the reply shows what the host sent.
using System.IO;
using System.IO.Pipes;

internal static class Fixarr
{
    private static void Main()
    {
        while (true) {
            using (NamedPipeServerStream tubo = new NamedPipeServerStream("fixarr", PipeDirection.InOut)) {
                tubo.WaitForConnection();
                string pedido = new StreamReader(tubo).ReadLine();
                StreamWriter respuesta = new StreamWriter(tubo);
                respuesta.Write("{\"ok\":true,\"pedido\":" + pedido + "}\n");
                respuesta.Flush();
            }
        }
    }
}
