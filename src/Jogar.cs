using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// Jogar - o launcher.
// Faz as 3 coisas, na ordem:
//   1. Confere a internet (pede pra tentar de novo se o servidor nao responder).
//   2. Se o servidor tem arquivos mais novos, baixa e substitui (so o que mudou).
//   3. Abre o jogo: motor/NarutoGenerations.exe tocando jogo/*.swf com o carregador
//      de save. Se o motor sumiu, cai pro ruffle.exe (o plano B).
static class Jogar
{
    const string TITULO = "Naruto Generations";

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool SetWindowText(IntPtr h, string t);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

    [STAThread]
    static int Main()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        string motor = Path.Combine(dir, "motor", "NarutoGenerations.exe");
        if (!File.Exists(motor)) motor = Path.Combine(dir, "ruffle", "ruffle.exe"); // plano B
        string swf = Path.Combine(dir, "jogo", "JogoReconstrucao_OFFLINE.swf");

        string servidor = "http://127.0.0.1:8650";
        string cfg = Path.Combine(dir, "servidor.txt");
        try { if (File.Exists(cfg)) { string v = File.ReadAllText(cfg).Trim(); if (v.Length > 0) servidor = v.TrimEnd('/'); } } catch { }

        // 1) Internet: nao prossegue sem o servidor.
        while (!Responde(servidor))
        {
            DialogResult r = MessageBox.Show(
                "Nao consegui falar com o servidor do jogo (" + servidor + ").\n\n" +
                "Confira sua internet. Se ela estiver funcionando, o servidor pode estar " +
                "desligado ou em manutencao.\n\nTentar de novo?",
                TITULO, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
            if (r != DialogResult.Retry) return 2;
        }

        // 2) Atualizacao automatica dos arquivos do jogo.
        Atualizador.Rodar(servidor, Path.Combine(dir, "jogo"));

        // 3) Abre o jogo.
        if (!File.Exists(motor) || !File.Exists(swf))
        {
            MessageBox.Show(
                "Arquivos do jogo nao encontrados. Extraia a pasta inteira do jogo " +
                "antes de abrir o Jogar.",
                TITULO, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        // Save no AppData local do usuario.
        string saves = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NarutoGenerations");
        try { Directory.CreateDirectory(saves); } catch { }
        while (true)
        {
            // Apaga marcas de rebote do Trocar de conta que tenham sobrado.
            foreach (string marca in MarcasDeRelogar(saves))
                try { File.Delete(marca); } catch { }
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = motor;
            // -Pservidor: a URL do servidor usada pelo jogo.
            psi.Arguments = "--storage disk --save-directory \"" + saves +
                "\" --open-url-mode deny --no-gui --width 1250 --height 650" +
                " -Pservidor=" + servidor + " \"" + swf + "\"";
            psi.WorkingDirectory = Path.GetDirectoryName(swf);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.EnvironmentVariables["RUST_LOG"] = "error";
            Process p;
            try { p = Process.Start(psi); }
            catch (Exception e)
            {
                MessageBox.Show("Nao consegui abrir o jogo: " + e.Message, TITULO, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 3;
            }
            Vestir(p);
            p.WaitForExit();
            if (MarcasDeRelogar(saves).Length == 0) return 0;
            // O proprio jogo pediu o rebote (Trocar de conta): voltamos ao topo.
        }
    }

    // Icone + titulo do proprio jogo na janela do motor.
    static void Vestir(Process p)
    {
        Icon icone = null; // a thread segura o Icon vivo: o GC nao destroi o handle
        try { icone = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        new Thread(delegate()
        {
            StringBuilder sb = new StringBuilder(256);
            IntPtr ultimo = IntPtr.Zero;
            while (true)
            {
                try
                {
                    if (p.HasExited) break;
                    p.Refresh();
                    IntPtr h = p.MainWindowHandle;
                    if (h != IntPtr.Zero)
                    {
                        sb.Length = 0;
                        GetWindowText(h, sb, 256);
                        if (sb.ToString() != TITULO) SetWindowText(h, TITULO);
                        if (h != ultimo && icone != null)
                        {
                            SendMessage(h, 0x80, new IntPtr(0), icone.Handle); // WM_SETICON peq.
                            SendMessage(h, 0x80, new IntPtr(1), icone.Handle); // e o grande
                            ultimo = h;
                        }
                    }
                }
                catch { }
                Thread.Sleep(300);
            }
        }) { IsBackground = true }.Start();
    }

    // Marcas que o Trocar de conta deixa no save do carregador.
    static string[] MarcasDeRelogar(string saves)
    {
        try { return Directory.GetFiles(saves, "naruto_relogar.sol", SearchOption.AllDirectories); }
        catch { return new string[0]; }
    }

    static bool Responde(string servidor)
    {
        try
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(servidor + "/api/ping");
            req.Timeout = 8000;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                return sr.ReadToEnd().Trim() == "ok";
        }
        catch { return false; }
    }
}

// A janelinha de "Atualizando...", com o trabalho de rede numa thread de fundo.
class Atualizador : Form
{
    const string LOCAL = ".atualizacao_local.txt";

    readonly string servidor, jogo;
    readonly Label texto;
    readonly ProgressBar barra;
    string erro;

    public static void Rodar(string servidor, string jogo)
    {
        string manifesto;
        try
        {
            WebClient wc = new WebClient();
            wc.Encoding = Encoding.UTF8;
            wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            manifesto = wc.DownloadString(servidor + "/atualizacao.txt?t=" + DateTime.Now.Ticks);
        }
        catch { return; } // sem manifesto, o jogo abre com o que tem
        if (!manifesto.StartsWith("versao")) return;

        Atualizador a = new Atualizador(servidor, jogo);
        a.Tag = manifesto;
        Application.EnableVisualStyles();
        Application.Run(a);
        if (a.erro != null)
            MessageBox.Show(
                "Nao consegui terminar a atualizacao do jogo:\n" + a.erro +
                "\n\nO jogo vai abrir com os arquivos que voce ja tem. Na proxima vez ele tenta de novo.",
                "Naruto Generations", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private Atualizador(string servidor, string jogo)
    {
        this.servidor = servidor;
        this.jogo = jogo;
        Text = "Naruto Generations";
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(460, 90);
        texto = new Label();
        texto.SetBounds(15, 12, 430, 22);
        texto.Text = "Procurando atualizacoes...";
        barra = new ProgressBar();
        barra.SetBounds(15, 45, 430, 24);
        Controls.Add(texto);
        Controls.Add(barra);
        Shown += delegate { new Thread(Trabalhar) { IsBackground = true }.Start(); };
    }

    void Mostrar(string s, int atual, int total)
    {
        try
        {
            BeginInvoke((MethodInvoker)delegate
            {
                texto.Text = s;
                barra.Maximum = Math.Max(1, total);
                barra.Value = Math.Min(barra.Maximum, Math.Max(0, atual));
            });
        }
        catch { }
    }

    static string Md5(string arquivo)
    {
        using (MD5 md5 = MD5.Create())
        using (FileStream fs = File.OpenRead(arquivo))
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in md5.ComputeHash(fs)) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    void Gravar(Dictionary<string, string> local)
    {
        StringBuilder sb = new StringBuilder();
        foreach (KeyValuePair<string, string> kv in local) sb.Append(kv.Key).Append('\t').Append(kv.Value).Append('\n');
        // Grava num temporario e so depois troca pelo arquivo de verdade.
        string tmp = Path.Combine(jogo, LOCAL + ".tmp");
        File.WriteAllText(tmp, sb.ToString());
        string f = Path.Combine(jogo, LOCAL);
        if (File.Exists(f)) File.Delete(f);
        File.Move(tmp, f);
    }

    void Trabalhar()
    {
        try
        {
            // Manifesto: md5, tamanho, caminho no servidor, caminho local (uma linha por arquivo do jogo).
            List<string[]> manifesto = new List<string[]>();
            foreach (string linha in ((string)Tag).Split('\n'))
            {
                string[] p = linha.TrimEnd('\r').Split('\t');
                if (p.Length != 4) continue;
                string rel = p[3];
                if (rel.Contains("..") || Path.IsPathRooted(rel) || rel.StartsWith("/")) continue; // sem escapar da pasta jogo\
                manifesto.Add(p);
            }

            // O que ja esta no disco (caminho + md5). Primeira vez: calcula
            // o md5 de cada arquivo (mais lento, uma vez so).
            Dictionary<string, string> local = new Dictionary<string, string>();
            string arquivoLocal = Path.Combine(jogo, LOCAL);
            if (File.Exists(arquivoLocal))
            {
                foreach (string ln in File.ReadAllLines(arquivoLocal))
                {
                    string[] p = ln.Split('\t');
                    if (p.Length == 2) local[p[0]] = p[1];
                }
            }
            else
            {
                for (int i = 0; i < manifesto.Count; i++)
                {
                    string f = Path.Combine(jogo, manifesto[i][3].Replace('/', '\\'));
                    if (i % 50 == 0)
                        Mostrar("Conferindo os arquivos do jogo (so na primeira vez)...", i, manifesto.Count);
                    if (File.Exists(f) && new FileInfo(f).Length.ToString() == manifesto[i][1])
                        local[manifesto[i][3]] = Md5(f); // md5 real: so baixa o que for diferente
                }
                Gravar(local);
            }

            // Baixa so o que mudou ou sumiu, validando o md5 do que entrou.
            List<string[]> pendentes = new List<string[]>();
            long totalBytes = 0;
            foreach (string[] arq in manifesto)
            {
                string f = Path.Combine(jogo, arq[3].Replace('/', '\\'));
                string cur;
                if (!local.TryGetValue(arq[3], out cur) || cur != arq[0] || !File.Exists(f))
                {
                    pendentes.Add(arq);
                    totalBytes += long.Parse(arq[1]);
                }
            }
            WebClient wc = new WebClient();
            long feito = 0;
            for (int i = 0; i < pendentes.Count; i++)
            {
                string[] arq = pendentes[i];
                Mostrar("Baixando atualizacao: " + (i + 1) + " de " + pendentes.Count + " arquivos (" + (totalBytes / 1048576.0).ToString("0.0") + " MB)",
                    (int)(feito * 1000L / Math.Max(1, totalBytes)), 1000);
                string f = Path.Combine(jogo, arq[3].Replace('/', '\\'));
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                // Grava num temporario e so troca depois de conferir o md5:
                // queda de rede no meio nao deixa um SWF meio-pronto no lugar.
                string temp = f + ".baixando";
                string url = servidor + "/" + Uri.EscapeUriString(arq[2]) + "?v=" + arq[0];
                wc.DownloadFile(url, temp);
                if (Md5(temp) != arq[0])
                {
                    File.Delete(temp);
                    throw new Exception("arquivo chegou com defeito: " + arq[3]);
                }
                if (File.Exists(f)) File.Delete(f);
                File.Move(temp, f);
                local[arq[3]] = arq[0];
                feito += long.Parse(arq[1]);
                if (i % 25 == 0) Gravar(local);
            }
            Gravar(local);
        }
        catch (Exception e)
        {
            erro = e.Message;
        }
        try { BeginInvoke((MethodInvoker)Close); } catch { }
    }
}
