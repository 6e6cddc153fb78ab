/*
 * Sample console program that opens either a license server (floating) or a license folder
 * (node-locked) through GateKeeper, prints the feature list and one feature's usage, then tries
 * one checkout and checks the feature back in. In floating mode it attaches the status handler
 * before Connect, so status changes raised from Connect onward are printed, and it lists who holds
 * the feature. A refused checkout is reported and the run continues. Any other exception ends the
 * run with exit code 1.
 */
using System;
using Common.GateKeeper;
using Common.GateKeeper.Enums;
using Common.GateKeeper.Exceptions;

namespace GateKeeperExample
{
    /// <summary>
    /// Opens a license source with GateKeeper, lists its features, shows the usage of one feature
    /// and tries to check it out and back in.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Exactly four arguments are required; any other count prints the usage line and exits
            // with 1.
            if (args.Length != 4)
            {
                Console.WriteLine("Usage: GateKeeperExample <floating|nodelocked> <port@host | license folder> <feature> <version>");
                return 1;
            }
            // Only the exact text "floating" selects a floating license; any other first argument,
            // including a misspelling, falls through to node-locked.
            bool floating = args[0] == "floating";
            string feature = args[2], version = args[3];
            try
            {
                // args[1] is port@host for floating and a folder for node-locked. Leaving the
                // using block disposes the GateKeeper, which GateKeeperTests shows checks in
                // whatever is still checked out and releases the job.
                using (var gateKeeper = new GateKeeper(floating ? ENLicenseType.Floating : ENLicenseType.NodeLocked, args[1]))
                {
                    if (floating)
                    {
                        gateKeeper.LicenseServerStatusChanged += (sender, e) => Console.WriteLine("License server status: " + e.LicenseServerStatus);
                        gateKeeper.Connect();
                        Console.WriteLine("License server available: " + gateKeeper.IsLicenseServerAvailable());
                    }

                    Console.WriteLine("Features: " + string.Join(", ", gateKeeper.GetAllFeatures()));
                    FeatureUsage usage = gateKeeper.GetFeatureUsage(feature, version);
                    // An uncounted feature carries no meaningful counts, so only the counted
                    // branch prints totals, use and overdraft.
                    Console.WriteLine(usage.Uncounted
                        ? feature + " usage: uncounted"
                        : feature + " usage: " + usage.TotalAvailable + " in all, " + usage.InUse + " in use, " + usage.Overdraft + " overdraft");
                    if (floating)
                    {
                        Console.WriteLine(feature + " held by: " + string.Join(", ", gateKeeper.GetHostAndUserOfFeature(feature)));
                    }

                    // Only a refused checkout is caught here, so the check-in below still runs and
                    // the exit code stays 0; every other exception reaches the outer catch.
                    try
                    {
                        gateKeeper.CheckOutLicense(feature, version, 1);
                        Console.WriteLine(feature + " checked out");
                    }
                    catch (CheckOutFailedException e)
                    {
                        Console.WriteLine("Checkout refused: error " + e.ErrorCode + ": " + e.Message);
                    }
                    // Runs even after a refused checkout; NodeLockedTests makes the same call
                    // after a refusal and expects no exception.
                    gateKeeper.CheckInLicense(feature, false);
                }
                return 0;
            }
            catch (Exception e)
            {
                // Prints, for example, LicenseSourceUnavailableException and its message when the
                // server has gone away.
                Console.WriteLine(e.GetType().Name + ": " + e.Message);
                return 1;
            }
        }
    }
}
