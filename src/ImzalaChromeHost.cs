using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

/// <summary>
/// Chrome Native Messaging koprusu: tarayicidan gelen cerceveleri masaustu uygulamasinin
/// Named Pipe'ina, pipe'tan gelenleri de tarayiciya aktarir.
/// </summary>
internal static class ImzalaChromeHost
{
    // Tek bir cercevenin azami boyutu (64 MB).
    private const int AZAMI_CERCEVE = 64 * 1024 * 1024;

    /// <summary>IMZALA_CHROME_USERDATA veya %APPDATA%\imzala-masaustu</summary>
    private static string VarsayilanKullaniciDizini()
    {
        string envDir = Environment.GetEnvironmentVariable("IMZALA_CHROME_USERDATA");
        if (!string.IsNullOrWhiteSpace(envDir))
            return envDir.Trim();
        string app = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(app, "imzala-masaustu");
    }

    /// <summary>IMZALA_CHROME_SECRET varsa o, yoksa chrome-kopru.secret dosyasi</summary>
    private static string KopruJetonuOku()
    {
        string env = Environment.GetEnvironmentVariable("IMZALA_CHROME_SECRET");
        if (!string.IsNullOrWhiteSpace(env))
            return env.Trim();
        string envPipe = Environment.GetEnvironmentVariable("IMZALA_CHROME_PIPE");
        string envUd = Environment.GetEnvironmentVariable("IMZALA_CHROME_USERDATA");
        // Pipe elle verildiyse ama kullanici dizini verilmediyse dosyadaki jeton kullanilmaz.
        if (!string.IsNullOrWhiteSpace(envPipe) && string.IsNullOrWhiteSpace(envUd))
            return "";
        try
        {
            string yol = Path.Combine(VarsayilanKullaniciDizini(), "chrome-kopru.secret");
            if (File.Exists(yol))
            {
                string s = File.ReadAllText(yol, Encoding.UTF8).Trim();
                if (!string.IsNullOrEmpty(s))
                    return s;
            }
        }
        catch { /* sessiz ignore */ }
        return "";
    }

