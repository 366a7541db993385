/*
 * Runs real online matches between separate player processes. StartRelay launches the relay stub
 * and reads its port from stdout, and Launch starts each player against that port with its own
 * data folder and user id. Most tests drive the players through the menus with typed commands and
 * check their screens and logs. The dual-client tests instead pass -chessMeleePhotonTest arguments
 * and drive each player through command.json and the result files it writes. Every process started
 * here is recorded so Dispose can kill it, and all folders live under one unique root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace ChessMelee.Tests
{
    // Two players online through the relay (stubs/PhotonServer), each started as a user starts it with its own
    // -photonUserId and persistentDataPath; driven by typed commands or by the dual-client harness.
    public class OnlinePlayTests : IDisposable
    {
        /// <summary>
        /// The default timeout in milliseconds (30 s) for screen, log and file polls; a few steps
        /// pass a longer one explicitly.
        /// </summary>
        private const int Wait = 30000;
        /// <summary>
        /// Unique per test instance, so parallel runs never share player data folders or harness
        /// output.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "ChessMeleeOnline_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Holds the relay and every player so that Dispose can stop them even after a failed
        /// assertion.
        /// </summary>
        private readonly List<Process> processes = new List<Process>();
        /// <summary>
        /// Set by StartRelay and read by Launch, so the relay has to be started before any player.
        /// </summary>
        private int port;

        public void Dispose()
        {
            // Kills each process tree still running and waits up to 5 s for it. An
            // InvalidOperationException from one process is ignored, so the others are still
            // killed and disposed.
            foreach (Process p in processes)
            {
                try
                {
                    if (!p.HasExited) p.Kill(true);
                    p.WaitForExit(5000);
                }
                catch (InvalidOperationException)
                {
                }
                p.Dispose();
            }
            // Errors from the folder delete are ignored so that cleanup itself never fails the
            // test.
            try { Directory.Delete(root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        private void StartRelay()
        {
            // Runs the relay DLL through dotnet with stdout and stderr redirected. The first
            // stdout line is how the port becomes known.
            ProcessStartInfo info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            info.ArgumentList.Add(PlayerHarness.Dll("PhotonServer"));
            // The relay gets the argument 0, and the port it actually listens on is read back from
            // its ready line below.
            info.ArgumentList.Add("0");
            Process relay = Process.Start(info);
            processes.Add(relay);
            string ready = relay.StandardOutput.ReadLine();
            Assert.StartsWith("PhotonServer ready on 127.0.0.1:", ready);
            port = int.Parse(ready.Substring(ready.LastIndexOf(':') + 1));
            // Both redirected streams are drained in the background and the results are discarded,
            // so the relay's output pipes are kept read.
            relay.StandardError.ReadToEndAsync();
            relay.StandardOutput.ReadToEndAsync();
        }

        private PlayerSession Launch(string name, string userId, params string[] extra)
        {
            // The folder is root/name and CreateDirectory also accepts an existing one, so
            // launching the same name again reuses that player's saved data.
            string persistent = Directory.CreateDirectory(Path.Combine(root, name)).FullName;
            List<string> arguments = new List<string> { "-photonPort", port.ToString(), "-photonUserId", userId };
            arguments.AddRange(extra);
            PlayerSession player = new PlayerSession(persistent, arguments.ToArray());
            // Recorded so that Dispose kills the player too.
            processes.Add(player.Process);
            return player;
        }

        private PlayerSession StartPlayer(string name)
        {
            // The user id follows from the folder name: for example, "b" becomes "user-b".
            return Launch(name, "user-" + name);
        }

        private static void EnterMatchmaking(PlayerSession player)
        {
            // Goes from the title screen through the connect button into the Easy pool. No wait
            // follows the last click, so callers wait on a screen or log line themselves.
            player.Send("wait 3", "click startButton", "wait 10", "click buttonConect", "wait 10", "click btnLevel1");
        }

        // The menus' way into an Easy match: the first player waits in the pool and becomes Master (White),
        // the second joins as guest (Black, first to move).
        private void StartMatch(out PlayerSession master, out PlayerSession guest)
        {
            // The relay has to exist before the players start, because Launch passes its port to
            // them.
            StartRelay();
            master = StartPlayer("a");
            guest = StartPlayer("b");
            EnterMatchmaking(master);
            // The guest only enters after the first player logs WaitingOpponent, so the first
            // player is already in the pool when they meet.
            master.WaitLog("WaitingOpponent");
            EnterMatchmaking(guest);
            // Each side waits until its basket shows its own colour: red for the Master and blue
            // for the guest.
            master.WaitFor(s => s.Contains("scene GameScene") && s.Contains("[redPieceGetImg]"), Wait);
            guest.WaitFor(s => s.Contains("scene GameScene") && s.Contains("[bluePieceGetImg]"), Wait);
            // The test's actions start only after the guest has applied the Master's snapshot.
            guest.WaitLog("reason=snapshot_applied");
        }

        private static string Board(string screen)
        {
            // Keeps only the basicPiece sprite lines and sorts them ordinally, so two screens
            // compare equal whatever order they list pieces in. A board with no pieces gives an
            // empty string.
            List<string> pieces = new List<string>();
            foreach (string line in screen.Split('\n'))
                if (line.StartsWith("sprite basicPiece", StringComparison.Ordinal)) pieces.Add(line);
            pieces.Sort(StringComparer.Ordinal);
            return string.Join("\n", pieces);
        }

        private static string RoomOf(string log)
        {
            // Takes the first room name in the given log text; the assertion prints the whole log
            // when none is found.
            Match m = Regex.Match(log, @"Joined Room: (\S+),");
            Assert.True(m.Success, log);
            return m.Groups[1].Value;
        }

        [Fact]
        public void MenusMeetInTheDifficultyPoolRoomWithFrozenSeatsAndBackCancels()
        {
            StartRelay();
            PlayerSession a = StartPlayer("a");
            PlayerSession b = StartPlayer("b");

            EnterMatchmaking(a);
            // The waiting panel with its Back button must be up, and the WaitingOpponent log
            // confirms that the player really waits in the pool.
            a.WaitFor(s => s.Contains("panel PPPanel(Clone)") && s.Contains("button buttonBack"), Wait);
            a.WaitLog("WaitingOpponent");
            a.Send("click buttonBack");
            // After the cancel, the waiting panel is gone and LevelPanel with the Easy button is
            // back.
            string cancelled = a.WaitFor(s => !s.Contains("PPPanel") && s.Contains("panel LevelPanel(Clone)"), Wait);
            Assert.Contains("button btnLevel1", cancelled);
            a.WaitLog("Cancelled");

            // Matchmaking again from the same LevelPanel; the cancelled room is gone, so b meets a in a's new room.
            a.Send("click btnLevel1");
            a.WaitFor(s => s.Contains("panel PPPanel(Clone)"), Wait);
            EnterMatchmaking(b);
            // Both players must leave their menu panels and reach GamePanel in GameScene before
            // the room names are compared.
            a.WaitFor(s => s.Contains("scene GameScene") && s.Contains("panel GamePanel(Clone)") && !s.Contains("PPPanel"), Wait);
            b.WaitFor(s => s.Contains("scene GameScene") && s.Contains("panel GamePanel(Clone)") && !s.Contains("LevelPanel"), Wait);
            b.WaitLog("reason=snapshot_applied");

            // Searching from the last "Joined Room:" skips the room that was cancelled and gives
            // the room a joined the second time.
            string roomA = RoomOf(a.Log.Substring(a.Log.LastIndexOf("Joined Room:", StringComparison.Ordinal)));
            // The room name carries the pool and the difficulty.
            Assert.StartsWith("Room1_easy-", roomA);
            Assert.Equal(roomA, RoomOf(b.Log));
            // Seats frozen by the Master: the guest holds seat version 1 as actor 2, and the snapshot it applied
            // carries the Master's match id (the guest's own placeholder was "network-pending-...").
            Match applied = Regex.Match(b.Log, @"state=Ready room=\S+ match=(\S+) actor=2 userId=user-b master=1 \S+ seatVersion=1 revision=0 .*reason=snapshot_applied");
            Assert.True(applied.Success, b.Log);
            Assert.StartsWith("network-", applied.Groups[1].Value);
            Assert.DoesNotContain("pending", applied.Groups[1].Value);
            Assert.DoesNotContain("[Exception]", a.Log + b.Log);
        }

        [Fact]
        public void NetworkMatchSyncsBothBoardsTheMasterClockEndsATurnAndConcedeEndsItForBoth()
        {
            StartMatch(out PlayerSession master, out PlayerSession guest);

            // The guest (Black) places; its intent is committed by the Master and shown on both.
            guest.Send("tap 4.5 0", "wait 10", "tap -2.5 0");
            // -2.5 is -6.35 + 4 × 0.9625, so the guest's tap lands on cell (4,4). The round
            // reaching two shows the Master committed it.
            master.WaitFor(s => s.Contains("[blueBasic] at (-2.5, 0)") && s.Contains("text textRound \"回合二\""), Wait);
            // Not its turn: the guest's taps change nothing.
            guest.Send("tap 4.5 0", "wait 10", "tap -2.5 0.96", "wait 10");
            // -1.5375 is -6.35 + 5 × 0.9625, so the Master places on cell (4,5).
            master.Send("tap 4.5 0", "wait 10", "tap -1.5375 0");
            string g = guest.WaitFor(s => s.Contains("[redBasic] at (-1.54, 0)") && s.Contains("回合三"), Wait);
            // The guest's off-turn attempt at (5,4) never shows up on its own board.
            Assert.DoesNotContain("at (-2.5, 0.96)", g);

            // The guest places on (5,4), and this time it is its turn.
            guest.Send("tap 4.5 0", "wait 10", "tap -2.5 0.9625");
            master.WaitFor(s => s.Contains("[blueBasic] at (-2.5, 0.96)") && s.Contains("回合四"), Wait);
            // The Master's end-turn spends its turn clock: the timeout commits a turn (with the automatic placement).
            master.Send("click buttonEnd");
            string m = master.WaitFor(s => s.Contains("text textRound \"回合五\""), Wait);
            g = guest.WaitFor(s => s.Contains("text textRound \"回合五\""), Wait);
            // Board joins its lines with '\n', so the line count is the number of pieces. Four
            // pieces means the three placements plus the one the timeout made.
            Assert.Equal(4, Board(m).Split('\n').Length);
            // The guest's sorted piece list matches the Master's exactly.
            Assert.Equal(Board(m), Board(g));

            // The guest's end-turn on its own turn goes to the Master as a timeout and passes the turn on both,
            // well before the 30 s clock would.
            guest.Send("click buttonEnd");
            g = guest.WaitFor(s => s.Contains("text textRound \"回合六\""), 15000);
            m = master.WaitFor(s => s.Contains("text textRound \"回合六\""), Wait);
            // One more piece than before: the guest's timeout also placed automatically.
            Assert.Equal(5, Board(m).Split('\n').Length);
            Assert.Equal(Board(m), Board(g));

            guest.Send("click buttonConced");
            m = master.WaitFor(s => s.Contains("panel OverPanel(Clone)"), Wait);
            g = guest.WaitFor(s => s.Contains("panel OverPanel(Clone)"), Wait);
            // Blue conceded, so both sides announce red as the winner.
            Assert.Contains("text textWinner \"红方胜利！\"", m);
            Assert.Contains("text textWinner \"红方胜利！\"", g);
            // The guest's OverPanel offers the rematch button too.
            Assert.Contains("button buttonReStart", g);
            Assert.DoesNotContain("[Exception]", master.Log + guest.Log);
        }

        [Fact]
        public void RematchFromOverPanelStartsANewMatchInTheSameRoom()
        {
            StartMatch(out PlayerSession master, out PlayerSession guest);
            guest.Send("tap 4.5 0", "wait 10", "tap -2.5 0");
            master.WaitFor(s => s.Contains("[blueBasic] at (-2.5, 0)"), Wait);
            master.Send("click buttonConced");
            master.WaitFor(s => s.Contains("panel OverPanel(Clone)"), Wait);
            guest.WaitFor(s => s.Contains("panel OverPanel(Clone)"), Wait);

            master.Send("click buttonReStart");
            // After only the Master's click, the waiting panel counts one of two confirmations.
            master.WaitFor(s => s.Contains("panel PPPanel(Clone)") && s.Contains("等待玩家确认 (1/2)"), Wait);
            guest.Send("click buttonReStart");
            // Both logs must announce the reopened match with epoch 1.
            master.WaitLog("[Rematch] 新对局已开放 epoch=1");
            guest.WaitLog("[Rematch] 新对局已开放 epoch=1");
            string g = guest.WaitFor(s => s.Contains("text textRound \"回合一\"") && !s.Contains("OverPanel") && !s.Contains("PPPanel"), Wait);
            // The rematch starts on an empty board.
            Assert.Equal(string.Empty, Board(g));

            // Same room, and the new match plays.
            Assert.Single(new HashSet<string>(Regex.Matches(master.Log + guest.Log, @"Joined Room: (\S+),").Select(x => x.Groups[1].Value)));
            guest.Send("tap 4.5 0", "wait 10", "tap -1.5375 0");
            // The new match takes the guest's placement on (4,5) and shows it on the Master.
            master.WaitFor(s => s.Contains("[blueBasic] at (-1.54, 0)") && s.Contains("回合二"), Wait);

            // Back to the menus and matched into a new room, whose rematch epochs start again at 1.
            master.Send("click buttonConced");
            foreach (PlayerSession p in new[] { master, guest })
            {
                p.WaitFor(s => s.Contains("panel OverPanel(Clone)"), Wait);
                p.Send("click buttonBack");
                p.WaitFor(s => s.Contains("panel ChoosePanel(Clone)"), Wait);
            }
            // Records how many WaitingOpponent lines exist before matchmaking again.
            int waited = Regex.Matches(master.Log, "WaitingOpponent").Count;
            master.Send("click buttonConect", "wait 10", "click btnLevel1");
            // Polls until a new WaitingOpponent line appears, up to Wait, so the Master is already
            // waiting in the pool before the guest enters, as in StartMatch.
            Stopwatch joining = Stopwatch.StartNew();
            while (Regex.Matches(master.Log, "WaitingOpponent").Count == waited && joining.ElapsedMilliseconds < Wait) Thread.Sleep(50);
            guest.Send("click buttonConect", "wait 10", "click btnLevel1");
            master.WaitFor(s => s.Contains("panel GamePanel(Clone)") && !s.Contains("PPPanel"), Wait);
            guest.WaitFor(s => s.Contains("panel GamePanel(Clone)") && !s.Contains("LevelPanel"), Wait);
            // Both logs together name exactly two rooms: the first room and the new one.
            Assert.Equal(2, new HashSet<string>(Regex.Matches(master.Log + guest.Log, @"Joined Room: (\S+),").Select(x => x.Groups[1].Value)).Count);
            guest.Send("click buttonConced");
            master.WaitFor(s => s.Contains("panel OverPanel(Clone)"), Wait);
            guest.WaitFor(s => s.Contains("panel OverPanel(Clone)"), Wait);
            master.Send("click buttonReStart");
            guest.Send("click buttonReStart");
            guest.WaitFor(s => s.Contains("text textRound \"回合一\"") && !s.Contains("OverPanel") && !s.Contains("PPPanel"), Wait);
            // The Master's log holds epoch 1 twice, once per room, so a new room's rematch epochs
            // start again.
            Assert.Equal(2, Regex.Matches(master.Log, @"\[Rematch\] 新对局已开放 epoch=1").Count);
            Assert.DoesNotContain("[Exception]", master.Log + guest.Log);
        }

        [Fact]
        public void QuitPlayerResumesByTicketAndALeaverForfeitsAfterOneGraceTurn()
        {
            StartMatch(out PlayerSession master, out PlayerSession guest);
            guest.Send("tap 4.5 0", "wait 10", "tap -2.5 0");
            master.WaitFor(s => s.Contains("[blueBasic] at (-2.5, 0)"), Wait);

            // The guest quits mid-match; its seat is kept and the Master shows the opponent away.
            guest.Send("quit");
            // The guest process really exits within Wait.
            Assert.True(guest.Process.WaitForExit(Wait));
            master.WaitFor(s => s.Contains("对手连接中断"), Wait);

            // Started again with the same data folder and user id, the menus' matchmaking resumes the match.
            PlayerSession again = Launch("b", "user-b");
            EnterMatchmaking(again);
            // The resumed player is back in the original match: the blue basket, the guest's piece
            // on (4,4), and round two.
            string resumed = again.WaitFor(s => s.Contains("scene GameScene") && s.Contains("[blueBasic] at (-2.5, 0)") && s.Contains("回合二"), Wait);
            Assert.Contains("[bluePieceGetImg]", resumed);
            again.WaitLog("[Reconnect] 已重返原房间并完成权威快照校验。");
            // Revision 1 (it was 0 when the guest first joined) shows that the guest resumed after
            // the one committed placement, still as actor 2 with seat version 1.
            Assert.Matches(@"state=Ready room=\S+ match=\S+ actor=2 userId=user-b master=1 \S+ seatVersion=1 revision=1 .*reason=snapshot_applied", again.Log);
            // The Master logs that the pending disconnect loss was called off.
            master.WaitLog("已恢复，取消断线判负");

            // It leaves again: its own turn times out on the Master's clock (the grace turn), and when its turn
            // comes round again it forfeits.
            again.Send("quit");
            Assert.True(again.Process.WaitForExit(Wait));
            master.WaitFor(s => s.Contains("对手连接中断"), Wait);
            master.Send("click buttonEnd");
            // This wait is longer than Wait because the absent side's automatic turn has to
            // complete first.
            master.WaitLog("断线方自动回合完成", 45000);
            // The clock must already have left "0s" before the next end-turn is sent.
            master.WaitFor(s => s.Contains("text textRound \"回合四\"") && !s.Contains("text textTime \"0s\""), Wait);
            master.Send("click buttonEnd");
            string over = master.WaitFor(s => s.Contains("panel OverPanel(Clone)"), Wait);
            Assert.Contains("text textWinner \"红方胜利！\"", over);
            // The Master's log gives the expired grace as the reason for the result.
            Assert.Contains("reason=disconnect_grace_expired", master.Log);
            Assert.DoesNotContain("[Exception]", master.Log + again.Log);
        }

        // The dual-client harness's driver: writes command.json as the bootstrap reads it and waits for the
        // numbered result.
        private sealed class Harness
        {
            internal string Role;
            /// <summary>
            /// The folder where the player reads commands and writes state.json, the numbered
            /// results and final.json. It is passed to the player as -chessMeleePhotonOutput.
            /// </summary>
            internal string Output;
            internal PlayerSession Player;
            /// <summary>
            /// Increments before each command, so the first command is numbered 1.
            /// </summary>
            private int sequence;

            internal Process Process => Player.Process;
            internal string Log => Player.Log;

            /// <summary>
            /// Re-reads state.json every 50 ms while it is missing or only partly written. Once
            /// Wait has passed, the exception filters no longer match, so the IO or JSON error is
            /// thrown.
            /// </summary>
            internal JsonElement State()
            {
                Stopwatch clock = Stopwatch.StartNew();
                while (true)
                {
                    try
                    {
                        return JsonDocument.Parse(File.ReadAllText(Path.Combine(Output, "state.json"))).RootElement;
                    }
                    catch (IOException) when (clock.ElapsedMilliseconds < Wait) { Thread.Sleep(50); }
                    catch (JsonException) when (clock.ElapsedMilliseconds < Wait) { Thread.Sleep(50); }
                }
            }

            internal JsonElement Command(string name, int intValue = 0)
            {
                // Every command gets the next number, so a result file from an earlier command is
                // never mistaken for this one.
                sequence++;
                string command = JsonSerializer.Serialize(new Dictionary<string, object>
                {
                    ["sequence"] = sequence, ["name"] = name, ["value"] = string.Empty, ["intValue"] = intValue
                });
                string temporary = Path.Combine(Output, "command.tmp");
                // The command is written to a temporary file and then moved over command.json, so
                // the player never reads a half-written command.
                File.WriteAllText(temporary, command);
                File.Move(temporary, Path.Combine(Output, "command.json"), true);
                // The result file name pads the number to four digits: sequence 7 gives
                // command-result-0007.json.
                string result = Path.Combine(Output, "command-result-" + sequence.ToString("D4") + ".json");
                Stopwatch clock = Stopwatch.StartNew();
                while (clock.ElapsedMilliseconds < Wait)
                {
                    try
                    {
                        // Read errors while the player is still writing are ignored, and the read
                        // is retried after 30 ms.
                        if (File.Exists(result)) return JsonDocument.Parse(File.ReadAllText(result)).RootElement;
                    }
                    catch (IOException) { }
                    catch (JsonException) { }
                    Thread.Sleep(30);
                }
                // Assert.Fail throws with the player's log attached, so the return after it is
                // never reached.
                Assert.Fail(Role + ": no result for " + name + "\n" + Log);
                return default(JsonElement);
            }
        }

        private Harness StartHarness(string role, string room, string scenario)
        {
            // For example, role A in room "baseline" writes to out-baseline-A, keeps its data in
            // baseline-A and runs as user-baseline-A.
            Harness h = new Harness { Role = role, Output = Path.Combine(root, "out-" + room + "-" + role) };
            h.Player = Launch(room + "-" + role, "user-" + room + "-" + role,
                "-chessMeleePhotonTest", "-chessMeleePhotonRole", role, "-chessMeleePhotonRoom", room,
                "-chessMeleePhotonScenario", scenario, "-chessMeleePhotonOutput", h.Output, "-chessMeleePhotonTimeout", "90");
            return h;
        }

        private static bool Ready(Harness h, long version)
        {
            // A player that has not yet written state.json is not ready, and State is not called
            // for it.
            if (!File.Exists(Path.Combine(h.Output, "state.json"))) return false;
            JsonElement state = h.State();
            // Ready means the state has reached at least the given version and reports a legal
            // input for this side.
            return state.GetProperty("stateVersion").GetInt64() >= version && state.GetProperty("legalInputAvailable").GetBoolean();
        }

        // Alternating submit_legal: whichever side has a legal input on its turn submits; each commits on both.
        private static void PlayMoves(Harness a, Harness b, int moves)
        {
            // Starts from version 0 and, after each move, requires at least the version the move
            // produced. A side that still shows an older state cannot be picked to move again.
            long version = 0;
            for (int i = 0; i < moves; i++)
            {
                Stopwatch clock = Stopwatch.StartNew();
                Harness mover = null;
                while (mover == null && clock.ElapsedMilliseconds < Wait)
                {
                    // a is checked before b, so a moves when both report a legal input at that
                    // version.
                    mover = Ready(a, version) ? a : Ready(b, version) ? b : null;
                    if (mover == null) Thread.Sleep(50);
                }
                Assert.NotNull(mover);
                JsonElement result = mover.Command("submit_legal");
                // The result's text is printed when the status is not PASS.
                Assert.True(result.GetProperty("status").GetString() == "PASS", result.ToString());
                // The next mover must have seen this commit.
                version = result.GetProperty("stateVersionAfter").GetInt64();
            }
        }

        // Both sides at the same revision with the same hash.
        private static JsonElement Agree(Harness a, Harness b)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (true)
            {
                // Both states are re-read on every 100 ms poll until the version and hash match or
                // Wait passes.
                JsonElement sa = a.State(), sb = b.State();
                bool same = sa.GetProperty("stateVersion").GetInt64() == sb.GetProperty("stateVersion").GetInt64() &&
                            sa.GetProperty("stateHash").GetString() == sb.GetProperty("stateHash").GetString();
                if (same || clock.ElapsedMilliseconds > Wait)
                {
                    // On timeout this assertion fails and prints both states. On success, a's
                    // state is returned.
                    Assert.True(same, sa + "\n" + sb);
                    return sa;
                }
                Thread.Sleep(100);
            }
        }

        private static void FinalizePasses(Harness h)
        {
            // The finalize command has to pass, then the player has to exit with code 0, and
            // final.json has to report PASS.
            Assert.Equal("PASS", h.Command("finalize").GetProperty("status").GetString());
            Assert.True(h.Process.WaitForExit(Wait));
            Assert.Equal(0, h.Process.ExitCode);
            JsonElement final = JsonDocument.Parse(File.ReadAllText(Path.Combine(h.Output, "final.json"))).RootElement;
            Assert.Equal("PASS", final.GetProperty("status").GetString());
            Assert.DoesNotContain("[Exception]", h.Log);
        }

        [Fact]
        public void DualClientHarnessBaselineAndNetworkLossPassOnBothSides()
        {
            StartRelay();
            // Without an exact room the harness cannot meet its partner and exits 2 at once.
            Harness lone = new Harness { Role = "A", Output = Path.Combine(root, "out-lone") };
            lone.Player = Launch("lone", "user-lone",
                "-chessMeleePhotonTest", "-chessMeleePhotonRole", "A", "-chessMeleePhotonOutput", lone.Output);
            Assert.True(lone.Process.WaitForExit(Wait));
            // Exit code 2 is what this harness returns when it has no room to meet its partner in.
            Assert.Equal(2, lone.Process.ExitCode);

            // Two pairs run at once in separate rooms, "baseline" and "loss", each with its own
            // scenario.
            Harness a = StartHarness("A", "baseline", "baseline");
            Harness b = StartHarness("B", "baseline", "baseline");
            Harness c = StartHarness("A", "loss", "network_loss");
            Harness d = StartHarness("B", "loss", "network_loss");

            PlayMoves(a, b, 6);
            JsonElement end = Agree(a, b);
            // Six submitted moves bring both sides to state version 6.
            Assert.Equal(6, end.GetProperty("stateVersion").GetInt64());

            // A guest intent built on a stale state is refused by the Master: the guest hears late (incoming
            // lag) that the Master conceded, and its move arrives after the match has moved on.
            Harness master = a.State().GetProperty("isMasterClient").GetBoolean() ? a : b;
            Harness late = master == a ? b : a;
            // The lag amount 2500 is passed in intValue.
            Assert.Equal("PASS", late.Command("set_incoming_lag", 2500).GetProperty("status").GetString());
            master.Player.Send("click buttonConced");
            Stopwatch conceded = Stopwatch.StartNew();
            while (master.State().GetProperty("outcome").GetString() == "Ongoing" && conceded.ElapsedMilliseconds < Wait) Thread.Sleep(50);
            // The result is not checked here; the refusal shows up in the late side's log instead.
            late.Command("submit_legal");
            late.Player.WaitLog("reason=state_hash_mismatch", Wait);
            Assert.Contains("[CoreNetwork] Master 拒绝操作", late.Log);
            // With the simulation cleared, the late side catches up to the Master's state.
            late.Command("clear_network_simulation");
            end = Agree(a, b);
            // Version 7 is the concede, the one commit after the six moves; the refused move added
            // none.
            Assert.Equal(7, end.GetProperty("stateVersion").GetInt64());
            Assert.NotEqual("Ongoing", end.GetProperty("outcome").GetString());
            FinalizePasses(a);
            FinalizePasses(b);

            // network_loss on the guest: it times out, reconnects, rejoins with the same actor, seat and board,
            // and the match goes on.
            PlayMoves(c, d, 2);
            // The side that is not the Master is the one that loses its network.
            Harness guest = c.State().GetProperty("isMasterClient").GetBoolean() ? d : c;
            JsonElement before = Agree(c, d);
            // The seat fields are taken from the guest's own state before the loss, to compare
            // after it rejoins.
            JsonElement seatBefore = guest.State();
            Assert.Equal("PASS", guest.Command("network_loss").GetProperty("status").GetString());
            Stopwatch clock = Stopwatch.StartNew();
            while (guest.State().GetProperty("recoveryCount").GetInt32() < 1 && clock.ElapsedMilliseconds < 40000) Thread.Sleep(100);
            JsonElement after = guest.State();
            Assert.Equal(1, after.GetProperty("recoveryCount").GetInt32());
            Assert.Equal(seatBefore.GetProperty("actorNumber").GetInt32(), after.GetProperty("actorNumber").GetInt32());
            Assert.Equal(seatBefore.GetProperty("blackActorNumber").GetInt32(), after.GetProperty("blackActorNumber").GetInt32());
            // The rejoined guest's state hash equals the hash the pair agreed on before the loss,
            // so its board did not change.
            Assert.Equal(before.GetProperty("stateHash").GetString(), after.GetProperty("stateHash").GetString());
            // After the rejoin, the guest owns exactly one player locally.
            Assert.Equal(1, after.GetProperty("localOwnedPlayerCount").GetInt32());
            PlayMoves(c, d, 2);
            long version = Agree(c, d).GetProperty("stateVersion").GetInt64();
            // The Master's four-chain preparation becomes its core state and reaches the guest at that revision.
            JsonElement prepared = (guest == c ? d : c).Command("prepare_four_chain");
            Assert.True(prepared.GetProperty("status").GetString() == "PASS", prepared.ToString());
            // Preparing counts as one commit: the version rises by exactly one, and the guest
            // reaches it too.
            Assert.Equal(version + 1, prepared.GetProperty("stateVersionAfter").GetInt64());
            Assert.Equal(version + 1, Agree(c, d).GetProperty("stateVersion").GetInt64());
            // A failed run in a room leaves the room on quit and then exits with the harness's code 5.
            Assert.Equal("PASS", d.Command("fail").GetProperty("status").GetString());
            Assert.True(d.Process.WaitForExit(Wait));
            Assert.Equal(5, d.Process.ExitCode);
            Assert.Contains("\"status\": \"FAIL\"", File.ReadAllText(Path.Combine(d.Output, "final.json")));
            // The remaining player c still finalizes cleanly after its partner failed.
            FinalizePasses(c);
        }
    }
}
