/*
 * Runs an external command for setup and returns its exit code, standard output and standard error
 * as a CommandResult, stopping after thirty seconds. A rooted path is used as given; a bare name
 * gets ".exe" appended if missing and goes through Komut.Sistem.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using Erp.Kurulum;

namespace TcmbKur.Kurulum;

/// <summary>Dış komutu gerçekten koşan süreç; zaman aşımını da kendi yönetir.</summary>
internal sealed class SistemSureci : TcmbKur.App.Setup.IProcessRunner
{
    /// <summary>Dış komutun üst sınırı — kurulumu askıya almasın.</summary>
    private static readonly TimeSpan ZamanAsimi = TimeSpan.FromSeconds(30);

    /// <inheritdoc />
    public TcmbKur.App.Setup.CommandResult Run(string fileName, string arguments)
    {
        var yol = Path.IsPathRooted(fileName)
            ? fileName
            : Komut.Sistem(fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? fileName
                : fileName + ".exe");

        using var process = Process.Start(new ProcessStartInfo(yol)
        {
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        }) ?? throw new InvalidOperationException($"{yol} başlatılamadı.");

        // Both pipes are drained asynchronously before waiting, so a child that fills one pipe
        // buffer cannot block the wait.
        var cikti = process.StandardOutput.ReadToEndAsync();
        var hata = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(ZamanAsimi))
        {
            // Kill can throw if the process exits between the wait and the kill; that is ignored.
            try { process.Kill(entireProcessTree: true); } catch { /* zaten çıkmış */ }
            // A timeout is reported as exit code -1 with empty output.
            return new TcmbKur.App.Setup.CommandResult(-1, string.Empty, $"{Path.GetFileName(yol)} zaman aşımına uğradı.");
        }

        return new TcmbKur.App.Setup.CommandResult(process.ExitCode, cikti.GetAwaiter().GetResult(), hata.GetAwaiter().GetResult());
    }
}
