/*
 * End-to-end tests start Host.dll from the test output folder as a child process in a new
 * temporary directory. They type commands on its standard input and look for text in what it
 * prints. xUnit creates a new instance for each test, so every test gets its own process and
 * directory. Run sends the commands followed by "sync", which the host rejects as an unknown
 * command, and that rejection line marks the end of the reply. All printed lines pile up in
 * output, so a test can also look back at earlier replies. Dispose asks the host to quit, kills it
 * if needed and deletes the directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ItsThePolice.Tests
{
    // Each job as a new user runs it: the example host loads PolicePlugin and takes typed commands.
    public sealed class HostJobTests : IDisposable
    {
        /// <summary>
        /// One host process per test instance, with stdin and stdout redirected.
        /// </summary>
        readonly Process host;
        /// <summary>
        /// The host's working directory, so any files it writes stay inside this folder and are
        /// deleted in Dispose.
        /// </summary>
        readonly string directory = Directory.CreateTempSubdirectory("police-host").FullName;
        /// <summary>
        /// Every line the host has printed since the start, gathered across all calls to Run.
        /// </summary>
        readonly List<string> output = new List<string>();

        public HostJobTests()
        {
            // The path is quoted so that a base directory containing spaces is passed to dotnet as
            // a single argument.
            var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Host.dll") + "\"") { WorkingDirectory = directory, RedirectStandardInput = true, RedirectStandardOutput = true };
            host = Process.Start(start);
        }

        // Sends the commands and returns what the host printed for them.
        string Run(params string[] commands)
        {
            // The extra "sync" command marks the end: reading stops at its "Unknown command" reply
            // or at the end of the stream, and that reply is never stored.
            foreach (var command in commands.Append("sync")) host.StandardInput.WriteLine(command);
            // from is where this call's lines begin, so only those lines are returned.
            int from = output.Count; string line;
            while ((line = host.StandardOutput.ReadLine()) != null && line != "Unknown command: sync") output.Add(line);
            return string.Join("\n", output.Skip(from));
        }

        /// <summary>
        /// Shared start for the police tests: a day, a 2-second wait, a kill, then 8 seconds for
        /// the police to respond.
        /// </summary>
        string Pursuit() => Run("day", "wait 2", "kill", "wait 8");

        [Fact]
        public void CivilianKilledAtNightBringsAWaveAndWanted()
        {
            string seen = Pursuit();
            Assert.Contains("Police pursuit accepted", seen);
            Assert.Contains("Police wave spawned for player 76561198000000001: 3 native officers.", seen);
            Assert.Contains("HUD: POLICE ARRIVED", seen);
            Assert.Contains("HUD: WANTED", Run("wait 5"));
        }

        [Theory]
        [InlineData("F10", "Bail queued: $500", "Surrender accepted")]
        [InlineData("F11", "Bribe paid $2,000", "money 3,000")]
        public void HeldExitKeySurrendersOrPaysTheBribe(string key, string result, string shown)
        {
            Pursuit();
            // Switches to the Gameplay layer before holding the key, and holds it for 2 seconds
            // before releasing.
            string seen = Run("layer Gameplay", "hold " + key, "wait 2", "release " + key, "wait 3");
            Assert.Contains(result, seen);
            Assert.Contains(shown, seen);
        }

        [Fact]
        public void ShotOfficersDieOneShotPerCooldownAndTheLastEndsTheWave()
        {
            Pursuit();
            Assert.Contains("Officer 1: EntityDead", Run("shoot"));
            // A second shot right after the first leaves officer 2 Idle. The 1-second waits below
            // are what let the next shots kill.
            Assert.Contains("Officer 2: Idle", Run("shoot"));
            string seen = Run("wait 1", "shoot", "wait 1", "shoot", "wait 2");
            Assert.Contains("Officer 2: EntityDead", seen);
            Assert.Contains("Officer 3: EntityDead", seen);
            // Either message counts, because the last kill may clear wanted status or bring in a
            // new wave.
            Assert.True(seen.Contains("Wanted cleared") || seen.Contains("Police wave spawned"), seen);
        }

        [Fact]
        public void OfficersInSightShootBodyPartsOneByOneThenArrestForBail()
        {
            Pursuit();
            // 120 waits of half a second, 60 seconds in total, with the player standing in the
            // officers' sight.
            string seen = Run(Enumerable.Repeat("wait .5", 120).ToArray());
            var states = Regex.Matches(seen, "Host body parts: (.*)").Select(m => m.Groups[1].Value).Distinct().ToList();
            // At least three distinct body-part states must appear, and the last one must be
            // "none".
            Assert.True(states.Count >= 3 && states.Last() == "none", seen);
            Assert.Contains("police: Bail accepted.", seen);
            Assert.Contains("Chaos Night bail queued: 76561198000000001:1:Arrest", seen);
        }

        [Fact]
        public void AtmRobberyWiredThroughTheWavesCashesOut()
        {
            string panel = Run("day", "wait 2", "interact", "wait 2");
            // Reads "socket=wire N" pairs from the panel text. Exactly three pairs must appear.
            var labels = Regex.Matches(panel, @"(\d)=wire (\d)").Select(m => (socket: m.Groups[1].Value, wire: m.Groups[2].Value)).ToList();
            Assert.Equal(3, labels.Count);
            // In wire order, presses the wire digit and then its socket digit, which connects each
            // wire.
            foreach (var (socket, wire) in labels.OrderBy(l => l.wire)) Run("press Digit" + wire, "press Digit" + socket);
            // Out of the officers' sight through the defense, back at the ATM only to cash out.
            string seen = Run("go 0 40", "wait 47", "go 0 0", "press K", "go 0 40", "wait 1");
            Assert.Contains("ATM paid $3,000", seen);
            Assert.Contains("money 8,000", seen);
        }

        [Fact]
        public void HouseShopSellsBonusApparelForTicketsAndRerolls()
        {
            Assert.Contains("Apparel reroll stand spawned", Run("day", "wait 2", "home", "wait 5"));
            Assert.Contains("unlocked", Run("buy 5"));
            // Searches all the output so far for the latest line that mentions tickets, which
            // shows 90 after the purchase.
            Assert.Contains("tickets 90", output.Last(l => l.Contains("tickets")));
            string seen = Run("reroll", "wait 1");
            Assert.Contains("Apparel refreshed", seen);
            // The reroll lowers the tickets from 90 to 88.
            Assert.Contains("tickets 88", seen);
        }

        [Fact]
        public void JoiningGuestReceivesPoliceMessages()
        {
            Run("day", "wait 2", "join");
            // int.Parse throws if the message is missing, which fails the test.
            int received = int.Parse(Regex.Match(Run("wait 3"), @"guest received (\d+) police messages").Groups[1].Value);
            Assert.True(received > 0);
        }

        public void Dispose()
        {
            host.StandardInput.WriteLine("quit");
            // Waits up to 10 seconds for a clean exit before killing the process.
            if (!host.WaitForExit(10000)) host.Kill();
            Directory.Delete(directory, true);
        }
    }
}
