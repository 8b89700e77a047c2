/*
 * Each test runs the real host binary as a child process with redirected stdin and stdout, and
 * stands in a named-pipe server where the desktop app would listen. Frames go both ways through
 * the Cerceve helpers. Every wait is capped by Cerceve.Sure, so a stalled host fails the test
 * instead of hanging it. Each test class instance gets its own pipe name and temporary directory,
 * which Dispose removes.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using Xunit;

// Uzunluk onekli cerceve yazma ve okuma (4 bayt little-endian uzunluk, sonra govde).
internal static class Cerceve
{
    /// <summary>
    /// Shared timeout for every read, connect and exit wait, so a host that stops responding turns
    /// into a TimeoutException.
    /// </summary>
    public static readonly TimeSpan Sure = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The prefix counts UTF-8 bytes, not characters. For example, {"n":1} is 7 bytes, giving 07 00
    /// 00 00 on a little-endian machine.
    /// </summary>
    public static async Task Yaz(Stream akis, string govde)
    {
        byte[] b = Encoding.UTF8.GetBytes(govde);
        await akis.WriteAsync(BitConverter.GetBytes(b.Length));
        await akis.WriteAsync(b);
        await akis.FlushAsync();
    }

    // Akis sona erdiyse null.
    public static async Task<string?> Oku(Stream akis)
    {
        byte[] len = new byte[4];
        // With throwOnEndOfStream false, end of stream returns fewer than 4 bytes instead of
        // throwing. So a closed stream, or a prefix cut short, yields null.
        if (await akis.ReadAtLeastAsync(len, 4, false).AsTask().WaitAsync(Sure) < 4)
            return null;
        byte[] govde = new byte[BitConverter.ToInt32(len)];
        await akis.ReadExactlyAsync(govde).AsTask().WaitAsync(Sure);
        return Encoding.UTF8.GetString(govde);
    }
}

// Her test gercek programi, tarayicinin yaptigi gibi alt surec olarak baslatir;
// masaustu uygulamasinin yerini testin kendi pipe sunucusu tutar.
public class KopruTestleri : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so parallel tests never share a pipe.
    /// </summary>
    private readonly string pipeAdi = "imzala-test-" + Guid.NewGuid().ToString("N");
    private readonly string dizin = Directory.CreateTempSubdirectory("imzala-test-").FullName;

    public void Dispose() => Directory.Delete(dizin, true);

    private NamedPipeServerStream Sunucu(string ad) =>
        new(ad, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    /// <summary>
    /// The three IMZALA variables inherited from the runner are removed before ortam is applied.
    /// Only values a test passes reach the child, and ortam entries override XDG_CONFIG_HOME.
    /// </summary>
    private Process Baslat(Dictionary<string, string?> ortam, params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ImzalaChromeHost"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        foreach (string a in args)
            psi.ArgumentList.Add(a);
        foreach (string ad in new[] { "IMZALA_CHROME_PIPE", "IMZALA_CHROME_SECRET", "IMZALA_CHROME_USERDATA" })
            psi.Environment.Remove(ad);
        // Points config lookups under XDG_CONFIG_HOME at the per-test directory instead of the
        // real user profile.
        psi.Environment["XDG_CONFIG_HOME"] = dizin;
        foreach (var (ad, deger) in ortam)
            psi.Environment[ad] = deger;
        return Process.Start(psi)!;
    }

    private static async Task CikisSifir(Process p)
    {
        await p.WaitForExitAsync().WaitAsync(Cerceve.Sure);
        Assert.Equal(0, p.ExitCode);
    }

    [Fact]
    public async Task Aktarim_IkiYonde_CerceveleriOlduguGibiTasir()
    {
        using var sunucu = Sunucu(pipeAdi);
        using var p = Baslat(new()
        {
            ["IMZALA_CHROME_PIPE"] = @"\\.\pipe\" + pipeAdi,
            ["IMZALA_CHROME_SECRET"] = "a\"b\\c",
        }, "--parent-window=0", "chrome-extension://abc/");
        await sunucu.WaitForConnectionAsync().WaitAsync(Cerceve.Sure);

        // The secret a"b\c must arrive JSON-escaped. kaynak comes from the argument after
        // --parent-window=0.
        Assert.Equal("{\"__kopru_merhaba\":true,\"kaynak\":\"chrome-extension://abc/\",\"jeton\":\"a\\\"b\\\\c\"}",
            await Cerceve.Oku(sunucu));
        Stream stdin = p.StandardInput.BaseStream;
        await Cerceve.Yaz(stdin, "{\"n\":1}");
        await Cerceve.Yaz(stdin, "{\"n\":2}");
        // Both stdin frames must reach the pipe unchanged and in order, and only after the hello.
        Assert.Equal("{\"n\":1}", await Cerceve.Oku(sunucu));
        Assert.Equal("{\"n\":2}", await Cerceve.Oku(sunucu));
        await Cerceve.Yaz(sunucu, "{\"cevap\":\"tamam\"}");
        Assert.Equal("{\"cevap\":\"tamam\"}", await Cerceve.Oku(p.StandardOutput.BaseStream));

        // Closing the server side ends the pipe; the host is then expected to exit with code 0.
        sunucu.Dispose();
        await CikisSifir(p);
    }

    [Fact]
    public async Task MasaustuKapali_TekDurumCercevesiYazar()
    {
        using var p = Baslat(new() { ["IMZALA_CHROME_PIPE"] = pipeAdi });
        var cikti = new MemoryStream();
        // No server is listening here. Copying stdout until it closes captures everything the host
        // writes before it exits.
        await p.StandardOutput.BaseStream.CopyToAsync(cikti).WaitAsync(Cerceve.Sure);
        cikti.Position = 0;

        string? govde = await Cerceve.Oku(cikti);
        Assert.StartsWith("{\"tur\":\"durum\",\"bagli\":false,\"kod\":\"MASAUSTU_KAPALI\",", govde);
        // Position equal to Length proves the status frame was the only output.
        Assert.Equal(cikti.Length, cikti.Position);
        await CikisSifir(p);
    }

    [Fact]
    public async Task KullaniciDizini_PipeAdiVeJetonDosyadan()
    {
        File.WriteAllText(Path.Combine(dizin, "chrome-kopru.pipe"), @"\\.\pipe\" + pipeAdi);
        // The trailing newline must not appear in jeton, per the expected hello below.
        File.WriteAllText(Path.Combine(dizin, "chrome-kopru.secret"), "dosya-jetonu\n");
        using var sunucu = Sunucu(pipeAdi);
        // With three arguments, the expected kaynak is the middle one, not the trailing extension
        // URL.
        using var p = Baslat(new() { ["IMZALA_CHROME_USERDATA"] = dizin },
            "x", "y@signer.example", "chrome-extension://zzz/");
        await sunucu.WaitForConnectionAsync().WaitAsync(Cerceve.Sure);

        Assert.Equal("{\"__kopru_merhaba\":true,\"kaynak\":\"y@signer.example\",\"jeton\":\"dosya-jetonu\"}",
            await Cerceve.Oku(sunucu));
        p.StandardInput.Close();
        await CikisSifir(p);
    }

    [Fact]
    public async Task VarsayilanPipeAdi_KullaniciAdindanTuretilir()
    {
        // Expected default name: SHA-256 of the lowercased user name, keeping the first 8 bytes as
        // 16 lowercase hex characters.
        byte[] ozet = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.UserName.ToLowerInvariant()));
        using var sunucu = Sunucu("imzala-chrome-" + Convert.ToHexStringLower(ozet, 0, 8));
        using var p = Baslat(new() { ["IMZALA_CHROME_USERDATA"] = dizin });
        await sunucu.WaitForConnectionAsync().WaitAsync(Cerceve.Sure);

        // With no secret available, the hello carries no jeton field, and kaynak is empty without
        // arguments.
        Assert.Equal("{\"__kopru_merhaba\":true,\"kaynak\":\"\"}", await Cerceve.Oku(sunucu));
        p.StandardInput.Close();
        await CikisSifir(p);
    }

    // Sifir uzunluk ve 64 MB ustu uzunluk aktarimi bitirir; ardindan gelen pipe'a ulasmaz.
    [Theory]
    [InlineData(0u)]
    [InlineData(64u * 1024 * 1024 + 1)]
    public async Task Aktarim_SifirVeAsiriUzunluktaBiter(uint uzunluk)
    {
        // Runs once with a length of 0 and once with 67108865, one byte over 64 MB.
        using var sunucu = Sunucu(pipeAdi);
        using var p = Baslat(new() { ["IMZALA_CHROME_PIPE"] = pipeAdi });
        await sunucu.WaitForConnectionAsync().WaitAsync(Cerceve.Sure);
        await Cerceve.Oku(sunucu);

        // Tek yazimda gider; host sonlandiktan sonra stdin'e yazilmaz.
        var girdi = new MemoryStream();
        await Cerceve.Yaz(girdi, "{\"n\":1}");
        // A bare prefix with no body. The frame after it must never be forwarded.
        await girdi.WriteAsync(BitConverter.GetBytes(uzunluk));
        await Cerceve.Yaz(girdi, "{\"n\":2}");
        await p.StandardInput.BaseStream.WriteAsync(girdi.ToArray());
        await p.StandardInput.BaseStream.FlushAsync();
        Assert.Equal("{\"n\":1}", await Cerceve.Oku(sunucu));
        // null means the host closed the pipe right after the first frame.
        Assert.Null(await Cerceve.Oku(sunucu));
        await CikisSifir(p);
    }

    [Fact]
    public async Task ElleVerilenPipe_VarsayilanDizindekiJetonuKullanmaz()
    {
        Directory.CreateDirectory(Path.Combine(dizin, "imzala-masaustu"));
        File.WriteAllText(Path.Combine(dizin, "imzala-masaustu", "chrome-kopru.secret"), "eski-jeton");
        using var sunucu = Sunucu(pipeAdi);
        using var p = Baslat(new() { ["IMZALA_CHROME_PIPE"] = pipeAdi });
        await sunucu.WaitForConnectionAsync().WaitAsync(Cerceve.Sure);

        Assert.Equal("{\"__kopru_merhaba\":true,\"kaynak\":\"\"}", await Cerceve.Oku(sunucu));
        p.StandardInput.Close();
        await CikisSifir(p);
    }
}
