/*
 * Registers the NuGet logger, package updater and project scanner as singletons, one shared
 * instance each per service provider.
 */
using FrameworkTools.Shared.Services;
using Microsoft.Extensions.DependencyInjection;

namespace FrameworkTools.Shared;

public static class ServiceCollectionExtensions
{
  public static IServiceCollection AddFrameworkToolsShared(this IServiceCollection services)
  {
    return services
      .AddSingleton<NugetLogger>()
      .AddSingleton<NugetPackageUpdater>()
      .AddSingleton<ProjectScanner>();
  }
}
