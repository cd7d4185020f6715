using System;
using System.IO;
using belriLia;

namespace Exemplo
{
    // Faz a parte do cliente COM: cria o componente, o usa pela interface inAPDF e chama o
    // metodo que o primeiro argumento nomeia, com os argumentos do proprio metodo a seguir.
    class Programa
    {
        static int Main(string[] args)
        {
            inAPDF apdf = new clAPDF();
            string metodo = args.Length > 0 ? args[0] : "";
            if (metodo == "Versao" && args.Length == 1)
                Console.WriteLine(apdf.Versao());
            else if (metodo == "Assina" && args.Length == 6)
                Console.WriteLine(apdf.Assina(args[1], args[2], args[3], args[4], args[5]));
            else if (metodo == "Assinar" && args.Length == 7)
                Console.WriteLine(apdf.Assinar(args[1], args[2], args[3], args[4], args[5], File.ReadAllText(args[6])));
            else if (metodo == "AssinarL" && args.Length == 7)
                Console.WriteLine(apdf.AssinarL(args[1], args[2], args[3], args[4], args[5], args[6]));
            else
            {
                Console.WriteLine("uso: Exemplo.exe Versao | Assina ArqPDForig ArqPDFdest ArqPFX SenhaPFX Sistema | Assinar ... Sistema ArqImgBase64 | AssinarL ... Sistema Nomes");
                return 1;
            }
            return 0;
        }
    }
}
