namespace TcmbKur.App.Setup;

/// <summary>
/// Dış komutları çalıştırır. Somut çalıştırıcı kurulumun içindedir; servis sınıflarının
/// tanıdığı yalnız bu sözleşmedir — hem test için hem sınır için.
/// </summary>
public interface IProcessRunner
{
    /// <summary>
    /// fileName may be a bare command name or a rooted path; the result carries exit code, standard
    /// output and standard error.
    /// </summary>
    CommandResult Run(string fileName, string arguments);
}
