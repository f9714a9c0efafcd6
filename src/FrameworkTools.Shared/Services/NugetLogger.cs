/*
 * Adapts NuGet's logger base class to an injected Microsoft.Extensions.Logging logger, translating
 * each message's level and forwarding its text.
 */
using Microsoft.Extensions.Logging;
using NuGet.Common;

namespace FrameworkTools.Shared.Services;

/// <summary>
/// Hands NuGet's log messages on to Microsoft.Extensions.Logging at the matching level.
/// </summary>
public class NugetLogger(ILogger<NugetLogger> logger) : LoggerBase
{
  public override void Log(ILogMessage message)
  {
    // NuGet's two lowest levels shift down one step (Debug to Trace, Verbose to Debug), and every
    // level not listed, such as Information, lands on Information.
    Microsoft.Extensions.Logging.LogLevel level = message.Level switch
    {
      NuGet.Common.LogLevel.Debug => Microsoft.Extensions.Logging.LogLevel.Trace,
      NuGet.Common.LogLevel.Verbose => Microsoft.Extensions.Logging.LogLevel.Debug,
      NuGet.Common.LogLevel.Warning => Microsoft.Extensions.Logging.LogLevel.Warning,
      NuGet.Common.LogLevel.Error => Microsoft.Extensions.Logging.LogLevel.Error,
      _ => Microsoft.Extensions.Logging.LogLevel.Information,
    };
    // Passing the text as an argument keeps any braces inside it from being read as template
    // placeholders.
    logger.Log(level, "{Message}", message.Message);
  }

  public override Task LogAsync(ILogMessage message)
  {
    Log(message);
    return Task.CompletedTask;
  }
}
