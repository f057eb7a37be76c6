/*
 * Routes startup: a command-line flag builds the plugin cache instead of running normal startup.
 */
using System.Windows;

namespace NoeulPlayer;

public partial class App : Application
{
    public const string BuildCacheArg = "--build-plugin-cache";

    protected override void OnStartup(StartupEventArgs e)
    {
        if (e.Args.Contains(BuildCacheArg))
        {
            Engine.BuildPluginCache();
            // Exiting here skips base startup entirely.
            Environment.Exit(0);
        }

        base.OnStartup(e);
    }
}