    /// <summary>IMZALA_CHROME_PIPE, chrome-kopru.pipe dosyasi veya kullanici adinin SHA-256 ozetinden turetilen ad.</summary>
    private static string VarsayilanPipeAdi()
    {
        string env = Environment.GetEnvironmentVariable("IMZALA_CHROME_PIPE")?.Trim();
        if (!string.IsNullOrWhiteSpace(env))
        {
            // The value is used trimmed; a full "\\.\pipe\" path is reduced to the bare name the
            // pipe client expects.
            if (!env.StartsWith(@"\\.\pipe\", StringComparison.OrdinalIgnoreCase))
                return env;
            return env.Substring(@"\\.\pipe\".Length);
        }

        try
        {
            string yol = Path.Combine(VarsayilanKullaniciDizini(), "chrome-kopru.pipe");
            if (File.Exists(yol))
            {
                string s = File.ReadAllText(yol, Encoding.UTF8).Trim();
                if (!string.IsNullOrEmpty(s))
                    return s.StartsWith(@"\\.\pipe\", StringComparison.OrdinalIgnoreCase)
                        ? s.Substring(@"\\.\pipe\".Length)
                        : s;
            }
        }
        catch { /* sessiz ignore */ }

        // Fallback name: the first 8 bytes of the hash give 16 hex characters, so every user gets
        // a stable name of the form "imzala-chrome-" plus 16 hex digits; lowercasing makes it
        // independent of how the user name is cased.
        string user = (Environment.UserName ?? "kullanici").ToLowerInvariant();
        using (SHA256 sha = SHA256.Create())
        {
            byte[] ozet = sha.ComputeHash(Encoding.UTF8.GetBytes(user));
            var sb = new StringBuilder(16);
            for (int i = 0; i < 8; i++)
                sb.Append(ozet[i].ToString("x2"));
            return "imzala-chrome-" + sb.ToString();
        }
    }

    private static string JsonKacis(string s)
    {
        if (string.IsNullOrEmpty(s))
            return "";
        // Escapes only backslash and quote; CR is dropped and LF becomes a space so the value
        // stays on one line.
        return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", " ");
    }

    private static bool TamOku(Stream akis, byte[] tampon, int uzunluk)
    {
        int okunan = 0;
        while (okunan < uzunluk)
        {
            int n = akis.Read(tampon, okunan, uzunluk - okunan);
            // A read of zero means the stream ended mid-frame; the caller treats that as end of
            // input.
            if (n <= 0)
                return false;
            okunan += n;
        }
        return true;
    }

    private static void CerceveYaz(Stream akis, object kilit, byte[] govde)
    {
        // Length prefix is always written little-endian, as the four-byte header the browser
        // expects.
        byte[] len = BitConverter.GetBytes((uint)govde.Length);
        if (!BitConverter.IsLittleEndian)
            Array.Reverse(len);
        // Both relay directions may write to the same stream, so the prefix and body are written
        // under one lock to keep frames from interleaving.
        lock (kilit)
        {
            akis.Write(len, 0, 4);
            akis.Write(govde, 0, govde.Length);
            akis.Flush();
        }
    }

    // Uzunluk onekli cerceveleri kaynaktan okuyup oldugu gibi hedefe yazar.
    private static void AkisPompalama(Stream kaynak, Stream hedef, object hedefKilit)
    {
        byte[] lenBuf = new byte[4];
        while (true)
        {
            if (!TamOku(kaynak, lenBuf, 4))
                return;
            // Copied so the byte swap on big-endian hosts never alters the reused read buffer.
            byte[] len = (byte[])lenBuf.Clone();
            if (!BitConverter.IsLittleEndian)
                Array.Reverse(len);
            uint n = BitConverter.ToUInt32(len, 0);
            // A zero-length frame ends the relay, so an empty message can never be forwarded.
            if (n == 0)
                break; // 0 uzunluk = akisin sonu.
            // Frames above 64 MB stop the relay rather than allocate, and keep the int cast below
            // safe.
            if (n > AZAMI_CERCEVE)
                return;
            byte[] govde = new byte[(int)n];
            if (!TamOku(kaynak, govde, (int)n))
                return;
            CerceveYaz(hedef, hedefKilit, govde);
        }
    }

    private static int Main(string[] args)
    {
        string kaynakKimlik = "";
        if (args != null)
        {
            foreach (string x in args)
            {
                if (string.IsNullOrWhiteSpace(x))
                    continue;
                string t = x.Trim();
                // Only the first argument that looks like a browser caller identity is kept; if
                // none matches the identity stays empty.
                if (t.StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase)
                    || t.EndsWith("@signer.example", StringComparison.OrdinalIgnoreCase))
                {
                    kaynakKimlik = t;
                    break;
                }
            }
        }

        Stream stdin = Console.OpenStandardInput();
        Stream stdout = Console.OpenStandardOutput();
        object stdoutKilit = new object();

        object pipeYazmaKilidi = new object();

        string pipeAdi = VarsayilanPipeAdi();
        try
        {
            // The pipe is opened before any frame is read from stdin, so nothing from the browser
            // is lost or sent ahead of the greeting; only the greeting goes out before the relay
            // threads start.
            // CurrentUserOnly: a pipe that another user created under this name is refused before
            // the token is sent.
            using (var pipe = new NamedPipeClientStream(".", pipeAdi, PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly))
            {
                try
                {
                    // Waits at most 750 ms; a timeout means the desktop application is not running
                    // and is reported to the browser as a single status frame instead of an error
                    // exit.
                    pipe.Connect(750);
                }
                catch (TimeoutException)
                {
                    byte[] hata = Encoding.UTF8.GetBytes("{\"tur\":\"durum\",\"bagli\":false,"
                        + "\"kod\":\"MASAUSTU_KAPALI\",\"mesaj\":\"imzala Masaustu su an acik degil.\"}");
                    CerceveYaz(stdout, stdoutKilit, hata);
                    return 0;
                }

                string jeton = KopruJetonuOku();
                string merhaba = string.IsNullOrEmpty(jeton)
                    ? "{\"__kopru_merhaba\":true,\"kaynak\":\"" + JsonKacis(kaynakKimlik) + "\"}"
                    : "{\"__kopru_merhaba\":true,\"kaynak\":\"" + JsonKacis(kaynakKimlik) + "\",\"jeton\":\"" + JsonKacis(jeton) + "\"}";
                byte[] merhabaBayt = Encoding.UTF8.GetBytes(merhaba);
                // The greeting must be the first frame on the pipe, sent before either relay
                // starts.
                CerceveYaz(pipe, pipeYazmaKilidi, merhabaBayt);

                ThreadStart pipeOkumaIs = new ThreadStart(delegate()
                {
                    try
                    {
                        try
                        {
                            AkisPompalama(pipe, stdout, stdoutKilit);
                        }
                        catch
                        {
                        }
                    }
                    finally
                    {
                        // Pipe kapandiginda surec sonlandirilir.
                        try
                        {
                            // Exits the whole process as soon as the pipe side ends for any
                            // reason, because the main thread may still be blocked reading stdin
                            // and would otherwise keep the host alive.
                            Environment.Exit(0);
                        }
                        catch
                        {
                        }
                    }
                });
                Thread okumaT = new Thread(pipeOkumaIs);
                // A background thread never keeps the process alive by itself once the main thread
                // returns.
                okumaT.IsBackground = true;
                okumaT.Start();

                // Runs on the main thread until stdin closes, a zero length arrives or a frame is
                // oversized; leaving this call disposes the pipe.
                AkisPompalama(stdin, pipe, pipeYazmaKilidi);
            }
        }
        catch (Exception)
        {
            // Any other failure (no access, another user's pipe, an I/O error) is reported to the
            // browser as a status frame and an error exit.
            try
            {
                CerceveYaz(stdout, stdoutKilit, Encoding.UTF8.GetBytes("{\"tur\":\"durum\",\"bagli\":false,"
                    + "\"kod\":\"KOPRU_HATASI\",\"mesaj\":\"imzala Masaustu ile baglantida hata olustu.\"}"));
            }
            catch
            {
            }
            return 1;
        }

        return 0;
    }
}
