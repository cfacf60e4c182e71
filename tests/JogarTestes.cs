// Testes de ponta a ponta: o Jogar.exe de verdade, no mono e sob o Xvfb, contra o stand-in do
// servidor (stubs/servidor, servido pelo http.server do python3) e o stand-in do motor.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Xunit;

/// <summary>
/// xUnit builds a new instance for each test and disposes it afterwards, so every test gets its own
/// temporary tree, its own copy of the build and its own python3 server on a fresh port.
/// </summary>
public class JogarTestes : IDisposable
{
    const string SWF = "JogoReconstrucao_OFFLINE.swf";
    /// <summary>
    /// Goes four directory levels up from the test binaries' folder, where the src and stubs
    /// folders are looked up.
    /// </summary>
    static readonly string raiz = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    readonly string tmp = Path.Combine(Path.GetTempPath(), "jogar-" + Guid.NewGuid().ToString("N"));
    readonly string app, jogo, servidor, saves;
    readonly Process python;

    public JogarTestes()
    {
        app = Path.Combine(tmp, "app");
        jogo = Path.Combine(app, "jogo");
        servidor = Path.Combine(tmp, "servidor");
        saves = Path.Combine(tmp, "dados", "NarutoGenerations");
        Copiar(Path.Combine(raiz, "src/bin/Debug/net48"), app);
        // Removes every file under the game folder but keeps its subfolders, so each test starts
        // as a first install unless it places files there itself.
        foreach (string f in Directory.GetFiles(jogo, "*", SearchOption.AllDirectories)) File.Delete(f);
        Copiar(Path.Combine(raiz, "stubs/servidor"), servidor);

        // Port 0 lets the OS choose a free loopback port; the listener is stopped right away so
        // python3 can bind that same port.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int porta = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        python = Process.Start(new ProcessStartInfo("python3", "-m http.server " + porta + " --bind 127.0.0.1 --directory \"" + servidor + "\"") { RedirectStandardError = true });
        // Connects every 100 ms until the server answers, failing after 100 refused attempts
        // (about 10 seconds).
        for (int i = 0; ; i++)
        {
            try { new TcpClient("127.0.0.1", porta).Close(); break; }
            catch (SocketException) { Assert.True(i < 100, "o servidor nao subiu"); System.Threading.Thread.Sleep(100); }
        }
        // The launcher reads the server address from this file; the first test checks that it
        // passes the same text on as -Pservidor.
        File.WriteAllText(Path.Combine(app, "servidor.txt"), "http://127.0.0.1:" + porta);
    }

    public void Dispose()
    {
        // The server-down test has already killed python3, and the HasExited check keeps Kill from
        // running on an exited process.
        if (!python.HasExited) python.Kill();
        Directory.Delete(tmp, true);
    }

    static void Copiar(string de, string para)
    {
        Directory.CreateDirectory(para);
        // File.Copy without overwrite throws if the destination file already exists, so the
        // destination is expected to be new.
        foreach (string f in Directory.GetFiles(de)) File.Copy(f, Path.Combine(para, Path.GetFileName(f)));
        foreach (string d in Directory.GetDirectories(de)) Copiar(d, Path.Combine(para, Path.GetFileName(d)));
    }

    static string Md5(string arquivo)
    {
        // Lowercase hex, the form written into the manifest and expected in the local index.
        return Convert.ToHexString(MD5.HashData(File.ReadAllBytes(arquivo))).ToLowerInvariant();
    }

    // Poe um arquivo no servidor e a linha dele no manifesto, com o md5 e o tamanho reais.
    void Publicar(string nome, string conteudo, string local = null)
    {
        local = local ?? nome;
        File.WriteAllText(Path.Combine(servidor, nome), conteudo);
        string manifesto = Path.Combine(servidor, "atualizacao.txt");
        // Drops any line whose last field is the same local path, so publishing again replaces the
        // entry instead of adding a second one.
        List<string> linhas = File.ReadAllLines(manifesto).Where(l => !l.EndsWith("\t" + local)).ToList();
        // Fields are md5, size, server name and local path, e.g. Publicar("b.txt", "1") gives
        // "<md5 of 1>\t1\tb.txt\tb.txt"; the length counts characters, which equals the byte size
        // for the ASCII content used here.
        linhas.Add(Md5(Path.Combine(servidor, nome)) + "\t" + conteudo.Length + "\t" + nome + "\t" + local);
        File.WriteAllLines(manifesto, linhas);
    }

