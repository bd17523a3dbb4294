using System.Runtime.Loader;
using BatchPrinter.Services;
using Xunit;

namespace BatchPrinter.Tests;

public class LoggerTests
{
    /// <summary>
    /// Where the Logs folder beside TurboBatch.sln can't be made (a file stands in its place),
    /// logging is skipped and the caller goes on. Logger finds its folder once per process, so a
    /// fresh copy of it is loaded while the working directory is that folder.
    /// </summary>
    [Fact]
    public void LoggingIsSkippedWhenTheLogFolderCannotBeMade()
    {
        var folder = Directory.CreateTempSubdirectory("batchprinter-").FullName;
        File.WriteAllText(Path.Combine(folder, "TurboBatch.sln"), "");
        File.WriteAllText(Path.Combine(folder, "Logs"), "a file, not a folder");
        var workingDirectory = Directory.GetCurrentDirectory();
        var context = new AssemblyLoadContext("logger", isCollectible: true);
        try
        {
            Directory.SetCurrentDirectory(folder);
            var logger = context.LoadFromAssemblyPath(typeof(Logger).Assembly.Location).GetType(typeof(Logger).FullName!)!;

            var error = Record.Exception(() => logger.GetMethod(nameof(Logger.LogInfo))!.Invoke(null, new object[] { "no log folder" }));

            Assert.Null(error);
        }
        finally
        {
            Directory.SetCurrentDirectory(workingDirectory);
            context.Unload();
            Directory.Delete(folder, true);
        }
    }
}
