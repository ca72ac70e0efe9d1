using System.IO;
using Serilog;
using Serilog.Core;

namespace Valvavex
{
    //a log file for tech support; before Initialize it writes nothing
    public class AppLogger
    {
        private Logger _logger;

        //starts a new log file at the given path, closing the one before
        public void Initialize(string logFilePath)
        {
            CloseAndFlush();
            Directory.CreateDirectory(Path.GetDirectoryName(logFilePath));
            _logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.File(logFilePath).CreateLogger();
        }

        public void Debug(string message) => _logger?.Debug("{Message:l}", message);
        public void Information(string message) => _logger?.Information("{Message:l}", message);
        public void Error(string message) => _logger?.Error("{Message:l}", message);

        public void CloseAndFlush()
        {
            _logger?.Dispose();
            _logger = null;
        }
    }
}