    // Roda o Jogar.exe com a entrada dada ao motor. Cada dialogo que fica na tela e fechado
    // com a proxima tecla da lista (Escape quando ela acaba).
    (int codigo, string saida, int dialogos) Rodar(string entrada = "", params string[] teclas)
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(app, "Jogar.exe") + "\"");
        psi.RedirectStandardInput = psi.RedirectStandardOutput = true;
        psi.Environment["MONO_IOMAP"] = "all";
        // Points the launcher's data directory into the temp tree; the first test expects the save
        // directory to be dados/NarutoGenerations under it.
        psi.Environment["XDG_DATA_HOME"] = Path.Combine(tmp, "dados");
        Process p = Process.Start(psi);
        // The whole input is written and stdin is closed before waiting, so after its answer the
        // motor stub reads end of input and does not switch accounts again.
        p.StandardInput.Write(entrada);
        p.StandardInput.Close();
        // Reading stdout in the background keeps the pipe from filling up while the loop polls.
        var saida = p.StandardOutput.ReadToEndAsync();
        string[] vistas = new string[0];
        List<string> fechadas = new List<string>();
        for (int i = 0; !p.WaitForExit(400); i++)
        {
            // After more than 150 polls of 400 ms the process tree is killed before the assert
            // fails, so no launcher is left running.
            if (i > 150) p.Kill(true);
            Assert.True(i <= 150, "o Jogar nao terminou");
            string[] janelas = Xdotool("search --name \"^Naruto Generations$\"").Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // A window gets a key only once it has been present in two polls in a row and has not
            // been handled yet, so windows that flash by are not counted; with keys Return, Escape
            // the first dialog gets Return, the second Escape and any later one Escape.
            foreach (string w in janelas.Intersect(vistas).Except(fechadas).ToList())
            {
                Xdotool("windowfocus " + w + " key " + (fechadas.Count < teclas.Length ? teclas[fechadas.Count] : "Escape"));
                fechadas.Add(w);
            }
            vistas = janelas;
        }
        return (p.ExitCode, saida.Result, fechadas.Count);
    }

    static string Xdotool(string args)
    {
        Process x = Process.Start(new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true, RedirectStandardError = true });
        string s = x.StandardOutput.ReadToEnd();
        x.WaitForExit();
        return s;
    }

    static int Aberturas(string saida)
    {
        // The stub prints "motor: " followed by its arguments, so each launch whose arguments
        // begin with --storage adds one piece to the split; two launches give three pieces, so 2.
        return saida.Split("motor: --storage").Length - 1;
    }

    [Fact]
    public void PrimeiraVezBaixaOJogoEAbreOMotor()
    {
        var r = Rodar();
        Assert.Equal(0, r.codigo);
        Assert.Equal(File.ReadAllBytes(Path.Combine(servidor, SWF)), File.ReadAllBytes(Path.Combine(jogo, SWF)));
        Assert.Contains(SWF + "\t" + Md5(Path.Combine(servidor, SWF)), File.ReadAllText(Path.Combine(jogo, ".atualizacao_local.txt")));
        Assert.Contains("--save-directory " + saves + " ", r.saida);
        // The swf path must come last because the stub takes its last argument as the swf.
        Assert.Contains(" -Pservidor=" + File.ReadAllText(Path.Combine(app, "servidor.txt")) + " " + Path.Combine(jogo, SWF), r.saida);
        Assert.Equal(1, Aberturas(r.saida));
    }

    [Fact]
    public void SoBaixaOQueMudou()
    {
        // Sem indice, o que ja esta no disco com o md5 certo nao e baixado; com indice, tambem nao.
        string swf = Path.Combine(jogo, SWF);
        // The swf is placed with the correct content and an old timestamp; the last assert shows
        // that it was never rewritten.
        File.Copy(Path.Combine(servidor, SWF), swf);
        DateTime antigo = new DateTime(2000, 1, 1);
        File.SetLastWriteTime(swf, antigo);
        Publicar("b.txt", "1");
        Assert.Equal(0, Rodar().codigo);
        Assert.Equal("1", File.ReadAllText(Path.Combine(jogo, "b.txt")));
        Publicar("b.txt", "2");
        Assert.Equal(0, Rodar().codigo);
        Assert.Equal("2", File.ReadAllText(Path.Combine(jogo, "b.txt")));
        Assert.Equal(antigo, File.GetLastWriteTime(swf));
    }

    [Fact]
    public void ArquivoComDefeitoAvisaEOJogoAbreMesmoAssim()
    {
        Publicar("b.txt", "1");
        // The manifest keeps the md5 of "1" while the server now serves "2", so the downloaded
        // file fails its check.
        File.WriteAllText(Path.Combine(servidor, "b.txt"), "2");
        var r = Rodar();
        Assert.Equal(0, r.codigo);
        Assert.NotEqual(0, r.dialogos);
        Assert.Equal(1, Aberturas(r.saida));
        // No b.txt and no partial file named b.txt* may be left behind.
        Assert.Empty(Directory.GetFiles(jogo, "b.txt*"));
        Assert.DoesNotContain("b.txt", File.ReadAllText(Path.Combine(jogo, ".atualizacao_local.txt")));
    }

    [Fact]
    public void ManifestoNaoEscreveForaDaPastaDoJogo()
    {
        string fora = Path.Combine(tmp, "fora.txt");
        // One local path climbs out with ../ and the other is absolute; relative to the game
        // folder, ../a.txt would land in the app folder.
        Publicar("a.txt", "1", "../a.txt");
        Publicar("b.txt", "1", fora);
        Assert.Equal(0, Rodar().codigo);
        Assert.False(File.Exists(Path.Combine(app, "a.txt")));
        Assert.False(File.Exists(fora));
    }

    [Fact]
    public void ServidorForaPedeParaTentarDeNovoECancelarSaiCom2()
    {
        python.Kill();
        python.WaitForExit();
        // Return on the first dialog retries against the still-dead server, and Escape on the
        // second cancels.
        var r = Rodar("", "Return", "Escape");
        Assert.Equal(2, r.codigo);
        Assert.Equal(2, r.dialogos);
        Assert.Equal(0, Aberturas(r.saida));
    }

    [Fact]
    public void SemMotorUsaORuffleESemNenhumDaErro()
    {
        Directory.CreateDirectory(Path.Combine(app, "ruffle"));
        // Only the fallback ruffle/ruffle.exe is left; it is the same stub, so the launch is
        // counted the same way.
        File.Move(Path.Combine(app, "motor", "NarutoGenerations.exe"), Path.Combine(app, "ruffle", "ruffle.exe"));
        var r = Rodar();
        Assert.Equal(0, r.codigo);
        Assert.Equal(1, Aberturas(r.saida));
        Directory.Delete(Path.Combine(app, "ruffle"), true);
        Assert.Equal(1, Rodar().codigo);
    }

    [Fact]
    public void TrocarDeContaAbreOMotorDeNovo()
    {
        // The answer s makes the stub write naruto_relogar.sol under saves/localhost, which
        // triggers a second launch; that second launch reads end of input, so it stops there.
        var r = Rodar("s\n");
        Assert.Equal(0, r.codigo);
        Assert.Equal(2, Aberturas(r.saida));
        Assert.Empty(Directory.GetFiles(saves, "naruto_relogar.sol", SearchOption.AllDirectories));
        // Uma marca que sobrou de antes e apagada antes de abrir: o motor abre uma vez so.
        File.WriteAllText(Path.Combine(saves, "naruto_relogar.sol"), "");
        Assert.Equal(1, Aberturas(Rodar().saida));
    }
}
