// Inicia o substituto do web service da 4R Sistemas no prefixo dado, até o processo ser encerrado.
using System;
using System.Threading;

namespace webservice_4rsistemas
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("uso: mono webservice_4rsistemas.exe http://127.0.0.1:8095/abrasf/");
                return 1;
            }

            new ServicoNfse().Inicia(args[0]);
            Console.WriteLine("Substituto do web service 4R Sistemas ouvindo em " + args[0]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
