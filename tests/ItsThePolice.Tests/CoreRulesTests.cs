/*
 * Unit tests drive the core rules directly, without a host process: an ATM robbery started at a
 * fixed time and then cancelled, solved or failed with wrong wires, a one-time upgrade of an
 * officer accuracy value, a corpse countdown and where a hat cosmetic is placed. Started and
 * SolvePuzzle are shared setup helpers, and each test builds its own director, so no state carries
 * from one test to the next. Time is a plain number passed into every call, so a test moves the
 * clock forward by passing a later value.
 */
using ItsThePolice.Core;
using Xunit;

namespace ItsThePolice.Tests
{
    public class CoreRulesTests
    {
        /// <summary>
        /// Builds a director seeded with 7, begins a day at time 100 and starts a session for
        /// player 42 at the ATM key at time 101. The snapshot from time 101 is returned through s.
        /// Both steps are asserted, so a broken setup fails here rather than later in the test.
        /// </summary>
        static AtmRobberyDirector Started(out AtmRobberySnapshot s)
        {
            var director = new AtmRobberyDirector(7);
            Assert.True(director.BeginDay("r1/3", 100));
            Assert.True(director.TryStart(42, "CasinoScene/0/atm", 0, 101));
            s = director.Snapshot(101);
            return director;
        }

        static void SolvePuzzle(AtmRobberyDirector director, AtmRobberySnapshot s, double now)
        {
            for (int wire = 0; wire < AtmRobberyDirector.WireCount; wire++)
            {
                // The correct socket for a wire is the one whose label equals the wire index. The
                // revision comes from a fresh snapshot before each connection, not from the s
                // passed in.
                int socket = System.Array.IndexOf(director.Snapshot(now).SocketLabels, wire);
                Assert.True(director.TryConnectWire(s.SessionId, 42, wire, socket, director.Snapshot(now).Revision, now));
            }
        }

        [Fact]
        public void CallerCancelReasonsFromPlayerLeftToPuzzleFailedEndTheRobbery()
        {
            var director = Started(out _);
            // None is refused: the call returns false and the robbery stays active.
            Assert.False(director.Cancel(AtmRobberyCancelReason.None, 102));
            Assert.True(director.Active);
            Assert.True(director.Cancel(AtmRobberyCancelReason.PlayerLeft, 102));
            Assert.False(director.Active);
            Assert.Equal(AtmRobberyPhase.Cancelled, director.Snapshot(102).Phase);
        }

        [Fact]
        public void HeldFromCallersCancelsTheRobbery()
        {
            var director = Started(out _);
            Assert.True(director.Cancel(AtmRobberyCancelReason.Held, 102));
            Assert.Equal(AtmRobberyPhase.Cancelled, director.Snapshot(102).Phase);
        }

        [Fact]
        public void SolvedPuzzleMarksTheAtmUsedAndPreparationRequestsTheFirstWave()
        {
            var director = Started(out var s);
            SolvePuzzle(director, s, 102);
            Assert.True(director.WasAtmUsed("CasinoScene/0/atm"));
            Assert.Equal(AtmRobberyPhase.Preparation, director.Snapshot(102).Phase);
            // Earlier events are drained first, so the Find below only sees events raised by the
            // tick.
            director.DrainEvents();
            // Ticks at exactly 102 + PreparationSeconds, the moment preparation runs out.
            Assert.True(director.Tick(102 + AtmRobberyDirector.PreparationSeconds));
            var wave = System.Array.Find(director.DrainEvents(), e => e.Type == AtmRobberyEventType.SpawnWave);
            Assert.NotNull(wave);
            Assert.Equal(AtmRobberyDirector.NormalOfficers, wave.OfficerCount);
            // Once the ATM is marked used, a later start at the same key is refused.
            Assert.False(director.TryStart(42, "CasinoScene/0/atm", 0, 200));
        }

        [Fact]
        public void SixWrongWiresFailThePuzzleAndLeaveTheAtmFree()
        {
            var director = Started(out var s);
            // The socket labelled 1 is always wrong for wire 0. Every attempt returns false, and
            // after MaximumWrongAttempts of them the session is cancelled without marking the ATM.
            int wrong = System.Array.IndexOf(s.SocketLabels, 1);
            for (int i = 0; i < AtmRobberyDirector.MaximumWrongAttempts; i++)
                Assert.False(director.TryConnectWire(s.SessionId, 42, 0, wrong, director.Snapshot(102).Revision, 102));
            Assert.Equal(AtmRobberyPhase.Cancelled, director.Snapshot(102).Phase);
            Assert.False(director.WasAtmUsed("CasinoScene/0/atm"));
        }

        [Fact]
        public void OnlyTheOldFifteenPercentDefaultIsUpgradedOnce()
        {
            // 15 at version 0 becomes 35. The same value at version 1 stays 15, and 20 at version
            // 0 is left unchanged.
            Assert.Equal(35f, OfficerAccuracyDefaults.UpgradeLegacyDefault(15f, 0));
            Assert.Equal(15f, OfficerAccuracyDefaults.UpgradeLegacyDefault(15f, 1));
            Assert.Equal(20f, OfficerAccuracyDefaults.UpgradeLegacyDefault(20f, 0));
        }

        [Fact]
        public void CorpseClockCountsDownFromLifetimeAndFallsDue()
        {
            var clock = new CorpseClock(4);
            // Observed at time 10. At time 15 the remaining time is Lifetime − 5, checked to 3
            // decimal places. It is due at exactly 10 + Lifetime, not before.
            Assert.True(clock.Observe(9, 10));
            Assert.Equal(CorpseClock.Lifetime - 5, clock.Remaining(9, 15), 3);
            Assert.False(clock.Due(9, 15));
            Assert.True(clock.Due(9, 10 + CorpseClock.Lifetime));
        }

        [Fact]
        public void HatSitsOnTheCentreOfItsSlotBox()
        {
            var hat = System.Array.Find(BonusCosmeticCatalog.All, entry => entry.Slot == BonusCosmeticSlot.Hat);
            var fitted = BonusCosmeticGeometry.Fit(BonusCosmeticGeometry.Definition(hat), hat.Slot, 2, 1, -3, .3, .2, .3, false);
            // The mean X and mean Z of the fitted vertices must fall within 0.2 of 2 and −3, the
            // first and third numeric arguments.
            Assert.InRange(System.Linq.Enumerable.Average(fitted.Vertices, point => point.X), 1.8, 2.2);
            Assert.InRange(System.Linq.Enumerable.Average(fitted.Vertices, point => point.Z), -3.2, -2.8);
        }
    }
}
