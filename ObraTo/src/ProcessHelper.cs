using System.Runtime.InteropServices;

namespace ObraTo;

public static class ProcessHelper
{
    /// <summary>
    /// Restarts the current process
    /// </summary>
    /// <remarks>
    /// If the current process is the dotnet runtime, eg it is started with dotnet myProgram.dll, eg when
    /// between projects dotnet runtime references, the process will be started only with the dll arg,
    /// not with the dotnet command.
    /// </remarks>
    public static void RestartCurrentProcess()
    {
        RestartCurrentProcessInternal(null);
    }
    
    /// <summary>
    /// Restarts the current process
    /// </summary>
    /// <remarks>
    /// If the current process is the dotnet runtime, eg it is started with dotnet myProgram.dll, eg when
    /// between projects dotnet runtime references, the process will be started only with the dll arg,
    /// not with the dotnet command.
    /// </remarks>
    /// <param name="overrideNewExecutablePath">Overrides the new process path that should be started. If null,
    /// the main module file path of the current process is taken</param>
    public static void RestartCurrentProcess(string? overrideNewExecutablePath)
    {
        RestartCurrentProcessInternal(overrideNewExecutablePath);
    }
    
    private static void RestartCurrentProcessInternal(string? overrideNewExecutablePath)
    {
        try
        {
            var currentProcess = System.Diagnostics.Process.GetCurrentProcess();
            // With no override, the file of the running process's main module is started again.
            var fileName = overrideNewExecutablePath ?? currentProcess.MainModule?.FileName;
            // Passed as an argument list, so arguments with spaces or quotes arrive unchanged.
            var arguments = Environment.GetCommandLineArgs().Skip(1);

            var startInfo = new System.Diagnostics.ProcessStartInfo(fileName!, arguments)
            {
                UseShellExecute = false
            };

            // Start returns null when no new process was created; the throw lands in the catch
            // below, so this process keeps running.
            var newProcess = System.Diagnostics.Process.Start(startInfo);
            if (newProcess == null)
            {
                throw new InvalidOperationException("Failed to start new process instance");
            }

            // Leaves the new instance one second to start before this one ends.
            Thread.Sleep(1000);

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                const int SIGTERM = 15;
                const int SIGKILL = 9;

                // SIGTERM first lets the runtime run its shutdown handling; SIGKILL follows after
                // 300 ms only if the process is still alive.
                NativeLinuxMethods.kill(currentProcess.Id, SIGTERM);

                Thread.Sleep(300);

                try
                {
                    if (!currentProcess.HasExited)
                    {
                        NativeLinuxMethods.kill(currentProcess.Id, SIGKILL);
                    }
                }
                catch
                {
                    // Ignore errors, process might have already exited
                }

                // Reached only when neither signal ended the process; exits with code 0.
                Environment.Exit(0);
            }
            else
            {
                // Other platforms send no signals and exit directly.
                Environment.Exit(0);
            }
        }
        catch (Exception ex)
        {
            // Any failure is only written to the console; the caller gets no exception and the
            // current process keeps running.
            Console.WriteLine("Failed to restart application: " + ex.Message);
        }
    }
}
