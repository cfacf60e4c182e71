// Stand-in do motor do jogo (motor/NarutoGenerations.exe, o player de Flash que o Jogar abre).
// Nao toca o jogo: mostra os argumentos que recebeu, confere que o swf existe e, para fazer
// o "Trocar de conta" do jogo, pergunta na entrada padrao se troca de conta. Se sim, deixa
// a marca naruto_relogar.sol no save, como o armazenamento em disco do motor faria.
using System;
using System.IO;

static class Motor
{
    static int Main(string[] args)
    {
        Console.WriteLine("motor: " + string.Join(" ", args));
        string swf = args[args.Length - 1];
        if (!File.Exists(swf))
        {
            Console.WriteLine("motor: swf nao encontrado: " + swf);
            return 1;
        }
        string saves = Path.Combine(args[Array.IndexOf(args, "--save-directory") + 1], "localhost");
        Console.WriteLine("Trocar de conta? (s/n)");
        string r = Console.ReadLine();
        if (r == null || !r.Trim().StartsWith("s")) return 0;
        Directory.CreateDirectory(saves);
        File.WriteAllText(Path.Combine(saves, "naruto_relogar.sol"), "");
        return 0;
    }
}
