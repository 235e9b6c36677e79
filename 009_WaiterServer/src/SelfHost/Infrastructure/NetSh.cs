/*
 * Opens a TCP port in the Windows firewall by running netsh twice: first deleting any inbound rule
 * of the given name, then adding a fresh allow rule. Only the add's exit code is checked; the
 * delete's result is ignored. Every outcome, including an exception from starting the process,
 * ends in a log line rather than a throw.
 */
using System;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.SelfHost.Infrastructure
{
    /// <summary>
    /// Windows firewall rules through netsh.
    /// </summary>
    public sealed class NetSh
    {
        private NetSh()
        {
        }

        /// <summary>
        /// Replaces the inbound rule named ruleName with one that allows TCP on port. Failures are
        /// logged, never thrown: the server starts either way.
        /// </summary>
        public static void ConfigureFirewallRule(string ruleName, int port)
        {
            var logger = LogHost.GetLogger<NetSh>();
            // On other platforms the method returns after a warning, without starting any process.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                logger.LogWarning("Firewall rule {RuleName} for port {Port} is not set: netsh is only on Windows", ruleName, port);
                return;
            }

            try
            {
                // Deleting first means repeated calls replace the rule rather than add another one
                // with the same name.
                Run($"advfirewall firewall delete rule name=\"{ruleName}\"");
                var exitCode = Run($"advfirewall firewall add rule name=\"{ruleName}\" dir=in action=allow protocol=TCP localport={port}");
                if (exitCode == 0)
                    logger.LogInformation("Firewall rule {RuleName} allows port {Port}", ruleName, port);
                else
                    logger.LogWarning("netsh could not add firewall rule {RuleName} for port {Port}: exit code {ExitCode}", ruleName, port, exitCode);
            }
            catch (Exception e)
            {
                logger.LogWarning(e, "netsh could not add firewall rule {RuleName} for port {Port}", ruleName, port);
            }
        }

        /// <summary>
        /// Runs netsh with no window and no shell, blocks until it exits and returns its exit code;
        /// an exception from Process.Start is caught by the caller's catch.
        /// </summary>
        private static int Run(string arguments)
        {
            using var process = Process.Start(new ProcessStartInfo("netsh", arguments)
            {
                CreateNoWindow = true,
                UseShellExecute = false
            });
            process!.WaitForExit();
            return process.ExitCode;
        }
    }
}
