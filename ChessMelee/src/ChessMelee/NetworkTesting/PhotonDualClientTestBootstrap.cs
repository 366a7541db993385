/*
 * Installs a test harness only when the process is started with a specific command-line switch,
 * and uses it to drive one of two Photon clients from files. Start reads the arguments, clears
 * earlier outputs, waits for BeginScene and GameMgr, and then starts exact-room matchmaking
 * through the lobby manager. Update samples client state into state.json every quarter second,
 * appends changed samples to timeline.jsonl, and polls command.json for a command with a higher
 * sequence number. Each command runs as a coroutine and writes a numbered result file; some
 * commands end the run through FinalizeAndQuit, which writes final.json once and quits with an
 * exit code. The recovery tracking, the counters and the log hook all share fields that every
 * state sample reports.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ChessMelee.AI;
using ChessMelee.Core;
using ChessMelee.RuntimeRules;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace ChessMelee.NetworkTesting
{
    /// <summary>
    /// Lives on a DontDestroyOnLoad object, so it survives the BeginScene and GameScene loads that
    /// matchmaking causes.
    /// </summary>
    public sealed class PhotonDualClientTestBootstrap : MonoBehaviour
    {
        /// <summary>
        /// HasArgument matches the enable switch case-insensitively, and the switch takes no value;
        /// the other switches are read as name/value pairs through PhotonDualClientTestRuntime.
        /// </summary>
        private const string EnableArgument = "-chessMeleePhotonTest";
        private const string RoleArgument = "-chessMeleePhotonRole";
        private const string RoomArgument = "-chessMeleePhotonRoom";
        private const string ScenarioArgument = "-chessMeleePhotonScenario";
        private const string OutputArgument = "-chessMeleePhotonOutput";
        private const string TimeoutArgument = "-chessMeleePhotonTimeout";
        /// <summary>
        /// Sets how often Update rewrites state.json. ExecuteActionCommitGap also uses it as the
        /// real-time pause between flushing an intent and arming connection loss.
        /// </summary>
        private const float StateWriteIntervalSeconds = 0.25f;
        /// <summary>
        /// Sets how many frames Start waits for GameMgr.Instance to appear; at 60 frames per second
        /// that is about 15 seconds.
        /// </summary>
        private const int SceneInitializationFrameLimit = 900;

        private string _role;
        private string _scenario;
        private string _roomName;
        private string _outputDirectory;
        private string _statePath;
        private string _timelinePath;
        private string _commandPath;
        private string _finalPath;
        private string _startedUtc;
        private float _deadline;
        private float _nextStateWrite;
        /// <summary>
        /// Raised by every CaptureState call, including the before/after captures of a command and
        /// the final capture, so sample numbers in the outputs are not contiguous per file.
        /// </summary>
        private long _sampleSequence;
        /// <summary>
        /// Starts at 0, so a command must carry a sequence of 1 or more to run. A command.json that
        /// still holds an already-seen sequence is ignored.
        /// </summary>
        private int _lastCommandSequence;
        /// <summary>
        /// Makes commands run one at a time: Update polls command.json only while this is false.
        /// </summary>
        private bool _commandRunning;
        /// <summary>
        /// Once set, Update does nothing and FinalizeAndQuit returns at once, so at most one final
        /// result is produced.
        /// </summary>
        private bool _finalized;
        private bool _quitScheduled;
        /// <summary>
        /// Stores the key of the last sample appended to the timeline. WriteCurrentState skips
        /// unforced rows whose key matches it.
        /// </summary>
        private string _lastTimelineFingerprint = string.Empty;
        private int _acceptedInputs;
        /// <summary>
        /// Counts only inputs committed after the first completed recovery cycle, as set by
        /// _hasCompletedRecovery.
        /// </summary>
        private int _postRecoveryAcceptedInputs;
        private int _recoveryCount;
        /// <summary>
        /// Set by BeginNetworkLossInternal. A recovery counts only after the client has first been
        /// seen unavailable (_recoveryBecameUnavailable) and then ready again.
        /// </summary>
        private bool _recoveryCycleArmed;
        private bool _recoveryBecameUnavailable;
        private bool _hasCompletedRecovery;
        /// <summary>
        /// Stays true from arming SimulateConnectionLoss until ReleaseLossSimulationAfterDisconnect
        /// turns it off, and blocks a second network_loss command in that span.
        /// </summary>
        private bool _networkLossRoutineActive;
        private int _errorCount;
        private int _exceptionCount;
        private string _lastError = string.Empty;
        private string _lastCommand = string.Empty;
        private string _lastCommandStatus = string.Empty;
        /// <summary>
        /// Reported in every sample. It is "none" until a loss is armed ("network_interruption") or
        /// an explicit leave is requested ("explicit_leave"); the later of the two wins.
        /// </summary>
        private string _disconnectClassification = "none";

        /// <summary>
        /// Runs before the first scene loads. Without the enable switch no object is created, so
        /// normal launches carry no harness.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void InstallWhenRequested()
        {
            if (!HasArgument(EnableArgument))
            {
                return;
            }

            var bootstrap = new GameObject("PhotonDualClientTestBootstrap");
            DontDestroyOnLoad(bootstrap);
            bootstrap.AddComponent<PhotonDualClientTestBootstrap>();
        }

        /// <summary>
        /// Runs as a coroutine so it can wait across frames for scene loading and GameMgr before
        /// starting matchmaking.
        /// </summary>
        private IEnumerator Start()
        {
            Application.runInBackground = true;
            _role = PhotonDualClientTestRuntime.GetArgument(RoleArgument, "unknown");
            _scenario = PhotonDualClientTestRuntime.GetArgument(ScenarioArgument, "baseline");
            _roomName = PhotonDualClientTestRuntime.GetArgument(RoomArgument, "");
            _outputDirectory = PhotonDualClientTestRuntime.ResolveOutputPath(
                PhotonDualClientTestRuntime.GetArgument(OutputArgument, ""),
                "PhotonDualClient-" + _role);
            // 240 seconds is the fallback timeout handed to the runtime helper. The deadline below
            // turns it into an absolute real-time value.
            int timeoutSeconds = PhotonDualClientTestRuntime.GetPositiveIntArgument(TimeoutArgument, 240);

            // At this point _finalPath is still null, so FinalizeAndQuit writes no final.json; the
            // failure shows only in the log and as exit code 2.
            if (string.IsNullOrWhiteSpace(_roomName))
            {
                FinalizeAndQuit("FAIL", "A non-empty exact Photon test room is required.", 2);
                yield break;
            }

            // Results from a previous run in the same directory are removed before sampling
            // starts. command.json is only ever read here and is not removed.
            Directory.CreateDirectory(_outputDirectory);
            _statePath = Path.Combine(_outputDirectory, "state.json");
            _timelinePath = Path.Combine(_outputDirectory, "timeline.jsonl");
            _commandPath = Path.Combine(_outputDirectory, "command.json");
            _finalPath = Path.Combine(_outputDirectory, "final.json");
            DeleteIfExists(_statePath);
            DeleteIfExists(_timelinePath);
            DeleteIfExists(_finalPath);

            _startedUtc = DateTime.UtcNow.ToString("O");
            // Uses realtimeSinceStartup, so time scale and pauses do not stretch the timeout.
            _deadline = Time.realtimeSinceStartup + timeoutSeconds;
            // Hooked before the scene load so that errors logged during loading are counted in
            // errorCount and exceptionCount.
            Application.logMessageReceived += OnLogMessage;
            yield return null;
            yield return null;

            // Loads BeginScene in single mode only when a different scene is active, and waits for
            // the async load to finish.
            if (!string.Equals(SceneManager.GetActiveScene().name, "BeginScene", StringComparison.Ordinal))
            {
                yield return SceneManager.LoadSceneAsync("BeginScene", LoadSceneMode.Single);
            }

            // Polls once per frame and stops as soon as GameMgr.Instance exists, or after
            // SceneInitializationFrameLimit frames.
            for (int frame = 0; frame < SceneInitializationFrameLimit && GameMgr.Instance == null; frame++)
            {
                yield return null;
            }

            if (GameMgr.Instance == null)
            {
                FinalizeAndQuit("FAIL", "GameMgr did not initialize in BeginScene.", 3);
                yield break;
            }

            // Puts the game into network mode and drops any pending tutorial configuration before
            // the lobby takes over.
            GameMgr.Instance.CurrentMode = GameMgr.GameMode.Network;
            GameMgr.Instance.pendingTutorialConfig = null;

            NetworkLobbyMgr lobby = NetworkLobbyMgr.EnsureInstance();
            // Subscribes before matchmaking starts, so the first lobby state change already forces
            // a timeline row. OnDestroy removes the handler.
            lobby.OnStateChanged += OnLobbyStateChanged;
            lobby.StartExactRoomTestMatchmaking(_roomName, 2, "GameScene");
            Debug.Log("[PhotonDualTest] Started role=" + _role + ", scenario=" + _scenario + ", room=" + _roomName);
            // Forces a first timeline row even though no fingerprint has been recorded yet.
            WriteCurrentState(true);
        }

        private void OnDestroy()
        {
            Application.logMessageReceived -= OnLogMessage;
            if (NetworkLobbyMgr.Instance != null)
            {
                NetworkLobbyMgr.Instance.OnStateChanged -= OnLobbyStateChanged;
            }
        }

        /// <summary>
        /// The order matters. Recovery tracking runs before the periodic sample, so a completed
        /// recovery shows up in the same frame's state. The deadline is checked even while a
        /// command coroutine is still running.
        /// </summary>
        private void Update()
        {
            if (_finalized)
            {
                return;
            }

            TrackRecoveryCycle();
            // _nextStateWrite starts at 0, so the first Update after Start writes a sample at
            // once.
            if (Time.realtimeSinceStartup >= _nextStateWrite)
            {
                _nextStateWrite = Time.realtimeSinceStartup + StateWriteIntervalSeconds;
                WriteCurrentState(false);
            }

            if (!_commandRunning)
            {
                TryStartNextCommand();
            }

            if (Time.realtimeSinceStartup >= _deadline)
            {
                FinalizeAndQuit("FAIL", "Client harness timed out before finalization.", 4);
            }
        }

        /// <summary>
        /// Runs a two-phase check while a loss cycle is armed. First it must see the client
        /// unavailable: disconnected, out of the room, without a coordinator, recovering, awaiting
        /// a recovery snapshot, or with input frozen. Later, IsReadyForNetworkActions must hold.
        /// Only then does the recovery count go up by one and the cycle disarm. If the client never
        /// drops, the cycle stays armed.
        /// </summary>
        private void TrackRecoveryCycle()
        {
            if (!_recoveryCycleArmed)
            {
                return;
            }

            var coordinator = NetworkMatchCoordinator.Instance;
            if (!PhotonNetwork.IsConnected || !PhotonNetwork.InRoom ||
                coordinator == null || coordinator.IsRecoveringConnection ||
                coordinator.IsAwaitingRecoverySnapshot || coordinator.IsLocalInputFrozen)
            {
                _recoveryBecameUnavailable = true;
            }

            if (_recoveryBecameUnavailable && IsReadyForNetworkActions())
            {
                _recoveryCycleArmed = false;
                _recoveryBecameUnavailable = false;
                _hasCompletedRecovery = true;
                _recoveryCount++;
                Debug.Log("[PhotonDualTest] Recovery completed role=" + _role + ", count=" + _recoveryCount);
            }
        }

        /// <summary>
        /// Called every idle frame. A missing file, a read failure or unparsable JSON (for example
        /// a file caught mid-write) is silently retried on the next frame.
        /// </summary>
        private void TryStartNextCommand()
        {
            if (string.IsNullOrWhiteSpace(_commandPath) || !File.Exists(_commandPath))
            {
                return;
            }

            PhotonDualClientCommand command;
            try
            {
                command = JsonUtility.FromJson<PhotonDualClientCommand>(File.ReadAllText(_commandPath));
            }
            catch (Exception)
            {
                return;
            }

            if (command == null || command.sequence <= _lastCommandSequence)
            {
                return;
            }

            // The sequence is recorded before the command runs, so a command that fails is not run
            // again unless a higher sequence is written.
            _lastCommandSequence = command.sequence;
            _commandRunning = true;
            StartCoroutine(ExecuteCommand(command));
        }

        /// <summary>
        /// Captures state before and after the command. The result starts as FAIL, so a handler
        /// that exits early only needs to set a message. Finalization, if requested, happens only
        /// after the result file and a forced state row are written.
        /// </summary>
        private IEnumerator ExecuteCommand(PhotonDualClientCommand command)
        {
            PhotonDualClientState before = CaptureState();
            var result = new PhotonDualClientCommandResult
            {
                sequence = command.sequence,
                role = _role,
                scenario = _scenario,
                name = command.name ?? string.Empty,
                status = "FAIL",
                message = string.Empty,
                stateVersionBefore = before.stateVersion,
                stateHashBefore = before.stateHash
            };
            _lastCommand = result.name;

            bool finalizeAfterWrite = false;
            int finalizeExitCode = 0;
            string finalizeStatus = "PASS";
            // An empty or whitespace value falls back to "Scenario completed." The reason is used
            // both as the finalize command's message and as the final result's reason.
            string finalizeReason = string.IsNullOrWhiteSpace(command.value)
                ? "Scenario completed."
                : command.value;
            // Matching trims and lowercases the name, so " Capture " selects capture. A null name
            // becomes empty and falls to the unknown-command branch.
            switch ((command.name ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "capture":
                    Pass(result, "State captured.", true, true);
                    break;

                case "submit_legal":
                    yield return ExecuteLegalInput(result);
                    break;

                case "submit_then_network_loss":
                    yield return ExecuteActionCommitGap(result);
                    break;

                case "network_loss":
                    BeginNetworkLoss(result);
                    break;

                case "set_incoming_lag":
                    // A negative intValue is clamped to 0, and 0 lag turns the peer simulation off
                    // in ConfigurePeerSimulation.
                    ConfigureIncomingLag(Mathf.Max(0, command.intValue), result);
                    break;

                case "clear_network_simulation":
                    ClearNetworkSimulation();
                    Pass(result, "Network simulation cleared.", true, true);
                    break;

                case "send_duplicate_snapshots":
                    // Here intValue is the target actor number; 0 or less makes
                    // SendInjectedSnapshots pick the other actor in the room. Two events are
                    // requested with no match override.
                    SendInjectedSnapshots(command.intValue, 2, string.Empty, result);
                    break;

                case "send_stale_snapshot":
                    // Sends one event and passes the command's value as the match override.
                    SendInjectedSnapshots(command.intValue, 1, command.value, result);
                    break;

                case "prepare_four_chain":
                    PrepareFourChain(result);
                    break;

                case "destroy_local_player":
                    yield return DestroyLocalPlayer(result);
                    break;

                case "spawn_duplicate_player":
                    yield return SpawnDuplicatePlayer(result);
                    break;

                case "request_rematch":
                    RequestRematch(result);
                    break;

                case "explicit_leave":
                    ExplicitLeave(result);
                    break;

                case "finalize":
                    Pass(result, finalizeReason, true, true);
                    finalizeAfterWrite = true;
                    break;

                // The command itself is reported as PASS, because it was carried out. The run then
                // ends with final status FAIL and exit code 5.
                case "fail":
                    result.status = "PASS";
                    result.accepted = true;
                    result.sent = true;
                    result.message = "Failure finalization acknowledged.";
                    finalizeAfterWrite = true;
                    finalizeStatus = "FAIL";
                    finalizeExitCode = 5;
                    break;

                default:
                    result.message = "Unknown command: " + result.name;
                    break;
            }

            PhotonDualClientState after = CaptureState();
            result.stateVersionAfter = after.stateVersion;
            result.stateHashAfter = after.stateHash;
            result.writtenUtc = DateTime.UtcNow.ToString("O");
            _lastCommandStatus = result.status;
            // The file name comes from the command sequence; for example, sequence 7 is written as
            // command-result-0007.json.
            WriteJsonAtomic(GetCommandResultPath(command.sequence), JsonUtility.ToJson(result, true));
            WriteCurrentState(true);
            // Cleared before finalizing. After FinalizeAndQuit sets _finalized, Update stops
            // polling anyway.
            _commandRunning = false;

            if (finalizeAfterWrite)
            {
                FinalizeAndQuit(finalizeStatus, finalizeReason, finalizeExitCode);
            }
        }

        /// <summary>
        /// Builds the first non-terminal legal action for the local team, submits it through the
        /// coordinator, flushes Photon's queue and then polls each frame for up to 12 seconds. A
        /// commit is counted as any rise of the session revision above the value read before
        /// submission.
        /// </summary>
        private IEnumerator ExecuteLegalInput(PhotonDualClientCommandResult result)
        {
            string error = "NetworkMatchCoordinator is unavailable.";
            if (!TryBuildLocalLegalAction(out GameAction action, out error))
            {
                result.message = error;
                yield break;
            }

            // Taken before submission, so a commit that arrives in the same frame as the send
            // still counts as a rise.
            long beforeRevision = CoreGameSession.Instance.State.Revision;
            var coordinator = NetworkMatchCoordinator.Instance;
            bool sent = coordinator != null && coordinator.TrySubmitNetworkTestAction(action, out error);
            result.sent = sent;
            if (!sent)
            {
                result.message = error;
                yield break;
            }

            // Send promptly so a later trace-driven network disconnect cannot
            // starve the queued intent inside Photon's local outgoing queue.
            PhotonNetwork.SendAllOutgoingCommands();

            float deadline = Time.realtimeSinceStartup + 12f;
            while (Time.realtimeSinceStartup < deadline)
            {
                if (CoreGameSession.Instance.IsInitialized &&
                    CoreGameSession.Instance.State.Revision > beforeRevision)
                {
                    _acceptedInputs++;
                    // Counts toward the post-recovery total only once a recovery cycle has
                    // completed in this run.
                    if (_hasCompletedRecovery)
                    {
                        _postRecoveryAcceptedInputs++;
                    }

                    Pass(result, "Legal input committed: " + action.GetType().Name, true, true);
                    yield break;
                }

                yield return null;
            }

            result.message = "Legal input did not commit within 12 seconds.";
        }

        /// <summary>
        /// Only a non-Master client may run this. It sets a 2500 ms incoming lag so the
        /// authoritative reply is delayed, submits and flushes the intent, and waits one state
        /// interval in real time. Then it arms connection loss, so the client drops before the
        /// commit can arrive. The result passes without waiting for a commit, and the lag stays set
        /// until a clear_network_simulation command resets it.
        /// </summary>
        private IEnumerator ExecuteActionCommitGap(PhotonDualClientCommandResult result)
        {
            string error = "NetworkMatchCoordinator is unavailable.";
            if (!TryBuildLocalLegalAction(out GameAction action, out error))
            {
                result.message = error;
                yield break;
            }

            if (PhotonNetwork.IsMasterClient)
            {
                result.message = "The commit-gap action must be sent by a non-Master client.";
                yield break;
            }

            ConfigurePeerSimulation(2500, 0, 0);
            bool sent = NetworkMatchCoordinator.Instance.TrySubmitNetworkTestAction(action, out error);
            result.sent = sent;
            if (!sent)
            {
                // The lag is removed only on this failure path; on success it stays configured.
                ClearNetworkSimulation();
                result.message = error;
                yield break;
            }

            PhotonNetwork.SendAllOutgoingCommands();
            yield return new WaitForSecondsRealtime(StateWriteIntervalSeconds);
            BeginNetworkLossInternal();
            Pass(result,
                "Action intent queued; connection loss armed before the delayed commit could arrive.",
                true,
                true);
        }

        /// <summary>
        /// Rejects the request when the client is disconnected or a loss simulation from an earlier
        /// command is still active.
        /// </summary>
        private void BeginNetworkLoss(PhotonDualClientCommandResult result)
        {
            if (!PhotonNetwork.IsConnected || _networkLossRoutineActive)
            {
                result.message = "A connected client without an active loss simulation is required.";
                return;
            }

            BeginNetworkLossInternal();
            Pass(result, "Photon timeout simulation enabled.", true, true);
        }

        /// <summary>
        /// Marks the disconnect as a network interruption and arms a new recovery cycle with the
        /// unavailable flag reset. It then uses Photon's SimulateConnectionLoss to stop traffic so
        /// the client times out, and starts the coroutine that releases the simulation.
        /// </summary>
        private void BeginNetworkLossInternal()
        {
            _disconnectClassification = "network_interruption";
            _recoveryCycleArmed = true;
            _recoveryBecameUnavailable = false;
            _networkLossRoutineActive = true;
            PhotonNetwork.NetworkingClient.SimulateConnectionLoss(true);
            StartCoroutine(ReleaseLossSimulationAfterDisconnect());
        }

        /// <summary>
        /// Waits up to 35 seconds of real time until Photon reports a disconnect or the coordinator
        /// enters recovery. It then always turns the simulated loss off, timeout or not, so
        /// reconnection is possible, and clears the active flag.
        /// </summary>
        private IEnumerator ReleaseLossSimulationAfterDisconnect()
        {
            float deadline = Time.realtimeSinceStartup + 35f;
            while (Time.realtimeSinceStartup < deadline)
            {
                var coordinator = NetworkMatchCoordinator.Instance;
                if (!PhotonNetwork.IsConnected ||
                    (coordinator != null && coordinator.IsRecoveringConnection))
                {
                    break;
                }

                yield return null;
            }

            PhotonNetwork.NetworkingClient.SimulateConnectionLoss(false);
            _networkLossRoutineActive = false;
        }

        private void ConfigureIncomingLag(int milliseconds, PhotonDualClientCommandResult result)
        {
            ConfigurePeerSimulation(milliseconds, 0, 0);
            Pass(result, "Incoming Photon lag set to " + milliseconds + " ms.", true, true);
        }

        /// <summary>
        /// Outgoing lag is always forced to 0, and both loss rates are clamped to 0–100. Simulation
        /// is enabled only if at least one input is positive. For example, (2500, 0, 0) enables a
        /// 2500 ms incoming lag, while (0, 0, 0) or (-5, 0, 0) disables simulation.
        /// </summary>
        private static void ConfigurePeerSimulation(int incomingLag, int incomingLoss, int outgoingLoss)
        {
            LoadBalancingPeer peer = PhotonNetwork.NetworkingClient.LoadBalancingPeer;
            peer.NetworkSimulationSettings.IncomingLag = Mathf.Max(0, incomingLag);
            peer.NetworkSimulationSettings.OutgoingLag = 0;
            peer.NetworkSimulationSettings.IncomingLossPercentage = Mathf.Clamp(incomingLoss, 0, 100);
            peer.NetworkSimulationSettings.OutgoingLossPercentage = Mathf.Clamp(outgoingLoss, 0, 100);
            peer.IsSimulationEnabled = incomingLag > 0 || incomingLoss > 0 || outgoingLoss > 0;
        }

        private static void ClearNetworkSimulation()
        {
            ConfigurePeerSimulation(0, 0, 0);
        }

        /// <summary>
        /// A requested target of 0 or less is replaced by FindOtherActorNumber, which can return -1
        /// when no other actor exists; that value is passed on as is. No reply is awaited, so
        /// accepted simply mirrors whether the send succeeded.
        /// </summary>
        private void SendInjectedSnapshots(
            int requestedTarget,
            int count,
            string matchOverride,
            PhotonDualClientCommandResult result)
        {
            int target = requestedTarget > 0 ? requestedTarget : FindOtherActorNumber();
            string error = "NetworkMatchCoordinator is unavailable.";
            bool sent = NetworkMatchCoordinator.Instance != null &&
                       NetworkMatchCoordinator.Instance.SendNetworkTestSnapshots(
                           target,
                           count,
                           matchOverride,
                           out error);
            result.sent = sent;
            result.accepted = sent;
            result.status = sent ? "PASS" : "FAIL";
            result.message = sent
                ? "Injected " + count + " snapshot event(s) to actor " + target + "."
                : error;
        }

        /// <summary>
        /// Passes or fails according to the coordinator's own preparation call; with no
        /// coordinator, the default error message is reported.
        /// </summary>
        private void PrepareFourChain(PhotonDualClientCommandResult result)
        {
            string error = "NetworkMatchCoordinator is unavailable.";
            bool prepared = NetworkMatchCoordinator.Instance != null &&
                            NetworkMatchCoordinator.Instance.PrepareNetworkTestFourChainState(out error);
            result.sent = prepared;
            result.accepted = prepared;
            result.status = prepared ? "PASS" : "FAIL";
            result.message = prepared ? "Authoritative four-chain state published." : error;
        }

        /// <summary>
        /// Destroys the first locally created Player object with Object.Destroy rather than a
        /// Photon network destroy, so only the local copy goes away and the room's cached
        /// instantiation remains. The view id is read before destruction, and two frames pass so
        /// that Unity's deferred destroy has taken effect before the next state capture.
        /// </summary>
        private IEnumerator DestroyLocalPlayer(PhotonDualClientCommandResult result)
        {
            Player local = FindFirstLocalOwnedPlayer();
            if (local == null)
            {
                result.message = "No locally owned Photon Player exists.";
                yield break;
            }

            PhotonView view = local.GetComponent<PhotonView>();
            int viewId = view != null ? view.ViewID : 0;
            UnityEngine.Object.Destroy(local.gameObject);
            yield return null;
            yield return null;
            Pass(result,
                "Destroyed local representation of cached Player view " + viewId +
                    " without removing the server cache.",
                true,
                true);
        }

        /// <summary>
        /// Networked-instantiates another Player from the resource path "Object/Player" at the
        /// origin, so more than one locally created Player can exist. After the flush and a
        /// two-frame wait, a null instance is reported as failure.
        /// </summary>
        private IEnumerator SpawnDuplicatePlayer(PhotonDualClientCommandResult result)
        {
            if (!PhotonNetwork.InRoom)
            {
                result.message = "The client is not in a Photon room.";
                yield break;
            }

            GameObject duplicate = PhotonNetwork.Instantiate(
                "Object/Player",
                Vector3.zero,
                Quaternion.identity);
            // Force the instantiate/RaiseEvent into Photon's outgoing queue now;
            // a timeout command can otherwise beat the next update's Service call.
            PhotonNetwork.SendAllOutgoingCommands();
            yield return null;
            yield return null;
            if (duplicate == null)
            {
                result.message = "Photon failed to instantiate the duplicate Player.";
                yield break;
            }

            PhotonView view = duplicate.GetComponent<PhotonView>();
            Pass(result,
                "Spawned duplicate cached Player view " +
                    (view != null ? view.ViewID : 0) + ".",
                true,
                true);
        }

        /// <summary>
        /// Submits a rematch vote for GameScene through the lobby manager. The command passes as
        /// soon as the call returns; any agreement from the other client is not awaited.
        /// </summary>
        private void RequestRematch(PhotonDualClientCommandResult result)
        {
            if (NetworkLobbyMgr.Instance == null)
            {
                result.message = "NetworkLobbyMgr is unavailable.";
                return;
            }

            NetworkLobbyMgr.Instance.RequestRematchConfirm("GameScene");
            Pass(result, "Rematch vote submitted.", true, true);
        }

        /// <summary>
        /// The steps run in order: record the explicit-leave classification, clear the suspended
        /// flag, tell the coordinator the recovery is terminal (ExplicitQuit), then call LeaveRoom
        /// with becomeInactive false. That last call leaves the room permanently instead of as an
        /// inactive, rejoinable actor.
        /// </summary>
        private void ExplicitLeave(PhotonDualClientCommandResult result)
        {
            if (!PhotonNetwork.InRoom)
            {
                result.message = "The client is not in a room.";
                return;
            }

            _disconnectClassification = "explicit_leave";
            PhotonSessionPolicy.SetLocalApplicationSuspended(false);
            if (NetworkMatchCoordinator.Instance != null)
            {
                NetworkMatchCoordinator.Instance.NotifyRecoveryTerminal(
                    NetworkRecoveryState.ExplicitQuit,
                    "dual_client_explicit_leave");
            }

            bool queued = PhotonNetwork.LeaveRoom(false);
            // The harness may corrupt the transport in the same command after
            // requesting an explicit leave; do not leave the intent inside
            // Photon's local outgoing queue waiting for an arbitrary Update pass.
            PhotonNetwork.SendAllOutgoingCommands();
            result.sent = queued;
            result.accepted = queued;
            result.status = queued ? "PASS" : "FAIL";
            result.message = queued
                ? "Explicit permanent room leave queued."
                : "Explicit room leave was not queued.";
        }

        /// <summary>
        /// Fails unless the client is ready for network actions, the local actor holds a frozen
        /// seat, and it is that team's turn. It then takes the first action from
        /// RuleEngine.GetLegalActions that is neither a concede nor a turn timeout, and stamps it
        /// with the current revision. CaptureState also calls this on every sample to fill
        /// legalInputAvailable.
        /// </summary>
        private bool TryBuildLocalLegalAction(out GameAction selected, out string error)
        {
            selected = null;
            error = string.Empty;
            if (!IsReadyForNetworkActions())
            {
                error = "Client is not ready for authoritative network actions.";
                return false;
            }

            Team local;
            if (!TryResolveLocalTeam(out local))
            {
                error = "Local actor is not present in the frozen seats.";
                return false;
            }

            GameState state = CoreGameSession.Instance.State;
            if (state.CurrentTeam != local)
            {
                error = "It is " + state.CurrentTeam + "'s turn, not local team " + local + ".";
                return false;
            }

            var engine = new RuleEngine();
            List<GameAction> actions = engine.GetLegalActions(state, local);
            for (int i = 0; i < actions.Count; i++)
            {
                GameAction candidate = actions[i];
                if (!(candidate is ConcedeAction || candidate is TurnTimeoutAction))
                {
                    selected = candidate;
                    break;
                }
            }

            if (selected == null)
            {
                error = "No non-terminal legal input is available.";
                return false;
            }

            // Stamps the action with the revision it was built against, in an ExpectedRevision
            // field.
            selected.ExpectedRevision = state.Revision;
            return true;
        }

        /// <summary>
        /// Resolves the team only from the room's frozen seat assignment, matched by both the local
        /// actor number and the user id. It returns false outside a room or when no assignment can
        /// be read.
        /// </summary>
        private bool TryResolveLocalTeam(out Team team)
        {
            team = default(Team);
            if (!PhotonNetwork.InRoom ||
                PhotonNetwork.LocalPlayer == null ||
                !PhotonMatchRoomPolicy.TryGetFrozenSeats(
                    PhotonNetwork.CurrentRoom,
                    out FrozenSeatAssignment seats))
            {
                return false;
            }

            return FrozenSeatPolicy.TryResolveTeam(
                seats,
                PhotonNetwork.LocalPlayer.ActorNumber,
                PhotonNetwork.LocalPlayer.UserId,
                out team);
        }

        /// <summary>
        /// All five conditions must hold: in a room, session initialized, coordinator present,
        /// local input not frozen, and an authoritative snapshot received. The recovery tracking
        /// uses the same test to decide that a recovery is complete.
        /// </summary>
        private bool IsReadyForNetworkActions()
        {
            return PhotonNetwork.InRoom &&
                   CoreGameSession.Instance.IsInitialized &&
                   NetworkMatchCoordinator.Instance != null &&
                   !NetworkMatchCoordinator.Instance.IsLocalInputFrozen &&
                   NetworkMatchCoordinator.Instance.HasAuthoritativeSnapshot;
        }

        /// <summary>
        /// Returns the first player in PlayerList whose actor number differs from the local one; in
        /// a two-player room that is the opponent. Returns -1 outside a room or when no other
        /// player is listed.
        /// </summary>
        private int FindOtherActorNumber()
        {
            if (!PhotonNetwork.InRoom ||
                PhotonNetwork.LocalPlayer == null ||
                PhotonNetwork.CurrentRoom == null)
            {
                return -1;
            }

            foreach (Photon.Realtime.Player player in PhotonNetwork.PlayerList)
            {
                if (player != null && player.ActorNumber != PhotonNetwork.LocalPlayer.ActorNumber)
                {
                    return player.ActorNumber;
                }
            }

            return -1;
        }

        /// <summary>
        /// Each lobby state change is logged and forces a timeline row, even if the fingerprint
        /// fields are unchanged.
        /// </summary>
        private void OnLobbyStateChanged(NetworkLobbyMgr.MatchState state, string message)
        {
            Debug.Log("[PhotonDualTestLobby] state=" + state + ", message=" + (message ?? string.Empty));
            WriteCurrentState(true);
        }

        /// <summary>
        /// An exception raises both counters, while errors and asserts raise only the error count.
        /// Environment.NewLine is replaced with a space so lastError stays on one line in the JSON
        /// lines output.
        /// </summary>
        private void OnLogMessage(string condition, string stackTrace, LogType type)
        {
            if (type == LogType.Exception)
            {
                _exceptionCount++;
            }

            if (type == LogType.Error || type == LogType.Assert || type == LogType.Exception)
            {
                _errorCount++;
                _lastError = (condition ?? string.Empty).Replace(Environment.NewLine, " ");
            }
        }

        /// <summary>
        /// Builds one full snapshot of connection, seat, game, player-object and coordinator
        /// status, and advances the sample sequence. Missing data uses sentinels: -1 for numbers
        /// and an empty string for text.
        /// </summary>
        private PhotonDualClientState CaptureState()
        {
            var state = new PhotonDualClientState();
            state.sampleSequence = ++_sampleSequence;
            state.writtenUtc = DateTime.UtcNow.ToString("O");
            state.role = _role;
            state.scenario = _scenario;
            // Uses the joined room's name when there is one; otherwise it falls back to the
            // requested room name from the command line.
            state.roomName = PhotonNetwork.CurrentRoom != null
                ? PhotonNetwork.CurrentRoom.Name
                : _roomName;
            state.connected = PhotonNetwork.IsConnected;
            state.connectedAndReady = PhotonNetwork.IsConnectedAndReady;
            state.inRoom = PhotonNetwork.InRoom;
            state.actorNumber = PhotonNetwork.LocalPlayer != null
                ? PhotonNetwork.LocalPlayer.ActorNumber
                : -1;
            // Prefers the local player's user id, then the authentication values' user id, and
            // finally an empty string.
            state.userId = PhotonNetwork.LocalPlayer != null
                ? PhotonNetwork.LocalPlayer.UserId ?? string.Empty
                : PhotonNetwork.AuthValues != null
                    ? PhotonNetwork.AuthValues.UserId ?? string.Empty
                    : string.Empty;
            state.masterActorNumber = PhotonNetwork.MasterClient != null
                ? PhotonNetwork.MasterClient.ActorNumber
                : -1;
            state.isMasterClient = PhotonNetwork.IsMasterClient;
            state.errorCount = _errorCount;
            state.exceptionCount = _exceptionCount;
            state.lastError = _lastError;
            state.lastCommand = _lastCommand;
            state.lastCommandStatus = _lastCommandStatus;
            state.acceptedInputs = _acceptedInputs;
            state.postRecoveryAcceptedInputs = _postRecoveryAcceptedInputs;
            state.recoveryCount = _recoveryCount;
            state.disconnectClassification = _disconnectClassification;

            // When no frozen seat assignment can be read, every seat field takes its sentinel
            // value, so seatVersion -1 means no assignment.
            if (PhotonNetwork.InRoom &&
                PhotonMatchRoomPolicy.TryGetFrozenSeats(PhotonNetwork.CurrentRoom, out FrozenSeatAssignment seats))
            {
                state.seatVersion = seats.Version;
                state.blackActorNumber = seats.BlackActor;
                state.whiteActorNumber = seats.WhiteActor;
                state.blackUserId = seats.BlackUserId;
                state.whiteUserId = seats.WhiteUserId;
            }
            else
            {
                state.seatVersion = -1;
                state.blackActorNumber = -1;
                state.whiteActorNumber = -1;
                state.blackUserId = string.Empty;
                state.whiteUserId = string.Empty;
            }

            if (CoreGameSession.Instance.IsInitialized)
            {
                GameState game = CoreGameSession.Instance.State;
                state.matchId = game.MatchId ?? string.Empty;
                state.stateVersion = game.Revision;
                // The hash and random state are formatted with the invariant culture so the two
                // clients' outputs can be compared as text.
                state.stateHash = GameStateHasher.Compute(game).ToString(CultureInfo.InvariantCulture);
                state.randomState = game.RandomState.ToString(CultureInfo.InvariantCulture);
                state.turnNumber = game.TurnNumber;
                state.currentTeam = game.CurrentTeam.ToString();
                state.phase = game.Phase.ToString();
                state.outcome = game.Result.Outcome.ToString();
            }
            else
            {
                // Before the session is initialized, the match id comes from the room policy
                // instead of the game state.
                state.matchId = PhotonMatchRoomPolicy.GetMatchId(PhotonNetwork.CurrentRoom);
                state.stateVersion = -1;
                state.stateHash = string.Empty;
                state.randomState = string.Empty;
                state.turnNumber = -1;
                state.currentTeam = string.Empty;
                state.phase = string.Empty;
                state.outcome = string.Empty;
            }

            CapturePlayerDiagnostics(state);
            var coordinator = NetworkMatchCoordinator.Instance;
            // Runs on a fresh state object, so the active and inactive counts start from zero on
            // every sample.
            CaptureRoomOccupancy(state);
            state.recoveringConnection = coordinator != null && coordinator.IsRecoveringConnection;
            state.awaitingSnapshot = coordinator != null && coordinator.IsAwaitingRecoverySnapshot;
            state.awaitingCommit = coordinator != null && coordinator.IsAwaitingAuthoritativeResult;
            state.hasAuthoritativeSnapshot = coordinator != null && coordinator.HasAuthoritativeSnapshot;
            state.inactiveGraceActorNumber = coordinator != null
                ? coordinator.DiagnosticInactiveActorNumber
                : -1;
            state.snapshotReceivedCount = coordinator != null
                ? coordinator.DiagnosticSnapshotReceivedCount
                : 0;
            state.snapshotIgnoredCount = coordinator != null
                ? coordinator.DiagnosticSnapshotIgnoredCount
                : 0;
            state.staleMatchEventCount = coordinator != null
                ? coordinator.DiagnosticStaleMatchEventCount
                : 0;
            state.recoveryState = GetRecoveryState(coordinator);
            state.inputAvailable = GameMgr.Instance != null &&
                                   GameMgr.Instance.canAct &&
                                   coordinator != null &&
                                   !coordinator.IsLocalInputFrozen;
            // Only the success flag is kept; the built action and the error text are discarded.
            state.legalInputAvailable = TryBuildLocalLegalAction(out GameAction _, out string _);
            return state;
        }

        /// <summary>
        /// Counts the room's player entries as inactive or active. Inactive entries are players who
        /// left but can still rejoin. The counts stay at zero when the client is not in a room.
        /// </summary>
        private static void CaptureRoomOccupancy(PhotonDualClientState state)
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null ||
                PhotonNetwork.CurrentRoom.Players == null)
            {
                return;
            }

            foreach (Photon.Realtime.Player player in PhotonNetwork.CurrentRoom.Players.Values)
            {
                if (player == null)
                {
                    continue;
                }

                if (player.IsInactive)
                {
                    state.inactivePlayerCount++;
                }
                else
                {
                    state.activePlayerCount++;
                }
            }
        }

        /// <summary>
        /// Resolves the label in order of precedence. A non-Ready coordinator state wins. Next
        /// comes the static last terminal state, which still applies when no coordinator exists.
        /// After that come labels derived from connection and coordinator flags. For example, with
        /// no coordinator, connected and not in a room, the result is "RejoiningRoom".
        /// </summary>
        private static string GetRecoveryState(NetworkMatchCoordinator coordinator)
        {
            if (coordinator != null && coordinator.DiagnosticRecoveryState != NetworkRecoveryState.Ready)
            {
                return coordinator.DiagnosticRecoveryState.ToString();
            }

            if (NetworkRecoveryStatePolicy.IsTerminal(
                NetworkMatchCoordinator.DiagnosticLastTerminalRecoveryState))
            {
                return NetworkMatchCoordinator.DiagnosticLastTerminalRecoveryState.ToString();
            }

            if (coordinator == null)
            {
                if (!PhotonNetwork.IsConnected)
                {
                    return "NetworkLost";
                }

                if (!PhotonNetwork.InRoom)
                {
                    return "RejoiningRoom";
                }

                return "CoordinatorMissing";
            }

            if (coordinator.IsApplyingSnapshot)
            {
                return "ApplyingSnapshot";
            }

            if (coordinator.IsAwaitingAuthoritativeResult)
            {
                return "AwaitingCommit";
            }

            if (!coordinator.HasAuthoritativeSnapshot)
            {
                return "AwaitingAuthority";
            }

            // "Ready" requires an initialized session. Otherwise the connection checks below
            // decide among NetworkLost, RejoiningRoom and Initializing.
            if (CoreGameSession.Instance.IsInitialized)
            {
                return "Ready";
            }

            if (!PhotonNetwork.IsConnected)
            {
                return "NetworkLost";
            }

            if (!PhotonNetwork.InRoom)
            {
                return "RejoiningRoom";
            }

            return "Initializing";
        }

        /// <summary>
        /// Scans the active Player objects. It counts those created by the local player, records
        /// the first such view id, and counts duplicate view ids as the extra copies per id. For
        /// example, ids 1001, 1001, 1001 and 2001 give a duplicate count of 2. Views with id 0 or
        /// less are not counted.
        /// </summary>
        private static void CapturePlayerDiagnostics(PhotonDualClientState state)
        {
            Player[] players = UnityEngine.Object.FindObjectsByType<Player>(
                FindObjectsInactive.Exclude,
                FindObjectsSortMode.None);
            state.totalPlayerObjectCount = players.Length;
            var viewCounts = new Dictionary<int, int>();
            for (int i = 0; i < players.Length; i++)
            {
                Player player = players[i];
                if (player == null)
                {
                    continue;
                }

                PhotonView view = player.GetComponent<PhotonView>();
                if (view == null)
                {
                    continue;
                }

                if (PhotonSessionPolicy.IsViewCreatedByLocalPlayer(view))
                {
                    state.localOwnedPlayerCount++;
                    if (state.photonViewId <= 0)
                    {
                        state.photonViewId = view.ViewID;
                    }
                }

                if (view.ViewID > 0)
                {
                    viewCounts.TryGetValue(view.ViewID, out int count);
                    viewCounts[view.ViewID] = count + 1;
                }
            }

            foreach (KeyValuePair<int, int> pair in viewCounts)
            {
                if (pair.Value > 1)
                {
                    state.duplicatePhotonViewCount += pair.Value - 1;
                }
            }

            // If no live local Player supplied a view id (for example, after
            // destroy_local_player), the cached id from PhotonSessionPolicy is reported instead.
            if (state.photonViewId <= 0 &&
                PhotonSessionPolicy.TryGetLocalNetworkPlayerViewId(out int cachedViewId))
            {
                state.photonViewId = cachedViewId;
            }
        }

        /// <summary>
        /// Returns the first active Player whose PhotonView was created by the local player, in
        /// Unity's unsorted search order, or null.
        /// </summary>
        private static Player FindFirstLocalOwnedPlayer()
        {
            Player[] players = UnityEngine.Object.FindObjectsByType<Player>(
                FindObjectsInactive.Exclude,
                FindObjectsSortMode.None);
            for (int i = 0; i < players.Length; i++)
            {
                PhotonView view = players[i] == null
                    ? null
                    : players[i].GetComponent<PhotonView>();
                if (PhotonSessionPolicy.IsViewCreatedByLocalPlayer(view))
                {
                    return players[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Always rewrites state.json. It appends a compact line to timeline.jsonl only when forced
        /// or when the fingerprint changes. The fingerprint leaves out timestamps and the sample
        /// sequence, so quiet periods add no rows. A failure is logged with LogException, which
        /// reaches OnLogMessage and raises both error counters.
        /// </summary>
        private void WriteCurrentState(bool forceTimeline)
        {
            if (string.IsNullOrWhiteSpace(_statePath))
            {
                return;
            }

            try
            {
                PhotonDualClientState state = CaptureState();
                string json = JsonUtility.ToJson(state, true);
                WriteJsonAtomic(_statePath, json);

                // The fingerprint covers the recovery label, actors, match, revision, hash,
                // player-object counts and last command outcome. A change in any other field
                // alone, such as connectedAndReady, adds no timeline row.
                string timelineKey = state.recoveryState + "|" +
                                     state.actorNumber + "|" +
                                     state.masterActorNumber + "|" +
                                     state.matchId + "|" +
                                     state.stateVersion + "|" +
                                     state.stateHash + "|" +
                                     state.localOwnedPlayerCount + "|" +
                                     state.duplicatePhotonViewCount + "|" +
                                     state.lastCommand + "|" +
                                     state.lastCommandStatus;
                if (forceTimeline || !string.Equals(
                    timelineKey,
                    _lastTimelineFingerprint,
                    StringComparison.Ordinal))
                {
                    _lastTimelineFingerprint = timelineKey;
                    string compact = JsonUtility.ToJson(state);
                    // Each row is single-line JSON followed by a newline, so the timeline can be
                    // read line by line as JSON Lines.
                    File.AppendAllText(_timelinePath, compact + Environment.NewLine);
                    Debug.Log("[PhotonDualTestState] " + compact);
                }
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        /// <summary>
        /// Runs once: the first caller's status, reason and exit code win. final.json is written
        /// only when the output paths have been set up. Quitting is scheduled for the next frame,
        /// not done at once.
        /// </summary>
        private void FinalizeAndQuit(string status, string reason, int exitCode)
        {
            if (_finalized)
            {
                return;
            }

            _finalized = true;
            var result = new PhotonDualClientFinalResult();
            result.status = status;
            result.role = _role ?? string.Empty;
            result.scenario = _scenario ?? string.Empty;
            result.roomName = _roomName ?? string.Empty;
            result.reason = reason ?? string.Empty;
            result.startedUtc = _startedUtc ?? string.Empty;
            result.writtenUtc = DateTime.UtcNow.ToString("O");
            result.finalState = CaptureState();

            if (!string.IsNullOrWhiteSpace(_finalPath))
            {
                WriteJsonAtomic(_finalPath, JsonUtility.ToJson(result, true));
            }

            Debug.Log("[PhotonDualTest] " + status + " role=" + (_role ?? string.Empty) +
                      ", scenario=" + (_scenario ?? string.Empty) +
                      ", reason=" + (reason ?? string.Empty));
            if (!_quitScheduled)
            {
                _quitScheduled = true;
                StartCoroutine(QuitNextFrame(exitCode));
            }
        }

        /// <summary>
        /// Static coroutine started on this component. After one frame it stores the exit code on
        /// the lobby manager, then asks Unity to quit with that code.
        /// </summary>
        private static IEnumerator QuitNextFrame(int exitCode)
        {
            yield return null;
            NetworkLobbyMgr.ApplicationQuitExitCode = exitCode;
            Application.Quit(exitCode);
        }

        /// <summary>
        /// D4 pads the sequence to four digits, so 42 becomes 0042; a sequence of 12345 keeps all
        /// five digits.
        /// </summary>
        private string GetCommandResultPath(int sequence)
        {
            return Path.Combine(
                _outputDirectory,
                "command-result-" + sequence.ToString("D4", CultureInfo.InvariantCulture) + ".json");
        }

        /// <summary>
        /// Marks a command result as passed and sets its message and flags in one call; the caller
        /// chooses the sent and accepted values.
        /// </summary>
        private static void Pass(
            PhotonDualClientCommandResult result,
            string message,
            bool sent,
            bool accepted)
        {
            result.status = "PASS";
            result.message = message;
            result.sent = sent;
            result.accepted = accepted;
        }

        /// <summary>
        /// Writes to a temporary file with a unique suffix, then swaps it in with File.Replace when
        /// the target exists, or File.Move when it does not. If the swap throws, the target is
        /// deleted and the temporary file is moved into place.
        /// </summary>
        private static void WriteJsonAtomic(string path, string content)
        {
            string fullPath = Path.GetFullPath(path);
            string directory = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            string temporaryPath = fullPath + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(temporaryPath, content);
            try
            {
                if (File.Exists(fullPath))
                {
                    File.Replace(temporaryPath, fullPath, null);
                }
                else
                {
                    File.Move(temporaryPath, fullPath);
                }
            }
            catch
            {
                if (File.Exists(fullPath))
                {
                    File.Delete(fullPath);
                }

                File.Move(temporaryPath, fullPath);
            }
        }

        /// <summary>
        /// Deletes the file only when the path is non-blank and the file exists, so a missing file
        /// is not an error.
        /// </summary>
        private static void DeleteIfExists(string path)
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Scans the raw command line for an exact, case-insensitive match of the whole token.
        /// </summary>
        private static bool HasArgument(string expected)
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], expected, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
