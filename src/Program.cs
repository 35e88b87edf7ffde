/*
 * Reads the command line by itself before any host exists and sets static switches from it, then
 * builds and runs the generic host with Startup.
 */
using System;
using GALLANIX.WebServer;
using GALLANIX.WebServer.Middleware;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

/// <summary>
/// Starts the web server. --InstanceName, --ApplicationMode and --AuthenticationMode on the command
/// line replace the defaults before the host creates Startup.
/// </summary>
public class Program
{
    public static AuthenticationMode AuthenticationMode { get; set; } = AuthenticationMode.Default;

    public static void Main(string[] args)
    {
        CreateHostBuilder(args).Build().Run();
    }

    public static IHostBuilder CreateHostBuilder(string[] args)
    {
        var commandLine = new ConfigurationBuilder().AddCommandLine(args).Build();
        // A missing flag gives null, which keeps the current InstanceName.
        Startup.InstanceName = commandLine["InstanceName"] ?? Startup.InstanceName;
        // Case is ignored, and numeric strings also parse; a missing or unparsable value keeps the
        // current mode.
        if (Enum.TryParse(commandLine["ApplicationMode"], true, out Startup.Mode applicationMode))
        {
            Startup.ApplicationMode = applicationMode;
        }
        if (Enum.TryParse(commandLine["AuthenticationMode"], true, out AuthenticationMode authenticationMode))
        {
            AuthenticationMode = authenticationMode;
        }
        // The content root is the executable's folder rather than the working directory.
        return Host.CreateDefaultBuilder(args)
            .UseContentRoot(AppContext.BaseDirectory)
            .ConfigureWebHostDefaults(webBuilder => webBuilder.UseStartup<Startup>());
    }
}
