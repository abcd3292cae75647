using Microsoft.Extensions.Logging;

namespace Melvavan.Connecteur;

/// <summary>Journal fichier du connecteur : une ligne par entrée, dans son dossier.</summary>
public sealed class FileLoggerProvider(string path) : ILoggerProvider
{
    public static string DefaultPath => Path.Combine(ConnectorFolder.Location, "connecteur.log");

    private readonly Lock _lock = new();

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose() { }

    private void Write(string line)
    {
        lock (_lock)
        {
            // Before the folder exists, or while it is locked, the line goes to the event log alone.
            try { File.AppendAllText(path, line + Environment.NewLine); }
            catch (IOException) { }
        }
    }

    private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
                provider.Write($"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {logLevel} {category} : {formatter(state, exception)}"
                    + (exception is null ? string.Empty : " " + exception.Message));
        }
    }
}
